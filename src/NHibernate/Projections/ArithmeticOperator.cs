/*
 * Arithmetic operators whose StringValue attribute holds the SQL symbol that projections write
 * into their expressions.
 */
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    public enum ArithmeticOperator
    {
        [StringValue("+")] Add = 0,
        [StringValue("-")] Subtract = 1,
        [StringValue("*")] Multiply = 2,
        [StringValue("/")] Divide = 3,
        [StringValue("%")] Modulo = 4
    }
}
