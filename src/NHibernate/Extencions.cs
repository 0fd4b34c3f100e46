/*
 * Adds extension methods that connect the grid helper to NHibernate: aggregate shortcuts over a
 * QueryOver, entry points that start the ORM integration, projection builders, criteria lookup for
 * association aliases, and a translator that turns a lambda expression tree into an SQL fragment
 * string. The aggregate overloads without a return type forward null to the overload that takes
 * one, which builds an ExpressionProjectionHelper and asks it for the aggregate. ToSqlString
 * recurses through the tree node by node, after first asking the private ConditionalVisitor
 * whether any comparison or and-node appears anywhere below. The class holds no fields of its own,
 * and each translation and each visitor is built fresh.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Type;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration;
using TelerikMvcGridCustomBindingHelper.NHibernate.Projections;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;
using TelerikMvcGridCustomBindingHelper.Projections;
using TelerikMvcGridCustomBindingHelper.Util;
using IQueryOver = NHibernate.IQueryOver;
using Expression = System.Linq.Expressions.Expression;

namespace TelerikMvcGridCustomBindingHelper.NHibernate
{

    /// <summary />
    public static class Extencions
    {
        /// <summary />
        public static ExpressionProjectionHelper Aggregate<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, object>> expression, IType returnType = null)
        {
            // The helper keeps the query, the expression and the return type, with a null return
            // type passed on as is; the caller then picks the aggregate from the returned helper.
            return new ExpressionProjectionHelper(queryover, expression, returnType);
        }
        /// <summary />
        public static IFutureValue<object> Sum<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression)
        {
            // Passing null as the return type leaves the choice of result type to
            // ExpressionProjectionHelper; Count, Average, Min and Max below follow the same
            // two-overload pattern.
            return queryover.Sum(expression, null);
        }

        /// <summary />
        public static IFutureValue<object> Sum<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression, IType returnType)
        {
            // The result is an NHibernate future, so the aggregate is read through its Value
            // rather than being returned here as a number.
            return new ExpressionProjectionHelper(queryover, expression, returnType).Sum();
        }

        /// <summary />
        public static IFutureValue<object> Count<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, bool>> expression)
        {
            // Count takes a bool predicate rather than a value selector, so its expression is a
            // condition such as x => x.Price > 10.
            return queryover.Count(expression, null);
        }
        /// <summary />
        public static IFutureValue<object> Count<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, bool>> expression, IType returnType)
        {
            return new ExpressionProjectionHelper(queryover, expression, returnType).Count();
        }

        /// <summary />
        public static IFutureValue<object> Average<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression)
        {
            // A null return type is forwarded the same way as for Sum.
            return queryover.Average(expression, null);
        }
        /// <summary />
        public static IFutureValue<object> Average<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression, IType returnType)
        {
            return new ExpressionProjectionHelper(queryover, expression, returnType).Average();
        }

        /// <summary />
        public static IFutureValue<object> Min<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression)
        {
            return queryover.Min(expression, null);
        }

        /// <summary />
        public static IFutureValue<object> Min<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression, IType returnType)
        {
            return new ExpressionProjectionHelper(queryover, expression, returnType).Min();
        }

        /// <summary />
        public static IFutureValue<object> Max<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression)
        {
            return queryover.Max(expression, null);
        }
        /// <summary />
        public static IFutureValue<object> Max<T>(this global::NHibernate.IQueryOver<T> queryover, Expression<Func<T, decimal?>> expression, IType returnType)
        {
            return new ExpressionProjectionHelper(queryover, expression, returnType).Max();
        }


        /// <summary />
        public static IFluentORMIntegrationConfiguration StartNHibernateIntegration<TNHibernateIntegration>(this IFluentMapperConfiguration configuration)
            where TNHibernateIntegration : class, INHibernateIntegration, new()
        {
            // The integration is started on the static GridModelMapper.Configuration, and the
            // new() constraint lets it construct TNHibernateIntegration without arguments.
            return GridModelMapper.Configuration.StartORMIntegration<TNHibernateIntegration>();
        }

        /// <summary />
        public static IFluentORMIntegrationConfiguration StartNHibernateIntegration(this IFluentMapperConfiguration configuration, ISessionFactory sessionFactory)
        {
            // The factory is checked for null before anything is registered, and the lambda defers
            // building NHibernateIntegration until the configuration invokes it.
            Contract.Expect<ISessionFactory>(() => sessionFactory).IsNotNull();
            return GridModelMapper.Configuration.StartORMIntegration<NHibernateIntegration>(() => new NHibernateIntegration(sessionFactory));
        }

        /// <summary />
        public static IProjectionExpression<TSource> Project<TSource>(this global::NHibernate.IQueryOver<TSource, TSource> source, Action<ProjectionsOptions<TSource>> options = null) where TSource : class
        {
            // With no callback, the projection gets null options. Otherwise a fresh options object
            // is created and filled by the caller's callback before the projection is built, so
            // the callback runs once, synchronously, inside this call.
            if (options != null)
            {
                var opt = new ProjectionsOptionsImpl<TSource>();
                options(opt);
                return new ProjectionExpression<TSource>(source, opt);
            }
            return new ProjectionExpression<TSource>(source, null);
        }
        /// <summary />
        internal static IProjectionExpression<TSource> Project<TSource>(this global::NHibernate.IQueryOver<TSource, TSource> source, ProjectionsOptionsImpl<TSource> options) where TSource : class
        {
            // Internal callers that already hold a filled options object skip the callback step.
            return new ProjectionExpression<TSource>(source, options);
        }

        /// <summary />
        internal static ICriteria CreateCriteria(this IQueryOver queryOver, Alias alias)
        {
            // Existing criteria are searched in a fixed order: by association path, then by an
            // alias equal to that path, then by the alias's own name. The first hit is reused, so
            // repeated calls for the same association return the same criteria instead of creating
            // another.
            var criteria = queryOver.RootCriteria.GetCriteriaByPath(alias.AssociationPath);
            criteria = criteria ?? queryOver.RootCriteria.GetCriteriaByAlias(alias.AssociationPath);
            criteria = criteria ?? queryOver.RootCriteria.GetCriteriaByAlias(alias.TheAlias);
            // A nested path needs the join of its parent path first, and takes the generated alias,
            // because NHibernate reads only the first segment of a property path as an alias.
            if (criteria == null && alias.AssociationPath.Contains('.'))
            {
                // The criteria for the alias that Generator.GetCriteriaAliasFor gives for the full
                // path is set up first, and only then is the nested path itself created under
                // alias.TheAlias.
                queryOver.CreateCriteria(Generator.GetCriteriaAliasFor(alias.AssociationPath));
                criteria = queryOver.RootCriteria.CreateCriteria(alias.AssociationPath, alias.TheAlias);
            }
            // A path with no match that reaches this point is created with the path as its own
            // alias. For Customer, the criteria alias is Customer, and a later lookup by path or
            // by alias finds it.
            criteria = criteria ?? queryOver.RootCriteria.CreateCriteria(alias.AssociationPath, alias.AssociationPath);
            return criteria;
        }
        /// <summary />
        public static string ToSqlString(this Expression expression, bool isConditionalExpression = false)
        {
            // The tree is checked for null before any node is read.
            Guard.IsNotNull(() => expression);
            isConditionalExpression = isConditionalExpression || expression.IsConditionalExpression();
            // Each case returns the text for one node and recurses into its children; a node type
            // not listed falls to the default case and throws.
            switch (expression.NodeType)
            {
                //Aritmeticals
                case ExpressionType.Add:
                    {
                        var ex = (BinaryExpression)expression;
                        // Each operation is parenthesized so the tree's grouping survives, left
                        // operand first.
                        return string.Format("({0} + {1})",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                // Worked through, x => x.Price - x.Discount * 2 gives (P - (D * 2)), where P and D
                // are the texts produced for the two members; the multiply is nested because it is
                // the right child.
                case ExpressionType.Subtract:
                    {
                        var ex = (BinaryExpression)expression;
                        return string.Format("({0} - {1})",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                case ExpressionType.Multiply:
                    {
                        var ex = (BinaryExpression)expression;
                        return string.Format("({0} * {1})",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                case ExpressionType.Divide:
                    {
                        var ex = (BinaryExpression)expression;
                        return string.Format("({0} / {1})",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }

                //Comparations
                case ExpressionType.GreaterThan:
                    {
                        // Comparisons carry no parentheses of their own. For x.A > 1 && x.B < 5
                        // the text is P > 1 and Q < 5, which reads as intended because SQL binds
                        // comparisons tighter than and.
                        var ex = (BinaryExpression)expression;
                        return string.Format("{0} > {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                case ExpressionType.GreaterThanOrEqual:
                    {
                        var ex = (BinaryExpression)expression;
                        return string.Format("{0} >= {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                case ExpressionType.LessThan:
                    {
                        var ex = (BinaryExpression)expression;
                        return string.Format("{0} < {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                case ExpressionType.LessThanOrEqual:
                    {
                        var ex = (BinaryExpression)expression;
                        return string.Format("{0} <= {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }
                // A comparison with null becomes an IS NULL or IS NOT NULL test.
                case ExpressionType.Equal:
                    {
                        var ex = (BinaryExpression)expression;
                        // The right side is translated first so its text can pick the operator.
                        // Only a null constant produces the bare word null; a string constant
                        // "null" comes out quoted as 'null' and still uses =.
                        var right = ex.Right.ToSqlString(isConditionalExpression);
                        return string.Format(right == "null" ? "{0} is {1}" : "{0} = {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                right);
                    }
                case ExpressionType.NotEqual:
                    {
                        var ex = (BinaryExpression)expression;
                        var right = ex.Right.ToSqlString(isConditionalExpression);
                        // Same test as Equal: x.A != null becomes P is not null, and anything else
                        // uses <>.
                        return string.Format(right == "null" ? "{0} is not {1}" : "{0} <> {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                right);
                    }
                case ExpressionType.AndAlso:
                    {
                        // AndAlso is the only logical operator handled here; OrElse, Not and other
                        // logical nodes reach the default case and throw.
                        var ex = (BinaryExpression)expression;
                        return string.Format("{0} and {1}",
                                                ex.Left.ToSqlString(isConditionalExpression),
                                                ex.Right.ToSqlString(isConditionalExpression));
                    }

                // String constants get single quotes with embedded quotes doubled, so O'Brien
                // becomes 'O''Brien'. A null constant is null. Other constants use their
                // culture-invariant text, so 2.5 stays 2.5 under any culture.
                case ExpressionType.Constant:
                    var constant = (ConstantExpression)expression;
                    if (constant.Value == null)
                        return "null";
                    if (constant.Type == typeof(string))
                        return string.Format("'{0}'", constant.Value.ToString().Replace("'", "''"));
                    else
                        return Convert.ToString(constant.Value, CultureInfo.InvariantCulture);

                case ExpressionType.Lambda:
                    // Only the body is translated, and the lambda's parameters produce no text.
                    var lambda = (LambdaExpression)expression;
                    return lambda.Body.ToSqlString(isConditionalExpression);

                case ExpressionType.MemberAccess:
                    // The member chain is handed to PropertyPathVisitor, and the first entry in
                    // its Properties is wrapped in literal braces, since the doubled braces in the
                    // format string escape to single ones. An empty Properties makes ElementAt
                    // throw.
                    var visitor = new PropertyPathVisitor();
                    visitor.Visit(expression);
                    var property = visitor.Properties.ElementAt(0);
                    return string.Format("{{{0}}}", property);

                case ExpressionType.Convert:
                    // A Convert node is skipped and only its operand is translated. A lambda typed
                    // to return object wraps a value-type member in such a node, so x =>
                    // (object)x.Price still yields the member text.
                    var convert = (UnaryExpression)expression;
                    return convert.Operand.ToSqlString(isConditionalExpression);
                default:
                    // The message names the node's runtime class followed by its node type; for a
                    // method call, it ends in Call.
                    throw new NotSupportedException(string.Format("{0} {1}", expression.GetType(), expression.NodeType));
            }
        }

        /// <summary>
        /// Walks a whole tree and records whether any comparison or AndAlso node appears at any
        /// depth. The flag only ever goes from false to true, so one instance answers for one walk.
        /// </summary>
        private class ConditionalVisitor : ExpressionVisitor
        {
            public bool HasCondition { get; private set; }
            public override Expression Visit(Expression expression)
            {
                // A null node goes straight to the base visitor, which returns it, so its NodeType
                // is never read.
                if (expression == null)
                    return base.Visit(expression);
                // Only the six comparison cases and AndAlso set the flag; every other listed case
                // and the default case leave it unchanged.
                switch (expression.NodeType)
                {
                    case ExpressionType.GreaterThan:
                        HasCondition = true;
                        break;
                    case ExpressionType.GreaterThanOrEqual:
                        HasCondition = true;
                        break;
                    case ExpressionType.LessThan:
                        HasCondition = true;
                        break;
                    case ExpressionType.LessThanOrEqual:
                        HasCondition = true;
                        break;
                    case ExpressionType.Equal:
                        HasCondition = true;
                        break;
                    case ExpressionType.NotEqual:
                        HasCondition = true;
                        break;
                    case ExpressionType.AndAlso:
                        HasCondition = true;
                        break;
                    case ExpressionType.LeftShift:
                        break;
                    case ExpressionType.Lambda:
                        break;
                    case ExpressionType.Invoke:
                        break;
                    case ExpressionType.ExclusiveOr:
                        break;
                    default:
                        break;
                }
                // Calling the base visitor here is what descends into child nodes, so a comparison
                // nested inside arithmetic or inside a lambda body is still found.
                return base.Visit(expression);
            }
        }
        private static bool IsConditionalExpression(this Expression expression)
        {
            // A new visitor per call keeps the flag from carrying over between translations.
            var visitor = new ConditionalVisitor();
            visitor.Visit(expression);
            return visitor.HasCondition;
        }


    }
}
