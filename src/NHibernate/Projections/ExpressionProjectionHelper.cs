/*
 * Builds single-value SQL aggregates (count, sum, avg, min, max) over a LINQ expression applied to
 * an existing QueryOver. Each public method passes its SQL function name to BuildProjection, which
 * turns the expression into SQL text, clones the query's root criteria and sets one aliased
 * projection on the clone. The result is an NHibernate future value, so the query runs only when a
 * value is read.
 */
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates;
using Expression = System.Linq.Expressions.Expression;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    public class ExpressionProjectionHelper
    {
        private const string ResultAlias = "expressionProjectionHelperResult";

        private readonly IQueryOver _queryOver;
        private readonly Expression _expression;
        private readonly IType _returnType;

        public ExpressionProjectionHelper(IQueryOver queryOver, Expression expression, IType returnType)
        {
            _queryOver = queryOver;
            // A null return type falls back to decimal, which suits sum and avg over numeric
            // columns.
            _returnType = returnType ?? NHibernateUtil.Decimal;
            _expression = expression;
        }

        private IFutureValue<TResult> BuildProjection<TResult>(string aggregateMethod)
        {
            string sqlExpression;

            var sExpression = _expression.ToSqlString();
            // Each aggregate runs on its own clone, so neither a count condition nor a projection
            // reaches the given query or another aggregate built on it.
            var criteria = CriteriaTransformer.Clone(_queryOver.RootCriteria);
            // For count, the expression becomes a WHERE condition and matching rows are counted,
            // instead of being the aggregate's argument. BetterSqlProjection adds the alias.
            if (aggregateMethod.Equals("count"))
            {
                var sqlCriterion = new BetterSqlCriterion(sExpression);
                criteria.Add(sqlCriterion);
                sqlExpression = "count(*)";
            }
            else
            {
                // If ToSqlString yields E, Sum builds "sum(E)" and Max builds "max(E)".
                sqlExpression = string.Format("{0}({1})", aggregateMethod, sExpression);
            }

            var aggregateProjection = new BetterSqlProjection(sqlExpression, ResultAlias, _returnType);

            criteria.SetProjection(aggregateProjection);

            // FutureValue defers execution; futures created together are sent in one batch when
            // any of their values is first read.
            return criteria.FutureValue<TResult>();
        }

        public IFutureValue<object> Count()
        {
            return Count<object>();
        }

        public IFutureValue<TResult> Count<TResult>()
        {
            return BuildProjection<TResult>("count");
        }

        public IFutureValue<object> Sum()
        {
            return Sum<object>();
        }

        public IFutureValue<TResult> Sum<TResult>()
        {
            return BuildProjection<TResult>("sum");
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
