using System;
using System.Globalization;
using System.Linq.Expressions;

namespace TelerikMvcGridCustomBindingHelper.Util
{
    public static class Reflector
    {
        /// <summary>
        /// The name of the member or method that the lambda's body reads or calls: () => value gives
        /// "value", x => x.Customer.Name gives "Name", q => q.Sum(...) gives "Sum".
        /// </summary>
        public static string GetMemberName(LambdaExpression expression)
        {
            var body = expression.Body;
            while (body.NodeType == ExpressionType.Convert || body.NodeType == ExpressionType.ConvertChecked || body.NodeType == ExpressionType.TypeAs)
                body = ((UnaryExpression)body).Operand;

            var member = body as MemberExpression;
            if (member != null)
                return member.Member.Name;

            var call = body as MethodCallExpression;
            if (call != null)
                return call.Method.Name;

            throw new ArgumentException(string.Format("The expression \"{0}\" reads no member and calls no method.", expression));
        }

        /// <summary>
        /// Converts a value, such as the grid's filter text "3", to the given type (nullable types and
        /// enums included). Null stays null.
        /// </summary>
        public static object ChangeType(object value, Type type, IFormatProvider provider)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;

            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            provider = provider ?? CultureInfo.InvariantCulture;

            if (targetType.IsEnum)
                return value is string ? Enum.Parse(targetType, (string)value, true) : Enum.ToObject(targetType, value);

            return Convert.ChangeType(value, targetType, provider);
        }
    }
}
