// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable StaticMemberInGenericType

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.EntityFramework.Extensions;

/// <summary>A lambda expression extensions.</summary>
internal static class LambdaMemberExtensions
{
    /// <summary>
    /// Resolves the lambda's single parameter and the member path that the body reaches. For a body
    /// like x =&gt; new { x.A }, only the one constructor argument is used, and two or more
    /// arguments throw.
    /// </summary>
    internal static MemberAccessor ToMemberChain(this LambdaExpression @this)
    {
        // Single throws InvalidOperationException unless the lambda has exactly one parameter, and
        // the same holds in every method of this class.
        ParameterExpression parameterExpression = @this.Parameters.Single();
        if (ExpressionExtensions.UnwrapConvert(@this.Body) is NewExpression newExpression)
        {
            if (newExpression.Arguments.Count > 1)
            {
                throw new Exception("More than one member found in the expression. Use GetAccessors instead.");
            }

            // An empty new { } reaches Arguments[0] with no arguments and throws
            // ArgumentOutOfRangeException.
            IEnumerable<MemberInfo> memberInfos = MemberPathResolver.GetMembers(newExpression.Arguments[0], parameterExpression);

            return new MemberAccessor(memberInfos);
        }
        else
        {
            // This branch hands on @this.Body as written, not the unwrapped form.
            IEnumerable<MemberInfo> memberInfos = MemberPathResolver.GetMembers(@this.Body, parameterExpression);

            return new MemberAccessor(memberInfos);
        }
    }

    /// <summary>
    /// The plural form returns one MemberAccessor per argument of a new expression, in argument
    /// order, so x =&gt; new { x.A, x.B.C } yields two. Any other body yields a one-element list,
    /// and an argument-less new expression yields an empty sequence.
    /// </summary>
    internal static IEnumerable<MemberAccessor> ToMemberChains(this LambdaExpression @this)
    {
        ParameterExpression parameterExpression = @this.Parameters.Single();

        NewExpression newExpression = ExpressionExtensions.UnwrapConvert(@this.Body) as NewExpression;

        // The null-conditional turns a non-New body into null, which selects the one-element
        // fallback. The Select is lazy, so member resolution runs only as the result is
        // enumerated.
        return newExpression?.Arguments.Select(t => new MemberAccessor(MemberPathResolver.GetMembers(t, parameterExpression))) ??
               new List<MemberAccessor>() { new MemberAccessor(MemberPathResolver.GetMembers(@this.Body, parameterExpression)) };
    }

    /// <summary>
    /// Splits the body the same way as ToMemberChains, but returns one MemberInfo per argument
    /// through GetMemberInfo and builds the array at once.
    /// </summary>
    internal static MemberInfo[] ToMemberInfos(this LambdaExpression @this)
    {
        ParameterExpression parameterExpression = @this.Parameters.Single();

        NewExpression newExpression = ExpressionExtensions.UnwrapConvert(@this.Body) as NewExpression;

        if (newExpression != null)
        {
            return newExpression.Arguments.Select(t => ExpressionExtensions.GetMemberInfo(t, parameterExpression)).ToArray();
        }
        else
        {
            MemberInfo memberInfo = ExpressionExtensions.GetMemberInfo(@this.Body, parameterExpression);

            return new[] { memberInfo };
        }
    }

    /// <summary>
    /// Single-member form of ToMemberInfos, which throws when a new expression has more than one
    /// argument.
    /// </summary>
    internal static MemberInfo ToMember(this LambdaExpression @this)
    {
        ParameterExpression parameterExpression = @this.Parameters.Single();

        NewExpression newExpression = ExpressionExtensions.UnwrapConvert(@this.Body) as NewExpression;

        MemberInfo propertyOrField;
        if (newExpression != null)
        {
            if (newExpression.Arguments.Count > 1)
            {
                throw new Exception("More than one property or field found in the @this.");
            }

            propertyOrField = ExpressionExtensions.GetMemberInfo(newExpression.Arguments[0], parameterExpression);
        }
        else
        {
            propertyOrField = ExpressionExtensions.GetMemberInfo(@this.Body, parameterExpression);
        }

        return propertyOrField;
    }

    /// <summary>
    /// Works like ToMember but returns a MemberPath from GetMemberChain.
    /// </summary>
    internal static MemberPath ToMemberNode(this LambdaExpression @this)
    {
        ParameterExpression parameterExpression = @this.Parameters.Single();

        NewExpression newExpression = ExpressionExtensions.UnwrapConvert(@this.Body) as NewExpression;

        MemberPath propertyOrField;
        if (newExpression != null)
        {
            if (newExpression.Arguments.Count > 1)
            {
                throw new Exception("More than one property or field found in the @this.");
            }

            propertyOrField = ExpressionExtensions.GetMemberChain(newExpression.Arguments[0], parameterExpression);
        }
        else
        {
            propertyOrField = ExpressionExtensions.GetMemberChain(@this.Body, parameterExpression);
        }

        return propertyOrField;
    }

    /// <summary>
    /// Array form of ToMemberNode, giving one MemberPath per constructor argument or one for the
    /// whole body.
    /// </summary>
    internal static MemberPath[] ToMemberNodes(this LambdaExpression @this)
    {
        ParameterExpression parameterExpression = @this.Parameters.Single();

        NewExpression newExpression = ExpressionExtensions.UnwrapConvert(@this.Body) as NewExpression;

        return newExpression?.Arguments.Select(t => ExpressionExtensions.GetMemberChain(t, parameterExpression)).ToArray() ??
               new[] { ExpressionExtensions.GetMemberChain(@this.Body, parameterExpression) };
    }
}
