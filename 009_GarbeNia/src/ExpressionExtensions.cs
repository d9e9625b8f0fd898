/*
 * Lets any expression tree swap every node of type TNode for what a replacer returns; all three
 * methods hand the work to ExpressionReplacer<TNode> and differ only in how the result is typed.
 */
using System;
using System.Linq.Expressions;

internal static class ExpressionExtensions
  {
    public static Expression Replace<TNode>(this Expression expression, Func<TNode, Expression> replacer) where TNode : Expression
    {
      return ExpressionReplacer<TNode>.Apply(expression, replacer);
    }

    public static TExpression ReplaceAndCast<TNode, TExpression>(this TExpression expression, Func<TNode, Expression> replacer) where TNode : Expression where TExpression : Expression
    {
      // The cast throws InvalidCastException if the replacer turns the root into a node of another
      // type.
      return (TExpression) ExpressionReplacer<TNode>.Apply(expression, replacer);
    }

    public static Expression<TDelegate> ReplaceTyped<TNode, TDelegate>(this Expression<TDelegate> expression, Func<TNode, Expression> replacer) where TNode : Expression
    {
      return ExpressionReplacer<TNode>.ApplyTyped<TDelegate>(expression, replacer);
    }
  }
