/*
 * Expression visitor that gathers dotted member paths rooted at a lambda parameter.
 * GetAllPropertiesPaths uses it to read paths from mapping and projection lambdas.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace TelerikMvcGridCustomBindingHelper.Util
{
    /// <summary>
    /// Collects, in the order they appear, the property paths read from a parameter: x.Customer.Name
    /// gives "Customer.Name".
    /// </summary>
    public class PropertyPathVisitor : ExpressionVisitor
    {
        private readonly List<string> _properties = new List<string>();

        public IEnumerable<string> Properties
        {
            get { return _properties; }
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            var path = new List<string>();
            Expression current = node;
            // Walks from the outermost member inward and prepends each name, so x.Customer.Name
            // builds "Customer.Name".
            while (current is MemberExpression)
            {
                var member = (MemberExpression)current;
                path.Insert(0, member.Member.Name);
                current = member.Expression;
            }

            if (current is ParameterExpression)
            {
                _properties.Add(string.Join(".", path));
                // Returning without visiting children keeps the inner x.Customer from being
                // recorded as a separate path.
                return node;
            }
            // A chain rooted elsewhere, such as a captured variable, is not a path, so its
            // children are visited instead.
            return base.VisitMember(node);
        }
    }
}
