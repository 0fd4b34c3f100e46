/*
 * Names SQL operators for projections, with each member carrying the operator's SQL text in a
 * StringValue attribute: arithmetic, bitwise, comparison and compound-assignment forms.
 */
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    public enum SqlOperator
    {
        /// <summary>
        /// AndAlso is the logical keyword "and"; the member named And below is the bitwise "&amp;",
        /// so the two are not interchangeable.
        /// </summary>
        [StringValue("and")]
        AndAlso,

        [StringValue("+")]
        Add,
        [StringValue("-")]
        Subtract,
        [StringValue("*")]
        Multiply,
        [StringValue("/")]
        Divide,
        [StringValue("%")]
        Modulo,
        [StringValue("&")]
        And,
        [StringValue("|")]
        Or,
        [StringValue("^")]
        Xor,

        [StringValue("=")]
        Equal,
        [StringValue(">")]
        GreaterThan,
        [StringValue("<")]
        LessThan,
        [StringValue(">=")]
        GreaterThanOrEqual,
        [StringValue("<=")]
        LessThanOrEqual,
        /// <summary>
        /// Inequality is written "&lt;&gt;", not "!=".
        /// </summary>
        [StringValue("<>")]
        NotEqual,

        /// <summary>
        /// From here on, each member pairs an arithmetic or bitwise symbol with "=".
        /// </summary>
        [StringValue("+=")]
        AddEqual,
        [StringValue("-=")]
        SubtractEqual,
        [StringValue("*=")]
        MultiplyEqual,
        [StringValue("/=")]
        DivideEqual,
        [StringValue("%=")]
        ModuloEqual,
        [StringValue("&=")]
        AndEqual,
        [StringValue("|=")]
        OrEqual,
        [StringValue("^=")]
        XorEqual
    };
}
