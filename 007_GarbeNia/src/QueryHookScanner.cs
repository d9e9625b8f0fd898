using System.Linq.Expressions;

internal class QueryHookScanner : ExpressionVisitor
{
    public bool HasOrderBy {
        get;
        set;
    }

    /// <summary>
    /// Only a call named exactly OrderBy or OrderByDescending sets the flag, and nothing resets it.
    /// </summary>
    protected override Expression VisitMethodCall(MethodCallExpression node) {
        if (node.Method.Name == "OrderBy" || node.Method.Name == "OrderByDescending") {
            HasOrderBy = true;
        }
        return base.VisitMethodCall(node);
    }
}
