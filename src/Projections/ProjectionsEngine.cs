using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.Projections
{
    /// <summary>
    /// A query that loads only the entity properties a result type needs.
    /// </summary>
    public interface IProjectionExpression<TSource>
    {
        /// <summary>The entities, filled only with the properties that TResult's members map to.</summary>
        IEnumerable<TSource> From<TResult>() where TResult : class;

        /// <summary>The same entities, mapped to TResult.</summary>
        IEnumerable<TResult> To<TResult>() where TResult : class;
    }

    public abstract class ProjectionsOptions<TSource>
    {
        /// <summary>Adds an entity property to the selection.</summary>
        public abstract ProjectionsOptions<TSource> Include(Expression<Func<TSource, object>> property);
    }

    public class ProjectionsOptionsImpl<TSource> : ProjectionsOptions<TSource>
    {
        internal readonly List<string> Properties = new List<string>();

        public override ProjectionsOptions<TSource> Include(Expression<Func<TSource, object>> property)
        {
            Properties.AddRange(property.GetAllPropertiesPaths());
            return this;
        }
    }

    public class ProjectionsEngine
    {
        /// <summary>
        /// The entity property paths to select for TResult: those of its mapped members, those inside
        /// their custom expressions, and the options' own.
        /// </summary>
        public ProjectionsSelector BuildSelector<TSource, TResult>(ProjectionsOptionsImpl<TSource> options)
        {
            var selector = new ProjectionsSelector();
            foreach (var property in typeof(TResult).GetProperties().Where(x => x.CanWrite))
            {
                var info = GridModelMapper.GetPropertyMap<TSource, TResult>(property.Name);
                foreach (var path in info == null ? new string[0] : info.GetPropertiesPaths())
                    selector.PropertyMaps[path] = property.Name;
            }
            if (options != null)
            {
                foreach (var path in options.Properties.Where(x => !selector.PropertyMaps.ContainsKey(x)))
                    selector.PropertyMaps.Add(path, null);
            }
            return selector;
        }
    }

    public class ProjectionsSelector
    {
        /// <summary>Entity property path -> the member of the result type that reads it (null for an included one).</summary>
        public readonly Dictionary<string, string> PropertyMaps = new Dictionary<string, string>();
    }
}
