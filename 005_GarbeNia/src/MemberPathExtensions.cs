using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class MemberPathExtensions
{
    /// <summary>
    /// Returns a member accessor. The lambda expression should contain only one accessor call.
    /// </summary>
    /// <param name="this">The query expression lambda</param>
    /// <returns>A member accessor</returns>
    internal static MemberAccessor ToMemberPath(this LambdaExpression @this)
    {
        // Single throws unless the lambda has exactly one parameter, and member paths must start
        // from that parameter.
        var parameterExpression = @this.Parameters.Single();
        IEnumerable<MemberInfo> memberInfos;
        // Unpack runs first so that a new-object body wrapped in another node is still recognised.
        var newExpression = (MemberExpressionUtil.Unpack(@this.Body) as NewExpression);
        if (newExpression != null)
        {
            // Only the first argument becomes the path; more than one would be silently dropped,
            // so it throws instead.
            if (newExpression.Arguments.Count > 1)
            {
                throw new Exception("More than one member found in the expression. Use GetAccessors instead.");
            }
            memberInfos = MemberExpressionUtil.GetMemberInfos(newExpression.Arguments[0], parameterExpression);
        }
        else
        {
            memberInfos = MemberExpressionUtil.GetMemberInfos(@this.Body, parameterExpression);
        }
        return new MemberAccessor(memberInfos);
    }

    /// <summary>
    /// Returns a list of member accessors. The lambda expression should contain only variable member accesses
    /// or argumented member access.
    /// </summary>
    /// <param name="this">The query expression lambda</param>
    /// <returns>A member accessor</returns>
    internal static IEnumerable<MemberAccessor> ToMemberPaths(this LambdaExpression @this)
    {
        var parameterExpression = @this.Parameters.Single();
        var newExpression = MemberExpressionUtil.Unpack(@this.Body) as NewExpression;
        if (newExpression != null)
        {
            // The Select is lazy, so GetMemberInfos runs on each enumeration and its errors appear
            // only then.
            return newExpression.Arguments.Select(
                a => new MemberAccessor(MemberExpressionUtil.GetMemberInfos(a, parameterExpression)));
        }
        else
        {
            // A body that is not a new-object expression yields a list with one path.
            return new List<MemberAccessor>(new[] { new MemberAccessor(MemberExpressionUtil.GetMemberInfos(@this.Body, parameterExpression)) });
        }
    }
}
