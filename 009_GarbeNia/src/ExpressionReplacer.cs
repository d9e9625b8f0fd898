/*
 * Walks an expression tree and substitutes each node of type TNode with the replacer's result,
 * letting ExpressionVisitor rebuild the parents so the rest of the tree is kept.
 */
using System;
using System.Linq.Expressions;

internal class ExpressionReplacer<TNode> : ExpressionVisitor where TNode : Expression
  {
    private readonly Func<TNode, Expression> replacer;

    public ExpressionReplacer(Func<TNode, Expression> replacer)
    {
      this.replacer = replacer;
    }

    public override Expression Visit(Expression node)
    {
      if (node is TNode)
      {
        if (this.replacer != null)
          node = this.replacer(node as TNode);
      }
      // The replacement is visited next, so its children are still checked against TNode while its
      // own root is not matched again.
      return base.Visit(node);
    }

    public static Expression Apply(Expression expression, Func<TNode, Expression> replacer)
    {
      return new ExpressionReplacer<TNode>(replacer).Visit(expression);
    }

    public static Expression<TDelegate> ApplyTyped<TDelegate>(Expression<TDelegate> expression, Func<TNode, Expression> replacer)
    {
      return (Expression<TDelegate>) new ExpressionReplacer<TNode>(replacer).Visit(expression);
    }
  }
