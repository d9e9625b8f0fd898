/*
 * Turns parsed syntax nodes into CLR types and compiled expression bodies for the expression
 * builder. CompileExpression hands a node to BuildExpression and then asks the scope for the
 * resulting body. The type resolvers share one core routine, ResolveTypeCore, which maps C#
 * keywords directly and looks names up through the ExpressionScope. For a container node it also
 * walks the chain of trailing member, generic, nullable and index sub-expressions, building a
 * reflection-style name such as "System.Collections.Generic.List`1" as it goes.
 * ResolveRequiredType stops at the first type found and throws if there is none.
 * ResolveTypeForExpression checks what is left over and records a sub-expression on the syntax
 * node.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using SyntaxKind = Z.Expressions.CodeAnalysis.SyntaxKind;

#pragma warning disable 618
#pragma warning disable 1591

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Builds the node into the scope first; CreateBody then reads the result back from the scope,
    /// so the two calls must stay in this order.
    /// </summary>
    internal static System.Linq.Expressions.Expression CompileExpression(ExpressionScope expressionScope, SyntaxNode syntaxNode, System.Linq.Expressions.Expression body = null, bool isStatement = false)
    {
        BuildExpression(expressionScope, syntaxNode, null, true);

        return expressionScope.CreateBody(false, null);
    }

    /// <summary>
    /// Resolves without member access resolving, so the chain walk in ResolveTypeCore stops at the
    /// first sub-expression that yields a type, and index reports where that happened.
    /// </summary>
    internal static Type ResolveRequiredType(ExpressionScope expressionScope, SyntaxNode node, out int index)
    {
        Type type = ResolveTypeCore(expressionScope, node, null, out index, false);

        // Null here means that no keyword, scope lookup or sub-expression chain produced a type.
        if (type == null)
            throw ExpressionErrors.Create("Oops! The type could not be found. Contact our support team for more information or if you believe it's an error on our part: info@quarorix.com", node);

        return type;
    }

    internal static Type ResolveTypeForExpression(ExpressionScope expressionScope, SyntaxNode syntaxNode, bool allowMemberAccessResolving)
    {
        // Cleared first so that a value from an earlier resolution of the same node does not
        // survive when the conditions below do not hold.
        syntaxNode.InternalTargetError = null;

        Type type = ResolveTypeCore(expressionScope, syntaxNode, null, out int index, allowMemberAccessResolving);

        // A node resolved as a type must not carry an expression on its left.
        if (syntaxNode.InternalLeftExpression != null)
        {
            throw ExpressionErrors.Create("Oops! The expression cannot have a left expression." +
                                 "Contact our support team for more information or if you believe it's an error on our part: info@quarorix.com", syntaxNode.InternalLeftExpression);
        }

        // index is the last sub-expression consumed by ResolveTypeCore, so any sub-expression
        // after it means part of the chain was not resolved. For example, with three
        // sub-expressions and index 0, the test 1 < 3 holds and this throws.
        if (allowMemberAccessResolving && syntaxNode.InternalErrorExpression != null && syntaxNode.InternalErrorExpression.InternalSubExpressions != null &&
            index + 1 < syntaxNode.InternalErrorExpression.InternalSubExpressions.Count)
        {
            throw ExpressionErrors.Create("Oops! All expression at the right must be resolved." +
                                 "Contact our support team for more information or if you believe it's an error on our part: info@quarorix.com", syntaxNode.InternalErrorExpression);
        }

        // Records the sub-expression just before the last consumed one, provided index lies
        // between 1 and the count and that node is not a generic part. For example, index 2 stores
        // sub-expression 1.
        if (syntaxNode.InternalErrorExpression != null
            && syntaxNode.InternalErrorExpression.InternalSubExpressions != null
            && index <= syntaxNode.InternalErrorExpression.InternalSubExpressions.Count
            && index >= 1
            && syntaxNode.InternalErrorExpression.InternalSubExpressions[index - 1].InternalKind != SyntaxKind.GenericTypeExpression
            && syntaxNode.InternalErrorExpression.InternalSubExpressions[index - 1].InternalKind != SyntaxKind.MethodGenericAccessExpression)
        {
            syntaxNode.InternalTargetError = syntaxNode.InternalErrorExpression.InternalSubExpressions[index - 1];
        }

        return type;
    }

    internal static Type ResolveTypeCore(ExpressionScope expressionScope, SyntaxNode node,
                                StringBuilder errorMember, out int index, bool allowMemberAccessResolving)
    {
        Type type = null;

        // A value of -1 means no sub-expression of the chain has been consumed. The keyword and
        // literal cases leave it there, so callers that check index + 1 start from the first
        // sub-expression.
        index = -1;

        switch (node.InternalKind)
        {
            // C# keywords map to fixed CLR types without any scope lookup.
            case SyntaxKind.BoolKeyword:
                type = typeof(bool);
                break;
            case SyntaxKind.ByteKeyword:
                type = typeof(byte);
                break;
            case SyntaxKind.CharKeyword:
                type = typeof(char);
                break;
            case SyntaxKind.DecimalKeyword:
                type = typeof(decimal);
                break;
            case SyntaxKind.DoubleKeyword:
                type = typeof(double);
                break;
            case SyntaxKind.FloatKeyword:
                type = typeof(float);
                break;
            case SyntaxKind.IntKeyword:
                type = typeof(int);
                break;
            case SyntaxKind.LongKeyword:
                type = typeof(long);
                break;
            case SyntaxKind.ObjectKeyword:
                type = typeof(object);
                break;
            case SyntaxKind.SByteKeyword:
                type = typeof(sbyte);
                break;
            case SyntaxKind.ShortKeyword:
                type = typeof(short);
                break;
            case SyntaxKind.StringKeyword:
                type = typeof(string);
                break;
            case SyntaxKind.UIntKeyword:
                type = typeof(uint);
                break;
            case SyntaxKind.ULongKeyword:
                type = typeof(ulong);
                break;
            case SyntaxKind.UShortKeyword:
                type = typeof(ushort);
                break;
            case SyntaxKind.VoidKeyword:
                type = typeof(void);
                break;

            // A bare name is looked up in the scope. When a container passed in errorMember, the
            // name is also collected there so the chain walk can extend it.
            case SyntaxKind.Literal:

                if (errorMember != null)
                {
                    errorMember.Append(node.InternalToken.Value);
                    expressionScope.TryResolveType(node.InternalToken.Value, out type);
                }
                else
                {
                    expressionScope.TryResolveType(node.InternalToken.Value, out type);
                }

                // "dynamic" is accepted as object when the scope has no type by that name.
                if (type == null && node.InternalToken.Value == "dynamic")
                {
                    type = typeof(object);
                }

                break;

            case SyntaxKind.GroupContainer:

                // A parenthesised group must hold exactly one node; it resolves to that node's
                // type and passes errorMember and index straight through.
                if (node.InternalSubExpressions.Count != 1)
                    throw ExpressionErrors.Create("Oops! A general error has occurred." +
                                         "Contact our support team for more information or if you believe it's an error on our part: info@quarorix.com", node);

                type = ResolveTypeCore(expressionScope, node.InternalSubExpressions[0], errorMember, out index, allowMemberAccessResolving);
                break;

            case SyntaxKind.UnaryContainer:

                // Each container gets a fresh builder, so names gathered by an outer container do
                // not leak into this one.
                errorMember = new StringBuilder();

                type = ResolveTypeCore(expressionScope, node.InternalExpression, errorMember, out index, allowMemberAccessResolving);

                // A non-generic type followed directly by a generic argument list is discarded, so
                // the walk below can look the name up again with its arity. An example is a scope
                // type named "List" followed by "<int>".
                if (type != null && !type.IsGenericType && node.InternalErrorExpression != null && node.InternalErrorExpression.InternalSubExpressions != null &&
                          index + 1 < node.InternalErrorExpression.InternalSubExpressions.Count &&
                          node.InternalErrorExpression.InternalSubExpressions[index + 1].InternalKind == SyntaxKind.GenericTypeExpression)
                    type = null;

                // The chain is walked when the inner node gave no type, and it is always walked
                // when member access resolving is allowed.
                if ((type == null || allowMemberAccessResolving) && node.InternalErrorExpression != null && node.InternalErrorExpression.InternalSubExpressions != null)
                {
                    bool isDefaultType = false;
                    StringBuilder tempError = null;

                    // Once a type is known, the name is rebuilt from its FullName so nested types
                    // can be appended. The text as written is kept in tempError for the generic
                    // fallback.
                    if (type != null)
                    {
                        tempError = errorMember;
                        isDefaultType = true;
                        errorMember = new StringBuilder(type.FullName);
                    }

                    // index doubles as the loop counter. After the loop it names the
                    // sub-expression that stopped it, or it equals the count when the loop ran to
                    // the end.
                    for (index = 0; index < node.InternalErrorExpression.InternalSubExpressions.Count; index++)
                    {
                        var subNode = node.InternalErrorExpression.InternalSubExpressions[index];

                        switch (subNode.InternalKind)
                        {
                            case SyntaxKind.SimpleMemberAccessExpression:

                                // "+" is the reflection separator for a type nested under a
                                // resolved type, while "." extends a namespace as long as nothing
                                // has resolved. For example, "System" then "Text" gives
                                // "System.Text", and a later "StringBuilder" gives
                                // "System.Text.StringBuilder".
                                errorMember.Append(type != null ? "+" : ".");
                                errorMember.Append(subNode.InternalExpression.InternalToken.Value);
                                // type takes whatever the lookup outputs, so a failed step
                                // replaces any type found earlier.
                                expressionScope.TryResolveType(errorMember.ToString(), out type);
                                break;
                            // A method-style access is looked up by name, in the same way as a
                            // plain member access.
                            case SyntaxKind.MethodAccessExpression:
                                errorMember.Append(type != null ? "+" : ".");
                                errorMember.Append(subNode.InternalExpression.InternalToken.Value);
                                expressionScope.TryResolveType(errorMember.ToString(), out type);
                                break;
                            case SyntaxKind.NullableTypeExpression:
                                // Wraps the current type.
                                type = typeof(Nullable<>).MakeGenericType(type);
                                break;
                            case SyntaxKind.MethodGenericAccessExpression:
                                errorMember.Append(type != null ? "+" : ".");
                                errorMember.Append(subNode.InternalExpression.InternalToken.Value);

                                // Each type argument is resolved recursively. A null argument
                                // marks an unbound slot, as in List<>, and leaves the generic
                                // definition unconstructed.
                                var genericTypeList = new List<Type>();
                                bool containsVarible = true;
                                foreach (var subNode2 in subNode.InternalSubExpressions)
                                {
                                    if (subNode2 == null)
                                    {
                                        containsVarible = false;
                                        genericTypeList.Add(null);
                                    }
                                    else
                                        genericTypeList.Add(ResolveTypeForExpression(expressionScope, subNode2, allowMemberAccessResolving));
                                }

                                // The arity suffix matches reflection names; for example, one
                                // argument gives "List`1".
                                errorMember.Append("`" + genericTypeList.Count);
                                if (expressionScope.TryResolveType(errorMember.ToString(), out type))
                                {
                                    if (containsVarible)
                                        type = type.MakeGenericType(genericTypeList.ToArray());
                                }

                                break;
                            case SyntaxKind.GenericTypeExpression:
                                // Works like the generic method case, except that the arguments
                                // come from the node's argument list and no name is appended,
                                // because the name is already in errorMember.
                                var genericTypeList2 = new List<Type>();
                                bool containsVarible2 = true;
                                foreach (var subNode2 in subNode.InternalArguments.InternalSubExpressions)
                                {
                                    if (subNode2 == null)
                                    {
                                        containsVarible2 = false;
                                        genericTypeList2.Add(null);
                                    }
                                    else
                                        genericTypeList2.Add(ResolveTypeForExpression(expressionScope, subNode2, allowMemberAccessResolving));
                                }

                                errorMember.Append("`" + genericTypeList2.Count);
                                if (expressionScope.TryResolveType(errorMember.ToString(), out type))
                                {
                                    if (containsVarible2)
                                        type = type.MakeGenericType(genericTypeList2.ToArray());
                                }

                                // If the name built from FullName fails, the lookup is retried
                                // with the name as written plus the arity.
                                if (type == null && isDefaultType)
                                {
                                    tempError.Append("`" + genericTypeList2.Count);
                                    if (expressionScope.TryResolveType(tempError.ToString(), out type))
                                    {
                                        if (containsVarible2)
                                        {
                                            errorMember = tempError;
                                            type = type.MakeGenericType(genericTypeList2.ToArray());
                                        }
                                    }
                                }

                                break;
                            case SyntaxKind.IndexAccessExpression:

                                // Array brackets apply only once there is an element type.
                                if (type == null)
                                    break;

                                // Empty brackets give a single-dimension vector such as int[].
                                // Otherwise the rank is the argument count plus one, so two
                                // arguments give a rank-3 array.
                                if (subNode.InternalArguments.InternalSubExpressions.Count == 0)
                                {
                                    type = type.MakeArrayType();
                                }
                                else
                                {
                                    int rank = subNode.InternalArguments.InternalSubExpressions.Count;
                                    type = type.MakeArrayType(rank + 1);
                                }
                                break;
                        }

                        // Without member access resolving, the walk ends at the first resolved
                        // type and leaves index on that sub-expression. With it, the walk
                        // continues and the result of the last step wins.
                        if (type != null && !allowMemberAccessResolving)
                            break;
                    }
                }

                // A trailing "?" right after the last consumed sub-expression wraps the type in
                // Nullable<>, and advancing index marks it as consumed.
                if (node.InternalErrorExpression != null
                  && node.InternalErrorExpression.InternalSubExpressions != null
                  && index + 1 < node.InternalErrorExpression.InternalSubExpressions.Count
                  && node.InternalErrorExpression.InternalSubExpressions[index + 1].InternalKind == SyntaxKind.NullableTypeExpression)
                {
                    type = typeof(Nullable<>).MakeGenericType(type);
                    index++;
                }

                // This runs after the nullable step, so a nullable followed by brackets gives an
                // array of the nullable type, as in int?[]. The brackets always produce a
                // single-dimension array here.
                if (node.InternalErrorExpression != null
                    && node.InternalErrorExpression.InternalSubExpressions != null
                    && index + 1 < node.InternalErrorExpression.InternalSubExpressions.Count)
                {
                    if (node.InternalErrorExpression.InternalSubExpressions[index + 1].InternalKind == SyntaxKind.IndexAccessExpression)
                    {
                        type = type.MakeArrayType();
                        index++;
                    }
                }
                break;

            // No other node kind can name a type.
            default:
                throw ExpressionErrors.Create("Oops! A general error has occurred." +
                                     "Contact our support team for more information or if you believe it's an error on our part: info@quarorix.com", node);

        }

        // The result may be null for Literal or UnaryContainer nodes the scope cannot resolve;
        // each caller decides whether that is an error.
        return type;
    }
}
