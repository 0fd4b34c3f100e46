using System;
using System.Collections;
using System.Reflection;
using NH = global::NHibernate;
using global::NHibernate.Properties;
using global::NHibernate.Transform;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    /// <summary>
    /// ComplexResultTransformer is a IResultTransformer that may
    /// be used to transform query results into an the appropriate .NET clr type.
    /// <para/>
    /// A result class must have a parameter-less constructor, or be a value type.<br/>
    /// Each alias is set through a complex (nested) property accessor,
    /// a basic property accessor or a field accessor.<br/>
    /// Allows flat or aggregated clusters.
    /// </summary>
    [Serializable]
    public class ComplexResultTransformer : IResultTransformer
    {
        /// <summary>
        /// Non-public members are included so private parameter-less constructors can also be used.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly Type _resultClass;
        private ISetter[] _setters;
        private readonly IPropertyAccessor _propertyAccessor;

        private readonly ConstructorInfo _constructor;

        /// <summary>
        /// Construct a ComplexResultTransformer.
        /// </summary>
        /// <param name="resultClass">The target class, must have a parameter-less constructor when it is a class.</param>
        /// <exception cref="ArgumentException">The target class has no parameter-less constructor.</exception>
        public ComplexResultTransformer(Type resultClass)
        {
            Guard.IsNotNull(() => resultClass, null);
            _resultClass = resultClass;
            // Value types have no declared parameter-less constructor, so a null result is
            // accepted for them and only classes are rejected.
            _constructor = resultClass.GetConstructor(Flags, null, Type.EmptyTypes, null);
            if (_constructor == null && _resultClass.IsClass)
            {
                throw new ArgumentException("The target class of a AliasToBeanResultTransformer need a parameter-less constructor", "resultClass");
            }
            // Accessors are tried in order: the nested-path accessor first, then the default
            // property accessor, then the field accessor.
            _propertyAccessor = new ChainedPropertyAccessor(
                new IPropertyAccessor[]
                    {
                        new ComplexPropertyAccessor(),
                        PropertyAccessorFactory.GetPropertyAccessor(null),
                        PropertyAccessorFactory.GetPropertyAccessor("field")
                    }
                );
        }

        /// <summary>
        /// Transform a single row of the query result
        /// </summary>
        /// <param name="tuple">array of object</param>
        /// <param name="aliases">List of a alias</param>
        /// <returns>array of object</returns>
        public object TransformTuple(object[] tuple, string[] aliases)
        {
            Guard.IsNotNull(() => aliases, null);
            try
            {
                // Setters are resolved once, from the aliases of the first row, and reused for
                // every later row. The alias order and count must therefore stay the same for the
                // lifetime of this instance.
                if (_setters == null)
                {
                    _setters = new ISetter[aliases.Length];
                    for (int i = 0; i < aliases.Length; i++)
                    {
                        string alias = aliases[i];
                        // A null alias leaves its setter null, so that column is skipped when rows
                        // are filled.
                        if (alias != null)
                        {
                            _setters[i] = _propertyAccessor.GetSetter(_resultClass, alias);
                        }
                    }
                }
                // Classes are built through the cached constructor; value types go through
                // ObjectFactory because they have no constructor to invoke.
                object result = _resultClass.IsClass ? _constructor.Invoke(null) : ObjectFactory.Create(_resultClass);
                for (int i = 0; i < aliases.Length; i++)
                {
                    if (_setters[i] != null)
                    {
                        // tuple must have at least as many items as aliases, or indexing throws.
                        _setters[i].Set(result, tuple[i]);
                    }
                }
                return result;
            }
            catch (NH.InstantiationException e)
            {
                throw new NH.HibernateException("Could not instantiate result class: " + _resultClass.FullName, e);
            }
            catch (MethodAccessException e)
            {
                throw new NH.HibernateException("Could not instantiate result class: " + _resultClass.FullName, e);
            }
        }

        /// <summary>
        /// Transformed the "to be transformed" list (here unchanged)
        /// </summary>
        /// <param name="collection">List of a object</param>
        /// <returns>List of the list</returns>
        public IList TransformList(IList collection)
        {
            // Rows are already converted one by one in TransformTuple, so the list is returned as
            // it is.
            return collection;
        }
    }
}
