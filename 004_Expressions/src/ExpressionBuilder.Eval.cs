/*
 * Builds System.Linq.Expressions trees for operators, lambdas and array indexing from parsed
 * syntax nodes, plus a helper that picks a common type code for two constants. Binary and unary
 * operators are looked up as public static op_ methods on the operand types and handed to
 * OverloadResolver, which picks a candidate. A chosen candidate becomes a static method call on
 * its converted arguments, and a null result means no operator method applied. The lambda builders
 * open a block sub-scope, declare one parameter per delegate input type, build the body into that
 * sub-scope and wrap it with Expression.Lambda. BuildLambda saves three label settings of the
 * caller's scope and restores them in a finally block, even when building throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal static partial class ExpressionBuilder {
    /// <summary>
    /// Returns the TypeCode both constants should be promoted to, paired with a flag that is true
    /// when either side was Nullable. Pairs that match no rule below return TypeCode.Empty.
    /// Examples: Byte with Byte gives Int32; UInt32 with an Int32 constant of -5 gives Int64, while
    /// +5 gives UInt32; Decimal with Double gives Empty.
    /// </summary>
    internal static Tuple<TypeCode, bool> PromoteNumericTypes(ConstantExpression left, ConstantExpression right) {
        // The constants' own types are kept intact so that, after unwrapping, a changed type shows
        // that a Nullable layer was stripped.
        Type leftType = left.Type, rightType = right.Type;

        // Peels Nullable<T> layers down to the underlying type and stops at any other generic
        // type, so int? is ranked as int.
        while (leftType.IsGenericType) {
            if (leftType.GetGenericTypeDefinition() != typeof(Nullable<>)) {
                break;
            }

            leftType = leftType.GetGenericArguments()[0];
        }

        while (rightType.IsGenericType) {
            if (rightType.GetGenericTypeDefinition() != typeof(Nullable<>)) {
                break;
            }

            rightType = rightType.GetGenericArguments()[0];
        }
        var isExplicit = leftType != left.Type || rightType != right.Type;

        // The ranking below relies on the TypeCode enum order: Char < SByte < Byte < Int16 <
        // UInt16 < Int32 < UInt32 < Int64 < UInt64 < Single < Double < Decimal < DateTime <
        // String.
        var leftTypeCode = TypeExtensions.GetTypeCode(leftType);
        var rightTypeCode = TypeExtensions.GetTypeCode(rightType);

        // Orders the pair so that left holds the higher-ranked type; the switch then only has to
        // cover each wider type against narrower ones. The expressions are swapped along with the
        // codes so that right.Value belongs to the narrower side.
        if (leftTypeCode < rightTypeCode) {
            var doableTemp = left;
            left = right;
            right = doableTemp;

            var typeTemp = leftTypeCode;
            leftTypeCode = rightTypeCode;
            rightTypeCode = typeTemp;
        }
        // Only the narrower operand's value is inspected, to decide whether a signed constant fits
        // an unsigned wider type.
        var rightValue = right.Value;

        // Empty stays as the result for every combination not matched below, for example Boolean
        // with Int32.
        var resultTypeCode = TypeCode.Empty;
        // Any operand that is not a primitive type makes the whole result Object.
        if (leftTypeCode == TypeCode.Object || rightTypeCode == TypeCode.Object) {
            resultTypeCode = TypeCode.Object;
        }
        else if (leftTypeCode == rightTypeCode && leftTypeCode != TypeCode.Char && leftTypeCode != TypeCode.SByte && leftTypeCode != TypeCode.Byte && leftTypeCode != TypeCode.Int16 && leftTypeCode != TypeCode.UInt16) {
            // Identical types keep their own code, except the five narrow ones, which fall through
            // to the switch and become Int32 like C# arithmetic does, for example Char with Char
            // gives Int32.
            resultTypeCode = leftTypeCode;
        }
        else {
            switch (leftTypeCode) {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                {
                    // Both types are at most Int32 here and the narrower one is a small integer,
                    // so the result is Int32; Int32 paired with Int32 was already handled by the
                    // equality branch.
                    if (rightTypeCode >= TypeCode.Char && rightTypeCode <= TypeCode.UInt16) {
                        resultTypeCode = TypeCode.Int32;
                    }
                    break;
                }
                case TypeCode.UInt32:
                {
                    switch (rightTypeCode) {
                        case TypeCode.Char:
                        case TypeCode.Byte:
                        case TypeCode.UInt16:
                        {
                            resultTypeCode = TypeCode.UInt32;
                            break;
                        }
                        case TypeCode.SByte:
                        case TypeCode.Int16:
                        case TypeCode.Int32:
                        {
                            // A signed constant can stay UInt32 only when it is not negative;
                            // otherwise Int64 holds both ranges. A null value converts to 0 and so
                            // keeps UInt32.
                            resultTypeCode = Convert.ToInt32(rightValue) >= 0 ? TypeCode.UInt32 : TypeCode.Int64;
                            break;
                        }
                    }
                    break;
                }
                case TypeCode.Int64:
                {
                    // Int64 absorbs every integer type up to UInt32, since all of their values
                    // fit.
                    if (rightTypeCode >= TypeCode.Char && rightTypeCode <= TypeCode.UInt32) {
                        resultTypeCode = TypeCode.Int64;
                    }
                    break;
                }
                case TypeCode.UInt64:
                {
                    switch (rightTypeCode) {
                        case TypeCode.Char:
                        case TypeCode.Byte:
                        case TypeCode.UInt16:
                        case TypeCode.UInt32:
                        {
                            resultTypeCode = TypeCode.UInt64;
                            break;
                        }
                        case TypeCode.Int32:
                        case TypeCode.Int64:
                        {
                            // With UInt64 a negative Int32 or Int64 constant has no common integer
                            // type, so resultTypeCode stays Empty; SByte and Int16 are not listed
                            // and also give Empty.
                            if (Convert.ToInt64(rightValue) >= 0) {
                                resultTypeCode = TypeCode.UInt64;
                            }
                            break;
                        }
                    }
                    break;
                }
                case TypeCode.Single:
                {
                    // Single takes any integer type; Single with Single was handled earlier.
                    if (rightTypeCode >= TypeCode.Char && rightTypeCode <= TypeCode.UInt64) {
                        resultTypeCode = TypeCode.Single;
                    }
                    break;
                }
                case TypeCode.Double:
                {
                    // Double takes any integer type and Single; Decimal ranks higher, so Decimal
                    // with Double lands in the Decimal case instead.
                    if (rightTypeCode >= TypeCode.Char && rightTypeCode <= TypeCode.Single) {
                        resultTypeCode = TypeCode.Double;
                    }
                    break;
                }
                case TypeCode.Decimal:
                {
                    // Decimal takes integer types only, so Decimal paired with Single or Double
                    // returns Empty.
                    if (rightTypeCode >= TypeCode.Char && rightTypeCode <= TypeCode.UInt64) {
                        resultTypeCode = TypeCode.Decimal;
                    }
                    break;
                }
                case TypeCode.DateTime:
                case TypeCode.String:
                {
                    // DateTime or String on the wider side turns the pair into String, whatever
                    // the other type is.
                    resultTypeCode = TypeCode.String;
                    break;
                }
            }
        }
        return new Tuple<TypeCode, bool>(resultTypeCode, isExplicit);
    }
    /// <summary>
    /// Collects the public static methods with the given operator name declared on the type;
    /// without FlattenHierarchy, static operators inherited from base types are not returned.
    /// </summary>
    internal static List<MethodInfo> FindOperatorMethods(ExpressionScope scope, Type type, string @op) {
        return type.GetMethods(BindingFlags.Static | BindingFlags.Public).Where(p => p.Name == @op).ToList();
    }
    /// <summary>
    /// Tries to build a user-defined binary operator as a call to an op_ method of either operand
    /// type, returning null when the syntax kind has no mapping, no candidate was chosen, or the
    /// candidate's ApplicableMemberParameter is neither 1 nor 2.
    /// </summary>
    internal static Expression BuildBinaryOperator(ExpressionScope scope, SyntaxNode exNode, Expression leftEx, Expression rightEx) {
        var leftType = leftEx.Type;
        var rightType = rightEx.Type;

        List<MethodInfo> methodInfosLeft = null;
        List<MethodInfo> methodInfosRight = null;
        var isBooleanOperator = false;

        switch (exNode.ExpressionSyntaxKind) {
            // || and && only look for op_BitwiseOr or op_BitwiseAnd when both operands have
            // exactly the same type; otherwise the lists stay null and the method returns null.
            case SyntaxKind.LogicalOrExpression: {
                if (leftType == rightType) {
                    isBooleanOperator = true;
                    methodInfosLeft = FindOperatorMethods(scope, leftType, "op_BitwiseOr");
                    methodInfosRight = FindOperatorMethods(scope, rightType, "op_BitwiseOr");
                }

                break;
            }
            case SyntaxKind.LogicalAndExpression: {
                if (leftType == rightType) {
                    isBooleanOperator = true;
                    methodInfosLeft = FindOperatorMethods(scope, leftType, "op_BitwiseAnd");
                    methodInfosRight = FindOperatorMethods(scope, rightType, "op_BitwiseAnd");
                }

                break;
            }
            case SyntaxKind.BitwiseOrExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_BitwiseOr");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_BitwiseOr");

                break;
            }
            case SyntaxKind.ExclusiveOrExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_ExclusiveOr");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_ExclusiveOr");

                break;
            }
            case SyntaxKind.BitwiseAndExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_BitwiseAnd");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_BitwiseAnd");

                break;
            }
            case SyntaxKind.EqualsExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Equality");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Equality");

                break;
            }
            case SyntaxKind.NotEqualsExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Inequality");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Inequality");

                break;
            }
            case SyntaxKind.LessThanExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_LessThan");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_LessThan");

                break;
            }
            case SyntaxKind.LessThanOrEqualExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_LessThanOrEqual");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_LessThanOrEqual");

                break;
            }
            case SyntaxKind.GreaterThanExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_GreaterThan");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_GreaterThan");

                break;
            }
            case SyntaxKind.GreaterThanOrEqualExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_GreaterThanOrEqual");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_GreaterThanOrEqual");

                break;
            }
            case SyntaxKind.LeftShiftExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_LeftShift");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_LeftShift");

                break;
            }
            case SyntaxKind.RightShiftExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_RightShift");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_RightShift");

                break;
            }
            case SyntaxKind.AddExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Addition");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Addition");

                break;
            }
            case SyntaxKind.SubtractExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Subtraction");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Subtraction");

                break;
            }
            case SyntaxKind.MultiplyExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Multiply");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Multiply");

                break;
            }
            case SyntaxKind.DivideExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Division");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Division");

                break;
            }
            case SyntaxKind.ModuloExpression: {
                methodInfosLeft = FindOperatorMethods(scope, leftType, "op_Modulus");
                methodInfosRight = FindOperatorMethods(scope, rightType, "op_Modulus");

                break;
            }
        }
        // The arguments start as the raw operand expressions; OverloadResolver may later supply
        // converted versions for the chosen method.
        var arguments = new List<Expression> { leftEx, rightEx };

        var types = new List<Type> { leftEx.Type, rightEx.Type };

        // A null list here means the syntax kind was not an operator handled above, or a logical
        // operator whose operands differ in type.
        if (methodInfosLeft == null || methodInfosRight == null) {
            return null;
        }

        // Union drops duplicates, so when both operands share a type each operator method is
        // offered to overload resolution only once.
        var membersInfo = methodInfosLeft.Union(methodInfosRight);
        // The candidate search runs in two stages: SearchBestMethodParameter matches the
        // candidates against the argument types, and SearchBestMethodForExpression picks from its
        // result for this syntax node.
        var buildFhObject = OverloadResolver.SearchBestMethodForExpression(OverloadResolver.SearchBestMethodParameter(leftType, null, membersInfo.ToArray(), types.ToArray(), arguments, scope), types.ToArray(), exNode);

        if (buildFhObject == null) {
            return null;
        }

        // An ambiguous choice is reported as a parse error tied to the node rather than picking
        // one candidate arbitrarily.
        if (buildFhObject.Ambiguous) {
            throw ExpressionErrors.ParseException("Oops! An ambigious member has been found." + "Contact our support team for more information " + "or if you believe it's an error on our part: info@vendor.example", exNode);
        }

        // Following the C# rule for user-defined && and ||, the chosen & or | operator must return
        // the operand type and that type must declare both op_True and op_False.
        if (isBooleanOperator) {
            if (buildFhObject.ApplicableMemberParameter == 1 || buildFhObject.ApplicableMemberParameter == 2) {
                // Operands must be of the same, non-null, bool-convertable type
                if (buildFhObject.MethodInfo.ReturnType != leftType || !FindOperatorMethods(scope, leftType, "op_True").Any() || !FindOperatorMethods(scope, leftType, "op_False").Any()) {
                    throw ExpressionErrors.ParseException(string.Format("In order to be applicable as a short circuit operator a user-defined " + "logical operator ('{0}.operator |({0}, {0})') must have the same " + "return type and parameter types", leftType.Name), exNode);
                }
            }
        }

        // Both accepted ApplicableMemberParameter values build the same static call, using the
        // arguments as converted by the resolver.
        if (buildFhObject.ApplicableMemberParameter == 1) {
            arguments = OverloadResolver.GetConvertedParameters(buildFhObject);

            return Expression.Call(buildFhObject.MethodInfo, arguments);
        }

        if (buildFhObject.ApplicableMemberParameter == 2) {
            arguments = OverloadResolver.GetConvertedParameters(buildFhObject);

            return Expression.Call(buildFhObject.MethodInfo, arguments);
        }

        return null;
    }
    /// <summary>
    /// Tries to build a user-defined unary operator as a call to an op_ method of the operand type,
    /// with a dynamic fallback for operands typed object.
    /// </summary>
    internal static Expression BuildUnaryOperator(ExpressionScope scope, SyntaxNode exNode, Expression ex) {
        var type = ex.Type;

        List<MethodInfo> methodInfos = null;

        // Pre and post forms map to the same op_Increment or op_Decrement method; nothing here
        // tells them apart.
        switch (exNode.ExpressionSyntaxKind) {
            case SyntaxKind.PreDecrementExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_Decrement");
                break;
            }
            case SyntaxKind.PreIncrementExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_Increment");
                break;
            }
            case SyntaxKind.UnaryPlusExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_UnaryPlus");
                break;
            }
            case SyntaxKind.UnaryMinusExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_UnaryNegation");
                break;
            }
            case SyntaxKind.LogicalNotExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_LogicalNot");
                break;
            }
            case SyntaxKind.BitwiseNotExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_OnesComplement");
                break;
            }
            case SyntaxKind.PostDecrementExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_Decrement");
                break;
            }
            case SyntaxKind.PostIncrementExpression: {
                methodInfos = FindOperatorMethods(scope, type, "op_Increment");
                break;
            }
        }

        var arguments = new List<Expression> { ex };
        var types = new List<Type> { ex.Type };

        // The unary lookup goes through the same two-stage overload search as the binary case,
        // with a one-element argument list.
        var buildFhObject = OverloadResolver.SearchBestMethodForExpression(OverloadResolver.SearchBestMethodParameter(type, null, methodInfos.ToArray(), types.ToArray(), arguments, scope), types.ToArray(), exNode);

        // When nothing was found for an operand statically typed object and dynamic resolution is
        // enabled, a call to DynamicUnary is built, which takes the operand and the ExpressionType
        // constant.
        if (!scope.globalScope.DisableDynamicResolution && buildFhObject == null && type == typeof(object)) {
            ExpressionType? expressionType = null;

            switch (exNode.ExpressionSyntaxKind) {
                case SyntaxKind.PreDecrementExpression: {
                    expressionType = ExpressionType.Decrement;
                    break;
                }
                case SyntaxKind.PreIncrementExpression: {
                    expressionType = ExpressionType.Increment;
                    break;
                }
                case SyntaxKind.UnaryPlusExpression: {
                    expressionType = ExpressionType.UnaryPlus;
                    break;
                }
                case SyntaxKind.UnaryMinusExpression: {
                    expressionType = ExpressionType.Negate;
                    break;
                }
                case SyntaxKind.LogicalNotExpression: {
                    expressionType = ExpressionType.Not;
                    break;
                }
                case SyntaxKind.BitwiseNotExpression: {
                    expressionType = ExpressionType.OnesComplement;
                    break;
                }
                case SyntaxKind.PostDecrementExpression: {
                    expressionType = ExpressionType.Decrement;
                    break;
                }
                case SyntaxKind.PostIncrementExpression: {
                    expressionType = ExpressionType.Increment;
                    break;
                }
            }

            if (expressionType != null) {
                // DynamicUnary is looked up by name through reflection, with NonPublic as well as
                // Public, so it is found whatever its visibility.
                var methodInfo = typeof(ExpressionBuilder).GetMethod("DynamicUnary", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);

                var toDynamic = Expression.Call(methodInfo, new List<Expression> {
                    ex,
                    Expression.Constant(expressionType.Value)
                });

                return toDynamic;
            }
        }

        // This point is reached either with a resolved candidate or with none and no dynamic
        // fallback applied.
        if (buildFhObject == null) {
            return null;
        }

        if (buildFhObject.Ambiguous) {
            throw ExpressionErrors.ParseException("Oops! An ambigious member has been found." + "Contact our support team for more information " + "or if you believe it's an error on our part: info@vendor.example", exNode);
        }

        // As in the binary case, ApplicableMemberParameter values 1 and 2 both build a static call
        // with the resolver's converted arguments; any other value returns null.
        if (buildFhObject.ApplicableMemberParameter == 1) {
            arguments = OverloadResolver.GetConvertedParameters(buildFhObject);

            return Expression.Call(buildFhObject.MethodInfo, arguments);
        }

        if (buildFhObject.ApplicableMemberParameter == 2) {
            arguments = OverloadResolver.GetConvertedParameters(buildFhObject);

            return Expression.Call(buildFhObject.MethodInfo, arguments);
        }

        return null;
    }
    /// <summary>
    /// Builds a LambdaExpression of the given delegate type from a lambda node. The inputs are all
    /// generic arguments but the last for Func types, or the Invoke parameters for other delegates,
    /// and the last type is used as the return type.
    /// </summary>
    internal static Expression BuildLambda(ExpressionScope scope, Type type, SyntaxNode expressionSyntax, LambdaKind lambdaType, bool catch_memberAccess_firstParameter = false) {
        // These three settings of the caller's scope are saved so the finally block can put them
        // back.
        var oldIsLambdaArgument = scope.forceNewLabel;
        var oldIsMemberAccess = scope.useTypedLabel;
        Type oldCurrentType = scope.labelType;

        try {
            var subScope = scope.CreateBlockScope();

            // For Func<int, string, bool> the generic arguments are [int, string, bool]; the last
            // entry is the return type, so parameterAppendAtFirst = 1 excludes it from the
            // parameter loop.
            var genericArguments = type.GetGenericArguments();

            var parameterAppendAtFirst = 0;
            bool isFunc = type.Name.StartsWith("Func`");

            if (isFunc) {
                parameterAppendAtFirst = 1;
            }

            // Other delegate types are read through their Invoke signature, which is rebuilt into
            // the same inputs-then-return layout; for Action<int> this gives [int, void], so one
            // int parameter and a void return type.
            if (typeof(Delegate).IsAssignableFrom(type) && isFunc == false) {
                parameterAppendAtFirst = 1;

                var method = type.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public);
                var types = new List<Type>();
                var parameters = method.GetParameters();

                if (parameters.Count() != 0) {
                    types.AddRange(parameters.Select(p => p.ParameterType).ToList());
                }

                types.Add(method.ReturnType);

                genericArguments = types.ToArray();
            }

            var parameterExpression = new List<ParameterExpression>();

            SyntaxNode expressionSyntax2 = null;
            // Selects the node that carries the parameter names: the left side of a simple lambda,
            // the right side of a parenthesized one, or the node itself for a member-access
            // lambda.
            switch (lambdaType) {
                case LambdaKind.Simple:
                    expressionSyntax2 = expressionSyntax.Left;
                break;
                case LambdaKind.Parenthasis:
                    expressionSyntax2 = expressionSyntax.Right;
                break;
                case LambdaKind.MemberAccess:
                    expressionSyntax2 = expressionSyntax;
                break;
            }

            // One parameter is created per input type, in order, and is named from the syntax by
            // position i.
            if (genericArguments.Length > parameterAppendAtFirst) {
                for (int i = 0; i < genericArguments.Length - parameterAppendAtFirst; ++i) {
                    Type p = genericArguments[i];

                    string name = "";
                    if (expressionSyntax2.Arguments != null) {
                        // A single CommaContainer argument holds the names as its children, for
                        // example (a, b) gives a at i = 0 and b at i = 1; otherwise the argument
                        // nodes themselves are indexed, and a node without Arguments supplies its
                        // own token.
                        if (expressionSyntax2.Arguments.Nodes.Count == 1 && expressionSyntax2.Arguments.Nodes[0].ExpressionSyntaxKind == SyntaxKind.CommaContainer) {
                            name = expressionSyntax2.Arguments.Nodes[0].Nodes[i].Token.Value;
                        }
                        else if (expressionSyntax2.Arguments.Nodes != null) {
                            name = expressionSyntax2.Arguments.Nodes[i].Token.Value;
                        }
                        else {
                            name = expressionSyntax2.Arguments.Token.Value;
                        }
                    }
                    else {
                        name = expressionSyntax2.Token.Value;
                    }

                    var newVariableExpression = subScope.CreateParameter(p, name);
                    parameterExpression.Add(newVariableExpression);
                }
            }

            // The return type is the last generic argument, or null when the type has none.
            Type returnType = genericArguments.Length != 0 ? genericArguments.Last() : null;

            subScope.labelType = returnType;

            // The sub-scope's label settings are set for building the body; the outer scope's
            // values are restored in the finally block.
            subScope.forceNewLabel = true;
            subScope.useTypedLabel = false;

            // Only a member-access lambda with at least one parameter, when requested by the
            // caller, makes the sub-scope lazy with its first parameter as the scope parameter, so
            // later member lookups can go through that parameter.
            if (catch_memberAccess_firstParameter && lambdaType == LambdaKind.MemberAccess && parameterExpression.Count > 0) {
                subScope.isLazyScope = true;
                subScope.scopeParameter = parameterExpression[0];
                ExpressionScope.ResolzeLazyMember(subScope, parameterExpression[0].Name, parameterExpression[0].Type, null, null);
            }

            // A member-access lambda is built from the whole node, because it has no separate
            // right-hand body.
            BuildExpression(subScope, lambdaType == LambdaKind.MemberAccess ? expressionSyntax : expressionSyntax.Right, null, true);
            var bodyExpression = subScope.CreateBody(false, null);

            // When either the body or the declared return type is object and the target is a Func,
            // the body is converted to the return type, for example an int body boxed to object or
            // an object body converted to int.
            if (bodyExpression.Type == typeof(object) || returnType == typeof(object)) {
                if (type.Name.StartsWith("Func`")) {
                    if (returnType != bodyExpression.Type) {
                        bodyExpression = Expression.Convert(bodyExpression, returnType);
                    }
                }
            }

            // Expression.Lambda checks the parameters and body type against the delegate type and
            // throws when they do not match.
            var typeAction = Expression.Lambda(type, bodyExpression, parameterExpression);
            return typeAction;
        }
        finally {
            scope.forceNewLabel = oldIsLambdaArgument;
            scope.useTypedLabel = oldIsMemberAccess;
            scope.labelType = oldCurrentType;
        }
    }
    /// <summary>
    /// Builds a lambda whose delegate type is inferred from the parsed body, for a method parameter
    /// of delegate type, returning null when the parameter count does not match or building fails
    /// for any reason.
    /// </summary>
    internal static Expression TryBuildLambda(ExpressionScope scope, SyntaxNode expressionSyntax, MethodInfo methodInfo, ParameterInfo parameterInfo) {
        try {
            // Only the generic arguments of the parameter type are used, so a Func parameter
            // supplies its inputs followed by its result type.
            var genericArguments = parameterInfo.ParameterType.GetGenericArguments();
            var newScope = scope.CreateBlockScope();
            var parameterExpression = new List<ParameterExpression>();

            int parameterAppendAtFirst = 0;

            // A Func type gets a default count of one lambda parameter, so a lambda written as a
            // single bare name without Nodes is counted as one.
            bool isFunc = parameterInfo.ParameterType.Name.StartsWith("Func");

            if (isFunc) {
                parameterAppendAtFirst = 1;
            }

            // When the left side lists parameter nodes, their count replaces the default, for
            // example (a, b) counts 2.
            int parameterCount = parameterAppendAtFirst;
            if (expressionSyntax.Left != null && expressionSyntax.Left.Nodes != null) {
                parameterCount = expressionSyntax.Left.Nodes.Count;

            }

            // A Func<int, int, bool> has 3 generic arguments and so only accepts a lambda with 2
            // parameters; any other count returns null before anything is built.
            if (genericArguments.Length != parameterCount + 1) {
                return null;
            }

            // Every generic argument except the last becomes a parameter named from the left side
            // by position.
            if (genericArguments.Length > 1) {
                for (int i = 0; i < genericArguments.Length - 1; ++i) {
                    Type p = genericArguments[i];
                    string name = "";
                    if (expressionSyntax.Left != null) {
                        if (expressionSyntax.Left.Nodes != null) {
                            name = expressionSyntax.Left.Nodes[i].Token.Value;
                        }
                        else {
                            name = expressionSyntax.Left.Token.Value;
                        }
                    }
                    else {
                        name = expressionSyntax.Left.Token.Value;
                    }

                    var e = newScope.CreateParameter(p, name);
                    parameterExpression.Add(e);
                }
            }

            // The body is built from the right side into the new block scope, where the parameters
            // were just declared.
            BuildExpression(newScope, expressionSyntax.Right, null, true);

            var bodyExpression = newScope.CreateBody(false, null);

            // Without an explicit delegate type, Expression.Lambda infers a Func or Action type
            // from the parameter types and the body type.
            var toDelegate = Expression.Lambda(bodyExpression, parameterExpression);
            return toDelegate;
        }
        catch {
            // If parser isn't able to parse the expression, then return null
            return null;
        }
    }
    /// <summary>
    /// Builds an array element access on ex, using the node's arguments as indexes.
    /// </summary>
    internal static Expression BuildArrayAccess(ExpressionScope scope, SyntaxNode sybling, Expression ex) {
        var arguments = GetArgumentExpressionInfo(scope, sybling.Arguments).Values;

        // Indexes are converted to int when any of them is not int, or when the receiver is typed
        // object; for arr[2L] the long index becomes Convert(2L, int).
        if (ex.Type == typeof(object) || arguments.Any(p => p.Type != typeof(int))) {
            for (int i = 0; i < arguments.Count; ++i) {
                if (arguments[i].Type != typeof(int)) {
                    arguments[i] = Expression.Convert(arguments[i], typeof(int));
                }
            }
        }

        // Expression.ArrayAccess takes the receiver and the index list, one index per array
        // dimension.
        return Expression.ArrayAccess(ex, arguments);
    }
}
