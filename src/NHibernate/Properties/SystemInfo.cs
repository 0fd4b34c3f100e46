/*
 * Groups assembly metadata as compile-time string constants, which lets them be used as attribute
 * arguments.
 */
using System;
using System.Security.Cryptography;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Properties
{
    public class SystemInfo
    {
        /// <summary>
        /// Const values are copied into each assembly that reads them when it compiles, so a change
        /// here reaches those callers only after they are rebuilt.
        /// </summary>
        public const String Version = "1.0.15.000";
        public const String FileVersion = "1.0.15.000";
        public const String Trademark = "@ Jane Roe";
        public const String Copyright = "Copyright © Jane Roe - 2012";
        public const String Company = "Jane Roe - 2012";
        public const String Description = "TelerikMvcGridCustomBindingHelper.NHibernate";
        public const String Product = "TelerikMvcGridCustomBindingHelper.NHibernate";
        public const String Title = "TelerikMvcGridCustomBindingHelper.NHibernate";
        public const String Configuration = "";
        public const String Culture = "";
    }
}
