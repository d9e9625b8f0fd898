/*
 * Turns a parsed `new` syntax node into a LINQ expression tree that creates an object, array or
 * collection. BuildNewExpression reads the target type, the argument group and the initializer
 * body from the node, then picks a shape by the kind of argument container. A parenthesized group
 * leads to a constructor chosen by overload resolution, with member, dictionary or collection
 * initializers, anonymous-type matching or a dynamic fallback. A bracket group leads to an array
 * built from items or bounds; with no arguments it leads to a run-time anonymous type, an
 * ExpandoObject or a parameterless constructor. Sub-expressions come from recursive
 * BuildExpression calls on the same scope, and a mismatched value type is bridged with
 * Expression.Convert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Dynamic;
using System.Reflection;
using System.Reflection.Emit;
using System.Data;
using System.Data.Common;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler;
using Z.Expressions.CodeCompiler.CSharp;
using ApplicableMember = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Takes the whole `new` node: node.Right names the type, node.Arguments holds the
    /// parenthesized or bracketed group, and node.Body holds the initializer braces. Each branch
    /// returns as soon as its shape is built; otherwise newExpression is returned at the end.
    /// </summary>
    internal static Expression BuildNewExpression(ExpressionScope scope, SyntaxNode node)
    {
        var overloadResolution = default(ApplicableMember);

        var contructorInfo = default(ConstructorInfo);
        Expression newExpression = null;
        // A null newType means no type name was written, as in `new { A = 1 }` or `new[] { 1, 2
        // }`. Later branches use this to infer the type or create one.
        var newType = node.Right != null ? ResolveTypeWithLeft(scope, node.Right, true) : null;
        // initializer and parameters are read from the original node before node is replaced
        // below, so they still refer to the full `new` expression.
        var initializer = node.Body;
        var parameters = node.Arguments;

        // From here on node is the part left after the type name. Error messages and
        // GetApplicableParameters are given this node.
        if (node.Right != null && node.Right.RemainingSyntaxNode != null)
            node = node.Right.RemainingSyntaxNode;

        // A parenthesized argument list means a constructor call such as `new Point(1, 2)`,
        // optionally followed by an initializer.
        if (parameters != null && (parameters.Kind == SyntaxKind.GroupContainer || parameters.Kind == SyntaxKind.GroupParameterContainer))
        {
            // The built argument infos supply the argument count, the IsDynamic flags and the
            // argument values used further down.
            var localParameters = BuildParameterInfos(scope, parameters);

            List<Expression> arguments = null;
            // A constructor call needs a known type. When a type name was written, the error uses
            // that name node as context; otherwise it uses the whole node.
            if (newType == null)
            {
                if (node.Right != null)
                    throw ErrorMessages.CreateErrorWithContext("Oops! This '{0}' type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://library-docs.example/register-unregister", node.Right);
                else
                    throw ErrorMessages.CreateErrorWithContext("Oops! The type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://library-docs.example/register-unregister", node);
            }

            // Every constructor returned by GetConstructors() becomes a candidate with no
            // property, so the resolver compares only method signatures.
            var applicableList = new List<ApplicableMember>();

            var constructors = newType.GetConstructors();
            for (var index = 0; index < constructors.Length; index += 1)
            {
                var constructor = constructors[index];
                var applicable = new ApplicableMember
                {
                    Member = constructor,
                    Method = constructor,
                    Property = null,
                    Scope = scope
                };
                applicableList.Add(applicable);
            }

            // A non-primitive type that exposes no constructors, called with no arguments, is
            // created through Activator.CreateInstance(Type). An example is a struct with no
            // declared constructor. The resulting call is typed object, not newType.
            if (applicableList.Count == 0 && localParameters.Count == 0 && newType.IsPrimitive == false)
            {
                var createInstance = typeof(Activator).GetMethod("CreateInstance", new[] { typeof(Type) }, null);
                newExpression = Expression.Call(null, createInstance, Expression.Constant(newType));
                return newExpression;
            }

            // The final true lets the resolver return a result with a null Method instead of
            // failing. That null is what the anonymous-type and dynamic branches below test for.
            overloadResolution = MemberResolver.SelectApplicableMember(scope, null, newType, null, localParameters, node, applicableList, true);

            // Null here means the resolver found no match but, being lenient, did not throw.
            contructorInfo = (ConstructorInfo)overloadResolution.Method;

            EnsureMemberRegistered(scope, contructorInfo, node);

            // Runtime anonymous types are named with this prefix. Their single constructor takes
            // one parameter per property, so values from the initializer are matched to parameters
            // by name.
            if (contructorInfo == null && newType.Name.StartsWith("<>f__AnonymousType") && localParameters.Count == 0)
            {
                var constructors2 = newType.GetConstructors();
                var initNode = initializer;
                if (constructors2.Length == 1)
                {
                    contructorInfo = constructors2[0];
                    var parameterList = contructorInfo.GetParameters();
                    // The initializer holds either a comma container with one assignment per
                    // member, or the assignments directly.
                    var ieNodeList = initNode.Nodes[0].Kind == SyntaxKind.CommaContainer ? initNode.Nodes[0].Nodes : initNode.Nodes;
                    var dict = new Dictionary<string, Expression>();
                    foreach (var ieNode in ieNodeList)
                    {
                        var keyNode = ieNode.Root.Left;
                        var valueNode = ieNode.Root.Right;
                        var value = BuildExpression(scope, valueNode, null, false);
                        // Keys are the text of each assignment's left side. A repeated member name
                        // makes Dictionary.Add throw.
                        dict.Add(keyNode.ToString(), value);
                    }
                    var paramList = new List<Expression>();
                    // Arguments are placed in constructor parameter order, not written order. For
                    // example, `{ B = 2, A = 1 }` against a constructor (A, B) gives [1, 2]. A
                    // parameter with no matching name adds null.
                    foreach (var parameter in parameterList)
                    {
                        dict.TryGetValue(parameter.Name, out var dict2);
                        paramList.Add(dict2);
                    }
                    // These arguments are appended after the resolver's arguments when the final
                    // Expression.New is built.
                    arguments = new List<Expression>();
                    arguments.AddRange(paramList);
                }
            }
            else if (initializer != null)
            {
                // The initializer is tested against four shapes in order: several member
                // assignments, a single assignment, dictionary key/value pairs, then plain
                // collection items. The first match returns.
                if (initializer.Nodes.Count > 0)
                {
                    // The chosen constructor is called with its arguments, then initialized.
                    var newExpr = Expression.New(contructorInfo, overloadResolution.GetApplicableParameters(node));
                    // Member-initializer form `{ A = 1, B = 2 }`: either one equals expression or
                    // a comma list whose first entry is a binary node.
                    if (initializer.Nodes[0].Kind == SyntaxKind.EqualsExpression ||
                        (initializer.Nodes[0].Kind == SyntaxKind.CommaContainer && initializer.Nodes[0].Nodes[0].Kind == SyntaxKind.BinaryContainer))
                    {
                        var nodeList = initializer.Nodes[0].Kind == SyntaxKind.CommaContainer ? initializer.Nodes[0].Nodes : initializer.Nodes;
                        var memberBindings = new List<MemberAssignment>();
                        foreach (var node3 in nodeList)
                        {
                            // Each entry must be an assignment with both a left and a right side;
                            // anything else stops with a positioned error.
                            if (node3?.Root?.Left == null || node3.Root.Right == null)
                                throw ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                            var left = node3.Root.Left;
                            var expression4 = node3.Root.Right;
                            // The name is looked up as a public instance property first, then as a
                            // field, on the constructed type.
                            MemberInfo memberInfo = newExpr.Type.GetProperty(left.Token.Value);
                            if (memberInfo == null)
                                memberInfo = newExpr.Type.GetField(left.Token.Value);
                            var right = BuildExpression(scope, expression4, null, false);
                            ErrorMessages.RequireNonNullExpression(right, expression4);
                            // Values are converted to the member's type, so `Price = 1` binds an
                            // int to a decimal Price through a Convert node.
                            if (BindingFlagsHelper.GetMemberType(memberInfo) != right.Type)
                                right = Expression.Convert(right, BindingFlagsHelper.GetMemberType(memberInfo));
                            var memberAssignment = Expression.Bind(memberInfo, right);
                            memberBindings.Add(memberAssignment);
                        }
                        return Expression.MemberInit(newExpr, memberBindings);
                    }

                    // A single assignment parsed as one binary node, for example `{ A = 1 }`, is
                    // handled by the same binding loop over a one-item list.
                    if (initializer.Nodes[0].Kind == SyntaxKind.BinaryContainer)
                        if (initializer.Nodes[0].Root.Kind == SyntaxKind.SimpleAssignmentExpression)
                        {
                            var nodeList = new List<SyntaxNode>();
                            nodeList.Add(initializer.Nodes[0]);

                            var memberBindings = new List<MemberAssignment>();
                            foreach (var node4 in nodeList)
                            {
                                if (node4?.Root?.Left == null || node4.Root.Right == null)
                                    throw ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                                var left = node4.Root.Left;
                                var expression5 = node4.Root.Right;
                                MemberInfo memberInfo = newExpr.Type.GetProperty(left.Token.Value);
                                if (memberInfo == null)
                                    memberInfo = newExpr.Type.GetField(left.Token.Value);
                                var right = BuildExpression(scope, expression5, null, false);
                                ErrorMessages.RequireNonNullExpression(right, expression5);
                                if (BindingFlagsHelper.GetMemberType(memberInfo) != right.Type)
                                    right = Expression.Convert(right, BindingFlagsHelper.GetMemberType(memberInfo));
                                var memberAssignment = Expression.Bind(memberInfo, right);
                                memberBindings.Add(memberAssignment);
                            }

                            return Expression.MemberInit(newExpr, memberBindings);
                        }

                    // Dictionary-style initializer `{ { k1, v1 }, { k2, v2 } }`: every inner node
                    // is a two-element comma pair led by an identifier, or a body holds such a
                    // pair. The type must also be generic with two arguments and implement
                    // ICollection<KeyValuePair<TKey, TValue>>, as Dictionary<TKey, TValue> does.
                    if (initializer.Nodes.Count == 1 && ((initializer.Nodes[0].Nodes != null && initializer.Nodes[0].Nodes.All(delegate(SyntaxNode m)
                        {
                            return m.Kind == SyntaxKind.CommaContainer && m.Nodes?.Count == 2 && m.Nodes[0].Kind == SyntaxKind.IdentifierName;
                        })) || (initializer.Nodes[0].Kind == SyntaxKind.BodyExpression && initializer.Nodes[0].Body != null && initializer.Nodes[0].Body.Nodes != null && initializer.Nodes[0].Body.Nodes.Any(delegate(SyntaxNode m)
                        {
                            return m.Kind == SyntaxKind.CommaContainer && m.Nodes?.Count == 2 && m.Nodes[0].Kind == SyntaxKind.IdentifierName;
                        }))) && newType.IsGenericType &&
                        newType.GetGenericArguments().Length == 2 && typeof(ICollection<>).MakeGenericType(typeof(KeyValuePair<,>).MakeGenericType(newType.GetGenericArguments()[0], newType.GetGenericArguments()[1]))
                            .IsAssignableFrom(newType))
                    {
                        // The Add method found here becomes the target of every ElementInit.
                        // Without it the initializer cannot be expressed, so an exception is
                        // thrown.
                        var addMethod = newType.GetMethod("Add");
                        if (addMethod == null)
                            throw new Exception(string.Format("Oops! The type '{0}' doesn't contains the method Add which is required for a ListInit expression.", newType.FullName));

                        var expressions = new List<Expression>();
                        // A first initializer node with no children is itself one pair; otherwise
                        // each child pair is built separately.
                        if (initializer.Nodes[0].Nodes == null)
                        {
                            expressions.Add(BuildExpression(scope, initializer.Nodes[0], null, false));
                        }
                        else
                        {
                            expressions = initializer.Nodes[0].Nodes.Select(ni => BuildExpression(scope, ni, null, false)).ToList();
                        }

                        var initializers = new List<ElementInit>();
                        foreach (var exp in expressions)
                        {
                            // Each built pair is expected to be a BlockExpression whose
                            // expressions are the Add arguments in order. Each argument is
                            // converted to the matching Add parameter type; for example, an int
                            // key becomes a long for Add(long, string).
                            var args = ((BlockExpression)exp).Expressions.ToList();
                            for (int i = 0; i < args.Count; i++)
                                if (args[i].Type != addMethod.GetParameters()[i].ParameterType)
                                    args[i] = Expression.Convert(args[i], addMethod.GetParameters()[i].ParameterType);

                            initializers.Add(Expression.ElementInit(addMethod, args));
                        }

                        return Expression.ListInit(newExpr, initializers);
                    }

                    {
                        // Plain collection items: each initializer node is built on its own.
                        var items = initializer.Nodes.Select(ni => BuildExpression(scope, ni, null, false)).ToList();

                        // A single block means the items were parsed as one comma group, so the
                        // block's inner expressions are the real elements.
                        if (items.Count == 1 && items[0] is BlockExpression)
                        {
                            // Public and non-public instance Add methods are both counted. Only
                            // when there is exactly one, with exactly one parameter, is there a
                            // known element type to convert to.
                            var addMethodss = newExpr.Type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).Where(mi => mi.Name == "Add").ToList();

                            Type addParameterType = null;
                            if (addMethodss.Count == 1)
                            {
                                var addParameters = addMethodss.First().GetParameters();
                                if (addParameters.Length == 1)
                                    addParameterType = addParameters.First().ParameterType;
                            }

                            var nList = new List<Expression>();
                            foreach (var node7 in ((BlockExpression)items[0]).Expressions)
                            {
                                // An inner block made only of method calls is flattened into the
                                // element list. Its entries are converted to the Add parameter
                                // type when that type is known and differs.
                                if (node7 is BlockExpression blockExpress && blockExpress.Expressions != null && blockExpress.Expressions.All(delegate(Expression xx)
                                    {
                                        return xx is MethodCallExpression;
                                    }))
                                {
                                    if (addParameterType != null && blockExpress.Expressions.Any(delegate(Expression x)
                                        {
                                            return x.Type != addParameterType;
                                        }))
                                    {
                                        foreach (var x in blockExpress.Expressions)
                                        {
                                            if (x.Type != addParameterType)
                                                nList.Add(Expression.Convert(x, addParameterType));
                                            else
                                                nList.Add(x);
                                        }
                                        continue;
                                    }

                                    nList.AddRange(blockExpress.Expressions);
                                    continue;
                                }

                                if (addParameterType != null && node7.Type != addParameterType)
                                    nList.Add(Expression.Convert(node7, addParameterType));
                                else
                                    nList.Add(node7);
                            }

                            // The ListInit overload that takes plain expressions finds the Add
                            // method itself for each element.
                            return Expression.ListInit(newExpr, nList);
                        }

                        // Same detection for several separate items. With more than one Add
                        // overload, or a multi-parameter Add, nothing is converted and ListInit
                        // picks the Add method per element.
                        var addMethodsw = newExpr.Type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).Where(mi => mi.Name == "Add").ToList();

                        var arguments2 = new List<Expression>();

                        // we need to do something in case we have Add(IEnumerable<T>) AND Add(T)
                        Type singleParameterType2 = null;
                        if (addMethodsw.Count == 1)
                        {
                            var addParameters = addMethodsw.First().GetParameters();
                            if (addParameters.Length == 1)
                                singleParameterType2 = addParameters.First().ParameterType;
                        }

                        // For example, with a single Add(double), the items 1 and 2.5 become
                        // Convert(1, double) and 2.5.
                        foreach (var node8 in items)
                        {
                            if (singleParameterType2 != null)
                                if (node8.Type != singleParameterType2)
                                    arguments2.Add(Expression.Convert(node8, singleParameterType2));
                                else
                                    arguments2.Add(node8);
                            else
                                arguments2.Add(node8);
                        }

                        return Expression.ListInit(newExpr, arguments2);
                    }
                }
            }
            else if (scope.TopScope.DisableDynamicResolution == false)
            {
                // Dynamic resolution is used only when no constructor matched and at least one
                // argument's type is only known at run time, so DynamicConstructor picks the
                // constructor then.
                if (contructorInfo == null)
                    if (localParameters.Any(p => p.IsDynamic))
                    {
                        // DynamicConstructor is made generic over newType and given every argument
                        // boxed into an object array. The constructor is then chosen from run-time
                        // values.
                        var methodInfo5 = typeof(ConstantFolder).GetMethod("DynamicConstructor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).MakeGenericMethod(newType);
                        var args6 = localParameters.Select(p => p.Value).ToList();
                        args6 = args6.Select(x => (Expression)Expression.Convert(x, typeof(object))).ToList();
                        var arrayInit = Expression.NewArrayInit(typeof(object), args6);
                        return Expression.Call(methodInfo5, arrayInit);
                    }
            }

            // The resolver's arguments come first; anonymous-type arguments, if any, follow in
            // parameter order.
            if (arguments != null)
                newExpression = Expression.New(contructorInfo, overloadResolution.GetApplicableParameters(node).Concat(arguments));
            else
                newExpression = Expression.New(contructorInfo, overloadResolution.GetApplicableParameters(node));

            return newExpression;
        }

        // Bracketed arguments create an array: either from an initializer list, as in `new int[] {
        // 1, 2 }`, or from dimension lengths, as in `new int[3]`.
        if (parameters != null && parameters.Kind == SyntaxKind.GroupArrayContainer)
        {
            if (initializer != null && initializer.Nodes != null)
            {
                // Items come from the first initializer node's children, or from that node alone
                // when it has none.
                var itemNodes = initializer.Nodes[0].Nodes;
                if (itemNodes == null)
                {
                    itemNodes = new List<SyntaxNode>();
                    itemNodes.Add(initializer.Nodes[0]);
                }

                var items = new List<Expression>();
                foreach (var itemNode in itemNodes)
                {
                    if (itemNode.Kind == SyntaxKind.BinaryContainer)
                    {
                        // A lambda item is built as a delegate whose type is the array's element
                        // type.
                        if (itemNode.Root.Kind == SyntaxKind.SimpleLambdaExpression)
                        {
                            var lambda = CreateDelegateLambda(scope, newType, itemNode.Root, default(Mode), false);
                            items.Add(lambda);
                        }
                        else if (itemNode.Root.Left.Kind == SyntaxKind.Number && itemNode.Root.Right.Kind == SyntaxKind.Number && itemNode.Root.Kind == SyntaxKind.RangeArrayExpression)
                        {
                            // The literal's constant value is cast to int, so a range literal of
                            // another type, such as a long, makes the cast throw.
                            var start = (int)((ConstantExpression)BuildExpression(scope, itemNode.Root.Left, null, false)).Value;
                            var end = (int)((ConstantExpression)BuildExpression(scope, itemNode.Root.Right, null, false)).Value;
                            for (var i = start; i <= end; i++)
                                items.Add(Expression.Constant(i));
                        }
                        else
                        {
                            items.Add(BuildExpression(scope, itemNode, null, false));
                        }
                    }
                    else
                    {
                        items.Add(BuildExpression(scope, itemNode, null, false));
                    }
                }

                // An implicitly typed array takes its element type from the first item. For
                // example, `new[] { 1, 2L }` has int elements, and 2L is then converted to int.
                if (newType == null)
                    newType = items[0].Type;

                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item.Type != newType)
                    {
                        // For string arrays, a char constant is replaced by its one-character
                        // string. Other mismatched items are left as they are.
                        if (newType == typeof(string))
                        {
                            var constant = item as ConstantExpression;
                            if (constant != null && constant.Type == typeof(char))
                                items[i] = Expression.Constant(constant.Value.ToString());
                        }
                        else
                        {
                            // Any other mismatch is wrapped in a Convert to the element type, so
                            // NewArrayInit receives uniformly typed items.
                            items[i] = Expression.Convert(item, newType);
                        }
                    }
                }

                newExpression = Expression.NewArrayInit(newType, items);
                return newExpression;
            }

            // With no initializer, each bracketed argument is one dimension length. For example,
            // `new int[2, 3]` gives two bounds.
            var bounds = new List<Expression>();
            parameters.Nodes.ForEach(delegate(SyntaxNode n)
            {
                bounds.Add(BuildExpression(scope, n, null, false));
            });
            newExpression = Expression.NewArrayBounds(newType, bounds);
        }
        else if (newType == null && initializer.Kind == SyntaxKind.BodyContainer)
        {
            var members = new List<Tuple<string, Expression>>();
            var isEmpty = false;
            if (initializer.Nodes.Count == 0)
            {
                // `new { }` has no members; the isEmpty flag tells CreateExpression to build an
                // empty type.
                isEmpty = true;
            }
            else
            {
                var memberNodes = initializer.Nodes[0].Nodes ?? new List<SyntaxNode> { initializer.Nodes[0] };
                foreach (var memberNode in memberNodes)
                {
                    // An assignment uses its left side as the name; when that side is itself a
                    // compound node, its built expression's text is used instead.
                    if (memberNode.Root != null)
                    {
                        var name = memberNode.Root.Left.Left != null ? BuildExpression(scope, memberNode.Root.Left, null, false).ToString() : memberNode.Root.Left.Token.Value;
                        members.Add(new Tuple<string, Expression>(name, BuildExpression(scope, memberNode.Root.Right, null, false)));
                    }
                    else if (memberNode.Right != null)
                    {
                        members.Add(new Tuple<string, Expression>(memberNode.Right.Nodes.Last().Body.Token.Value, BuildExpression(scope, memberNode, null, false)));
                    }
                    else
                    {
                        // A bare identifier, as in `new { a }`, names the member after itself.
                        members.Add(new Tuple<string, Expression>(memberNode.Token.Value, BuildExpression(scope, memberNode, null, false)));
                    }
                }
            }

            newExpression = DynamicAnonymousType.CreateExpression(members, node, isEmpty, scope);
        }
        else if (newType == null)
        {
            newType = typeof(ExpandoObject);
            var expandoConstructor = newType.GetConstructor(new Type[0]);
            EnsureMemberRegistered(scope, expandoConstructor, node);

            if (initializer != null)
            {
                var body = initializer.Body ?? initializer;
                newExpression = Expression.New(expandoConstructor);
                // A comma container is unwrapped so that each member entry is visited separately.
                if (body.Nodes.Count > 0 && body.Nodes[0].Kind == SyntaxKind.CommaContainer)
                    body = body.Nodes[0];

                foreach (var memberNode in body.Nodes)
                {
                    _ = memberNode.Root.Left.Token.Value;
                    BuildExpression(scope, memberNode.Root.Right, null, false);
                }

                return newExpression;
            }

            newExpression = Expression.New(expandoConstructor);
        }
        else
        {
            // No arguments and a named type: the parameterless constructor is used. GetConstructor
            // returns null when the type has none.
            var defaultConstructor = newType.GetConstructor(new Type[0]);
            EnsureMemberRegistered(scope, defaultConstructor, node);

            // An anonymous type has no parameterless constructor, so its single constructor is fed
            // values matched by member name, as in the constructor branch above.
            if (defaultConstructor == null && newType.Name.StartsWith("<>f__AnonymousType"))
            {
                var constructors2 = newType.GetConstructors();
                var initNode = initializer;
                if (constructors2.Length != 1)
                    return newExpression;

                defaultConstructor = constructors2[0];
                var parameterList = defaultConstructor.GetParameters();
                var ieNodeList = initNode.Nodes[0].Kind == SyntaxKind.CommaContainer ? initNode.Nodes[0].Nodes : initNode.Nodes;
                var dict = new Dictionary<string, Expression>();
                foreach (var ieNode in ieNodeList)
                {
                    var keyNode = ieNode.Root.Left;
                    var valueNode = ieNode.Root.Right;
                    var value = BuildExpression(scope, valueNode, null, false);
                    dict.Add(keyNode.ToString(), value);
                }
                var paramList = new List<Expression>();
                foreach (var parameter in parameterList)
                {
                    dict.TryGetValue(parameter.Name, out var dict2);
                    paramList.Add(dict2);
                }

                newExpression = Expression.New(defaultConstructor, paramList);
                return newExpression;
            }

            if (initializer != null && initializer.Nodes.Count > 0)
            {
                // As in the constructor branch above, values are converted to the member type.
                if (initializer.Nodes[0].Kind == SyntaxKind.EqualsExpression ||
                    (initializer.Nodes[0].Kind == SyntaxKind.CommaContainer && initializer.Nodes[0].Nodes[0].Kind == SyntaxKind.BinaryContainer))
                {
                    // Member initializer on a parameterless constructor, for example `new Person {
                    // Name = "a" }`. Unlike the constructor branch, entries are not checked for
                    // missing sides before binding.
                    var newExpr = Expression.New(defaultConstructor);
                    var nodeList = initializer.Nodes[0].Kind == SyntaxKind.CommaContainer ? initializer.Nodes[0].Nodes : initializer.Nodes;
                    var memberBindings = new List<MemberAssignment>();
                    foreach (var node3 in nodeList)
                    {
                        var left = node3.Root.Left;
                        var expression4 = node3.Root.Right;
                        MemberInfo memberInfo = newExpr.Type.GetProperty(left.Token.Value);
                        if (memberInfo == null)
                            memberInfo = newExpr.Type.GetField(left.Token.Value);
                        var right = BuildExpression(scope, expression4, null, false);
                        if (BindingFlagsHelper.GetMemberType(memberInfo) != right.Type)
                            right = Expression.Convert(right, BindingFlagsHelper.GetMemberType(memberInfo));
                        var memberAssignment = Expression.Bind(memberInfo, right);
                        memberBindings.Add(memberAssignment);
                    }

                    return Expression.MemberInit(newExpr, memberBindings);
                }
            }

            // Any other initializer is a collection initializer. A single block is flattened so
            // that each of its expressions becomes one Add call.
            if (initializer != null)
            {
                var body = initializer.Body ?? initializer;
                var items = body.Nodes.Select(ni => BuildExpression(scope, ni, null, false)).ToList();
                var newExpr = Expression.New(defaultConstructor);
                if (items.Count == 1 && items[0] is BlockExpression blockExpression)
                    return Expression.ListInit(newExpr, blockExpression.Expressions);

                return Expression.ListInit(newExpr, items);
            }

            // A type name with neither arguments nor an initializer becomes a plain parameterless
            // constructor call.
            newExpression = Expression.New(defaultConstructor);
        }

        return newExpression;
    }
}
