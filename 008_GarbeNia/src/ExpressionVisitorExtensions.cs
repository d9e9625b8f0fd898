/*
 * Thin extension entry points, each of which builds a TypedExpressionReplacer<T0> to rewrite every
 * node of type T0 in an expression tree.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

internal static class ExpressionVisitorExtensions
{
    public static Expression ReplaceNodes<T0>(this Expression expression, System.Func<T0, Expression> replace)
            where T0 : Expression
    {
        return TypedExpressionReplacer<T0>.Replace(expression, replace);
    }

    public static T1 ReplaceNodesAs<T0, T1>(this T1 expression, System.Func<T0, Expression> replace)
            where T0 : Expression
            where T1 : Expression
    {
        // The cast back to T1 throws InvalidCastException if the root itself is replaced by a node
        // of another type.
        return (T1)TypedExpressionReplacer<T0>.Replace(expression, replace);
    }

    public static Expression<T1> ReplaceLambdaNodes<T0, T1>(this Expression<T1> expression, System.Func<T0, Expression> replace)
            where T0 : Expression
    {
        return TypedExpressionReplacer<T0>.ReplaceLambda(expression, replace);
    }
}
