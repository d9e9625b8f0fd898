/*
 * Rewrites a lambda whose body builds an object, either through new with arguments or through a
 * member initializer, into a lambda that builds nested NestedTupleOne or NestedTupleTwo values
 * instead. Both entry points first gather (member, value) pairs; the NewExpression path also
 * flattens nested new expressions. A single pair becomes a one-value tuple, and longer lists
 * become a chain of two-value tuples built from the right. The two static template objects are
 * used only to obtain open generic type definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class NestedTupleBuilder
{
    public class MemberExpressionPair
    {
        public MemberInfo Member;
        public Expression Expression;
    }
    internal static object SingleTupleTemplate = new NestedTupleOne<int>(1);
    internal static object PairTupleTemplate = new NestedTupleTwo<int, int>(1, 2);

    /// <summary>
    /// Walks members and arguments by the same index, so both lists must have equal length, and
    /// appends leaves depth-first in source order. For example, new { A, B = new { C, D }, E }
    /// yields A, C, D, E, and member B itself is dropped.
    /// </summary>
    internal static void FlattenMembers(List<MemberExpressionPair> anonymousProperties, List<MemberInfo> members, List<Expression> arguments)
    {
        Expression argument = null;
        NewExpression anonymousObject = null;

        for (int i = 0; i < members.Count; i++)
        {
            argument = arguments[i];
            anonymousObject = argument as NewExpression;

            // A NewExpression with null Members, such as a plain constructor call, stays a single
            // leaf.
            if (anonymousObject != null && anonymousObject.Members != null)
            {
                FlattenMembers(anonymousProperties, anonymousObject.Members.ToList(), anonymousObject.Arguments.ToList());

                continue;
            }

            anonymousProperties.Add(new MemberExpressionPair() { Member = members[i], Expression = argument });
        }
    }

    /// <summary>
    /// Throws when the body is not a NewExpression or when flattening finds no pairs. Each member
    /// is cast to PropertyInfo to get its type, so every leaf member must be a property.
    /// </summary>
    internal static Expression<Func<T, object>> NewToNestedTuple<T>(Expression<Func<T, object>> source)
    {
        var anonymousObject = source.Body as NewExpression;

        if (anonymousObject == null)
        {
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");
        }

        List<MemberExpressionPair> anonymousProperties = new List<MemberExpressionPair>();

        FlattenMembers(anonymousProperties, anonymousObject.Members.ToList(), anonymousObject.Arguments.ToList());

        if (anonymousProperties.Count == 0)
        {
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");
        }
        else if (anonymousProperties.Count == 1)
        {
            Type anonymousType = SingleTupleTemplate.GetType().GetGenericTypeDefinition().MakeGenericType(((PropertyInfo)anonymousProperties[0].Member).PropertyType);
            ConstructorInfo constructor = anonymousType.GetConstructors()[0];
            // Reuses the source parameter because the leaf expressions refer to it; a new
            // parameter would leave them unbound.
            return Expression.Lambda<Func<T, object>>(
                Expression.New(constructor, new List<Expression> { anonymousProperties[0].Expression }, new List<MemberInfo> { anonymousType.GetProperties()[0] }), source.Parameters[0]);
        }

        Type tempAnonymousType = PairTupleTemplate.GetType().GetGenericTypeDefinition();
        // The loop builds from the innermost pair outward. For A, B, C, D the reversed list is D,
        // C, B, A: i = 1 builds Two(C, D), i = 2 builds Two(B, Two(C, D)), and i = 3 builds Two(A,
        // Two(B, Two(C, D))).
        anonymousProperties.Reverse();
        Expression newExpression = null;

        for (int i = 1; i < anonymousProperties.Count; i++)
        {
            if (i == 1)
            {
                Type type = tempAnonymousType.MakeGenericType(((PropertyInfo)anonymousProperties[i].Member).PropertyType, ((PropertyInfo)anonymousProperties[i - 1].Member).PropertyType);
                // Depends on the first constructor taking both values in order and on
                // GetProperties listing the two slot properties in that same order. Expression.New
                // throws if the argument types do not fit the constructor parameters.
                newExpression = Expression.New(type.GetConstructors()[0], new List<Expression> { anonymousProperties[i].Expression, anonymousProperties[i - 1].Expression }, new List<MemberInfo> { type.GetProperties()[0], type.GetProperties()[1] });
                continue;
            }

            // The second type argument is the type of the tuple built so far, which nests it in
            // the second slot.
            Type anonymousType = tempAnonymousType.MakeGenericType(((PropertyInfo)anonymousProperties[i].Member).PropertyType, newExpression.Type);
            newExpression = Expression.New(anonymousType.GetConstructors()[0], new List<Expression> { anonymousProperties[i].Expression, newExpression }, new List<MemberInfo> { anonymousType.GetProperties()[0], anonymousType.GetProperties()[1] });
        }

        return Expression.Lambda<Func<T, object>>(newExpression, source.Parameters[0]);
    }

    /// <summary>
    /// Shapes the result in the same way, but from the initializer's bindings and without
    /// flattening nested objects. Each binding is cast to MemberAssignment, so a list binding or a
    /// nested member binding throws InvalidCastException.
    /// </summary>
    internal static Expression<Func<T, object>> MemberInitToNestedTuple<T>(Expression<Func<T, object>> source)
    {
        var anonymousObject = source.Body as MemberInitExpression;

        if (anonymousObject == null)
        {
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");
        }

        var anonymousProperties = anonymousObject.Bindings.ToList();

        if (anonymousProperties.Count == 0)
        {
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");
        }
        else if (anonymousProperties.Count == 1)
        {
            Type anonymousType = SingleTupleTemplate.GetType().GetGenericTypeDefinition().MakeGenericType(((PropertyInfo)anonymousProperties[0].Member).PropertyType);
            ConstructorInfo constructor = anonymousType.GetConstructors()[0];
            return Expression.Lambda<Func<T, object>>(
                Expression.New(constructor, new List<Expression> { ((MemberAssignment)anonymousProperties[0]).Expression }, new List<MemberInfo> { anonymousType.GetProperties()[0] }), source.Parameters[0]);
        }

        Type tempAnonymousType = PairTupleTemplate.GetType().GetGenericTypeDefinition();
        anonymousProperties.Reverse();
        Expression newExpression = null;

        for (int i = 1; i < anonymousProperties.Count; i++)
        {
            if (i == 1)
            {
                Type type = tempAnonymousType.MakeGenericType(((PropertyInfo)anonymousProperties[i].Member).PropertyType, ((PropertyInfo)anonymousProperties[i - 1].Member).PropertyType);
                newExpression = Expression.New(type.GetConstructors()[0], new List<Expression> { ((MemberAssignment)anonymousProperties[i]).Expression, ((MemberAssignment)anonymousProperties[i - 1]).Expression }, new List<MemberInfo> { type.GetProperties()[0], type.GetProperties()[1] });
                continue;
            }

            Type anonymousType = tempAnonymousType.MakeGenericType(((PropertyInfo)anonymousProperties[i].Member).PropertyType, newExpression.Type);
            newExpression = Expression.New(anonymousType.GetConstructors()[0], new List<Expression> { ((MemberAssignment)anonymousProperties[i]).Expression, newExpression }, new List<MemberInfo> { anonymousType.GetProperties()[0], anonymousType.GetProperties()[1] });
        }

        return Expression.Lambda<Func<T, object>>(newExpression, source.Parameters[0]);
    }
}
