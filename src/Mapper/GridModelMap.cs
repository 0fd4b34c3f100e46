using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TelerikMvcGridCustomBindingHelper.DynamicQuery;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.Mapper
{
    /// <summary>
    /// The members of TViewModel mapped onto TEntity; members not mapped here map to the same-named
    /// entity property or property path.
    /// </summary>
    public class GridModelMap<TEntity, TViewModel>
    {
        private readonly Dictionary<string, GridPropertyInfo> _properties = new Dictionary<string, GridPropertyInfo>();

        /// <summary>
        /// Maps a member to a property path (e => e.Customer.Name gives "Customer.Name") or, for any
        /// other expression (e => e.Price * e.Quantity), to a custom expression.
        /// </summary>
        public GridModelMap<TEntity, TViewModel> MapProperty(Expression<Func<TViewModel, object>> viewModelProperty, Expression<Func<TEntity, object>> entityProperty)
        {
            var info = GetOrAdd(viewModelProperty);
            var body = entityProperty.Body;
            while (body.NodeType == ExpressionType.Convert)
                body = ((UnaryExpression)body).Operand;

            var member = body;
            while (member is MemberExpression)
                member = ((MemberExpression)member).Expression;

            var isPath = body is MemberExpression && member is ParameterExpression;
            info.PropertyPath = isPath ? entityProperty.GetAllPropertiesPaths().Single() : null;
            info.CustomExpression = isPath ? null : entityProperty;
            info.PropertyType = body.Type;
            return this;
        }

        /// <summary>
        /// The stored values that stand for null in the member's column.
        /// </summary>
        public GridModelMap<TEntity, TViewModel> SetNullSubstitute(Expression<Func<TViewModel, object>> viewModelProperty, INullSubstitute nullSubstitute)
        {
            GetOrAdd(viewModelProperty).NullSubstitute = nullSubstitute;
            return this;
        }

        /// <summary>
        /// The stored values that stand for true and for false in the member's column (null may be one).
        /// </summary>
        public GridModelMap<TEntity, TViewModel> SetBooleanSubstitutes(Expression<Func<TViewModel, object>> viewModelProperty, IEnumerable<object> trueValues, IEnumerable<object> falseValues)
        {
            var info = GetOrAdd(viewModelProperty);
            info.TrueSubstitutes = trueValues.ToList();
            info.FalseSubstitutes = falseValues.ToList();
            return this;
        }

        internal GridPropertyInfo Find(string member)
        {
            GridPropertyInfo info;
            return _properties.TryGetValue(member, out info) ? info : null;
        }

        private GridPropertyInfo GetOrAdd(Expression<Func<TViewModel, object>> viewModelProperty)
        {
            var member = Reflector.GetMemberName(viewModelProperty);
            var info = Find(member);
            if (info == null)
                _properties.Add(member, info = GridModelMapper.DefaultPropertyInfo(typeof(TEntity), member) ?? new GridPropertyInfo());
            return info;
        }
    }

    public class GridPropertyInfo
    {
        /// <summary>The entity property path, or null for a custom expression.</summary>
        public string PropertyPath { get; internal set; }

        /// <summary>The type on the entity side.</summary>
        public Type PropertyType { get; internal set; }

        public LambdaExpression CustomExpression { get; internal set; }

        public INullSubstitute NullSubstitute { get; internal set; }

        /// <summary>The stored values that stand for true; null when the member has no boolean substitutes.</summary>
        public IList<object> TrueSubstitutes { get; internal set; }

        public IList<object> FalseSubstitutes { get; internal set; }

        /// <summary>
        /// The entity property paths the member reads: its path, or those inside its custom expression.
        /// </summary>
        internal IEnumerable<string> GetPropertiesPaths()
        {
            return PropertyPath != null ? new[] { PropertyPath }
                   : CustomExpression != null ? CustomExpression.GetAllPropertiesPaths()
                   : new string[0];
        }
    }
}
