/*
 * Works in two passes. Nominator walks the tree bottom-up and records every node whose subtree
 * holds no parameter. Evaluator then walks top-down and replaces the first recorded node it
 * reaches with a constant of its compiled value, so only the largest such subtrees are evaluated.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace TelerikMvcGridCustomBindingHelper.Util
{
    /// <summary>
    /// Evaluates every subtree that does not depend on a lambda parameter, so captured variables
    /// become constants holding their current values.
    /// </summary>
    public static class SubtreeEvaluator
    {
        public static Expression PartialEval(Expression expression)
        {
            var nominator = new Nominator();
            nominator.Visit(expression);
            return new Evaluator(nominator.Candidates).Visit(expression);
        }

        /// <summary>
        /// Marks the largest subtrees that hold no parameter.
        /// </summary>
        private class Nominator : ExpressionVisitor
        {
            internal readonly HashSet<Expression> Candidates = new HashSet<Expression>();
            private bool _cannotBeEvaluated;

            public override Expression Visit(Expression expression)
            {
                if (expression == null)
                    return null;

                // The flag is saved and cleared so each node is judged only by its own children.
                // OR-ing the saved value back afterwards passes a parameter found here up to the
                // parent.
                var saved = _cannotBeEvaluated;
                _cannotBeEvaluated = false;
                base.Visit(expression);
                if (!_cannotBeEvaluated)
                {
                    // A parameter is never a candidate and marks every ancestor as unevaluable.
                    // For x => x.Price > limit, the read of limit becomes a candidate, while
                    // x.Price and the comparison do not.
                    if (expression.NodeType == ExpressionType.Parameter)
                        _cannotBeEvaluated = true;
                    else
                        Candidates.Add(expression);
                }
                _cannotBeEvaluated |= saved;
                return expression;
            }
        }

        private class Evaluator : ExpressionVisitor
        {
            private readonly HashSet<Expression> _candidates;

            internal Evaluator(HashSet<Expression> candidates)
            {
                _candidates = candidates;
            }

            public override Expression Visit(Expression expression)
            {
                if (expression == null || !_candidates.Contains(expression))
                    return base.Visit(expression);
                // A constant is already its own value, so it is kept rather than recompiled.
                if (expression.NodeType == ExpressionType.Constant)
                    return expression;

                var value = Expression.Lambda(expression).Compile().DynamicInvoke();
                return Expression.Constant(value, expression.Type);
            }
        }
    }
}
