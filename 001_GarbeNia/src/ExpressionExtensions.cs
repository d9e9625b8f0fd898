using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Represents a lambda expression utility.
/// </summary>
internal static class ExpressionExtensions
{
    /// <summary>
    /// Removes the conversions that wrap an expression.
    /// </summary>
    /// <param name="this">The expression.</param>
    /// <returns>The expression without its conversions.</returns>
    internal static Expression UnwrapConvert(this Expression @this)
    {
        // Value-type members boxed to object arrive wrapped in Convert, for example x =>
        // (object)x.Id; unwrapping exposes the member access.
        while (@this.NodeType == ExpressionType.Convert || @this.NodeType == ExpressionType.ConvertChecked)
            @this = ((UnaryExpression) @this).Operand;

        return @this;
    }

    /// <summary>
    /// Gets the member accessed directly on the parameter.
    /// </summary>
    /// <exception cref="Exception">
    /// Invalid expression.
    /// </exception>
    /// <param name="this">The expression.</param>
    /// <param name="x">The lambda parameter.</param>
    /// <returns>The member info.</returns>
    internal static MemberInfo GetMemberInfo(this Expression @this, ParameterExpression x)
    {
        var expression = @this.UnwrapConvert() as MemberExpression;

        if (expression == null)
            throw new Exception("Invalid expression.");

        // Only a member read directly from the lambda parameter is accepted; x.A.B or a captured
        // variable throws.
        if (expression.Expression != x)
            throw new Exception("Invalid expression.");

        if (expression.Member == null)
            throw new Exception("Invalid expression.");

        return expression.Member;
    }

    /// <summary>
    /// Gets the chain of members accessed from the parameter.
    /// </summary>
    /// <exception cref="Exception">
    /// Invalid expression.
    /// Oops! A wrong selector has been used.
    /// That error usually happens when a `Func` is passed in a method such as `Func&#60;T, object>`
    /// but an expression is expected such as `Expression&#60;Func&#60;T, object>>`.
    /// </exception>
    /// <param name="this">The expression.</param>
    /// <param name="x">The lambda parameter.</param>
    /// <returns>The member information.</returns>
    internal static IEnumerable<MemberInfo> GetMemberChain(this Expression @this, ParameterExpression x)
    {
        // Walks from the outermost member back to the parameter, so x => x.A.B is collected as B,
        // A and reversed to A, B.
        var members = new List<MemberInfo>();

        while (true)
        {
            var expression = @this.UnwrapConvert() as MemberExpression;

            if (expression == null)
            {
                // A constant holding a keySelector field of type Func<T, object> suggests a
                // compiled delegate was passed where an expression tree was expected, so a clearer
                // error is thrown for that case.
                var containsExpression = @this.UnwrapConvert() as ConstantExpression;

                if (containsExpression != null && containsExpression.Value != null)
                {
                    var field = containsExpression.Value.GetType().GetField("keySelector");

                    if (field != null && field != null)
                    {
                        var value = field.GetValue(containsExpression.Value);

                        if (value != null)
                            if (value.GetType() ==
                                typeof(Func<,>).MakeGenericType(x.Type, typeof(object)))
                                throw new Exception(
                                    "Oops! A wrong selector has been used. That " +
                                    "error usually happens when a `Func` is passed in a " +
                                    "method such as `Func<T, object>` but an expression is expected such as `Expression<Func<T, object>>`.");
                    }
                }

                // Any other node, such as a method call or an indexer, ends the chain as invalid.
                throw new Exception("Invalid expression.");
            }

            members.Add(expression.Member);

            if (expression.Expression == x)
            {
                members.Reverse();
                return members;
            }

            // Steps one level inward to the expression on which this member is read.
            @this = expression.Expression;
        }
    }
}
