using System.Linq.Expressions;

using System.Data.SqlClient;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

#pragma warning disable 1591
internal class OrderByVisitor : ExpressionVisitor
{
    bool _status;

    public bool HasOrderBy
    {
        get { return _status; }
        set { _status = value; }
    }

   protected override Expression VisitMethodCall(MethodCallExpression node){
        // Matches OrderBy and OrderByDescending by exact name, so ThenBy leaves the flag unset; once
        // set it stays true for the rest of the walk.
        if (node.Method.Name == "OrderBy" || node.Method.Name == "OrderByDescending") _status = true;
       
        // Calling the base keeps walking into arguments, so an OrderBy nested deeper in the chain
        // is still found.
        return base.VisitMethodCall(node);
    }
}
#pragma warning restore 1591
