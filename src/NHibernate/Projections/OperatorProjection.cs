/*
 * Base for projections that combine several argument projections into one infix SQL expression
 * with its own column alias. A subclass supplies the operators it allows, and the constructor
 * rejects any other. The result is neither grouped nor aggregate, and it passes on the parameter
 * values of all its arguments.
 */
using System;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.SqlCommand;
using NHibernate.Type;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    /// <summary>
    /// Projection that joins its argument projections with an operator, "(arg1 op arg2 ...)", typed
    /// returnType. The operator must be one of AllowedOperators.
    /// </summary>
    [Serializable]
    public abstract class OperatorProjection : SimpleProjection
    {
        private readonly string _op;
        private readonly IType _returnType;
        private readonly IProjection[] _args;

        protected OperatorProjection(string op, IType returnType, params IProjection[] args)
        {
            // AllowedOperators is read from the base constructor, so a subclass override runs
            // before the subclass's constructor body and must not rely on fields set there.
            if (!AllowedOperators.Contains(op))
                throw new ArgumentOutOfRangeException("op", op, string.Format("The operator is not one of: {0}", string.Join(" ", AllowedOperators)));
            _op = op;
            _returnType = returnType;
            _args = args;
        }

        /// <summary>
        /// The operators this projection accepts.
        /// </summary>
        public abstract string[] AllowedOperators { get; }

        public override bool IsGrouped
        {
            get { return false; }
        }

        public override bool IsAggregate
        {
            get { return false; }
        }

        public override SqlString ToSqlString(ICriteria criteria, int position, ICriteriaQuery criteriaQuery)
        {
            var builder = new SqlStringBuilder().Add("(");
            // With op "+" and arguments a, b, c, the loop writes "(a + b + c) as " and then this
            // projection's first column alias.
            for (var i = 0; i < _args.Length; i++)
            {
                if (i > 0)
                    builder.Add(" " + _op + " ");
                builder.Add(SqlStringHelper.RemoveAsAliasesFromSql(_args[i].ToSqlString(criteria, position, criteriaQuery)));
            }
            return builder.Add(") as ").Add(GetColumnAliases(position, criteria, criteriaQuery)[0]).ToSqlString();
        }

        public override SqlString ToGroupSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            throw new InvalidOperationException("not a grouping projection");
        }

        public override IType[] GetTypes(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return new[] { _returnType };
        }

        public override TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            // The values are concatenated in argument order, which matches the order in which
            // ToSqlString writes the arguments' SQL.
            return _args.SelectMany(x => x.GetTypedValues(criteria, criteriaQuery)).ToArray();
        }
    }
}
