/*
 * Turns C# type syntax (keywords, dotted and nested names, generic arguments, nullable and array
 * suffixes) into a System.Type by building candidate names and asking the expression scope's
 * TryResolveType, and also compiles a syntax node into the scope's body. ResolveTypeNode is the
 * recursive core; ResolveTypeOrThrow and ResolveTypeWithLeft wrap it, and ResolveTypeNode calls
 * ResolveTypeWithLeft for each generic argument, so nested generics recurse through both. A
 * StringBuilder carries the name as written, and the out index reports which Right node resolution
 * stopped at. isGenericType decides whether the walk stops at the first resolved name or consumes
 * every node.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Builds the node into the scope, then asks the scope for the finished body; the result comes
    /// from CreateBody, not from BuildExpression.
    /// </summary>
    internal static Expression CompileExpression(Z.Expressions.CodeCompiler.CSharp.ExpressionScope expressionScope, Z.Expressions.CodeAnalysis.SyntaxNode syntaxNode, Expression parent = null, bool checkDynamicWhenNoBinaryExpression = false)
    {
        // Runs first because CreateBody reads whatever this step added to the scope.
        BuildExpression(expressionScope, syntaxNode, null, true);
        return expressionScope.CreateBody(false, null);
    }

    /// <summary>
    /// Resolves in non-generic mode, so the walk stops at the first right-hand node that yields a
    /// type; index tells the caller where that was.
    /// </summary>
    internal static Type ResolveTypeOrThrow(Z.Expressions.CodeCompiler.CSharp.ExpressionScope expressionScope, Z.Expressions.CodeAnalysis.SyntaxNode syntaxNode, out int index)
    {
        // A null builder is passed: UnaryContainer nodes create their own, and plain keywords and
        // literals need none.
        Type typeResult = ConstantFolder.ResolveTypeNode(expressionScope, syntaxNode, null, out index, false);

        // Any kind that ResolveTypeNode does not know throws there, so this only covers a
        // well-formed node whose name did not resolve.
        if (typeResult == null)
        {
            throw ErrorMessages.CreateError("Oops! The type could not be found. Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", syntaxNode);
        }

        return typeResult;
    }

    /// <summary>
    /// Also used for each generic argument, which is how argument types such as
    /// Dictionary&lt;string, List&lt;int&gt;&gt; are resolved recursively.
    /// </summary>
    internal static Type ResolveTypeWithLeft(Z.Expressions.CodeCompiler.CSharp.ExpressionScope expressionScope, Z.Expressions.CodeAnalysis.SyntaxNode syntaxNode, bool isGenericType)
    {
        // Cleared before resolving so a value left by an earlier call on the same node cannot
        // survive when this call records nothing.
        syntaxNode.RemainingSyntaxNode = null;

        // Resolution runs before the Left check, so errors raised while resolving are reported
        // ahead of the left-expression error.
        Type typeResult = ConstantFolder.ResolveTypeNode(expressionScope, syntaxNode, null, out int index, isGenericType);

        if (syntaxNode.Left != null)
        {
            throw ErrorMessages.CreateError("Oops! The expression cannot have a left expression." + "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", syntaxNode.Left);
        }

        // In generic mode every Right node must be consumed: with 3 nodes, an index of 0 or 1
        // still leaves nodes behind and throws, while an index of 2 or 3 passes.
        if (isGenericType)
        {
            if (syntaxNode.Right != null)
            {
                if (syntaxNode.Right.Nodes != null)
                {
                    if (index + 1 < syntaxNode.Right.Nodes.Count)
                    {
                        throw ErrorMessages.CreateError("Oops! All expression at the right must be resolved." + "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", syntaxNode.Right);
                    }
                }
            }
        }

        if (syntaxNode.Right != null)
        {
            if (syntaxNode.Right.Nodes != null)
            {
                // Records the node just before index unless it is a generic form. For example,
                // when the walk ran through all 3 nodes without stopping, index is 3 and node 2 is
                // recorded. Keyword types leave index at -1 and a name resolved on the first node
                // gives 0, so those record nothing.
                if (index <= syntaxNode.Right.Nodes.Count && index >= 1 && syntaxNode.Right.Nodes[index - 1].Kind != Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression && syntaxNode.Right.Nodes[index - 1].Kind != Z.Expressions.CodeAnalysis.SyntaxKind.MethodGenericAccessExpression)
                {
                    syntaxNode.RemainingSyntaxNode = syntaxNode.Right.Nodes[index - 1];                 
                }
            }
        }

        return typeResult;
    }

    /// <summary>
    /// Recursive core: maps one node to a Type and reports through index the last Right node it
    /// used, or -1 when none was used.
    /// </summary>
    internal static Type ResolveTypeNode(Z.Expressions.CodeCompiler.CSharp.ExpressionScope expressionScope, Z.Expressions.CodeAnalysis.SyntaxNode syntaxNode, StringBuilder stringBuilder, out int index, bool isGenericType)
    {
        List<Type> genericArguments = null;
        bool validGenericType = default;

        Type typeResult = null;
        // -1 means no right-hand node was consumed, so callers' index + 1 checks start at node 0.
        index = -1;

        switch (syntaxNode.Kind)
        {
            case Z.Expressions.CodeAnalysis.SyntaxKind.BoolKeyword:
                typeResult = typeof(bool);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ByteKeyword:
                typeResult = typeof(byte);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.CharKeyword:
                typeResult = typeof(char);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DecimalKeyword:
                typeResult = typeof(decimal);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DoubleKeyword:
                typeResult = typeof(double);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.FloatKeyword:
                typeResult = typeof(float);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.IntKeyword:
                typeResult = typeof(int);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LongKeyword:
                typeResult = typeof(long);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ObjectKeyword:
                typeResult = typeof(object);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.SByteKeyword:
                typeResult = typeof(sbyte);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ShortKeyword:
                typeResult = typeof(short);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.StringKeyword:
                typeResult = typeof(string);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UIntKeyword:
                typeResult = typeof(uint);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ULongKeyword:
                typeResult = typeof(ulong);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UShortKeyword:
                typeResult = typeof(ushort);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.VoidKeyword:
                typeResult = typeof(void);
                break;
            // Bare identifier: the written name goes into the caller's builder so the
            // UnaryContainer walk can extend it with member names or generic arity.
            case Z.Expressions.CodeAnalysis.SyntaxKind.Literal:
                if (stringBuilder != null)
                {
                    stringBuilder.Append(syntaxNode.Token.Value);
                    expressionScope.TryResolveType(syntaxNode.Token.Value, out typeResult);
                }
                else
                {
                    expressionScope.TryResolveType(syntaxNode.Token.Value, out typeResult);
                }

                // An unresolved "dynamic" becomes object; a name the scope does know as dynamic
                // takes precedence.
                if (typeResult == null)
                {
                    if (syntaxNode.Token.Value == "dynamic")
                    {
                        typeResult = typeof(object);
                    }
                }
                    break;
            // Parentheses must wrap exactly one node; the inner node's type and index are returned
            // unchanged.
            case Z.Expressions.CodeAnalysis.SyntaxKind.GroupContainer:
                if (syntaxNode.Nodes.Count != 1)
                {
                    throw ErrorMessages.CreateError("Oops! A general error has occurred." + "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", syntaxNode);
                }

                typeResult = ConstantFolder.ResolveTypeNode(expressionScope, syntaxNode.Nodes[0], stringBuilder, out index, isGenericType);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryContainer:
                // A fresh builder per container keeps names from an outer container out of this
                // one.
                stringBuilder = new StringBuilder();
                typeResult = ConstantFolder.ResolveTypeNode(expressionScope, syntaxNode.Body, stringBuilder, out index, isGenericType);

                // A non-generic type found for the bare name is dropped when a generic argument
                // list comes next. For example, List followed by <int> must resolve List`1, not a
                // non-generic List.
                if (typeResult != null && !typeResult.IsGenericType && syntaxNode.Right != null && syntaxNode.Right.Nodes != null && index + 1 < syntaxNode.Right.Nodes.Count && syntaxNode.Right.Nodes[index + 1].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression)
                {
                    typeResult = null;
                }

                // In non-generic mode the walk runs only when the bare name failed; in generic
                // mode it always runs so every node is consumed.
                if (typeResult == null || isGenericType)
                {
                    if (syntaxNode.Right != null && syntaxNode.Right.Nodes != null)
                    {
                        bool stringBuilderresult = false;
                        StringBuilder stringBuilderOld = null;

                        // In generic mode with a type already found, building continues from its
                        // FullName, and the builder holding the name as written is kept for the
                        // retry in GenericTypeExpression.
                        if (typeResult != null)
                        {
                            stringBuilderresult = true;
                            stringBuilderOld = stringBuilder;
                            stringBuilder = new StringBuilder(typeResult.FullName);
                        }

                        // index is reused as the loop counter, so after an early break it points
                        // at the node that resolved the type, and after a full run it equals
                        // Count.
                        for (index = 0; index < syntaxNode.Right.Nodes.Count; index++)
                        {
                            Z.Expressions.CodeAnalysis.SyntaxNode indexSyntaxNode = syntaxNode.Right.Nodes[index];
                            switch (indexSyntaxNode.Kind)
                            {
                                // "+" is the CLR nested-type separator and "." the namespace
                                // separator. For example, "System" + ".Text" + ".StringBuilder"
                                // resolves only at the last step, and a member after a resolved
                                // Ns.Outer becomes "Ns.Outer+Inner".
                                case Z.Expressions.CodeAnalysis.SyntaxKind.SimpleMemberAccessExpression:
                                    stringBuilder.Append(typeResult != null ? "+" : ".");
                                    {
                                        stringBuilder.Append(indexSyntaxNode.Body.Token.Value);
                                        expressionScope.TryResolveType(stringBuilder.ToString(), out typeResult);
                                    }
                                    break;
                                case Z.Expressions.CodeAnalysis.SyntaxKind.MethodAccessExpression:
                                    stringBuilder.Append(typeResult != null ? "+" : ".");
                                    {
                                        stringBuilder.Append(indexSyntaxNode.Body.Token.Value);
                                        expressionScope.TryResolveType(stringBuilder.ToString(), out typeResult);
                                    }
                                    break;
                                // Wraps the type found so far, so a name followed by ? becomes
                                // Nullable<T>.
                                case Z.Expressions.CodeAnalysis.SyntaxKind.NullableTypeExpression:
                                    typeResult = typeof(Nullable<>).MakeGenericType(typeResult);
                                    break;
                                // Name and argument list arrive in one node: the name is appended,
                                // the arguments are resolved, then the arity suffix is added.
                                case Z.Expressions.CodeAnalysis.SyntaxKind.MethodGenericAccessExpression:
                                    {
                                        stringBuilder.Append(typeResult != null ? "+" : ".");
                                        {
                                            stringBuilder.Append(indexSyntaxNode.Body.Token.Value);
                                            genericArguments = new List<Type>();
                                            validGenericType = true;

                                            foreach (Z.Expressions.CodeAnalysis.SyntaxNode argument in indexSyntaxNode.Nodes)
                                            {
                                                // An empty slot, as in List<>, marks the list
                                                // invalid so the open generic definition is returned
                                                // without being closed.
                                                if (argument == null)
                                                {
                                                    validGenericType = false;
                                                    genericArguments.Add(null);
                                                    continue;
                                                }

                                                Type genericArgumentType = ConstantFolder.ResolveTypeWithLeft(expressionScope, argument, isGenericType);

                                                genericArguments.Add(genericArgumentType);
                                            }

                                            // CLR generic names carry a backtick and the arity.
                                            // For example, Dictionary with two arguments is looked
                                            // up as "...Dictionary`2".
                                            stringBuilder.Append("`" + genericArguments.Count);

                                            if (expressionScope.TryResolveType(stringBuilder.ToString(), out typeResult) && validGenericType)
                                            {
                                                typeResult = typeResult.MakeGenericType(genericArguments.ToArray());
                                            }
                                        }
                                        break;
                                    }
                                // Argument list following a name that is already in the builder,
                                // so only the arity suffix is appended before the lookup.
                                case Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression:
                                    genericArguments = new List<Type>();
                                    validGenericType = true;

                                    foreach (Z.Expressions.CodeAnalysis.SyntaxNode argument in indexSyntaxNode.Arguments.Nodes)
                                    {
                                        if (argument == null)
                                        {
                                            validGenericType = false;
                                            genericArguments.Add(null);
                                            continue;
                                        }

                                        Type genericArgumentType = ConstantFolder.ResolveTypeWithLeft(expressionScope, argument, isGenericType);

                                        // Unlike the MethodGenericAccessExpression case, an
                                        // argument that cannot be resolved is an error here rather
                                        // than an entry in the list.
                                        if (genericArgumentType == null)
                                        {
                                            throw ErrorMessages.CreateError("Oops! The type was not found.", syntaxNode);
                                        }

                                        genericArguments.Add(genericArgumentType);
                                    }

                                    stringBuilder.Append("`" + genericArguments.Count);
                                    if (expressionScope.TryResolveType(stringBuilder.ToString(), out typeResult))
                                    {
                                        if (validGenericType)
                                        {
                                            typeResult = typeResult.MakeGenericType(genericArguments.ToArray());
                                        }
                                    }

                                    //For this condition, we need to rebuild the string because they are not previous search
                                    if (typeResult == null && stringBuilderresult)
                                    {
                                        // Retries with the name as written plus the arity; the
                                        // original builder is adopted only when the lookup
                                        // succeeds and every argument is present, so later members
                                        // extend that name.
                                        stringBuilderOld.Append("`" + genericArguments.Count);
                                        if (expressionScope.TryResolveType(stringBuilderOld.ToString(), out typeResult))
                                        {
                                            if (validGenericType)
                                            {
                                                stringBuilder = stringBuilderOld;
                                                typeResult = typeResult.MakeGenericType(genericArguments.ToArray());
                                            }
                                        }
                                    }

                                    break;
                                // Rank brackets with nothing resolved yet are skipped, and the
                                // loop goes on to the next node.
                                case Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression:
                                    if (typeResult == null)
                                        break;

                                    // MakeArrayType() gives the single-dimension T[];
                                    // MakeArrayType(1) would give a different rank-1 array type,
                                    // so it is kept for two or more dimensions. For example,
                                    // int[,] has 2 arguments and gives rank 2.
                                    if (indexSyntaxNode.Arguments.Nodes.Count < 2)
                                    {
                                        typeResult = typeResult.MakeArrayType();
                                    }
                                    else
                                    {
                                        int rank = indexSyntaxNode.Arguments.Nodes.Count;
                                        typeResult = typeResult.MakeArrayType(rank);
                                    }
                                    break;
                            }

                            // Non-generic mode stops at the first node that yields a type, leaving
                            // the rest for the caller, for example as RemainingSyntaxNode.
                            if (typeResult != null)
                            {
                                if (!isGenericType)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // After the name, a trailing ? is folded in and index moves past it; this runs
                // before the array check, so int?[] gives Nullable<int>[].
                if (syntaxNode.Right != null)
                {
                    if (syntaxNode.Right.Nodes != null)
                    {
                        if (index + 1 < syntaxNode.Right.Nodes.Count && syntaxNode.Right.Nodes[index + 1].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.NullableTypeExpression)
                        {
                            typeResult = typeof(Nullable<>).MakeGenericType(typeResult);
                            index = index + 1;
                        }
                    }
                }

                // Then one trailing rank-1 array suffix is folded in, advancing index again so
                // callers count it as consumed.
                if (syntaxNode.Right != null)
                {
                    if (syntaxNode.Right.Nodes != null)
                    {
                        if (index + 1 < syntaxNode.Right.Nodes.Count && syntaxNode.Right.Nodes[index + 1].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression)
                        {
                            typeResult = typeResult.MakeArrayType();
                            index = index + 1;
                        }
                    }
                }
                break;
            // Kinds other than keywords, literals and the two container kinds cannot name a type
            // here and are rejected.
            default:
                throw ErrorMessages.CreateError("Oops! A general error has occurred." + "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", syntaxNode);
        }

        return typeResult;
    }
}
