/*
 * An ExpressionVisitor that hands each node of type T0 to a caller-supplied function and keeps
 * walking the result, so the replacement's own children are also visited and rewritten.
 */
using System.Linq.Expressions;

internal class TypedExpressionReplacer<T0> : ExpressionVisitor
        where T0 : Expression
{
    private readonly System.Func<T0, Expression> _replace;

    public TypedExpressionReplacer(System.Func<T0, Expression> replace)
    {
        _replace = replace;
    }

    public override Expression Visit(Expression node)
    {
        // With a null function nothing is replaced, and the walk returns the tree unchanged.
        if (node is T0 && _replace != null)
        {
            node = _replace(node as T0);
        }

        return base.Visit(node);
    }

    public static Expression Replace(Expression expression, System.Func<T0, Expression> replace)
    {
        return new TypedExpressionReplacer<T0>(replace).Visit(expression);
    }

    public static Expression<TDelegate> ReplaceLambda<TDelegate>(Expression<TDelegate> expression, System.Func<T0, Expression> replace)
    {
        return (Expression<TDelegate>)new TypedExpressionReplacer<T0>(replace).Visit(expression);
    }
}
