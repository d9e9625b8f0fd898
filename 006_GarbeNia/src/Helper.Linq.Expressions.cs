/*
 * Extension helpers that read member accesses out of lambda expression bodies after stripping
 * Convert and ConvertChecked wrappers. GetParameterMember accepts only a single access made
 * directly on the given parameter, while GetMemberChain walks a nested access back to that
 * parameter.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

internal static class ExpressionExtensions2
{
    /// <summary>
    /// Repeated conversions are peeled in turn, so a boxed (object)x.Id yields x.Id; any other node
    /// type is returned unchanged.
    /// </summary>
    internal static Expression UnwrapConvert(this Expression @this)
    {
        while (@this.NodeType == ExpressionType.Convert || @this.NodeType == ExpressionType.ConvertChecked)
        {
            @this = ((UnaryExpression)@this).Operand;
        }

        return @this;
    }

    internal static MemberInfo GetParameterMember(this Expression @this, ParameterExpression root)
    {
        var memberExpr = @this.UnwrapConvert() as MemberExpression;

        if (memberExpr == null) throw new Exception("Invalid expression.");
        // Reference comparison with the root parameter means a nested access such as x.A.B is
        // rejected, because its owner is x.A.
        if (memberExpr.Expression != root) throw new Exception("Invalid expression.");
        if (memberExpr.Member == null) throw new Exception("Invalid expression.");

        return memberExpr.Member;
    }

    internal static IEnumerable<MemberInfo> GetMemberChain(this Expression @this, ParameterExpression root)
    {
        var result = new List<MemberInfo>();

        while (true)
        {
            var memberExpr = @this.UnwrapConvert() as MemberExpression;
            if (memberExpr == null) throw new Exception("Invalid expression.");

            result.Add(memberExpr.Member);
            @this = memberExpr.Expression;

            // The loop stops once the owner is the root parameter; if the owner is not a member
            // access, the next pass throws.
            if (memberExpr.Expression == root) break;
        }

        // Members are collected outermost first, so for x.A.B the list B, A is reversed to A, B.
        result.Reverse();
        return result;
    }
}
