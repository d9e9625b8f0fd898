using System.Linq.Expressions;
using System;

/// <summary>
/// Visitor that hands every node of type T0 to a callback and then keeps walking the returned node,
/// so children of the replacement are visited too.
/// </summary>
internal class ExpressionReplacer<T0> : ExpressionVisitor
    where T0 : Expression
{
    /// <summary>The replacer.</summary>
    private readonly Func<T0, Expression> _replacer;

    /// <summary>Initializes a new instance of the ExpressionReplacer`1 class.</summary>
    /// <param name="replacer">The replacer.</param>
    public ExpressionReplacer(Func<T0, Expression> replacer)
    {
        _replacer = replacer;
    }

    /// <summary>Visits expression.</summary>
    /// <param name="node">The expression node.</param>
    /// <returns>An Expression.</returns>
    public override Expression Visit(Expression node)
    {
        // Nodes not of type T0 pass through unchanged; a null replacer turns this into a plain
        // copy visit.
        if (node as T0 != null)
        {
            if (_replacer != null)
            {
                node = _replacer(node as T0);
            }
        }

        // The replaced node is visited again by the base visitor, so a replacer that returns a new
        // T0 containing itself can recurse without end.
        return base.Visit(node);
    }

    /// <summary>Replace and visit.</summary>
    /// <param name="expression">The expression.</param>
    /// <param name="replacer">The replacer.</param>
    /// <returns>An Expression.</returns>
    public static Expression Replace(Expression expression, Func<T0, Expression> replacer)
    {
        return new ExpressionReplacer<T0>(replacer).Visit(expression);
    }

    /// <summary>Replace and visit.</summary>
    /// <param name="expression">The expression.</param>
    /// <param name="replacer">The replacer.</param>
    /// <returns>An Expression.</returns>
    public static Expression<T> ReplaceLambda<T>(Expression<T> expression, Func<T0, Expression> replacer)
    {
        // The cast holds only while the replacer keeps the root lambda of type Expression<T>;
        // replacing the root with another node type throws here.
        return (Expression<T>) new ExpressionReplacer<T0>(replacer).Visit(expression);
    }
}
