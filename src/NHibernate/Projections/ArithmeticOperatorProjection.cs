using System;
using NH = global::NHibernate;
using global::NHibernate.Dialect;
using global::NHibernate.Type;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    /// <summary>
    /// Projection that represent an arithmetic operator.
    /// </summary>
    public class ArithmeticOperatorProjection : OperatorProjection
    {
        /// <summary>
        /// Contructor for create an instace.
        /// </summary>
        /// <param name="op">Type of operator.</param>
        /// <param name="returnType">Type of the return.</param>
        /// <param name="args">Arguments for use in the operation.</param>
        public ArithmeticOperatorProjection(SqlOperator op, IType returnType, params NH.Criterion.IProjection[] args)
            : base(op.GetStringValue(), returnType, args)
        {
        }

        /// <summary>
        /// Property that list all operators enabled by this class.
        /// </summary>
        public override string[] AllowedOperators
        {
            // The base class checks the operator string against this list, so a SqlOperator whose
            // string value is not one of these five is rejected. A new array is returned on each
            // read, so callers cannot alter the allowed set.
            get { return new[] { "+", "-", "*", "/", "%" }; }
        }
    }
}
