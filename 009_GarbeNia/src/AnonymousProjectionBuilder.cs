/*
 * Rewrites a lambda whose body builds an object, either an anonymous-type constructor call or an
 * object initializer, into a lambda that builds SingleValue or PairValue instances instead,
 * keeping the original parameter. Both builders first reduce the body to an ordered list of member
 * and value pairs. One pair becomes a SingleValue of the member's property type. Two or more pairs
 * become PairValue instances nested to the right. CollectBindings supplies the list for
 * constructor bodies, while initializer bodies use their bindings directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class AnonymousProjectionBuilder
{
    /// <summary>
    /// Couples one target member with the expression that supplies its value; the builders read the
    /// member's property type to pick generic arguments and pass the value as a constructor
    /// argument.
    /// </summary>
    public class ProjectionBinding
    {
        public MemberInfo Member;
        public Expression Value;
    }

    /// <summary>
    /// Appends one entry per leaf argument, walking members and arguments in parallel by index, so
    /// both lists must line up. An argument that is itself a constructor call with member info,
    /// such as a nested anonymous object, is flattened recursively and its outer member is dropped:
    /// for new { a = x.A, b = new { c = x.C } } the result is a, then c.
    /// </summary>
    internal static void CollectBindings(List<ProjectionBinding> names, List<MemberInfo> members, List<Expression> arguments)
    {
        for (var i = 0; i < members.Count; i++)
        {
            var arg = arguments[i];

            var nested = arg as NewExpression;
            if (nested != null && nested.Members != null)
            {
                CollectBindings(names, nested.Members.ToList(), nested.Arguments.ToList());
                continue;
            }

            names.Add(new ProjectionBinding { Member = members[i], Value = arg });
        }
    }

    /// <summary>
    /// Only the runtime types of these samples are used: their generic type definitions are closed
    /// over the projected property types, and the stored numbers are never read.
    /// </summary>
    internal static object SingleValueSample = new SingleValue<int>(1);
    internal static object PairValueSample = new PairValue<int, int>(1, 2);

    /// <summary>
    /// Requires expr.Body to be a constructor call and every collected member to be a PropertyInfo,
    /// since its PropertyType selects the generic arguments. The first constructor and the
    /// properties are taken by position, so the generic types must declare them in the order used
    /// here.
    /// </summary>
    internal static Expression<Func<T, object>> BuildNewProjection<T>(Expression<Func<T, object>> expr)
    {
        var nex = expr.Body as NewExpression;
        if (nex == null)
        {
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");
        }

        var names = new List<ProjectionBinding>();
        CollectBindings(names, nex.Members.ToList(), nex.Arguments.ToList());

        if (!names.Any())
        {
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");
        }

        if (names.Count == 1)
        {
            var typeOne = SingleValueSample.GetType().GetGenericTypeDefinition().MakeGenericType((names[0].Member as PropertyInfo).PropertyType);

            return Expression.Lambda<Func<T, object>>(
                Expression.New(
                    typeOne.GetConstructors()[0],
                    new List<Expression> { names[0].Value },
                    new List<MemberInfo> { typeOne.GetProperties()[0] }), expr.Parameters[0]);
        }

        Expression exprNew = null;
        Type type = PairValueSample.GetType().GetGenericTypeDefinition();

        // Reversing lets the loop build from the innermost pair outward. For bindings A, B, C the
        // list becomes C, B, A; the first pass makes PairValue(B, C) and the next wraps it as
        // PairValue(A, PairValue(B, C)), so the original order reads left to right.
        names.Reverse();

        var i = 1;
        do
        {
            // The first pass pairs the last two original bindings; each later pass puts the next
            // earlier binding first and the pair built so far second, with exprNew.Type as the
            // second generic argument.
            if (i == 1)
            {
                var tcFirst = type.MakeGenericType((names[i].Member as PropertyInfo).PropertyType, (names[i - 1].Member as PropertyInfo).PropertyType);
                exprNew = Expression.New(tcFirst.GetConstructors()[0], new List<Expression> { names[i].Value, names[i - 1].Value }, new List<MemberInfo> { tcFirst.GetProperties()[0], tcFirst.GetProperties()[1] });
                i += 1;
                continue;
            }

            var tc = type.MakeGenericType((names[i].Member as PropertyInfo).PropertyType, exprNew.Type);
            exprNew = Expression.New(tc.GetConstructors()[0], new List<Expression> { names[i].Value, exprNew }, new List<MemberInfo> { tc.GetProperties()[0], tc.GetProperties()[1] });
            i += 1;
        } while (i < names.Count);

        return Expression.Lambda<Func<T, object>>(exprNew, expr.Parameters[0]);
    }

    /// <summary>
    /// Builds the same nesting as BuildNewProjection, but from an object initializer. Each binding
    /// must be a MemberAssignment on a property, and nested initializers are not flattened, so each
    /// binding's expression becomes one value.
    /// </summary>
    internal static Expression<Func<T, object>> BuildMemberInitProjection<T>(Expression<Func<T, object>> expr)
    {
        var minex = expr.Body as MemberInitExpression;
        if (minex == null)
        {
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");
        }

        var names = minex.Bindings.ToList();

        if (!names.Any())
        {
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");
        }

        if (names.Count == 1)
        {
            var typeOne = SingleValueSample.GetType().GetGenericTypeDefinition().MakeGenericType((names[0].Member as PropertyInfo).PropertyType);

            return Expression.Lambda<Func<T, object>>(
                Expression.New(
                    typeOne.GetConstructors()[0],
                    new List<Expression> { (names[0] as MemberAssignment).Expression },
                    new List<MemberInfo> { typeOne.GetProperties()[0] }), expr.Parameters[0]);
        }

        Expression exprNew = null;
        Type type = PairValueSample.GetType().GetGenericTypeDefinition();

        names.Reverse();

        var i = 1;
        do
        {
            if (i == 1)
            {
                var tcFirst = type.MakeGenericType((names[i].Member as PropertyInfo).PropertyType, (names[i - 1].Member as PropertyInfo).PropertyType);
                exprNew = Expression.New(tcFirst.GetConstructors()[0], new List<Expression> { (names[i] as MemberAssignment).Expression, (names[i - 1] as MemberAssignment).Expression }, new List<MemberInfo> { tcFirst.GetProperties()[0], tcFirst.GetProperties()[1] });
                i += 1;
                continue;
            }

            var tc = type.MakeGenericType((names[i].Member as PropertyInfo).PropertyType, exprNew.Type);
            exprNew = Expression.New(tc.GetConstructors()[0], new List<Expression> { (names[i] as MemberAssignment).Expression, exprNew }, new List<MemberInfo> { tc.GetProperties()[0], tc.GetProperties()[1] });
            i += 1;
        } while (i < names.Count);

        return Expression.Lambda<Func<T, object>>(exprNew, expr.Parameters[0]);
    }
}
