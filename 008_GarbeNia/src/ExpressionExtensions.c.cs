/*
 * Pulls reflection members out of lambda-body expressions. Convert and ConvertChecked wrappers are
 * peeled off first, so a boxed access such as x => (object)x.Id still resolves. GetMemberInfo
 * accepts only one field or property read directly off the given parameter. GetMemberChain walks a
 * nested access back to the parameter and returns its members outermost-first, wrapped in a
 * MemberPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class ExpressionExtensions
{
    internal static Expression UnwrapConvert(this Expression @this)
    {
        // The loop handles stacked conversions such as (object)(long)x.Id, stripping each one
        // until a non-conversion node is reached.
        while (@this.NodeType == ExpressionType.Convert || @this.NodeType == ExpressionType.ConvertChecked)
        {
            @this = ((UnaryExpression)@this).Operand;
        }

        return @this;
    }

    internal static MemberInfo GetMemberInfo(this Expression @this, ParameterExpression parameter)
    {
        var memberExpression = UnwrapConvert(@this) as MemberExpression;
        if (memberExpression is null)
        {
            throw new Exception("Invalid expression.");
        }

        // This is a reference comparison, so x => x.A.B is rejected here: its Expression is x.A,
        // not the parameter itself.
        if (memberExpression.Expression != parameter)
        {
            throw new Exception("Invalid expression.");
        }

        var property = memberExpression.Member as PropertyInfo;
        var field = memberExpression.Member as FieldInfo;
        if (property == (PropertyInfo)null)
        {
            if (field == (FieldInfo)null)
            {
                throw new Exception("Invalid expression.");
            }
        }

        // A member is either a property or a field, so at most one of the two casts succeeds and
        // the property is simply checked first.
        MemberInfo member = property;
        if (member is null)
        {
            member = field;
        }

        return member;
    }

    internal static MemberPath GetMemberChain(this Expression @this, ParameterExpression parameter)
    {
        var members = new List<MemberInfo>();
        MemberExpression memberExpression;
        do
        {
            // Conversions between levels are unwrapped too. Any level that is not a member access,
            // such as a method call, throws.
            memberExpression = UnwrapConvert(@this) as MemberExpression;
            if (memberExpression is null)
            {
                throw new Exception("Invalid expression.");
            }

            var property = memberExpression.Member as PropertyInfo;
            var field = memberExpression.Member as FieldInfo;
            if (property != (PropertyInfo)null)
            {
                members.Add(property);
            }

            if (field != (FieldInfo)null)
            {
                members.Add(field);
            }

            // The walk moves inward one level per pass. It ends when the accessed object is the
            // parameter itself.
            @this = memberExpression.Expression;
        }
        while (memberExpression.Expression != parameter);

        // The members are collected outermost-last, so reversing is needed. For x => x.A.B, the
        // first pass adds B, and because x.A is not x it continues; the next pass adds A and
        // stops. [B, A] then becomes [A, B].
        members.Reverse();
        return new MemberPath(members.AsReadOnly());
    }
}
