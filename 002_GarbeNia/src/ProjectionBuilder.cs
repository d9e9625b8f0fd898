/*
 * Rewrites a projection lambda whose body builds an anonymous type or an object initializer into
 * one that builds nested SingleBox and PairBox instances from the same value expressions.
 * FlattenBindings turns anonymous-type arguments, nested ones included, into a flat list of member
 * and value pairs, while the member-init builder reads its bindings directly. One binding becomes
 * a SingleBox, and two or more become a right-nested chain of PairBox. The two template fields are
 * read only for their generic type definitions.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections.Generic;
using GarbeNia.Internal;


internal static class ProjectionBuilder
{
    /// <summary>
    /// Only the generic definitions of these instances are used; their type arguments and values
    /// play no part.
    /// </summary>
    internal static object ProjectionSingleTemplate = new SingleBox<int>(1);
    internal static object ProjectionPairTemplate = new PairBox<int, int>(1, 2);

    /// <summary>
    /// Walks members and arguments in step; an argument that is itself an anonymous-type New is
    /// recursed into, so x =&gt; new { A = x.Id, B = new { C = x.Name } } yields bindings A and C,
    /// and B itself is dropped.
    /// </summary>
    internal static void FlattenBindings(List<ProjectionBinding> bindings, List<System.Reflection.MemberInfo> members, List<System.Linq.Expressions.Expression> arguments)
    {
        for (var index = 0; index < members.Count; index++)
        {
            var argument = arguments[index];
            var newExpression = argument as NewExpression;

            if (newExpression != null && newExpression.Members != null)
            {
                FlattenBindings(bindings, newExpression.Members.ToList(), newExpression.Arguments.ToList());
            }
            else
            {
                bindings.Add(new ProjectionBinding { Member = members[index], Value = argument });
            }
        }
    }


    internal static System.Linq.Expressions.Expression<System.Func<TInput, object>> BuildProjectionFromNew<TInput>(System.Linq.Expressions.Expression<System.Func<TInput, object>> @this)
    {
        var expression = @this.Body as NewExpression;
        if (expression == null)
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");

        List<ProjectionBinding> bindings = new List<ProjectionBinding>();
        FlattenBindings(bindings, expression.Members.ToList(), expression.Arguments.ToList());

        if (bindings.Count == 0)
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");

        // If we only have one member in the anonymous
        if (bindings.Count == 1)
        {
            // The member is cast to PropertyInfo, as anonymous-type members are properties, and
            // the value is tied to the box's first property in the New expression.
            Type t = ProjectionSingleTemplate.GetType().GetGenericTypeDefinition().MakeGenericType(new[] { ((PropertyInfo)bindings[0].Member).PropertyType });

            return Expression.Lambda<Func<TInput, object>>(
                Expression.New(t.GetConstructors()[0],
                new List<Expression> { bindings[0].Value },
                new List<MemberInfo> { t.GetProperties()[0] }),
                @this.Parameters[0]);
        }

        // If we have more, we need to create many generic type
        Type type = ProjectionPairTemplate.GetType().GetGenericTypeDefinition();

        Expression result = null;
        Type parent = null;

        // With bindings a, b, c: i = 0 is skipped; at i = 1 the list is reversed to c, b, a and
        // PairBox(b, c) is built; at i = 2 bindings[2] is a, giving PairBox(a, PairBox(b, c)), so
        // source order survives as nesting.
        for (int i = 0; i < bindings.Count; i++)
        {
            if (i == 0)
            {
                result = null;
                continue;
            }

            if (i == 1)
            {
                // Reversing once, at i = 1, makes later indices move back toward the first
                // binding, so each new pair wraps the previous result as its second item.
                bindings.Reverse();
                parent = type.MakeGenericType(new[] { ((PropertyInfo)bindings[i].Member).PropertyType, ((PropertyInfo)bindings[i - 1].Member).PropertyType });


                // Argument i is paired with property i, which takes the first constructor's
                // parameters and the first two properties to be in the same order.
                result = Expression.New(parent.GetConstructors()[0],
                new List<Expression> { bindings[i].Value, bindings[i - 1].Value },
                new List<MemberInfo> { parent.GetProperties()[0], parent.GetProperties()[1] });

                continue;
            }

            var newParent = type.MakeGenericType(new[] { ((PropertyInfo)bindings[i].Member).PropertyType, result.Type });

            result = Expression.New(newParent.GetConstructors()[0],
                new List<Expression> { bindings[i].Value, result },
                new List<MemberInfo> { newParent.GetProperties()[0], newParent.GetProperties()[1] });
        }

        // The original parameter is reused so the value expressions, which refer to it, stay
        // bound.
        return Expression.Lambda<Func<TInput, object>>(result, @this.Parameters[0]);
    }

    internal static System.Linq.Expressions.Expression<System.Func<TInput, object>> BuildProjectionFromMemberInit<TInput>(System.Linq.Expressions.Expression<System.Func<TInput, object>> @this)
    {
        var initExpr = @this.Body as MemberInitExpression;
        if (initExpr == null)
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");

        // Each binding is later cast to MemberAssignment and its member to PropertyInfo, so field
        // targets or nested list or member bindings throw InvalidCastException.
        List<MemberBinding> bindings = initExpr.Bindings.ToList();
        if (bindings.Count == 0)
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");

        // If we only have one member in the anonymous
        if (bindings.Count == 1)
        {
            Type t = ProjectionSingleTemplate.GetType().GetGenericTypeDefinition().MakeGenericType(new[] { ((PropertyInfo)bindings[0].Member).PropertyType });

            return Expression.Lambda<Func<TInput, object>>(
                Expression.New(t.GetConstructors()[0],
                new List<Expression> { ((MemberAssignment)bindings[0]).Expression },
                new List<MemberInfo> { t.GetProperties()[0] }),
                @this.Parameters[0]);
        }

        // If we have more, we need to create many generic type
        Type type = ProjectionPairTemplate.GetType().GetGenericTypeDefinition();

        Expression result = null;

        // Same nesting as BuildProjectionFromNew, taking each assignment's Expression as the
        // value.
        for (int i = 0; i < bindings.Count; i++)
        {
            if (i == 0)
            {
                result = null;
                continue;
            }

            if (i == 1)
            {
                bindings.Reverse();
                Type parent = type.MakeGenericType(new[] { ((PropertyInfo)bindings[i].Member).PropertyType, ((PropertyInfo)bindings[i - 1].Member).PropertyType });

                result = Expression.New(parent.GetConstructors()[0],
                new List<Expression> { ((MemberAssignment)bindings[i]).Expression, ((MemberAssignment)bindings[i - 1]).Expression },
                new List<MemberInfo> { parent.GetProperties()[0], parent.GetProperties()[1] });

                continue;
            }

            var newParent = type.MakeGenericType(new[] { ((PropertyInfo)bindings[i].Member).PropertyType, result.Type });

            result = Expression.New(newParent.GetConstructors()[0],
                new List<Expression> { ((MemberAssignment)bindings[i]).Expression, result },
                new List<MemberInfo> { newParent.GetProperties()[0], newParent.GetProperties()[1] });
        }

        return Expression.Lambda<Func<TInput, object>>(result, @this.Parameters[0]);
    }

    /// <summary>
    /// Pairs a projected member with the expression that supplies its value.
    /// </summary>
    public class ProjectionBinding { public System.Reflection.MemberInfo Member; public Expression Value; }
}
