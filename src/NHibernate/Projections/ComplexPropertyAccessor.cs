/*
 * Provides write-only NHibernate property access by reflection, including dotted paths such as
 * "Customer.Address.City". A path resolves to a chain of ComplexSetter objects, one per segment,
 * each holding its next link in InnerSetter. Setting a value walks the chain: each intermediate
 * object is read from the target, or created when it is null, then receives the rest of the path
 * and is written back. Property lookup searches the declared type, then its base types, then its
 * interfaces. Getters are not provided.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using NHibernate;
using NHibernate.Properties;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    [Serializable]
    public class ComplexPropertyAccessor : IPropertyAccessor
    {
        [Serializable]
        public sealed class ComplexSetter : ISetter
        {
            private readonly Type _clazz;
            private readonly PropertyInfo _property;
            private readonly string _propertyName;
            /// <summary>
            /// Next setter in the chain, applied to the object held by this property; null on the
            /// last segment.
            /// </summary>
            private ComplexSetter _innerSetter;


            public ComplexSetter(Type clazz, PropertyInfo property, string propertyName, ComplexSetter innerSetter = null)
            {
                _clazz = clazz;
                _property = property;
                _propertyName = propertyName;
                _innerSetter = innerSetter;
            }

            public PropertyInfo Property
            {
                get { return _property; }
            }

            public void Set(object target, object value)
            {
                try
                {
                    if (_innerSetter != null)
                    {
                        // The intermediate object is created from the type the inner property was
                        // found on when the current value is null.
                        object tempValue = _property.GetValue(target, new object[0])
                                           ?? ObjectFactory.Create(_innerSetter._clazz);
                        _innerSetter.Set(tempValue, value);
                        // Writing the intermediate object back keeps the change when the property
                        // holds a value type, because tempValue is a boxed copy.
                        value = tempValue;
                    }
                    _property.SetValue(target, value, new object[0]);
                }
                catch (ArgumentException ae)
                {
                    // The message depends on whether the value already had the property's type,
                    // separating a type mismatch from other reflection argument errors.
                    if (_property.PropertyType.IsInstanceOfType(value))
                    {
                        throw new PropertyAccessException(ae, "ArgumentException while setting the property value by reflection",
                                                          true, _clazz, _propertyName);
                    }
                    else
                    {
                        var message = string.Format("The type {0} can not be assigned to a property of type {1}", value.GetType(),
                                              _property.PropertyType);
                        throw new PropertyAccessException(ae, message, true, _clazz, _propertyName);
                    }
                }
                catch (Exception e)
                {
                    // A PropertyAccessException from an inner setter is caught here too and
                    // wrapped again, naming this outer property.
                    throw new PropertyAccessException(e, "could not set a property value by reflection", true, _clazz, _propertyName);
                }
            }

            public string PropertyName
            {
                get { return _property.Name; }
            }

            public MethodInfo Method
            {
                // Setters are used only through Set, so no setter method is exposed.
                get { throw new NotSupportedException(); }
            }

            public ComplexSetter InnerSetter
            {
                get { return _innerSetter; }
                set { _innerSetter = value; }
            }
        }

        #region Implementation of IPropertyAccessor

        public IGetter GetGetter(Type theClass, string propertyName)
        {
            // Only setters are supported; asking this accessor for a getter always throws.
            throw new NotSupportedException();
        }

        public ISetter GetSetter(Type type, string propertyName)
        {
            ComplexSetter setter = GetSetterOrNull(type, propertyName);
            if (setter == null) throw new PropertyNotFoundException(type, propertyName, "setter");
            return setter;
        }

        public bool CanAccessThroughReflectionOptimizer
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        private static ComplexSetter GetSetterOrNull(Type type, string propertyName)
        {
            if (type == typeof (object) || type == null)
            {
                return null;
            }

            // For "Customer.Address.City" on Order: the Customer setter is found on Order, Address
            // on Customer's property type, City on Address's type, and each is appended to the end
            // of the chain.
            if (propertyName.Contains("."))
            {
                string[] innerProperties = propertyName.Split('.');

                if (innerProperties.Length == 0 || innerProperties[0] == string.Empty)
                    return null;

                ComplexSetter parentSetter = GetSetterOrNull(type, innerProperties[0]);
                if (parentSetter == null)
                    return null;

                ComplexSetter innerSetter = null;
                for (var i = 1; i < innerProperties.Length; i++)
                {
                    Type complexPropertyType = innerSetter == null
                                                   ? parentSetter.Property.PropertyType
                                                   : innerSetter.Property.PropertyType;
                    innerSetter = GetSetterOrNull(complexPropertyType, innerProperties[i]);
                    if (innerSetter == null)
                        return null;
                    // Appends at the end of the chain, so segment order matches path order.
                    SetInnerSetter(parentSetter, innerSetter);
                }
                return parentSetter;
            }

            // DeclaredOnly limits each lookup to one type, which is why base types and interfaces
            // are searched by the recursion below.
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                 BindingFlags.DeclaredOnly;
            if (type.IsValueType)
            {
                flags |= BindingFlags.IgnoreCase;
            }
            PropertyInfo property = type.GetProperty(propertyName, flags);
            // A read-only property found here is passed over, and the search continues up the
            // hierarchy.
            if (property != null && property.CanWrite)
            {
                return new ComplexSetter(type, property, propertyName);
            }

            ComplexSetter setter = GetSetterOrNull(type.BaseType, propertyName);
            if (setter == null)
            {
                Type[] interfaces = type.GetInterfaces();
                // Interfaces are tried one by one until a setter is found.
                for (int i = 0; setter == null && i < interfaces.Length; setter = GetSetterOrNull(interfaces[i], propertyName), i++)
                {
                }
            }
            return setter;
        }

        private static void SetInnerSetter(ComplexSetter parentSetter, ComplexSetter innerSetter)
        {
            if (parentSetter.InnerSetter == null)
            {
                parentSetter.InnerSetter = innerSetter;
                return;
            }
            SetInnerSetter(parentSetter.InnerSetter, innerSetter);
        }
    }
}
