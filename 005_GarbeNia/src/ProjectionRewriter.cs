/*
 * Rewrites a projection lambda that builds an anonymous-type object or a member-initialized object
 * into one that builds generic wrapper objects. Entries are gathered in order, then one entry
 * becomes Wrapper<T> and two or more become right-nested LeftRightPair values. The template fields
 * supply only the open generic definitions. The original lambda parameter is reused, so the moved
 * value expressions stay bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class ProjectionRewriter
{
    /// <summary>
    /// Walks members and arguments in parallel, depth first, adding one entry per leaf. For
    /// example, new { A = x, B = new { C = y, D = z } } yields A, C, D in that order.
    /// </summary>
    internal static void CollectBindings(
        List<ProjectionEntry> projectionEntryList,
        List<MemberInfo> properties,
        List<Expression> arguments)
    {
        Expression argument;
        for (var index = 0; index < properties.Count; ++index)
        {
            // Only a NewExpression with a member list is expanded; any other argument, including a
            // member-init or a plain constructor call, is kept whole as one leaf value.
            if (!((argument = arguments[index]) is NewExpression newExpression) || newExpression.Members == null)
                projectionEntryList.Add(new ProjectionEntry
                {
                    Member = properties[index],
                    Value = argument
                });
            else
                CollectBindings(
                    projectionEntryList,
                    newExpression.Members.ToList(),
                    newExpression.Arguments.ToList());
        }
    }

    internal static Expression<Func<T0, object>> ProjectToTupleLambda<T0>(
        Expression<Func<T0, object>> expression)
    {
        var body = expression.Body as NewExpression;
        if (body == null)
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");

        var projectionEntryList = new List<ProjectionEntry>();
        CollectBindings(
            projectionEntryList,
            body.Members.ToList(),
            body.Arguments.ToList());

        if (projectionEntryList.Count == 0)
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");

        // A single entry is wrapped alone. Its type argument is the member's property type, so
        // Member must be a PropertyInfo or the cast throws.
        if (projectionEntryList.Count == 1)
        {
            var type = OneItemTemplate.GetType().GetGenericTypeDefinition()
                .MakeGenericType(((PropertyInfo)projectionEntryList[0].Member).PropertyType);
            // Passing the member list makes the result a NewExpression with Members, which is the
            // shape CollectBindings expands.
            return Expression.Lambda<Func<T0, object>>(
                Expression.New(type.GetConstructors()[0],
                    new List<Expression> { projectionEntryList[0].Value },
                    new List<MemberInfo> { type.GetProperties()[0] }), expression.Parameters[0]);
        }

        var genericTypeDefinition = TwoItemTemplate.GetType().GetGenericTypeDefinition();
        // Reversing lets the loop build from the last entry outward. A, B, C becomes C, B, A.
        // Index 1 builds LeftRightPair<B, C> and index 2 builds LeftRightPair<A, LeftRightPair<B,
        // C>>, so the original order reads left to right. With exactly two entries, only index 1
        // runs.
        projectionEntryList.Reverse();
        Expression expression1 = null;
        Type type1 = null;
        for (var index = 1; index < projectionEntryList.Count; ++index)
            if (index == 1)
            {
                type1 = genericTypeDefinition.MakeGenericType(
                    ((PropertyInfo)projectionEntryList[index].Member).PropertyType,
                    ((PropertyInfo)projectionEntryList[index - 1].Member).PropertyType);
                // Relies on reflection reporting the first constructor and the first two
                // properties as the left and right slots, in that order.
                expression1 = Expression.New(type1.GetConstructors()[0],
                    new List<Expression>
                    {
                        projectionEntryList[index].Value,
                        projectionEntryList[index - 1].Value
                    }, new List<MemberInfo>
                    {
                        type1.GetProperties()[0],
                        type1.GetProperties()[1]
                    });
            }
            else
            {
                // Each later step puts the next entry on the left and the pair built so far on the
                // right. That is why the right type argument is expression1.Type.
                var type2 = genericTypeDefinition.MakeGenericType(
                    ((PropertyInfo)projectionEntryList[index].Member).PropertyType, expression1.Type);
                expression1 = Expression.New(type2.GetConstructors()[0],
                    new List<Expression>
                    {
                        projectionEntryList[index].Value,
                        expression1
                    }, new List<MemberInfo>
                    {
                        type2.GetProperties()[0],
                        type2.GetProperties()[1]
                    });
            }

        return Expression.Lambda<Func<T0, object>>(expression1, expression.Parameters[0]);
    }

    /// <summary>
    /// Works like ProjectToTupleLambda, but entries come from the initializer's bindings and are
    /// not flattened. Each binding is cast to MemberAssignment, so a nested member or list binding
    /// throws InvalidCastException.
    /// </summary>
    internal static Expression<Func<T0, object>> ProjectMemberInitToTupleLambda<T0>(
        Expression<Func<T0, object>> expression)
    {
        var body = expression.Body as MemberInitExpression;
        if (body == null)
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");

        var list = body.Bindings.ToList();
        if (list.Count == 0)
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");

        if (list.Count == 1)
        {
            var type = OneItemTemplate.GetType().GetGenericTypeDefinition()
                .MakeGenericType(((PropertyInfo)list[0].Member).PropertyType);
            return Expression.Lambda<Func<T0, object>>(
                Expression.New(type.GetConstructors()[0],
                    new List<Expression> { ((MemberAssignment)list[0]).Expression },
                    new List<MemberInfo> { type.GetProperties()[0] }), expression.Parameters[0]);
        }

        var genericTypeDefinition = TwoItemTemplate.GetType().GetGenericTypeDefinition();
        // Reversed for the same right-nested build: bindings X, Y, Z become LeftRightPair<X,
        // LeftRightPair<Y, Z>>.
        list.Reverse();
        Expression expression1 = null;
        Type type1 = null;
        for (var index = 1; index < list.Count; ++index)
            if (index == 1)
            {
                type1 = genericTypeDefinition.MakeGenericType(((PropertyInfo)list[index].Member).PropertyType,
                    ((PropertyInfo)list[index - 1].Member).PropertyType);
                expression1 = Expression.New(type1.GetConstructors()[0],
                    new List<Expression>
                    {
                        ((MemberAssignment)list[index]).Expression,
                        ((MemberAssignment)list[index - 1]).Expression
                    }, new List<MemberInfo>
                    {
                        type1.GetProperties()[0],
                        type1.GetProperties()[1]
                    });
            }
            else
            {
                var type2 = genericTypeDefinition.MakeGenericType(((PropertyInfo)list[index].Member).PropertyType,
                    expression1.Type);
                expression1 = Expression.New(type2.GetConstructors()[0],
                    new List<Expression>
                    {
                        ((MemberAssignment)list[index]).Expression,
                        expression1
                    }, new List<MemberInfo>
                    {
                        type2.GetProperties()[0],
                        type2.GetProperties()[1]
                    });
            }

        return Expression.Lambda<Func<T0, object>>(expression1, expression.Parameters[0]);
    }

    /// <summary>
    /// Only the generic type definitions of these instances are used; their constructor arguments
    /// are never read here.
    /// </summary>
    internal static object OneItemTemplate = new Wrapper<int>(1);
    internal static object TwoItemTemplate = new LeftRightPair<int, int>(1, 2);

    /// <summary>
    /// One projection leaf. Member's property type becomes a type argument, and Value is the
    /// expression moved into the new constructor call.
    /// </summary>
    public class ProjectionEntry
    {
        public MemberInfo Member;
        public Expression Value;
    }
}
