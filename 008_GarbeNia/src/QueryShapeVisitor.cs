/*
 * Walks an expression tree and sets a flag when it meets a method call named OrderBy, Skip or
 * Take. Nothing in the visitor clears the flags, so reusing one instance on several trees
 * accumulates results.
 */
using System.Data.SqlClient;
using System.Linq.Expressions;

using Z.Data;
using Z.EntityFramework.Extensions;
using Z.Expressions;


internal class QueryShapeVisitor : ExpressionVisitor
{
    bool  hasOrderBy;
    public bool HasOrderBy { get { return hasOrderBy; } set { hasOrderBy = value; } }

    bool  hasSkip;
    public bool HasSkip { get { return hasSkip; } set { hasSkip = value; } }

    bool  hasTake;
    public bool HasTake { get { return hasTake; } set { hasTake = value; } }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // Matching is by exact method name only, so OrderByDescending or ThenBy leave HasOrderBy
        // false.
        if (node.Method.Name == "OrderBy")
        {
            HasOrderBy = true;
        }
        else if (node.Method.Name == "Skip")
        {
            HasSkip = true;
        }
        else if (node.Method.Name == "Take")
        {
            HasTake = true;
        }

        // Calling the base visits the call's arguments too, so calls nested earlier in a chain are
        // also found.
        return base.VisitMethodCall(node);
    }
}
