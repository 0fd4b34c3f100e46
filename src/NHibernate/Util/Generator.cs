using System;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Util
{
    /// <summary>
    /// This Class helps to create queries in NHibernate style, it will help with alias concept.
    /// </summary>
    public static class Generator
    {
        /// <summary>
        /// General static method to help generate a name for an alias
        /// based upon the association path or property name.
        /// </summary>
        /// <param name="associationPath">The property path.</param>
        public static Alias GetCriteriaAliasFor(string associationPath)
        {
            Contract.Expect(() => associationPath).IsNotNull().Meet(s => s.Contains("."));

            // associationPath must contain a dot, which the contract above enforces. Without one,
            // LastIndexOf returns -1 and Remove would throw. Example: "Customer.Address.City"
            // gives property "City" and path "Customer.Address".
            string property = associationPath.Substring(associationPath.LastIndexOf('.') + 1);
            string path = associationPath.Remove(associationPath.LastIndexOf('.'));
            // The whole path before the last dot goes into the alias, so different paths produce
            // different aliases. Example: "Customer.Address" gives "gen_Customer.Address", which
            // becomes "gen_CustomerAddress" once the dots are removed below.
            string newAlias = "gen_" + path;

            return new Alias(associationPath, newAlias.Replace(".", string.Empty), path, property);
        }

        /// <summary>
        /// The property path as a criteria reads it once its joins are made: a path through one
        /// association stays as it is, a nested one goes through the generated alias of its last join.
        /// Example: "Customer.Address.City" gives "gen_CustomerAddress.City".
        /// </summary>
        /// <param name="propertyPath">The property path.</param>
        public static string GetCriteriaPropertyFor(string propertyPath)
        {
            if (propertyPath.Split('.').Length < 3)
                return propertyPath;

            var alias = GetCriteriaAliasFor(propertyPath);
            return alias.TheAlias + "." + alias.Property;
        }
    }

    /// <summary>
    /// Class that represents a Alias.
    /// </summary>
    public class Alias
    {
        /// <summary>
        /// The alias.
        /// </summary>
        public readonly string TheAlias;
        /// <summary>
        /// Path to the association.
        /// </summary>
        public readonly string AssociationPath;
        /// <summary>
        /// Value.
        /// </summary>
        public readonly string SourceValue;
        /// <summary>
        /// Childreen property.
        /// </summary>
        public readonly string Property;

        /// <summary>
        /// Inicialize an instance of Alias.
        /// </summary>
        /// <param name="sourceValue">Source Value.</param>
        /// <param name="alias">Alias value.</param>
        /// <param name="associationPath">Association path.</param>
        /// <param name="property">Property.</param>
        public Alias(string sourceValue, string alias, string associationPath, string property)
        {
            this.SourceValue = sourceValue;
            this.TheAlias = alias;
            this.AssociationPath = associationPath;
            this.Property = property;
        }
    }
}
