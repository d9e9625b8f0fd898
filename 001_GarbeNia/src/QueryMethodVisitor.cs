using System.Linq.Expressions;

/// <summary>
/// Provides a way to detect whether the expression contains the LINQ methods OrderBy, Skip, Take, or TagWith.
/// </summary>
/// <seealso cref="ExpressionVisitor" />
internal class QueryMethodVisitor : ExpressionVisitor
{
    /// <summary>
    /// Flags only turn on; reusing one visitor keeps earlier results.
    /// </summary>
    public bool OrderByApplied { get; set; }

    public bool SkipApplied { get; set; }

    public bool TakeApplied { get; set; }

    public bool TagWithApplied { get; set; }

    /// <inheritdoc />
    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // Matches by method name only, so OrderByDescending and ThenBy leave OrderByApplied false.
        if (node.Method.Name == "OrderBy")
        {
            OrderByApplied = true;
        }
        else if (node.Method.Name == "Skip")
        {
            SkipApplied = true;
        }
        else if (node.Method.Name == "Take")
        {
            TakeApplied = true;
        }
        else if (node.Method.Name == "TagWith")
        {
            TagWithApplied = true;
        }

        // Recursing through base visits nested calls too, so a Skip or Take anywhere in the chain
        // sets its flag, not only the outermost call.
        return base.VisitMethodCall(node);
    }
}
