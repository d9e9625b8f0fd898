/*
 * Turns the body of a selector lambda into reflection members, for selectors that reach a property
 * or field of the lambda parameter. StripConvert removes the Convert nodes that appear when a
 * member is boxed, for example to object in an Expression<Func<T, object>>. GetMemberInfo accepts
 * only one member access made directly on the parameter, while GetMemberPath walks a chain such as
 * x.A.B and returns its members from root to leaf. Both throw for any other shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
internal static class ExpressionExtensions
{
    internal static Expression StripConvert(this Expression @this)
    {
        // Loops so that stacked conversions such as (object)(long)x.Id are all removed.
        while (@this.NodeType == System.Linq.Expressions.ExpressionType.Convert || @this.NodeType == System.Linq.Expressions.ExpressionType.ConvertChecked)
        {
            @this = ((UnaryExpression)@this).Operand;
        }
        return @this;
    }
    internal static MemberInfo GetMemberInfo(this Expression @this, ParameterExpression parameter)
    {
        var memberExpression = ExpressionExtensions.StripConvert(@this) as MemberExpression;
        if ((memberExpression == null ? 0 : 1) == 0)
        {
            throw new Exception("Invalid expression.");
        }
        // Rejects chains such as x.A.B, whose inner expression is x.A, and members of any object
        // other than the parameter.
        if (memberExpression.Expression != parameter)
        {
            throw new Exception("Invalid expression.");
        }
        if (memberExpression.Member == null)
        {
            throw new Exception("Invalid expression.");
        }
        return memberExpression.Member;
    }
    internal static IEnumerable<MemberInfo> GetMemberPath(this Expression @this, ParameterExpression parameter)
    {
        var members = new List<MemberInfo>();
        while (true)
        {
            // For x => (object)x.A.B, the first pass records B and moves to x.A, and the second
            // records A, reaches x and stops.
            var memberExpression = ExpressionExtensions.StripConvert(@this) as MemberExpression;
            if (memberExpression == null)
            {
                // A constant that holds a Func<T, object> in a keySelector field points to a
                // compiled delegate that was passed where an expression was needed, so a more
                // specific message is thrown.
                var constantExpression = ExpressionExtensions.StripConvert(@this) as ConstantExpression;
                if (constantExpression != null
                && constantExpression.Value != null)
                {
                    var keySelectorField = constantExpression.Value.GetType().GetField("keySelector");
                    if (keySelectorField != null)
                    {
                        var keySelector = keySelectorField.GetValue(constantExpression.Value);
                        if (keySelector != null
                        && keySelector.GetType() == typeof(Func<,>).MakeGenericType(parameter.Type, typeof(object)))
                        {
                            throw new Exception("Oops! A wrong selector has been used. That error usually happens when a `Func` is passed in a method such as `Func<T, object>` but an expression is expected such as `Expression<Func<T, object>>`.");
                        }
                    }
                }
                throw new Exception("Invalid expression.");
            }
            members.Add(memberExpression.Member);
            @this = memberExpression.Expression;
            if (memberExpression.Expression == parameter)
            {
                break;
            }
        }
        // Members are collected from the leaf back to the root, so the list is reversed to read
        // root first, for example [A, B].
        members.Reverse();
        return members;
    }
}
