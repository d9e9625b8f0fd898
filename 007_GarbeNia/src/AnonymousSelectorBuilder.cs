/*
 * Rewrites a selector lambda whose body builds an anonymous object or an initialized object into
 * one whose body builds instances of the generic types behind SingleTemplate and PairTemplate.
 * Each source member becomes one value expression. A single value goes into a one-slot instance,
 * and several values become right-nested pairs that keep the original left-to-right order.
 * CollectBindings flattens nested anonymous constructions before CreateNewSelector nests them,
 * while CreateMemberInitSelector reads the member assignments directly. Both reuse the original
 * lambda parameter, so the new body still refers to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class AnonymousSelectorBuilder
{
    /// <summary>
    /// Only the runtime type of these instances is used, to get a generic type definition that is
    /// then closed over the member types; the stored values are not read here.
    /// </summary>
    internal static object SingleTemplate = new Box<int>(1);
    internal static object PairTemplate = new Pair<int, int>(1, 2);

    /// <summary>
    /// Walks members and arguments in parallel by index, so the two lists must have the same
    /// length, and appends one entry per leaf in source order; for x =&gt; new { A = x.a, G = new {
    /// B = x.b, C = x.c } } the entries come out A, B, C.
    /// </summary>
    internal static void CollectBindings(List<AnonymousSelectorBuilder.BindingEntry> bindings, List<System.Reflection.MemberInfo> members, List<Expression> arguments)
    {
        for (int index = 0; index < members.Count; index++)
        {
            Expression argument = arguments[index];

            // A nested new with a member list contributes its leaves, not itself; the outer member
            // name for that group is dropped.
            NewExpression newExpression = argument as NewExpression;

            // A NewExpression without a member list, such as a call to an ordinary constructor, is
            // kept whole as a single leaf value.
            if (newExpression != null && newExpression.Members != null)
            {
                CollectBindings(
                    bindings,
                    newExpression.Members.ToList(),
                    newExpression.Arguments.ToList());
            }
            else
            {
                bindings.Add(
                    new AnonymousSelectorBuilder.BindingEntry
                    {
                        Member = members[index],
                        Value = argument
                    });
            }
        }
    }

    internal static Expression<Func<T1, object>> CreateNewSelector<T1>(Expression<Func<T1, object>> selector)
    {
        Expression body = default(Expression);

        Int32 index = default(Int32);

        Type pairType = default(Type);

        NewExpression newExpression = selector.Body as NewExpression;

        // The comparison is true exactly when the body is not a NewExpression, so any other body
        // shape is rejected before any binding is collected.
        if ((newExpression == null ? 0 : 1) == 0)
        {
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");
        }

        List<AnonymousSelectorBuilder.BindingEntry> bindings = new List<AnonymousSelectorBuilder.BindingEntry>();
        CollectBindings(bindings, newExpression.Members.ToList(), newExpression.Arguments.ToList());

        if ((bindings.Count == 0 ? 0 : 1) == 0)
        {
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");
        }

        // One binding needs no nesting: the template's definition is closed over that member's
        // type, which the PropertyInfo cast supplies, and its first constructor is called with the
        // value mapped to its first property.
        if (bindings.Count == 1)
        {
            Type singleType = SingleTemplate.GetType().GetGenericTypeDefinition().MakeGenericType(((PropertyInfo)bindings[0].Member).PropertyType);
            return Expression.Lambda<Func<T1, object>>(
                Expression.New(
                    singleType.GetConstructors()[0],
                    new List<Expression> { bindings[0].Value },
                    new List<MemberInfo>
                    {
                        singleType.GetProperties()[0]
                    }), selector.Parameters[0]);
        }

        Type pairDefinition = PairTemplate.GetType().GetGenericTypeDefinition();

        // Reversing lets the loop build from the last member outward, so the first member ends up
        // outermost: for A, B, C the list becomes C, B, A, index 1 yields Pair(B, C) and index 2
        // yields Pair(A, Pair(B, C)).
        bindings.Reverse();

        body = null;

        // The loop starts at 1 because its first pass consumes two entries at once; with exactly
        // two bindings it runs once and produces a single pair.
        for (index = 1; index < bindings.Count; index++)
        {
            if (index == 1)
            {
                pairType = pairDefinition.MakeGenericType(((PropertyInfo)bindings[index].Member).PropertyType, ((PropertyInfo)bindings[index - 1].Member).PropertyType);

                body =
                    Expression.New(
                        pairType.GetConstructors()[0],
                        new List<Expression> { bindings[index].Value, bindings[index - 1].Value },
                        new List<MemberInfo>
                            {
                                pairType.GetProperties()[0],
                                pairType.GetProperties()[1]
                            });
            }
            else
            {
                // The second type argument is the type of the pair built so far, so each pass
                // wraps the previous body as its second member.
                Type nestedType = pairDefinition.MakeGenericType(((PropertyInfo)bindings[index].Member).PropertyType, body.Type);
                body =
                    Expression.New(
                        nestedType.GetConstructors()[0],
                        new List<Expression> { bindings[index].Value, body },
                        new List<MemberInfo>
                            {
                                nestedType.GetProperties()[0],
                                nestedType.GetProperties()[1]
                            });
            }
        }

        // The new lambda keeps the original parameter, so compiling it still takes the same T1
        // input.
        return Expression.Lambda<Func<T1, object>>(body, selector.Parameters[0]);
    }

    /// <summary>
    /// Uses the same pair-building scheme as CreateNewSelector for bodies of the form new T { A =
    /// ..., B = ... }; nested initializers are not flattened, and each binding supplies exactly one
    /// value.
    /// </summary>
    internal static Expression<Func<T1, object>> CreateMemberInitSelector<T1>(Expression<Func<T1, object>> selector)
    {
        Expression body = default(Expression);

        Int32 index = default(Int32);

        Type pairType = default(Type);

        MemberInitExpression memberInit = selector.Body as MemberInitExpression;

        if ((memberInit == null ? 0 : 1) == 0)
        {
            throw new Exception("Oops! An attempt to create an anonymous in a no MemberInitExpression occured.");
        }

        // The bindings keep the order in which they were written in the initializer.
        System.Collections.Generic.List<MemberBinding> bindings = memberInit.Bindings.ToList();

        if ((bindings.Count == 0 ? 0 : 1) == 0)
        {
            throw new Exception("Oops! No binding in the MemberInitExpression as been found.");
        }

        Type singleType;

        if (bindings.Count == 1)
        {
            singleType = SingleTemplate.GetType().GetGenericTypeDefinition().MakeGenericType(((PropertyInfo)bindings[0].Member).PropertyType);
            // Each binding is cast to MemberAssignment to read its value expression, so a
            // member-list or collection binding raises InvalidCastException here and in the loop
            // below.
            return Expression.Lambda<Func<T1, object>>(
                Expression.New(
                    singleType.GetConstructors()[0],
                    new List<Expression> { ((MemberAssignment)bindings[0]).Expression },
                    new List<MemberInfo>
                        {
                            singleType.GetProperties()[0]
                        }), selector.Parameters[0]);
        }

        Type pairDefinition = PairTemplate.GetType().GetGenericTypeDefinition();

        // As in CreateNewSelector, the reversal makes the first assignment the outermost first
        // member of the nested pairs.
        bindings.Reverse();

        body = null;

        for (index = 1; index < bindings.Count; index++)
        {
            if (index == 1)
            {
                pairType = pairDefinition.MakeGenericType(((PropertyInfo)bindings[index].Member).PropertyType, ((PropertyInfo)bindings[index - 1].Member).PropertyType);

                body =
                    Expression.New(
                        pairType.GetConstructors()[0],
                        new List<Expression> { ((MemberAssignment)bindings[index]).Expression, ((MemberAssignment)bindings[index - 1]).Expression },
                        new List<MemberInfo>
                            {
                                pairType.GetProperties()[0],
                                pairType.GetProperties()[1]
                            });
            }
            else
            {
                Type nestedType = pairDefinition.MakeGenericType(((PropertyInfo)bindings[index].Member).PropertyType, body.Type);
                body =
                    Expression.New(
                        nestedType.GetConstructors()[0],
                        new List<Expression> { ((MemberAssignment)bindings[index]).Expression, body },
                        new List<MemberInfo>
                            {
                                nestedType.GetProperties()[0],
                                nestedType.GetProperties()[1]
                            });
            }
        }

        return Expression.Lambda<Func<T1, object>>(body, selector.Parameters[0]);
    }

    /// <summary>
    /// Pairs a target member with the expression that supplies its value; Value becomes a
    /// constructor argument, while Member is read only for its property type.
    /// </summary>
    public class BindingEntry
    {
        public MemberInfo Member;
        public Expression Value;
    }
}
