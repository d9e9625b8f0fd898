/*
 * Visits an expression tree and sets HasOrderBy when any call is named exactly OrderBy.
 */
using System.Linq.Expressions;

internal class OrderByDetector : ExpressionVisitor
{
    public bool HasOrderBy { get; set; }

    protected override Expression VisitMethodCall(MethodCallExpression m)
    {
        if (m.Method.Name == "OrderBy")
        {
            HasOrderBy = true;
        }

        return base.VisitMethodCall(m);
    }
}
