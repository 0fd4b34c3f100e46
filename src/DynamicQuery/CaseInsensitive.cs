using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TelerikMvcGridCustomBindingHelper.Assistance;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.DynamicQuery
{
    /// <summary>
    /// Which entity properties the server-side filters search ignoring case: all of them, or only
    /// those named through ICaseOptions.
    /// </summary>
    public class CaseInsensitive<TEntity> : ICaseOptions<TEntity>
    {
        private readonly bool _allProperties;
        private readonly List<string> _properties = new List<string>();

        public CaseInsensitive(bool allProperties)
        {
            _allProperties = allProperties;
        }

        public ICaseOptions<TEntity> Property(Expression<Func<TEntity, object>> property)
        {
            _properties.AddRange(property.GetAllPropertiesPaths());
            return this;
        }

        public bool IsCaseInsensitive(string propertyPath)
        {
            return _allProperties || _properties.Contains(propertyPath);
        }
    }

    /// <summary>
    /// The query value resolvers: those registered for a view-model member, and those for every member.
    /// </summary>
    public class ValueResolvers
    {
        private readonly Dictionary<string, IQueryValueResolver> _memberResolvers = new Dictionary<string, IQueryValueResolver>();
        private readonly List<IQueryValueResolver> _resolvers = new List<IQueryValueResolver>();

        public void Add(string member, IQueryValueResolver resolver)
        {
            if (member == null)
                _resolvers.Add(resolver);
            else
                _memberResolvers[member] = resolver;
        }

        /// <summary>
        /// The member's own resolver when it has one, else each resolver for every member in turn.
        /// </summary>
        public object Resolve(string member, object value)
        {
            IQueryValueResolver resolver;
            if (_memberResolvers.TryGetValue(member, out resolver))
                return resolver.Resolve(value);
            return _resolvers.Aggregate(value, (current, x) => x.Resolve(current));
        }
    }

    /// <summary>
    /// The stored values that stand for null in a column.
    /// </summary>
    public interface INullSubstitute
    {
        IList<object> NullValues();
        bool IsCaseInsensitive { get; }
    }
}
