/*
 * Finds a comparison whose left side reads a member of a captured object whose text starts with
 * the QueryHookManager type name, stores that member's value as a string, and replaces the
 * comparison with a constant true.
 */
using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;

internal class ConstantMemberVisitor : ExpressionVisitor  {
    public string StringValue;

    protected override Expression VisitBinary(BinaryExpression node)  {
        object value = null;
        if (node.Left is MemberExpression)  {
            var member = (MemberExpression)node.Left;
            if (member.Expression is ConstantExpression)  {
                var constExp = (ConstantExpression)member.Expression;
                if (constExp.Value != null && constExp.Value.ToString().StartsWith(typeof(QueryHookManager).FullName))  {
                    // Wraps only the member access in a parameterless lambda and invokes it to
                    // read the member's current value.
                    value = Expression.Lambda(member).Compile().DynamicInvoke();
                    StringValue = (string)value;
                    return Expression.Constant(true);
                }
            }
        }

        return base.VisitBinary(node);
    }
}
