/*
 * Lists three bitwise operations, each tagged through StringValue with its symbol text.
 */
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections {
    public enum Bitwise {
        [StringValue("&")]
        And,
        [StringValue("|")]
        Or,
        [StringValue("^")]
        Xor
    }
}
