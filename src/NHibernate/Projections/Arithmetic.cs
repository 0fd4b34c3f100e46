/*
 * Lists five arithmetic operations, each carrying a StringValue attribute whose text is the symbol
 * written for that operation.
 */
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections {
    public enum Arithmetic {
        [StringValue("+")]
        Addition,
        [StringValue("-")]
        Subtraction,
        [StringValue("*")]
        Multiplication,
        [StringValue("/")]
        Division,
        [StringValue("%")]
        Modulus
    }
}
