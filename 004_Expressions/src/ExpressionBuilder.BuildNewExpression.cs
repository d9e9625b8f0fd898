/*
 * Turns a parsed `new` node into a LINQ expression tree. The target type is resolved from
 * node.bey. The method then branches on the shapes of node.ber and node.beo: an argument-list
 * container leads to constructor overload resolution and optional member or collection
 * initializers; an array container leads to NewArrayInit or NewArrayBounds; a typeless body
 * container leads to DynamicAnonymousType; anything else is a parameterless construction with
 * optional initializers. Values inside initializers are built recursively through BuildExpression
 * with the same scope. Mismatched value types are wrapped in Convert nodes before binding or
 * adding.
 */
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Every branch returns on its own, so the order of the checks sets precedence. A
    /// GroupContainer or GroupParameterContainer always ends in the first block. A
    /// GroupArrayContainer is handled next. Only after that do the typeless anonymous-type case and
    /// the parameterless-constructor case run.
    /// </summary>
    internal static Expression BuildNewExpression(ExpressionScope scope, SyntaxNode node)
    {
        Expression result = null;

        // A null instanceType is meaningful further down: in the array branch it means "infer from
        // the first element", and at the end it selects the anonymous-type or ExpandoObject paths.
        Type instanceType = null;
        if (node.bey != null)
        {
            instanceType = ResolveTypeForExpression(scope, node.bey, true);
        }

        // Body and container are read here, before node may be replaced below, so later branches
        // always see the parts of the original `new` node.
        SyntaxNode bodyNode = node.beo;
        SyntaxNode containerNode = node.ber;

        // From here on, node means node.bey.bfb whenever that exists. That replaced node is what
        // overload resolution, GetApplicableParameters, error reporting and the anonymous-type
        // builder receive.
        if (node.bey != null && node.bey.bfb != null)
        {
            node = node.bey.bfb;
        }

        if (containerNode != null)
        {
            if (containerNode.beu == SyntaxKind.GroupContainer || containerNode.beu == SyntaxKind.GroupParameterContainer)
            {
                // The argument descriptions are collected once and used for overload resolution,
                // for the dynamic fallback and for the zero-argument test on anonymous types.
                List<ParameterExpressionInfo> parameterInfos = GetParameterInfos(scope, containerNode);

                List<Expression> extraArguments = null;

                // Constructors can only be enumerated on a known type, so an unresolved type ends
                // the build here with an error instead of continuing.
                if (instanceType == null)
                {
                    if (node.bey != null)
                        throw ExpressionErrors.abz("Oops! This '{0}' type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister", node.bey);

                    throw ExpressionErrors.abz("Oops! The type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister", node);
                }

                // Each constructor returned by GetConstructors becomes one candidate. Member and
                // Method point to the same ConstructorInfo, and Property stays null because only
                // constructors compete here.
                List<OverloadResolution.ApplicableMember> candidates = new List<OverloadResolution.ApplicableMember>();
                ConstructorInfo[] constructors = instanceType.GetConstructors();
                foreach (ConstructorInfo constructor in constructors)
                {
                    OverloadResolution.ApplicableMember candidate = new OverloadResolution.ApplicableMember
                                                                  {
                                                                      Member = constructor,
                                                                      Method = constructor,
                                                                      Property = null,
                                                                      Scope = scope
                                                                  };
                    candidates.Add(candidate);
                }

                // The best candidate is chosen from the same list, measured against
                // parameterInfos. Its Method is cast back to ConstructorInfo below and may be
                // null, which the anonymous-type test and the dynamic fallback both check for.
                OverloadResolution.ApplicableMember bestMatch = OverloadResolver2.SelectBestMatch(scope, null, instanceType, null, parameterInfos, node, candidates, true);

                ConstructorInfo constructorInfo = (ConstructorInfo)bestMatch.Method;

                ValidateSafeModeMember(scope, constructorInfo, node);

                // With no arguments and no matched constructor, a type whose name carries the
                // anonymous-type prefix is built from `name = value` pairs in the body. Those
                // pairs are matched by name to the parameters of its single constructor. Example:
                // body `{ A = 1, B = "x" }` with constructor (A, B) gives the arguments [1, "x"].
                if (constructorInfo == null && instanceType.Name.StartsWith("<>f__AnonymousType") && parameterInfos.Count == 0)
                {
                    ConstructorInfo[] anonymousConstructors = instanceType.GetConstructors();
                    SyntaxNode anonymousBody = bodyNode;
                    if (anonymousConstructors.Length == 1)
                    {
                        constructorInfo = anonymousConstructors[0];
                        ParameterInfo[] parameters = constructorInfo.GetParameters();

                        // When the first body child is a CommaContainer, its children are the
                        // assignments. Otherwise the body's own children are used, which covers a
                        // single assignment.
                        List<SyntaxNode> assignmentNodes = (anonymousBody.ben[0].beu == SyntaxKind.CommaContainer) ? anonymousBody.ben[0].ben : anonymousBody.ben;
                        Dictionary<string, Expression> namedValues = new Dictionary<string, Expression>();
                        foreach (SyntaxNode assignmentNode in assignmentNodes)
                        {
                            SyntaxNode nameNode = assignmentNode.bez.bev;
                            SyntaxNode valueNode = assignmentNode.bez.bey;
                            Expression value = BuildExpression(scope, valueNode, null, false);
                            // The key is the name node's string form, and it must equal a
                            // constructor parameter name for the lookup below to find it. A name
                            // repeated in the body makes Dictionary.Add throw ArgumentException.
                            namedValues.Add(nameNode.ToString(), value);
                        }

                        List<Expression> arguments = new List<Expression>();
                        // Arguments follow the constructor's parameter order, not the order
                        // written in the body. A parameter with no matching assignment gets the
                        // default that TryGetValue leaves in its out value, which is null.
                        foreach (ParameterInfo parameter in parameters)
                        {
                            namedValues.TryGetValue(parameter.Name, out Expression argument);
                            arguments.Add(argument);
                        }

                        // These values are appended after bestMatch's applicable parameters when
                        // the final NewExpression is built at the end of this branch.
                        extraArguments = new List<Expression>();
                        extraArguments.AddRange(arguments);
                    }
                }
                else if (bodyNode != null)
                {
                    if (bodyNode.ben.Count > 0)
                    {
                        // New with the chosen constructor and its arguments is used as the base
                        // for both member and list initializers.
                        NewExpression newExpression = Expression.New(constructorInfo, bestMatch.GetApplicableParameters(node));
                        // Two shapes count as an object initializer: a single EqualsExpression, or
                        // a comma list whose first item is a BinaryContainer. Only the first item
                        // is examined to choose the shape.
                        if (bodyNode.ben[0].beu == SyntaxKind.EqualsExpression ||  (bodyNode.ben[0].beu == SyntaxKind.CommaContainer && bodyNode.ben[0].ben[0].beu == SyntaxKind.BinaryContainer))
                        {
                            List<SyntaxNode> memberNodes = (bodyNode.ben[0].beu == SyntaxKind.CommaContainer) ? bodyNode.ben[0].ben : bodyNode.ben;

                            List<MemberAssignment> bindings = new List<MemberAssignment>();
                            foreach (SyntaxNode memberNode in memberNodes)
                            {
                                // Each assignment must have both a left side and a right side. A
                                // missing side raises an error positioned at the whole node.
                                if (memberNode?.bez?.bev == null || memberNode.bez.bey == null)
                                    throw ExpressionErrors.abz("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);

                                SyntaxNode memberNameNode = memberNode.bez.bev;
                                SyntaxNode memberValueNode = memberNode.bez.bey;

                                // The name comes from the left side's bfa.Value. A property is
                                // tried first and a field only if no property has that name.
                                // Type.GetProperty and Type.GetField with a name alone match
                                // public members, case-sensitively.
                                MemberInfo member = newExpression.Type.GetProperty(memberNameNode.bfa.Value);
                                if (member == null)
                                {
                                    member = newExpression.Type.GetField(memberNameNode.bfa.Value);
                                }

                                // The value is built without an expected type, so its type can
                                // differ from the member's type, and the conversion below accounts
                                // for that.
                                Expression memberValue = BuildExpression(scope, memberValueNode, null, false);

                                ExpressionErrors.acc(memberValue, memberValueNode);

                                // Example: an int-typed value bound to a member reported as long
                                // becomes Convert(value, typeof(long)), which Expression.Bind
                                // requires because it accepts only assignable types.
                                if (BindingHelper.vx(member) != memberValue.Type)
                                {
                                    memberValue = Expression.Convert(memberValue, BindingHelper.vx(member));
                                }

                                MemberAssignment binding = Expression.Bind(member, memberValue);

                                bindings.Add(binding);
                            }

                            // The constructor call with its resolved arguments runs first, then
                            // the bindings are applied in the order they were written.
                            return Expression.MemberInit(newExpression, bindings);
                        }
                        else if (bodyNode.ben[0].beu == SyntaxKind.BinaryContainer && bodyNode.ben[0].bez.beu == SyntaxKind.SimpleAssignmentExpression)
                        {
                            // A lone assignment that is not in a comma list is wrapped in a
                            // one-element list so the same binding loop as above can handle it.
                            List<SyntaxNode> memberNodes = new List<SyntaxNode>();
                            memberNodes.Add(bodyNode.ben[0]);

                            List<MemberAssignment> bindings = new List<MemberAssignment>();
                            foreach (SyntaxNode memberNode in memberNodes)
                            {
                                if (memberNode?.bez?.bev == null || memberNode.bez.bey == null)
                                    throw ExpressionErrors.abz("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);

                                SyntaxNode memberNameNode = memberNode.bez.bev;
                                SyntaxNode memberValueNode = memberNode.bez.bey;

                                MemberInfo member = newExpression.Type.GetProperty(memberNameNode.bfa.Value);
                                if (member == null)
                                {
                                    member = newExpression.Type.GetField(memberNameNode.bfa.Value);
                                }

                                Expression memberValue = BuildExpression(scope, memberValueNode, null, false);

                                ExpressionErrors.acc(memberValue, memberValueNode);

                                if (BindingHelper.vx(member) != memberValue.Type)
                                {
                                    memberValue = Expression.Convert(memberValue, BindingHelper.vx(member));
                                }

                                MemberAssignment binding = Expression.Bind(member, memberValue);

                                bindings.Add(binding);
                            }

                            return Expression.MemberInit(newExpression, bindings);
                        }
                        else if (bodyNode.ben.Count == 1)
                        {
                            // This is the dictionary-style check. Either every child of the first
                            // body item is a SimpleAssignmentExpression, or the item is a
                            // BodyExpression with at least one such assignment in its inner body.
                            // All is true for an empty child list.
                            if ((bodyNode.ben[0].ben != null && bodyNode.ben[0].ben.All(x => x.beu == SyntaxKind.SimpleAssignmentExpression))
                                || (bodyNode.ben[0].beu == SyntaxKind.BodyExpression && bodyNode.ben[0].beo?.ben != null && bodyNode.ben[0].beo.ben.Any(x => x.beu == SyntaxKind.SimpleAssignmentExpression)))
                            {
                                // Only a type with exactly two generic arguments that implements
                                // ICollection<KeyValuePair<K, V>> for those arguments qualifies.
                                // For example, Dictionary<string, int> is tested against
                                // ICollection<KeyValuePair<string, int>>.
                                if (instanceType.IsGenericType && instanceType.GetGenericArguments().Length == 2 &&
                                    typeof(ICollection<>).MakeGenericType(typeof(KeyValuePair<,>).MakeGenericType(instanceType.GetGenericArguments()[0], instanceType.GetGenericArguments()[1])).IsAssignableFrom(instanceType))
                                {
                                    // GetMethod by name alone looks only at public methods and
                                    // throws AmbiguousMatchException when several public overloads
                                    // named Add exist.
                                    MethodInfo addMethod = instanceType.GetMethod("Add");
                                    if (addMethod == null)
                                    {
                                        throw new Exception(string.Format("Oops! The type '{0}' doesn't contains the method Add which is required for a ListInit expression.", instanceType.FullName));
                                    }

                                    List<Expression> items = new List<Expression>();
                                    // A first item with no children is itself the single entry.
                                    // Otherwise each of its children is built as one entry.
                                    if (bodyNode.ben[0].ben == null)
                                    {
                                        items.Add(BuildExpression(scope, bodyNode.ben[0], null, false));
                                    }
                                    else
                                    {
                                        items = bodyNode.ben[0].ben.Select(child => BuildExpression(scope, child, null, false)).ToList();
                                    }

                                    List<ElementInit> elementInits = new List<ElementInit>();
                                    foreach (Expression item in items)
                                    {
                                        // Each entry must build to a BlockExpression whose inner
                                        // expressions are the Add arguments, taken in order.
                                        // Example: `{ "a", 1 }` supplies "a" and 1 to Add(string,
                                        // int). Any other expression type fails this cast with
                                        // InvalidCastException.
                                        List<Expression> itemArguments = ((BlockExpression)item).Expressions.ToList();

                                        for (int index = 0; index < itemArguments.Count; index++)
                                        {
                                            // Argument i is converted to the type of Add's
                                            // parameter i whenever the two types differ, so
                                            // ElementInit receives exactly matching types.
                                            if (itemArguments[index].Type != addMethod.GetParameters()[index].ParameterType)
                                            {
                                                itemArguments[index] = Expression.Convert(itemArguments[index], addMethod.GetParameters()[index].ParameterType);
                                            }
                                        }

                                        elementInits.Add(Expression.ElementInit(addMethod, itemArguments));
                                    }

                                    return Expression.ListInit(newExpression, elementInits);
                                }
                            }
                        }

                        // This is the general collection path. Every body child is built. A single
                        // child that builds to a block is treated as the container of all items.
                        List<Expression> initializers = bodyNode.ben.Select(child => BuildExpression(scope, child, null, false)).ToList();

                        if (initializers.Count == 1 && initializers[0] is BlockExpression block)
                        {
                            Type? addParameterType = null;
                            // Here the method name must be exactly "Add". If more than one such
                            // method exists, no target type is inferred.
                            List<MethodInfo> addMethods = newExpression.Type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(method => method.Name == "Add").ToList();
                            // A single one-parameter Add gives a target item type. With zero or
                            // several Add methods, or an Add taking more than one parameter,
                            // addParameterType stays null and no items are converted.
                            if (addMethods.Count == 1)
                            {
                                ParameterInfo[] addParameters = addMethods.First().GetParameters();
                                if (addParameters.Length == 1)
                                {
                                    addParameterType = addParameters.First().ParameterType;
                                }
                            }

                            List<Expression> listItems = new List<Expression>();
                            var blockItems = block.Expressions;
                            foreach (var blockItem in blockItems)
                            {
                                // A nested block whose expressions are all method calls is
                                // flattened, so each of its calls becomes its own list item. Other
                                // nested blocks fall through and are added as one item.
                                if (blockItem is BlockExpression innerBlock && innerBlock.Expressions != null)
                                {
                                    if (innerBlock.Expressions.All(x => x is MethodCallExpression))
                                    {
                                        if (addParameterType != null)
                                        {
                                            if (innerBlock.Expressions.Any(x => x.Type != addParameterType))
                                            {
                                                List<Expression> convertedItems = new List<Expression>();
                                                foreach (Expression innerItem in innerBlock.Expressions)
                                                {
                                                    if (innerItem.Type != addParameterType)
                                                    {
                                                        convertedItems.Add(Expression.Convert(innerItem, addParameterType));
                                                    }
                                                    else
                                                    {
                                                        convertedItems.Add(innerItem);
                                                    }
                                                }
                                                listItems.AddRange(convertedItems);
                                                continue;
                                            }
                                        }

                                        listItems.AddRange(innerBlock.Expressions);
                                        continue;
                                    }
                                }

                                // Any item that was not flattened is converted to the Add
                                // parameter type when that type is known and differs from the
                                // item's type.
                                if (addParameterType != null && blockItem.Type != addParameterType)
                                {
                                    listItems.Add(Expression.Convert(blockItem, addParameterType));
                                }
                                else
                                {
                                    listItems.Add(blockItem);
                                }
                            }
                            // Expression.ListInit, given plain expressions, looks up an instance
                            // method named Add taking one argument and applies it to each item in
                            // turn.
                            return Expression.ListInit(newExpression, listItems);
                        }

                        // This uses an exact "Add" match, as the block path above does.
                        List<MethodInfo> exactAddMethods = newExpression.Type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.Name == "Add").ToList();
                        List<Expression> convertedInitializers = new List<Expression>();
                        Type? elementType = null;
                        if (exactAddMethods.Count == 1)
                        {
                            ParameterInfo[] exactAddParameters = exactAddMethods.First().GetParameters();
                            if (exactAddParameters.Length == 1)
                            {
                                elementType = exactAddParameters.First().ParameterType;
                            }
                        }

                        // Example: for a type whose only Add takes a long, the items 1 and 2,
                        // typed int, become Convert(1, long) and Convert(2, long). When
                        // elementType is unknown, the items pass through unchanged.
                        foreach (Expression initializer in initializers)
                        {
                            if (elementType != null && initializer.Type != elementType)
                            {
                                convertedInitializers.Add(Expression.Convert(initializer, elementType));
                            }
                            else
                            {
                                convertedInitializers.Add(initializer);
                            }
                        }
                        return Expression.ListInit(newExpression, convertedInitializers);
                    }
                }
                else if (!scope.globalScope.DisableDynamicResolution && constructorInfo == null)
                {
                    // This fallback runs only when dynamic resolution is enabled, no constructor
                    // matched, and at least one argument has a DynamicType. A static method named
                    // DynamicConstructor on this class is found by reflection and closed over
                    // instanceType.
                    if (parameterInfos.Any(x => x.DynamicType != null))
                    {
                        MethodInfo dynamicConstructorInfo = (typeof(ExpressionBuilder).GetMethod("DynamicConstructor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)).MakeGenericMethod(instanceType);
                        List<Expression> params_arguments = parameterInfos.Select(x => GetCompileExpression(x, scope, null, null)).ToList();
                        // Each argument is converted to object because
                        // NewArrayInit(typeof(object)) needs elements assignable to object. Value
                        // types must be boxed through Convert to meet that.
                        params_arguments = params_arguments.Select(x => (Expression)Expression.Convert(x, typeof(object))).ToList();
                        NewArrayExpression expression_params = Expression.NewArrayInit(typeof(object), params_arguments);
                        return Expression.Call(dynamicConstructorInfo, expression_params);
                    }
                }

                // extraArguments is set only by the anonymous-type path above. Its values follow
                // whatever the resolved constructor match supplies.
                if (extraArguments != null)
                {
                    result = Expression.New(constructorInfo, bestMatch.GetApplicableParameters(node).Concat(extraArguments));
                }
                else
                {
                    result = Expression.New(constructorInfo, bestMatch.GetApplicableParameters(node));
                }

                return result;
            }
        }

        if (containerNode != null && containerNode.beu == SyntaxKind.GroupArrayContainer)
        {
            // When a body is present, the array is built from explicit elements. Without a body,
            // the container's children are the dimension lengths.
            if (bodyNode != null && bodyNode.ben != null)
            {
                // The first body child's children are the elements. A lone element with no
                // children is wrapped in a one-item list.
                var itemNodes = bodyNode.ben[0].ben;
                if (itemNodes == null)
                {
                    itemNodes = new List<SyntaxNode>();
                    itemNodes.Add(bodyNode.ben[0]);
                }
                List<Expression> arrayExpressions = new List<Expression>();
                foreach (var itemNode in itemNodes)
                {
                    if (itemNode.beu == SyntaxKind.BinaryContainer)
                    {
                        if (itemNode.bez.beu == SyntaxKind.SimpleLambdaExpression)
                        {
                            // A lambda element receives instanceType, the declared array element
                            // type or null, when it is built.
                            var lambda = BuildLambda(scope, instanceType, itemNode.bez, default(LambdaKind), false);
                            arrayExpressions.Add(lambda);
                        }
                        else
                        {
                            // A range whose ends are both numbers expands inclusively. Example:
                            // 1..3 adds the constants 1, 2 and 3, while a start above the end adds
                            // nothing. Each end's ConstantExpression.Value must box an int
                            // exactly, or the unboxing cast throws.
                            if (itemNode.bez.bev.beu == SyntaxKind.Number && itemNode.bez.bey.beu == SyntaxKind.Number && itemNode.bez.beu == SyntaxKind.RangeArrayExpression)
                            {
                                int rangeStart = (int)((ConstantExpression)BuildExpression(scope, itemNode.bez.bev, null, false)).Value;
                                int rangeEnd = (int)((ConstantExpression)BuildExpression(scope, itemNode.bez.bey, null, false)).Value;
                                for (int rangeValue = rangeStart; rangeValue <= rangeEnd; rangeValue++)
                                {
                                    arrayExpressions.Add(Expression.Constant(rangeValue));
                                }
                            }
                            else
                            {
                                arrayExpressions.Add(BuildExpression(scope, itemNode, null, false));
                            }
                        }
                    }
                    else
                    {
                        arrayExpressions.Add(BuildExpression(scope, itemNode, null, false));
                    }
                }
                // Without a declared element type, the first element's type becomes the array
                // type, and later elements are converted to it.
                if (instanceType == null)
                {
                    instanceType = arrayExpressions[0].Type;
                }

                for (int position = 0; position < arrayExpressions.Count; position++)
                {
                    Expression element = arrayExpressions[position];
                    if (element.Type != instanceType)
                    {
                        // For string arrays, only char constants are changed, into string
                        // constants. Example: 'a' becomes "a". Other mismatched elements are left
                        // as they are.
                        if (instanceType == typeof(string))
                        {
                            //ToString for string conversion
                            if (element is ConstantExpression constant)
                            {
                                if (constant.Type == typeof(char))
                                {
                                    arrayExpressions[position] = Expression.Constant(constant.Value.ToString());
                                }
                            }
                        }
                        else
                        {
                            // Any other mismatch gets a Convert. Example: in an array typed
                            // double, the int element 1 becomes Convert(1, double).
                            arrayExpressions[position] = Expression.Convert(element, instanceType);
                        }
                    }
                }
                result = Expression.NewArrayInit(instanceType, arrayExpressions);
                return result;
            }
            else
            {
                // Each container child is one dimension's length. Example: `new int[2, 3]` gives
                // NewArrayBounds(int, 2, 3).
                var boundsHolder = new { Bounds = new List<Expression>() };
                containerNode.ben.ForEach(boundNode =>
                {
                    boundsHolder.Bounds.Add(BuildExpression(scope, boundNode, null, false));
                });
                result = Expression.NewArrayBounds(instanceType, boundsHolder.Bounds);
                return result;
            }
        }

        // No type plus a BodyContainer means an anonymous object. Each member becomes a name/value
        // pair, kept in the order written, for DynamicAnonymousType.
        if (instanceType == null && bodyNode.beu == SyntaxKind.BodyContainer)
        {
            // anonymous type
            List<Tuple<string, Expression>> properties = new List<Tuple<string, Expression>>();

            bool isEmpty = false;

            // Empty braces add no properties and are reported through isEmpty instead.
            if (bodyNode.ben.Count == 0)
            {
                isEmpty = true;
            }
            else if (bodyNode.ben[0].ben == null)
            {
                // A single member can take three forms. An assignment (bez) takes its name from
                // the left side. A node with bey is named after the last child of bey through its
                // beo.bfa.Value. Any other node is named by its own bfa.Value.
                if (bodyNode.ben[0].bez != null)
                {
                    // A left side that has its own bev is built as an expression and named by that
                    // expression's ToString(). Otherwise the left side's token text is used.
                    string propertyName = (bodyNode.ben[0].bez.bev.bev != null ? BuildExpression(scope, bodyNode.ben[0].bez.bev, null, false).ToString() : bodyNode.ben[0].bez.bev.bfa.Value);
                    properties.Add(new Tuple<string, Expression>(propertyName, BuildExpression(scope, bodyNode.ben[0].bez.bey, null, false)));
                }
                else if (bodyNode.ben[0].bey != null)
                {
                    properties.Add(new Tuple<string, Expression>(bodyNode.ben[0].bey.ben.Last().beo.bfa.Value, BuildExpression(scope, bodyNode.ben[0], null, false)));
                }
                else
                {
                    properties.Add(new Tuple<string, Expression>(bodyNode.ben[0].bfa.Value, BuildExpression(scope, bodyNode.ben[0], null, false)));
                }
            }
            else
            {
                // The same three naming rules apply to each member of a comma-separated list.
                foreach (SyntaxNode propertyNode in bodyNode.ben[0].ben)
                {
                    if (propertyNode.bez != null)
                    {
                        string propertyName = (propertyNode.bez.bev.bev != null ? BuildExpression(scope, propertyNode.bez.bev, null, false).ToString() : propertyNode.bez.bev.bfa.Value);
                        properties.Add(new Tuple<string, Expression>(propertyName, BuildExpression(scope, propertyNode.bez.bey, null, false)));
                    }
                    else if (propertyNode.bey != null)
                    {
                        properties.Add(new Tuple<string, Expression>(propertyNode.bey.ben.Last().beo.bfa.Value, BuildExpression(scope, propertyNode, null, false)));
                    }
                    else
                    {
                        properties.Add(new Tuple<string, Expression>(propertyNode.bfa.Value, BuildExpression(scope, propertyNode, null, false)));
                    }
                }
            }

            // The original node goes along with the pairs and the empty flag, and the built
            // expression is returned as is.
            result = DynamicAnonymousType.CreateExpression(properties, node, isEmpty);
            return result;
        }
        else
        {
            if (instanceType == null)
            {
                // With no type and no body container, the object is an ExpandoObject created
                // through its public parameterless constructor.
                instanceType = typeof(System.Dynamic.ExpandoObject);
                ConstructorInfo constructorInfo = instanceType.GetConstructor(new Type[] { });
                ValidateSafeModeMember(scope, constructorInfo, node);

                if (bodyNode != null)
                {
                    // The members are read from the body's beo when that is present. A single
                    // CommaContainer child is unwrapped so that each member is visited.
                    SyntaxNode membersNode = bodyNode.beo ?? bodyNode;

                    result = Expression.New(constructorInfo);
                    if (membersNode.ben.Count > 0 && membersNode.ben[0].beu == SyntaxKind.CommaContainer)
                    {
                        membersNode = membersNode.ben[0];
                    }

                    foreach (SyntaxNode memberNode in membersNode.ben)
                    {
                        string memberName = memberNode.bez.bev.bfa.Value;
                        Expression memberValue = BuildExpression(scope, memberNode.bez.bey, null, false);
                    }

                    return result;
                }

                result = Expression.New(constructorInfo);
                return result;
            }
            else
            {
                // GetConstructor with an empty type array finds only a public parameterless
                // constructor and returns null when none exists.
                ConstructorInfo constructorInfo = instanceType.GetConstructor(new Type[] { });
                ValidateSafeModeMember(scope, constructorInfo, node);

                // An anonymous-prefixed type without a parameterless constructor is built by
                // matching body assignments to constructor parameters by name, as in the
                // argument-list branch. The result is returned directly. When the type has other
                // than exactly one constructor, result is still null at the return.
                if (constructorInfo == null && instanceType.Name.StartsWith("<>f__AnonymousType"))
                {
                    var anonymousConstructors = instanceType.GetConstructors();
                    SyntaxNode anonymousBody = bodyNode;

                    if (anonymousConstructors.Length == 1)
                    {
                        constructorInfo = anonymousConstructors[0];
                        ParameterInfo[] parameters = constructorInfo.GetParameters();

                        List<SyntaxNode> assignmentNodes = (anonymousBody.ben[0].beu == SyntaxKind.CommaContainer) ? anonymousBody.ben[0].ben : anonymousBody.ben;
                        Dictionary<string, Expression> namedValues = new Dictionary<string, Expression>();
                        foreach (SyntaxNode assignmentNode in assignmentNodes)
                        {
                            SyntaxNode nameNode = assignmentNode.bez.bev;
                            SyntaxNode valueNode = assignmentNode.bez.bey;
                            Expression value = BuildExpression(scope, valueNode, null, false);
                            namedValues.Add(nameNode.ToString(), value);
                        }

                        List<Expression> arguments = new List<Expression>();
                        foreach (ParameterInfo parameter in parameters)
                        {
                            namedValues.TryGetValue(parameter.Name, out Expression argument);
                            arguments.Add(argument);
                        }

                        result = Expression.New(constructorInfo, arguments);
                    }
                    return result;
                }

                if (bodyNode != null)
                {
                    if (bodyNode.ben.Count > 0)
                    {
                        // As in the argument-list branch, a value whose type differs from the
                        // member type is wrapped in a Convert before Bind.
                        if (bodyNode.ben[0].beu == SyntaxKind.EqualsExpression || (bodyNode.ben[0].beu == SyntaxKind.CommaContainer && bodyNode.ben[0].ben[0].beu == SyntaxKind.BinaryContainer))
                        {
                            // The parameterless construction is the base that the member bindings
                            // are applied to.
                            NewExpression newExpression = Expression.New(constructorInfo);
                            List<SyntaxNode> memberNodes = (bodyNode.ben[0].beu == SyntaxKind.CommaContainer) ? bodyNode.ben[0].ben : bodyNode.ben;

                            List<MemberAssignment> bindings = new List<MemberAssignment>();
                            foreach (SyntaxNode memberNode in memberNodes)
                            {
                                SyntaxNode memberNameNode = memberNode.bez.bev;
                                SyntaxNode memberValueNode = memberNode.bez.bey;

                                // As above, a public property is preferred and a public field of
                                // the same name is the fallback.
                                MemberInfo member = newExpression.Type.GetProperty(memberNameNode.bfa.Value);
                                if (member == null)
                                {
                                    member = newExpression.Type.GetField(memberNameNode.bfa.Value);
                                }

                                Expression memberValue = BuildExpression(scope, memberValueNode, null, false);
                                if (BindingHelper.vx(member) != memberValue.Type)
                                {
                                    memberValue = Expression.Convert(memberValue, BindingHelper.vx(member));
                                }
                                MemberAssignment binding = Expression.Bind(member, memberValue);

                                bindings.Add(binding);
                            }

                            return Expression.MemberInit(newExpression, bindings);
                        }
                    }
                }

                // Without a body, the result is just the parameterless construction.
                if (bodyNode == null)
                {
                    result = Expression.New(constructorInfo);
                    return result;
                }

                // Any remaining body is a collection initializer. Each child of bodyNode.beo, or
                // of bodyNode itself, is built as one item.
                List<Expression> initializers = (bodyNode.beo ?? bodyNode).ben.Select(child => BuildExpression(scope, child, null, false)).ToList();
                NewExpression newInstance = Expression.New(constructorInfo);

                if (initializers.Count == 1)
                {
                    // A single block child holds all the items, so its inner expressions are
                    // passed straight to ListInit as the item list.
                    if (initializers[0] is BlockExpression)
                    {
                        return Expression.ListInit(newInstance, ((BlockExpression)initializers[0]).Expressions);
                    }
                }

                // Otherwise each built child is one item, and ListInit looks up a one-argument Add
                // for each item without any prior conversion.
                return Expression.ListInit(newInstance, initializers);
            }
        }
    }
}
