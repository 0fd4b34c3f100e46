/*
 * Bitwise operators, each tagged with the SQL symbol projections insert through GetStringValue.
 */
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    public enum BitwiseOperator
    {
        [StringValue("&")] And = 0,
        [StringValue("|")] Or = 1,
        [StringValue("^")] Xor = 2
    }
}
