/*
 * Turns a one-parameter lambda into PropertyAccessor objects built from member chains of its body.
 * When the body, after UnwrapConvert, is a NewExpression such as x => new { x.A, x.B.C }, each
 * constructor argument gives its own chain; otherwise the whole body gives one chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

internal static class ExpressionExtensions2
{
    #region LambdaExpression

    /// <summary>Gets accessors in this collection.</summary>
    /// <param name="self">The type converter.</param>
    internal static PropertyAccessor ToMemberPath(this LambdaExpression self)
    {
        // Single throws unless the lambda has exactly one parameter.
        var p = self.Parameters.Single();
        var newExp = ExpressionExtensions.UnwrapConvert(self.Body) as NewExpression;

        IEnumerable<System.Reflection.MemberInfo> list;

        if (newExp != null)
        {
            // Only one argument is allowed here, so a multi-member projection must go through
            // ToMemberPaths.
            if (newExp.Arguments.Count > 1)
            {
                throw new Exception("More than one member found in the expression. Use GetAccessors instead.");
            }

            list = ExpressionExtensions.GetMemberChain(newExp.Arguments[0], p);

        }
        else
        {
            list = ExpressionExtensions.GetMemberChain(self.Body, p);
        }

        return new PropertyAccessor(list);
    }

    /// <summary>Gets accessors in this collection.</summary>
    /// <param name="self">The type converter.</param>
    internal static IEnumerable<PropertyAccessor> ToMemberPaths(this LambdaExpression self)
    {
        var newExpression = ExpressionExtensions.UnwrapConvert(self.Body) as NewExpression;

        var parameter = self.Parameters.Single();
        IEnumerable<PropertyAccessor> memberExpressions;
        if (newExpression != null)
        {
            // Select is lazy, so GetMemberChain runs each time the result is enumerated, not at
            // this line.
            memberExpressions = newExpression.Arguments.Select(i =>
                new PropertyAccessor(ExpressionExtensions.GetMemberChain(i, parameter)));
        }
        else
        {
            memberExpressions = new List<PropertyAccessor>() {
                new PropertyAccessor(ExpressionExtensions.GetMemberChain(self.Body, parameter))
            };
        }

        return memberExpressions;
    }

    #endregion
}
