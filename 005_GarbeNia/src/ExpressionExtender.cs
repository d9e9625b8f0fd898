using System;
using System.Linq;
using System.Linq.Expressions;

/// <summary>
/// Internal Dblinq expressionVisitor
/// </summary>
internal class TypedNodeReplacer<T> : ExpressionVisitor where T : Expression
{
    private readonly Func<T, Expression> replaceFunc;

    public TypedNodeReplacer(Func<T, Expression> replaceFunc)
    {
        this.replaceFunc = replaceFunc;
    }

    /// <summary>
    /// The replacement runs before base.Visit, so the children of the returned node are visited
    /// too; a replacement that yields another T node is replaced again, and one that returns a node
    /// containing itself recurses without end.
    /// </summary>
    public override Expression Visit(Expression binding)
    {
        // A null replaceFunc leaves every node unchanged, so the visitor only rebuilds the tree.
        if (binding is T && replaceFunc != null)
            binding = replaceFunc(binding as T);

        return base.Visit(binding);
    }

    public static Expression Apply(Expression expr,Func<T, Expression> replaceFunc)
    {
        return new TypedNodeReplacer<T>(replaceFunc).Visit(expr);
    }

    public static Expression<L> ApplyTyped<L>(Expression<L> expr, Func<T, Expression> replaceFunc)
    {
        // The cast throws InvalidCastException if a replacement at the root yields a node that is
        // not an Expression<L>.
        return (Expression<L>)new TypedNodeReplacer<T>(replaceFunc).Visit(expr);
    }
}

/// <summary>
/// Expression helpers
/// </summary>
internal static class ExpressionRewriteExtensions
{
    /// <summary>
    /// Replace the occurences of expressions of given type with a calculated replacement
    /// </summary>
    /// <typeparam name="T">Lookup for expressions of this type</typeparam>
    /// <param name="ReplaceFunc">Expression converter</param>
    /// <returns>The original expression with replacement, converted back to Expression</returns>
    public static Expression Rewrite<T>(this Expression Expr, Func<T, Expression> ReplaceFunc) where T : Expression
    {
        return TypedNodeReplacer<T>.Apply(Expr, ReplaceFunc);
    }

    /// <summary>
    /// Try to convert an expression
    /// </summary>
    public static T RewriteTyped<L, T>(this T Expr, Func<L, Expression> ReplaceFunc) where L : Expression where T : Expression
    {
        // The cast back to T fails when the root node itself is replaced by a node of another
        // type.
        return (T)TypedNodeReplacer<L>.Apply(Expr, ReplaceFunc);
    }

    /// <summary>
    /// Typed replacement of given expressions
    /// </summary>
    public static Expression<T> RewriteLambda<L, T>(this Expression<T> Expr, Func<L, Expression> ReplaceFunc) where L : Expression
    {
        return TypedNodeReplacer<L>.ApplyTyped(Expr, ReplaceFunc);
    }
}
