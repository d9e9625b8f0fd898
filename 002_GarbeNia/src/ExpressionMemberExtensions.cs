using System;
using System.Linq;
using System.Linq.Expressions;

/// <summary>An expression member extensions.</summary>
internal static class ExpressionMemberExtensions
{
    /// <summary>A LambdaExpression extension method that gets the member accessor.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The member accessor.</returns>
    internal static MemberAccessor GetSingleMember(this LambdaExpression @this)
    {
        // Single throws unless the lambda has exactly one parameter.
        var paramExpr = @this.Parameters.Single();
        var body = ExpressionExtensions.StripConvert(@this.Body);

        // An anonymous-type selector such as x => new { x.A } is unwrapped to its argument; any
        // other body is read as a member path directly.
        if (body is NewExpression newExpr)
        {
            // Zero arguments also fail, since Arguments[0] then throws on an empty list.
            if (newExpr.Arguments.Count > 1)
            {
                throw new Exception("More than one member found in the expression. Use GetAccessors instead.");
            }

            var left = ExpressionExtensions.GetMemberPath(newExpr.Arguments[0], paramExpr);

            return new MemberAccessor(left);
        }
        else
        {
            // The original body is passed, not the stripped one, so GetMemberPath itself must
            // handle any conversion.
            var left = ExpressionExtensions.GetMemberPath(@this.Body, paramExpr);
            return new MemberAccessor(left);
        }
    }

    /// <summary>A LambdaExpression extension method that gets the member accessors.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The member accessors.</returns>
    internal static System.Collections.Generic.IEnumerable<MemberAccessor> GetMembers(
        this LambdaExpression @this)
    {
        var paramExpr = @this.Parameters.Single();

        if (ExpressionExtensions.StripConvert(@this.Body) is NewExpression newExpr)
        {
            // Select is lazy: each enumeration builds new accessors and member path errors surface
            // only when enumerated.
            return newExpr.Arguments.Select(s =>
            {
                var left = ExpressionExtensions.GetMemberPath(s, paramExpr);

                return new MemberAccessor(left);
            });
        }
        else
        {
            var left = ExpressionExtensions.GetMemberPath(@this.Body, paramExpr);

            return new System.Collections.Generic.List<MemberAccessor> { new MemberAccessor(left) };
        }
    }
}
