using System;
using System.Linq.Expressions;

/// <summary>Visits every node of one kind in an expression, with a function that may replace it.</summary>
internal static class ExpressionVisitorHelper
{
    internal static Expression Visit<TExpression>(Expression expression, Func<TExpression, Expression> visitor) where TExpression : Expression
    {
        return new NodeVisitor<TExpression>(visitor).Visit(expression);
    }

    private sealed class NodeVisitor<TExpression> : ExpressionVisitor where TExpression : Expression
    {
        private readonly Func<TExpression, Expression> visitor;

        internal NodeVisitor(Func<TExpression, Expression> visitor)
        {
            this.visitor = visitor;
        }

        public override Expression Visit(Expression node)
        {
            return node is TExpression matched ? visitor(matched) : base.Visit(node);
        }
    }
}
