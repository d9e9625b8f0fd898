/*
 * Extension entry points that each build a fresh ExpressionReplacer around the caller's delegate
 * and return what its Visit produces. ReplaceNodesAs and ReplaceLambdaNodes cast that result back
 * to the input's static type, so they throw InvalidCastException if the visited tree comes back as
 * a different node type.
 */
using System;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace
static class ExpressionExtensions
{
  public static Expression ReplaceNodes<TNode>(this Expression expression, Func<TNode, Expression> replacer)
    where TNode : Expression
  {
    return ExpressionReplacer<TNode>.Replace(expression, replacer);
  }

  public static TExpression ReplaceNodesAs<TNode,
    TExpression>(this TExpression expression, Func<TNode, Expression> replacer) where TNode : Expression where TExpression : Expression
  {
    return (TExpression) ExpressionReplacer<TNode>.Replace(expression, replacer);
  }

  public static Expression<TExpression> ReplaceLambdaNodes<TNode,
    TExpression>(this Expression<TExpression> expression, Func<TNode, Expression> replacer) where TNode : Expression
  {
    return ExpressionReplacer<TNode>.ReplaceLambda<TExpression>(expression, replacer);
  }
}

class ExpressionReplacer<TNode> : ExpressionVisitor where TNode : Expression

  /* ExpressionVisitor is an abstract visitor class.
   * definition: http://msdn.microsoft.com/en-us/library/bb361306.aspx
   * implementation: http://msdn.microsoft.com/en-us/library/bb882521.aspx
   * */
{
  public ExpressionReplacer(Func<TNode, Expression> replacer)
  {
    replaceFunc = replacer;
  }

  public static Expression Replace(Expression expression, Func<TNode, Expression> replacer)
  {
    return new ExpressionReplacer<TNode>(replacer).Visit(expression);
  }

  public static Expression<TExpression> ReplaceLambda<TExpression>(Expression<TExpression> expression, Func<TNode, Expression> replacer)
  {
    return (Expression<TExpression>) new ExpressionReplacer<TNode>(replacer).Visit(expression);
  }

  /// <summary>
  /// Set once in the constructor; each Replace or ReplaceLambda call creates its own instance, so
  /// no delegate is shared between visits.
  /// </summary>
  readonly Func<TNode, Expression> replaceFunc;
}
