/*
 * Turns a QueryOver aggregate call, written as an expression, into a function that runs the
 * matching Queryable aggregate over an IQueryable. TryConvert requires the body to be a method
 * call with two or three arguments. It takes the lambda found in the second argument by
 * PredicateConverterVisitor, then picks Sum, Count, Average, Min or Max by the called method's
 * name.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  public static class PredicateConverter
  {
    private static Expression InternalTryConvert<TEntity>(Expression exp)
    {
      var visitor = new PredicateConverterVisitor<TEntity>();

      // The argument is partially evaluated before visiting, so VisitConstant can pick up a lambda
      // that has become a constant value.
      Expression evaluated = SubtreeEvaluator.PartialEval(exp);
      visitor.Visit(evaluated);

      // The visitor found no lambda of either accepted shape, decimal? selector or bool predicate.
      if (visitor.Expression == null)
        throw new NotSupportedException(string.Format("The expression is not supported: {0} ", exp));

      return visitor.Expression;
    }

    public static Func<IQueryable<TEntity>, object> TryConvert<TEntity>(Expression<Func<IQueryOver<TEntity, TEntity>, IFutureValue<object>>> queryOverfunction)
    {
      Contract.Expect(() => queryOverfunction).IsNotNull().And(() => queryOverfunction.Body as MethodCallExpression).Throw(new ArgumentException("The Expression.Body must be of type MethodCallExpression.")).WhenViolate.IsNotNull();

      string error = string.Format("The expression is not supported: {0} ", queryOverfunction);

      var methodCallExpression = (MethodCallExpression)queryOverfunction.Body;
      // If the argument count is below 2 or above 3, the NotSupportedException built from error is
      // thrown.
      Contract.Expect(() => methodCallExpression.Arguments.Count).Throw(new NotSupportedException(error)).WhenViolate
                                                                 .IsGreatherThanOrEqual(2)
                                                                 .IsLessThanOrEqual(3);

      // Only the second argument is searched for the lambda.
      var expressionToMove = InternalTryConvert<TEntity>(methodCallExpression.Arguments[1]);

      var method = Reflector.GetMemberName(queryOverfunction);
      try
      {
        // Any name other than the five listed reaches the default branch.
        switch (method)
        {
          case "Sum":
            return entities => Queryable.Sum(entities, (Expression<Func<TEntity, decimal?>>)expressionToMove);
          case "Count":
            // Count takes the bool predicate; the other four cases take a decimal? selector. Each
            // cast runs whenever the returned function runs.
            return entities => Queryable.Count(entities, (Expression<Func<TEntity, bool>>)expressionToMove);
          case "Average":
            return entities => Queryable.Average(entities, (Expression<Func<TEntity, decimal?>>)expressionToMove);
          case "Min":
            return entities => Queryable.Min(entities, (Expression<Func<TEntity, decimal?>>)expressionToMove);
          case "Max":
            return entities => Queryable.Max(entities, (Expression<Func<TEntity, decimal?>>)expressionToMove);
          default:
            throw new Exception();
        }
      }
      catch
      {
        // Whatever was thrown is replaced by a NotSupportedException carrying the whole expression
        // text.
        throw new NotSupportedException(error);
      }
    }

    /// <summary>
    /// Walks an expression tree and keeps the first lambda of an accepted shape that it meets in a
    /// unary operand, a lambda body or a constant value.
    /// </summary>
    private class PredicateConverterVisitor<TEntity> : ExpressionVisitor
    {
      public Expression Expression { get; private set; }

      protected override Expression VisitUnary(UnaryExpression node)
      {
        TryConvert(node.Operand);
        return base.VisitUnary(node);
      }
      protected override Expression VisitLambda<T>(Expression<T> node)
      {
        TryConvert(node.Body);
        return base.VisitLambda<T>(node);
      }
      private void TryConvert(Expression node)
      {
        // Because of ??, a lambda once found is never overwritten. The decimal? shape is tried
        // before the bool shape. A node of any other type adds nothing.
        Expression = Expression ?? node as Expression<Func<TEntity, decimal?>>;
        Expression = Expression ?? node as Expression<Func<TEntity, bool>>;
      }
      protected override Expression VisitConstant(ConstantExpression node)
      {
        // Constant values that are not expressions pass null and leave Expression unchanged.
        TryConvert(node.Value as Expression);
        return base.VisitConstant(node);
      }
    }
  }
}
