using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace TelerikMvcGridCustomBindingHelper.Util
{
    public static class Extensions
    {
        public static object ChangeType(this object value, Type type)
        {
            return Reflector.ChangeType(value, type, null);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotNullOrWhiteSpace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// The text of the member's StringValueAttribute, or null when it has none.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttribute<StringValueAttribute>();
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Every property path the expression reads from its parameter, each once: x => x.Price *
        /// x.Quantity gives "Price" and "Quantity", x => x.Customer.Name gives "Customer.Name".
        /// </summary>
        public static IEnumerable<string> GetAllPropertiesPaths(this LambdaExpression expression)
        {
            var visitor = new PropertyPathVisitor();
            visitor.Visit(expression);
            return visitor.Properties.Distinct().ToList();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public static class ObjectFactory
    {
        /// <summary>
        /// A new instance through the type's parameterless constructor, public or not.
        /// </summary>
        public static object Create(Type type)
        {
            return Activator.CreateInstance(type, true);
        }
    }
}
