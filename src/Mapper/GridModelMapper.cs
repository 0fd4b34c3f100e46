using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TelerikMvcGridCustomBindingHelper.ORMIntegration;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.Mapper
{
    /// <summary>
    /// Maps the grid's view-model members to entity properties, property paths or custom expressions,
    /// and copies entities into view models through those maps.
    /// </summary>
    public static class GridModelMapper
    {
        private static readonly ConcurrentDictionary<Tuple<Type, Type>, object> Maps = new ConcurrentDictionary<Tuple<Type, Type>, object>();
        private static readonly FluentMapperConfiguration ConfigurationObject = new FluentMapperConfiguration();

        public static IFluentMapperConfiguration Configuration
        {
            get { return ConfigurationObject; }
        }

        /// <summary>
        /// Makes the integration of a helper that is given no query; null when none is configured.
        /// </summary>
        internal static Func<IORMIntegration> ORMIntegrationFactory { get; set; }

        /// <summary>
        /// A new map of TViewModel's members onto TEntity, replacing any earlier one for the same pair.
        /// </summary>
        public static GridModelMap<TEntity, TViewModel> CreateMap<TEntity, TViewModel>()
        {
            var map = new GridModelMap<TEntity, TViewModel>();
            Maps[Tuple.Create(typeof(TEntity), typeof(TViewModel))] = map;
            return map;
        }

        /// <summary>
        /// The map of a view-model member: the mapped one, else the same-named entity property or
        /// property path; null when the member maps to nothing.
        /// </summary>
        public static GridPropertyInfo GetPropertyMap<TEntity, TViewModel>(string member)
        {
            object map;
            GridPropertyInfo info = null;
            if (Maps.TryGetValue(Tuple.Create(typeof(TEntity), typeof(TViewModel)), out map))
                info = ((GridModelMap<TEntity, TViewModel>)map).Find(member);
            return info ?? DefaultPropertyInfo(typeof(TEntity), member);
        }

        internal static GridPropertyInfo DefaultPropertyInfo(Type entityType, string propertyPath)
        {
            var type = entityType;
            foreach (var name in (propertyPath ?? string.Empty).Split('.'))
            {
                var property = type.GetProperty(name);
                if (property == null)
                    return null;
                type = property.PropertyType;
            }
            return new GridPropertyInfo { PropertyPath = propertyPath, PropertyType = type };
        }

        /// <summary>
        /// A materialised list of TDest, each mapped member read through its path or its custom
        /// expression. When both types are the same, the items are returned as they are.
        /// </summary>
        public static IEnumerable<TDest> Map<TSource, TDest>(IEnumerable<TSource> source)
        {
            if (typeof(TSource) == typeof(TDest))
                return source.Cast<TDest>().ToList();

            var readers = new List<Tuple<PropertyInfo, GridPropertyInfo, Func<TSource, object>>>();
            foreach (var property in typeof(TDest).GetProperties().Where(x => x.CanWrite))
            {
                var info = GetMappedProperty<TSource, TDest>(property.Name);
                if (info == null)
                    continue;
                var path = info.PropertyPath;
                var read = info.CustomExpression != null
                               ? (Func<TSource, object>)info.CustomExpression.Compile()
                               : item => ReadPath(item, path);
                readers.Add(Tuple.Create(property, info, read));
            }

            return source.Select(item =>
            {
                var result = (TDest)ObjectFactory.Create(typeof(TDest));
                foreach (var reader in readers)
                {
                    var value = ConvertValue(reader.Item3(item), reader.Item2, reader.Item1.PropertyType);
                    if (value != null || !reader.Item1.PropertyType.IsValueType || Nullable.GetUnderlyingType(reader.Item1.PropertyType) != null)
                        reader.Item1.SetValue(result, value);
                }
                return result;
            }).ToList();
        }

        /// <summary>
        /// Throws when a property of TResult maps to nothing in TSource.
        /// </summary>
        public static void AssertMappings<TSource, TResult>()
        {
            if (typeof(TSource) == typeof(TResult))
                return;
            foreach (var property in typeof(TResult).GetProperties().Where(x => x.CanWrite))
            {
                if (GetMappedProperty<TSource, TResult>(property.Name) == null)
                    throw new InvalidOperationException(string.Format("The member \"{0}.{1}\" maps to no property of {2}.", typeof(TResult).Name, property.Name, typeof(TSource).Name));
            }
        }

        /// <summary>
        /// The member's map when it has a path or a custom expression to read, else null.
        /// </summary>
        private static GridPropertyInfo GetMappedProperty<TSource, TDest>(string member)
        {
            var info = GetPropertyMap<TSource, TDest>(member);
            return info == null || (info.PropertyPath == null && info.CustomExpression == null) ? null : info;
        }

        private static object ReadPath(object item, string path)
        {
            foreach (var name in path.Split('.'))
            {
                if (item == null)
                    return null;
                item = item.GetType().GetProperty(name).GetValue(item, null);
            }
            return item;
        }

        private static object ConvertValue(object value, GridPropertyInfo info, Type type)
        {
            // A stored boolean substitute ("Y", "N", null...) reads back as the bool it stands for.
            if (info.TrueSubstitutes != null && (Nullable.GetUnderlyingType(type) ?? type) == typeof(bool))
                return info.TrueSubstitutes.Contains(value) ? true : info.FalseSubstitutes.Contains(value) ? (object)false : null;
            return value.ChangeType(type);
        }

        private class FluentMapperConfiguration : IFluentMapperConfiguration, IFluentORMIntegrationConfiguration
        {
            public IFluentORMIntegrationConfiguration StartORMIntegration<T>() where T : class, IORMIntegration, new()
            {
                return StartORMIntegration(() => new T());
            }

            public IFluentORMIntegrationConfiguration StartORMIntegration<T>(Func<T> factory) where T : class, IORMIntegration
            {
                ORMIntegrationFactory = factory;
                return this;
            }
        }
    }

    public interface IFluentMapperConfiguration
    {
        IFluentORMIntegrationConfiguration StartORMIntegration<T>() where T : class, IORMIntegration, new();
        IFluentORMIntegrationConfiguration StartORMIntegration<T>(Func<T> factory) where T : class, IORMIntegration;
    }

    /// <summary>
    /// What StartORMIntegration returns; it has nothing more to configure.
    /// </summary>
    public interface IFluentORMIntegrationConfiguration
    {
    }
}
