/*
 * Fluent argument checks. Expect captures a member's name and current value, and each check either
 * returns a contract for chaining or throws. And starts a contract on another value, and Throw
 * sets the exception that later checks raise.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace TelerikMvcGridCustomBindingHelper.Util
{
    /// <summary>
    /// Fluent checks on a value: Contract.Expect(() => value).IsNotNull().Meet(v => ...). A check that
    /// fails throws the exception given to Throw(...).WhenViolate, or an ArgumentException named after
    /// the checked member.
    /// </summary>
    public static class Contract
    {
        public static IContract<T> Expect<T>(Expression<Func<T>> expression)
        {
            return new Contract<T>(expression, null);
        }
    }

    public interface IContract<T>
    {
        IContract<T> IsNotNull();
        IContract<T> Meet(Func<T, bool> predicate);
        IContract<T> IsGreatherThanOrEqual(T value);
        IContract<T> IsLessThanOrEqual(T value);
        IContract<T2> And<T2>(Expression<Func<T2>> expression);
        IContract<T> Throw(Exception exception);
        /// <summary>Reads as Throw(exception).WhenViolate.IsNotNull(): the checks that follow throw that exception.</summary>
        IContract<T> WhenViolate { get; }
    }

    internal class Contract<T> : IContract<T>
    {
        private readonly string _name;
        private readonly T _value;
        private readonly Exception _exception;

        internal Contract(Expression<Func<T>> expression, Exception exception)
        {
            _name = Reflector.GetMemberName(expression);
            // The expression is evaluated once here, so checks test the value as it was when
            // Expect or And was called, not any later change.
            _value = expression.Compile().Invoke();
            _exception = exception;
        }

        private IContract<T> Check(bool condition, Func<Exception> defaultException)
        {
            // A contract built with an exception throws that same instance for any failed check;
            // otherwise the default exception is built only on failure.
            if (!condition)
                throw _exception ?? defaultException();
            return this;
        }

        public IContract<T> IsNotNull()
        {
            return Check(_value != null, () => new ArgumentNullException(_name));
        }

        public IContract<T> Meet(Func<T, bool> predicate)
        {
            return Check(predicate(_value), () => new ArgumentException(string.Format("\"{0}\" does not meet its contract.", _name), _name));
        }

        public IContract<T> IsGreatherThanOrEqual(T value)
        {
            // Ordering uses Comparer<T>.Default. For Expect(() => count).IsGreatherThanOrEqual(1)
            // with count 0, Compare is negative, so an ArgumentOutOfRangeException names "count".
            return Check(Comparer<T>.Default.Compare(_value, value) >= 0, () => new ArgumentOutOfRangeException(_name, _value, null));
        }

        public IContract<T> IsLessThanOrEqual(T value)
        {
            return Check(Comparer<T>.Default.Compare(_value, value) <= 0, () => new ArgumentOutOfRangeException(_name, _value, null));
        }

        public IContract<T2> And<T2>(Expression<Func<T2>> expression)
        {
            // And drops any exception set by Throw, so checks on the new value fall back to the
            // default exceptions.
            return new Contract<T2>(expression, null);
        }

        public IContract<T> Throw(Exception exception)
        {
            // Throw returns a new contract on the same value, so only the checks chained after it
            // use that exception.
            return new Contract<T>(() => _value, exception);
        }

        public IContract<T> WhenViolate
        {
            get { return this; }
        }
    }
}
