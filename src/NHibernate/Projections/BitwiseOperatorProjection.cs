/*
 * Operator projection built from a BitwiseOperator: it passes the enum's symbol to the base
 * constructor and permits only the &, | and ^ operators.
 */
using NHibernate.Criterion;
using NHibernate.Type;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    public class BitwiseOperatorProjection : OperatorProjection
    {
        public BitwiseOperatorProjection(BitwiseOperator op, IType returnType, params IProjection[] args)
            : base(op.GetStringValue(), returnType, args) { }

        public override string[] AllowedOperators
        {
            get { return new[] {"&", "|", "^"}; }
        }
    }
}
