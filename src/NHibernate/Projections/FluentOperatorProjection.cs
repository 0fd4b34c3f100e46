/*
 * Builds one aggregate query over an arithmetic expression of two columns of a query's root
 * entity. The constructor stores the expression as SQL text with {alias} placeholders. An
 * aggregate method such as Sum then wraps that text in the SQL function, adds a cast or an alias,
 * installs it as an SqlProjection on the query's root criteria and returns a future value for that
 * criteria.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    public class FluentOperatorProjection : OperatorProjection
    {
        /// <summary>
        /// Used both in the SQL text and as the SqlProjection column alias, so the two must match.
        /// </summary>
        private const string ResultAlias = "customAggregateResult";
        private string _sqlString;
        private readonly IQueryOver _queryOver;

        public FluentOperatorProjection(IQueryOver queryOver, ArithmeticOperator op, string left, string right, IType returnType)
            : base(op.GetStringValue(), returnType)
        {
            _queryOver = queryOver;
            // Doubled braces emit a literal {alias}, which NHibernate's SqlProjection replaces
            // with the root alias; Price, Multiply and Quantity give {alias}.Price *
            // {alias}.Quantity.
            _sqlString = string.Format("{{alias}}.{0} {1} {{alias}}.{2}", left, op.GetStringValue(), right);
        }

        public override string[] AllowedOperators
        {
            get { return new[] { "+", "-", "*", "/", "%", "&", "|", "^" }; }
        }

        private IFutureValue<TResult> BuildProjection<TResult>(string aggregateMethod)
        {
            // 'sum(p.SecondaryIdentifierCode + p.SecondaryIdentifierCode)'
            _sqlString = string.Format("{0}({1})", aggregateMethod, _sqlString);

            // NHibernate can't figure out the type of a projection
            // that uses SqlProjection, so we have
            // to explicitly cast the result as the alias's type.
            _sqlString = CastToReturnType(_sqlString, GetTypes(null, null)[0]);

            // Replaces any projection the root criteria had, so the query returns this single
            // aggregate column.
            _queryOver.RootCriteria.SetProjection(
                global::NHibernate.Criterion.Projections.SqlProjection(_sqlString,
                    new[] { ResultAlias },
                    GetTypes(null, null)));

            // need this to get nhib to convert value to Result type
            return _queryOver.RootCriteria.FutureValue<TResult>();
        }

        // cast it to the type the expression is expected to return.
        private static string CastToReturnType(string sqlString, IType dbtype)
        {
            // decimals fail when they don't have precision and scale
            if (Equals(dbtype, NHibernateUtil.Decimal))
            {
                // Produces the decimal type's name followed by (19, 5), giving the cast a
                // precision of 19 and a scale of 5.
                string decimalType = string.Format("{0}(19, 5)", dbtype.Name);


                return string.Format("cast({0} as {1}) as {2}", sqlString, decimalType, ResultAlias);
            }

            // Non-decimal types get only the alias, for example sum({alias}.Price *
            // {alias}.Quantity) as customAggregateResult.
            return string.Format("{0} as {1}", sqlString, ResultAlias);
        }

        /// <summary>
        /// The parameterless aggregates return an untyped future value; the generic forms let
        /// NHibernate convert the result to TResult.
        /// </summary>
        public IFutureValue<object> Sum()
        {
            return Sum<object>();
        }

        public IFutureValue<TResult> Sum<TResult>()
        {
            return BuildProjection<TResult>("sum");
        }

        public IFutureValue<object> Count()
        {
            return Count<object>();
        }

        public IFutureValue<TResult> Count<TResult>()
        {
            return BuildProjection<TResult>("count");
        }

        public IFutureValue<object> Average()
        {
            return Average<object>();
        }

        public IFutureValue<TResult> Average<TResult>()
        {
            return BuildProjection<TResult>("avg");
        }

        public IFutureValue<object> Min()
        {
            return Min<object>();
        }

        public IFutureValue<TResult> Min<TResult>()
        {
            return BuildProjection<TResult>("min");
        }

        public IFutureValue<object> Max()
        {
            return Max<object>();
        }

        public IFutureValue<TResult> Max<TResult>()
        {
            return BuildProjection<TResult>("max");
        }
    }
}
