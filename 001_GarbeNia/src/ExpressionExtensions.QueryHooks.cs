/*
 * Replaces any comparison whose left side reads a member of a constant whose text starts with
 * QueryHookManager's full name with constant true, storing that member's evaluated string in
 * CapturedValue.
 */
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

internal class ConstantMemberVisitor : ExpressionVisitor
{
    public string? CapturedValue;

    protected override Expression VisitBinary(BinaryExpression node)
    {
        object? value = null;

        if (node.Left is MemberExpression leftMemberExpression &&
            leftMemberExpression.Expression is ConstantExpression leftMemberConstant &&
            leftMemberConstant.Value != null &&
            leftMemberConstant.Value.ToString()!.StartsWith(typeof(QueryHookManager).FullName!))
        {
            // Compiling a lambda over the member evaluates its current value.
            value = Expression.Lambda(leftMemberExpression).Compile().DynamicInvoke();

            CapturedValue = (string?)value;
            // Only the outermost matching comparison is captured, as its operands aren't visited.
            return Expression.Constant(true);
        }

        return base.VisitBinary(node);
    }
}
