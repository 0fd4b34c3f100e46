using System;
using System.Linq.Expressions;

namespace TelerikMvcGridCustomBindingHelper.Util
{
    /// <summary>
    /// Argument checks that throw when a condition is not met.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws ArgumentNullException, named after the checked member, when the value is null.
        /// </summary>
        public static void IsNotNull<T>(Expression<Func<T>> reference, string message = null)
        {
            if (reference.Compile().Invoke() == null)
                throw new ArgumentNullException(Reflector.GetMemberName(reference), message);
        }

        public static GuardCondition If(bool condition)
        {
            return new GuardCondition(condition);
        }

        public class GuardCondition
        {
            private readonly bool _condition;

            internal GuardCondition(bool condition)
            {
                _condition = condition;
            }

            /// <summary>
            /// When the condition holds, throws a TException built with the given constructor arguments.
            /// </summary>
            public void Throw<TException>(params object[] args) where TException : Exception
            {
                if (_condition)
                    throw (TException)Activator.CreateInstance(typeof(TException), args);
            }
        }
    }
}
