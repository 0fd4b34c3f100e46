/*
 * Exception for an NHibernate integration object that cannot be located or created, or that lacks
 * INHibernateIntegration; messages name the expected interface and, when an object is given, its
 * runtime type.
 */
namespace TelerikMvcGridCustomBindingHelper.NHibernate.Exceptions
{
    using System;
    using ORMIntegration = TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration;

    public class NHibernateIntegrationException : Exception
    {
        public NHibernateIntegrationException()
            : base(
                string.Format(
                    "Failed to locate or instatiate an NHibernate integration object, please verify your implementation, it has to implements the interface {0}.",
                    typeof(ORMIntegration.INHibernateIntegration)))
        {
        }

        public NHibernateIntegrationException(string message)
            : base(message)
        {
        }

        public NHibernateIntegrationException(global::TelerikMvcGridCustomBindingHelper.ORMIntegration.IORMIntegration nHibernatIntegrationObject)
            : base(GetMessage(nHibernatIntegrationObject))
        {
        }

        /// <summary>
        /// Calls GetType on the argument, so passing null throws NullReferenceException before the
        /// base constructor runs.
        /// </summary>
        private static string GetMessage(global::TelerikMvcGridCustomBindingHelper.ORMIntegration.IORMIntegration nHibernatIntegrationObject)
        {
            return string.Format(
                "The NHibernate integration object \"{0}\" has to implement the interface \"{1}\".",
                nHibernatIntegrationObject.GetType(),
                typeof(ORMIntegration.INHibernateIntegration));
        }
    }
}
