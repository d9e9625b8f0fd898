using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Reads member paths out of lambda bodies such as <c>x =&gt; x.Address.City</c> or
/// <c>x =&gt; new { x.Id, x.Name }</c>.
/// </summary>
internal static class MemberExpressionUtil
{
    /// <summary>Strips the conversions a lambda to object adds, e.g. (object)x.Id becomes x.Id.</summary>
    internal static Expression Unpack(Expression expression)
    {
        while (expression != null && (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked || expression.NodeType == ExpressionType.Quote))
        {
            expression = ((UnaryExpression)expression).Operand;
        }

        return expression;
    }

    /// <summary>
    /// The members of a member-access chain, from the one read on the parameter to the last one:
    /// x.Address.City gives Address, City. Throws when the chain does not start at the parameter.
    /// </summary>
    internal static IEnumerable<MemberInfo> GetMemberInfos(Expression expression, ParameterExpression parameter)
    {
        var members = new List<MemberInfo>();
        var current = Unpack(expression);

        while (current is MemberExpression)
        {
            var memberExpression = (MemberExpression)current;
            members.Insert(0, memberExpression.Member);
            current = Unpack(memberExpression.Expression);
        }

        if (current != parameter || members.Count == 0)
        {
            throw new Exception("Oops! The expression '" + expression + "' must be a member access on the lambda parameter, such as x => x.Name or x => new { x.Id, x.Name }.");
        }

        return members;
    }
}
