/*
 * Rewrites expression trees by swapping each node of a chosen node type for whatever a callback
 * returns. The extension methods in ExpressionHelper hand the tree and callback to
 * ExpressionReplacer, which walks it; ReplaceNodesOf and ReplaceLambdaNodes cast the rewritten
 * root back to the caller's type.
 */
using System;
using System.Linq.Expressions;

internal static class ExpressionHelper
{
    public static Expression ReplaceNodes<TNode>(this Expression expression, Func<TNode, Expression> replacer) where TNode : Expression
    {
        return ExpressionReplacer<TNode>.Rewrite(expression, replacer);
    }

    public static TExpression ReplaceNodesOf<TNode, TExpression>(this TExpression expression, Func<TNode, Expression> replacer) where TNode : Expression where TExpression : Expression
    {
        // The cast throws if the replacer turns the root node into a different expression type.
        return (TExpression)ExpressionReplacer<TNode>.Rewrite(expression, replacer);
    }

    public static Expression<TDelegate> ReplaceLambdaNodes<TNode, TDelegate>(this Expression<TDelegate> expression, Func<TNode, Expression> replacer) where TNode : Expression
    {
        return ExpressionReplacer<TNode>.RewriteLambda(expression, replacer);
    }
}

internal class ExpressionReplacer<TNode> : ExpressionVisitor where TNode : Expression
{
    private readonly Func<TNode, Expression> replacer;

    public ExpressionReplacer(Func<TNode, Expression> replacer)
    {
        this.replacer = replacer;
    }

    public override Expression Visit(Expression node)
    {
        // With a null replacer nothing is swapped, so the tree comes back structurally unchanged.
        if (node is TNode matched && this.replacer != null)
        {
            node = this.replacer(matched);
        }

        // The replacement, not the original node, is what gets walked, so its child nodes are
        // matched and rewritten too.
        return base.Visit(node);
    }

    public static Expression Rewrite(Expression expression, Func<TNode, Expression> replacer)
    {
        return new ExpressionReplacer<TNode>(replacer).Visit(expression);
    }

    public static Expression<TDelegate> RewriteLambda<TDelegate>(Expression<TDelegate> expression, Func<TNode, Expression> replacer)
    {
        return (Expression<TDelegate>)new ExpressionReplacer<TNode>(replacer).Visit(expression);
    }
}
