/*
 * Turns parsed operator and lambda syntax into System.Linq.Expressions trees. Binary and unary
 * operators are resolved against user-defined static operator methods, and lambda syntax is built
 * into LambdaExpression objects. The operator builders look up op_ methods by node kind and pass
 * them, with the operand expressions, to ExpressionHelpers.CreateCandidates and
 * SelectBestCandidate; they return a call, or null when nothing applies. The lambda builders each
 * open a nested ExpressionScope, declare one parameter per parameter type with names read from the
 * syntax node, build the body through BuildExpression and take it back with CreateBody. Two of
 * them save the parent scope's label flags and label type first and restore them in a finally
 * block, so the outer scope is unchanged whether the body builds or throws.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

#pragma warning disable CS0618

internal static partial class ConstantFolder
{
    /// <summary>
    /// Resolves a binary operator node to a call of a user-defined operator method, or returns null
    /// when none applies. Both operand types are searched for the operator's metadata name. For a +
    /// b, where a is of type Money and b is an int, op_Addition is collected from Money and from
    /// int, and the two lists are merged.
    /// </summary>
    internal static Expression BuildBinaryOperatorCall(ExpressionScope scope, SyntaxNode node, Expression left, Expression right)
    {
        // Both operands must be non-null expressions before their Type is read below.
        ErrorMessages.RequireNonNullExpression(left, node);
        ErrorMessages.RequireNonNullExpression(right, node);

        var leftType = left.Type;
        var rightType = right.Type;
        // These lists stay null for any node kind the switch below does not handle, which makes
        // the method return null.
        var leftMethods = (List<MethodInfo>)null;
        var rightMethods = (List<MethodInfo>)null;
        var isShortCircuit = false;

        switch (node.Kind)
        {
            case SyntaxKind.AddExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Addition"); rightMethods = FindStaticMethods(scope, rightType, "op_Addition"); break;
            case SyntaxKind.SubtractExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Subtraction"); rightMethods = FindStaticMethods(scope, rightType, "op_Subtraction"); break;
            case SyntaxKind.MultiplyExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Multiply"); rightMethods = FindStaticMethods(scope, rightType, "op_Multiply"); break;
            case SyntaxKind.DivideExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Division"); rightMethods = FindStaticMethods(scope, rightType, "op_Division"); break;
            case SyntaxKind.ModuloExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Modulus"); rightMethods = FindStaticMethods(scope, rightType, "op_Modulus"); break;
            case SyntaxKind.LeftShiftExpression: leftMethods = FindStaticMethods(scope, leftType, "op_LeftShift"); rightMethods = FindStaticMethods(scope, rightType, "op_LeftShift"); break;
            case SyntaxKind.RightShiftExpression: leftMethods = FindStaticMethods(scope, leftType, "op_RightShift"); rightMethods = FindStaticMethods(scope, rightType, "op_RightShift"); break;
            case SyntaxKind.LogicalOrExpression:
                // Short-circuit operators are only looked up when both sides share one type;
                // otherwise both method lists stay null and no user-defined operator applies.
                if (leftType != rightType) break;
                // && and || reuse op_BitwiseOr and op_BitwiseAnd. The flag triggers the extra
                // return-type and op_True/op_False check after resolution.
                isShortCircuit = true;
                leftMethods = FindStaticMethods(scope, leftType, "op_BitwiseOr");
                rightMethods = FindStaticMethods(scope, rightType, "op_BitwiseOr");
                break;
            case SyntaxKind.LogicalAndExpression:
                if (leftType != rightType) break;
                isShortCircuit = true;
                leftMethods = FindStaticMethods(scope, leftType, "op_BitwiseAnd");
                rightMethods = FindStaticMethods(scope, rightType, "op_BitwiseAnd");
                break;
            case SyntaxKind.BitwiseOrExpression: leftMethods = FindStaticMethods(scope, leftType, "op_BitwiseOr"); rightMethods = FindStaticMethods(scope, rightType, "op_BitwiseOr"); break;
            case SyntaxKind.ExclusiveOrExpression: leftMethods = FindStaticMethods(scope, leftType, "op_ExclusiveOr"); rightMethods = FindStaticMethods(scope, rightType, "op_ExclusiveOr"); break;
            case SyntaxKind.BitwiseAndExpression: leftMethods = FindStaticMethods(scope, leftType, "op_BitwiseAnd"); rightMethods = FindStaticMethods(scope, rightType, "op_BitwiseAnd"); break;
            case SyntaxKind.EqualsExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Equality"); rightMethods = FindStaticMethods(scope, rightType, "op_Equality"); break;
            case SyntaxKind.NotEqualsExpression: leftMethods = FindStaticMethods(scope, leftType, "op_Inequality"); rightMethods = FindStaticMethods(scope, rightType, "op_Inequality"); break;
            case SyntaxKind.LessThanExpression: leftMethods = FindStaticMethods(scope, leftType, "op_LessThan"); rightMethods = FindStaticMethods(scope, rightType, "op_LessThan"); break;
            case SyntaxKind.LessThanOrEqualExpression: leftMethods = FindStaticMethods(scope, leftType, "op_LessThanOrEqual"); rightMethods = FindStaticMethods(scope, rightType, "op_LessThanOrEqual"); break;
            case SyntaxKind.GreaterThanExpression: leftMethods = FindStaticMethods(scope, leftType, "op_GreaterThan"); rightMethods = FindStaticMethods(scope, rightType, "op_GreaterThan"); break;
            case SyntaxKind.GreaterThanOrEqualExpression: leftMethods = FindStaticMethods(scope, leftType, "op_GreaterThanOrEqual"); rightMethods = FindStaticMethods(scope, rightType, "op_GreaterThanOrEqual"); break;
        }

        var arguments = new List<Expression>() { left, right };

        var argumentTypes = new List<Type>() { left.Type, right.Type }.ToArray();
        // A null list means either the kind has no operator method name here, or a short-circuit
        // operator had operand types that differ. In both cases no user-defined call is produced.
        if (leftMethods == null || rightMethods == null)
            return null;

        // Union drops duplicates, so when both operands share one type, each operator method found
        // on it is offered once rather than twice.
        var candidates = leftMethods.Union(rightMethods);
        // The left type is passed as the lookup type and no instance expression is given, because
        // operator methods are static. A null builder means no candidate fits the argument types.
        var builder = ExpressionHelpers.SelectBestCandidate(ExpressionHelpers.CreateCandidates(leftType, null, candidates.ToArray(), argumentTypes, arguments, scope), argumentTypes, node);

        if (builder != null)
        {
            if (builder.IsAmbiguous)
                throw ErrorMessages.CreateError("Oops! An ambigious member has been found.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);

            if (isShortCircuit)
            {
                // A user-defined operator used for && or || must return the left operand's type,
                // and that type must also declare op_True and op_False. Otherwise an error is
                // thrown.
                if (builder.CallKind == 1 || builder.CallKind == 2)
                {
                    if (builder.InvokeMethod.ReturnType != leftType || !FindStaticMethods(scope, leftType, "op_True").Any() || !FindStaticMethods(scope, leftType, "op_False").Any())
                        throw ErrorMessages.CreateError(string.Format("In order to be applicable as a short circuit operator a user-defined logical operator ('{0}.operator |({0}, {0})') must have the same return type and parameter types", leftType.Name), node);
                }
            }

            Expression call = null;

            // CallKind 1 and CallKind 2 both build a static call with the resolver's rebuilt
            // arguments. Any other CallKind leaves call null, so null is returned.
            if (builder.CallKind == 1)
            {
                arguments = ExpressionHelpers.BuildArguments(builder);
                call = Expression.Call(builder.InvokeMethod, arguments);
            }
            else if (builder.CallKind == 2)
            {
                arguments = ExpressionHelpers.BuildArguments(builder);
                call = Expression.Call(builder.InvokeMethod, arguments);
            }

            return call;
        }

        return null;
    }

    /// <summary>
    /// Resolves a unary operator node to a user-defined operator call, to a DynamicUnary call for
    /// operands typed as object, or to null. Prefix and postfix increment both use op_Increment,
    /// and prefix and postfix decrement both use op_Decrement, so prefix and postfix forms are not
    /// told apart here.
    /// </summary>
    internal static Expression BuildUnaryOperatorCall(ExpressionScope scope, SyntaxNode node, Expression operand)
    {
        ErrorMessages.RequireNonNullExpression(operand, node);

        var operandType = operand.Type;
        var methods = (List<MethodInfo>)null;
        var kind = node.Kind;

        switch (kind)
        {
            case SyntaxKind.UnaryPlusExpression: methods = FindStaticMethods(scope, operandType, "op_UnaryPlus"); break;
            case SyntaxKind.UnaryMinusExpression: methods = FindStaticMethods(scope, operandType, "op_UnaryNegation"); break;
            case SyntaxKind.LogicalNotExpression: methods = FindStaticMethods(scope, operandType, "op_LogicalNot"); break;
            case SyntaxKind.BitwiseNotExpression: methods = FindStaticMethods(scope, operandType, "op_OnesComplement"); break;
            case SyntaxKind.PreIncrementExpression: methods = FindStaticMethods(scope, operandType, "op_Increment"); break;
            case SyntaxKind.PreDecrementExpression: methods = FindStaticMethods(scope, operandType, "op_Decrement"); break;
            case SyntaxKind.PostIncrementExpression: methods = FindStaticMethods(scope, operandType, "op_Increment"); break;
            case SyntaxKind.PostDecrementExpression: methods = FindStaticMethods(scope, operandType, "op_Decrement"); break;
            // Pointer indirection and address-of have no operator method name and leave methods
            // null.
            case SyntaxKind.PointerIndirectionExpression: case SyntaxKind.AddressOfExpression: break;
        }

        var arguments = new List<Expression>() { operand };
        var argumentTypes = new List<Type>() { operand.Type }.ToArray();
        var builder = ExpressionHelpers.SelectBestCandidate(ExpressionHelpers.CreateCandidates(operandType, null, methods.ToArray(), argumentTypes, arguments, scope), argumentTypes, node);

        // The dynamic fallback applies only when no static candidate matched, the operand is
        // statically typed object, and the top scope has not disabled dynamic resolution. For
        // example, -x with x declared as object becomes a call DynamicUnary(x,
        // ExpressionType.Negate).
        if (!scope.TopScope.DisableDynamicResolution && builder == null && operandType == typeof(object))
        {
            var expressionType = (Nullable<ExpressionType>)null;

            kind = node.Kind;

            switch (kind)
            {
                case SyntaxKind.UnaryPlusExpression: expressionType = ExpressionType.UnaryPlus; break;
                case SyntaxKind.UnaryMinusExpression: expressionType = ExpressionType.Negate; break;
                case SyntaxKind.LogicalNotExpression: expressionType = ExpressionType.Not; break;
                case SyntaxKind.BitwiseNotExpression: expressionType = ExpressionType.OnesComplement; break;
                case SyntaxKind.PreIncrementExpression: expressionType = ExpressionType.Increment; break;
                case SyntaxKind.PreDecrementExpression: expressionType = ExpressionType.Decrement; break;
                case SyntaxKind.PostIncrementExpression: expressionType = ExpressionType.Increment; break;
                case SyntaxKind.PostDecrementExpression: expressionType = ExpressionType.Decrement; break;
                case SyntaxKind.PointerIndirectionExpression: case SyntaxKind.AddressOfExpression: break;
            }

            // Pointer and address-of syntax leave the expression type null. They skip the fallback
            // and end with the null builder producing a null result.
            if (expressionType != null)
            {
                // DynamicUnary is found by name on ConstantFolder using static binding, both
                // public and non-public. It receives the operand plus the ExpressionType as a
                // constant.
                return Expression.Call(typeof(ConstantFolder).GetMethod(@"DynamicUnary", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), new List<Expression>() { operand, Expression.Constant(expressionType.Value) });
            }
        }

        if (builder == null)
            return null;

        // A match that PickBetterCandidate could not decide is reported as ambiguous.
        if (builder.IsAmbiguous)
            throw ErrorMessages.CreateError("Oops! An ambigious member has been found.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example", node);

        var call = (Expression)null;

        // Argument lists are rebuilt by the resolver so any conversions it chose are applied
        // before the call; a CallKind other than 1 or 2 yields a null call.
        if (builder.CallKind == 1)
        {
            arguments = ExpressionHelpers.BuildArguments(builder);
            call = Expression.Call(builder.InvokeMethod, arguments);
        }
        else if (builder.CallKind == 2)
        {
            arguments = ExpressionHelpers.BuildArguments(builder);
            call = Expression.Call(builder.InvokeMethod, arguments);
        }

        return call;
    }

    /// <summary>
    /// Builds a lambda of the given delegate type from lambda syntax. Parameter types come from the
    /// delegate's generic arguments, and the last of those arguments is the return type. The mode
    /// decides which node holds the parameters and which holds the body.
    /// </summary>
    internal static Expression CreateDelegateLambda(ExpressionScope scope, Type delegateType, SyntaxNode node, Mode mode, bool resolveLazyMember = false)
    {
        // Action mode stays allowed even when this option blocks creation in Method, Function and
        // LinqLambda modes.
        if (scope.TopScope.DisableMethodActionFuncCreation && (mode == Mode.Method || mode == Mode.Function || mode == Mode.LinqLambda))
            throw new Exception(@"Oops! The option `DisableMethodActionFuncCreation = true` is enabled. Creating `Func`, `Action`, or `Method` delegates is not allowed in this mode.");

        // The parent scope's label state is captured so the finally block can put it back however
        // building the body ends.
        var previousHasPendingTypedLabel = scope.HasPendingTypedLabel;
        var previousHasPendingLabel = scope.HasPendingLabel;
        var previousLabelType = scope.LabelType;

        try
        {
            var lambdaScope = scope.CreateNestedScope();
            var typeArguments = delegateType.GetGenericArguments();
            // Func` types carry their return type as the last generic argument, so one argument is
            // left out of the parameter count.
            var returnTypeCount = delegateType.Name.StartsWith("Func`") ? 1 : 0;

            // Any other delegate type is described by its Invoke signature instead: the parameter
            // types followed by the return type, so the last entry is the return type just as for
            // Func. For Action<int, string>, typeArguments becomes [int, string, void], which
            // gives two parameters and a void return type.
            if (typeof(Delegate).IsAssignableFrom(delegateType) && returnTypeCount == 0)
            {
                returnTypeCount = 1;

                var invokeMethod = delegateType.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public);
                var types = new List<Type>();
                var invokeParameters = invokeMethod.GetParameters();

                if (invokeParameters.Count() != 0)
                    types.AddRange(invokeParameters.Select(x => x.ParameterType).ToList());

                types.Add(invokeMethod.ReturnType);
                typeArguments = types.ToArray();
            }

            var parameters = new List<ParameterExpression>();
            var parameterNode = (SyntaxNode)null;

            // Function and Action read their parameters from node.Left, and Method reads them from
            // node.Right. LinqLambda reads them from the node itself, which also serves as its
            // body.
            switch (mode)
            {
                case Mode.Function: parameterNode = node.Left; break;
                case Mode.Action: parameterNode = node.Left; break;
                case Mode.Method: parameterNode = node.Right; break;
                case Mode.LinqLambda: parameterNode = node; break;
            }

            for (var i = 0; i < typeArguments.Length - returnTypeCount; i++)
            {
                var parameterType = typeArguments[i];
                var parameterName = "";

                // Names are taken by index i in one of three ways: from the children of a single
                // comma container, as in (a, b); from each argument node in turn; or, with no
                // argument list, from the node's own token, as in x => ...
                if (parameterNode.Arguments != null)
                {
                    if (parameterNode.Arguments.Nodes.Count == 1 && parameterNode.Arguments.Nodes[0].Kind == SyntaxKind.CommaContainer)
                    {
                        parameterName = parameterNode.Arguments.Nodes[0].Nodes[i].Token.Value;
                    }
                    else if (parameterNode.Arguments.Nodes != null)
                    {
                        var item = parameterNode.Arguments.Nodes[i];

                        // An argument written as an assignment, such as x = value, gives the name
                        // on the left of the assignment.
                        if (item.Token == null
                            && item.Kind == SyntaxKind.BinaryContainer
                            && item.LastOperator != null
                            && item.LastOperator.Kind == SyntaxKind.SimpleAssignmentExpression)
                        {
                            parameterName = item.LastOperator.Left.Token.Value;
                        }
                        else
                        {
                            parameterName = item.Token.Value;
                        }
                    }
                    else
                    {
                        parameterName = parameterNode.Arguments.Token.Value;
                    }
                }
                else
                {
                    parameterName = parameterNode.Token.Value;
                }

                // Parameters are created in the nested scope so the body built in that scope can
                // refer to them by name.
                parameters.Add(lambdaScope.CreateParameter(parameterType, parameterName));
            }

            // A type that is neither a Func` nor a delegate and has no generic arguments gives a
            // null return type.
            var returnType = (typeArguments.Length != 0) ? typeArguments.Last() : null;

            // The nested scope is set up for a typed return label of the delegate's return type.
            // The parent scope's flags are not changed here.
            lambdaScope.LabelType = returnType;
            lambdaScope.HasPendingTypedLabel = true;
            lambdaScope.HasPendingLabel = false;

            // A LINQ lambda with lazy member resolution requested marks the nested scope as lazy
            // and makes the first parameter its scope variable. ResolzeLazyMember is then called
            // with that parameter's name and type before the body is built.
            if (resolveLazyMember && mode == Mode.LinqLambda && parameters.Count > 0)
            {
                lambdaScope.IsLazyScope = true;
                lambdaScope.ScopeVariable = parameters[0];
                ExpressionScope.ResolzeLazyMember(lambdaScope, parameters[0].Name, parameters[0].Type, null, null);
            }

            BuildExpression(lambdaScope, mode == Mode.LinqLambda ? node : node.Right, null, true);

            var body = lambdaScope.CreateBody(false, null);

            // A Func gets an explicit Convert when its body type and return type differ and one of
            // them is object. Expression.Lambda needs the body to be compatible with the
            // delegate's return type: an int body in Func<object> is boxed, and an object body in
            // Func<int> is unboxed. Other delegate types are not converted.
            if (body.Type == typeof(object) || returnType == typeof(object))
            {
                if (delegateType.Name.StartsWith("Func`") && returnType != body.Type)
                    body = Expression.Convert(body, returnType);
            }

            return Expression.Lambda(delegateType, body, parameters);
        }
        finally
        {
            // Restoring the label state here also covers exceptions thrown while the body is being
            // built.
            scope.HasPendingTypedLabel = previousHasPendingTypedLabel;
            scope.HasPendingLabel = previousHasPendingLabel;
            scope.LabelType = previousLabelType;
        }
    }

    /// <summary>
    /// Builds a lambda whose parameter types come from parameterTypes, leaving Expression.Lambda to infer the
    /// delegate type from the parameters and body.
    /// </summary>
    internal static Expression CSharpToLambdaCSharpBinder(ExpressionScope scope, ApplicableMemberParameter buildFnObject, SyntaxNode exNode, List<Type> parameterTypes) {
        var previousHasPendingTypedLabel = scope.HasPendingTypedLabel;
        var previousHasPendingLabel = scope.HasPendingLabel;
        Type previousLabelType = scope.LabelType;

        try {
            var newScope = scope.CreateNestedScope();

            var parameterExpression = new List<ParameterExpression>();

            // Each entry in parameterTypes gets one parameter. Names follow the comma-container,
            // per-argument and single-token forms used by CreateDelegateLambda, but the assignment
            // form is not handled here.
            if (parameterTypes.Count > 0) {
                for (int i = 0; i < parameterTypes.Count; ++i) {
                    Type p = parameterTypes[i];
                    string name = "";
                    if (exNode.Left != null && exNode.Left.Arguments != null) {
                        if (exNode.Left.Arguments.Nodes.Count == 1 && exNode.Left.Arguments.Nodes[0].Kind == SyntaxKind.CommaContainer) {
                            name = exNode.Left.Arguments.Nodes[0].Nodes[i].Token.Value;
                        }
                        else if (exNode.Left.Arguments.Nodes != null) {
                            name = exNode.Left.Arguments.Nodes[i].Token.Value;
                        }
                        else {
                            name = exNode.Left.Arguments.Token.Value;
                        }
                    }
                    else if (i == 0) {
                        // Without an argument list, only one parameter can be named, from
                        // exNode.Left's own token, as in x => ... A second parameter type raises
                        // the parameter-count error.
                        name = exNode.Left.Token.Value;
                    }
                    else {
                        throw ErrorMessages.CreateError("Oops! The parameter count is invalid" + "Contact our support team for more information " + "or if you believe it's an error on our part: info@vendor.example", exNode);
                    }

                    var newVariableExpression = newScope.CreateParameter(p, name);
                    parameterExpression.Add(newVariableExpression);
                }
            }

            // Unlike CreateDelegateLambda, labels here are typed and no new label is forced, and LabelType
            // is not set in the new scope.
            newScope.HasPendingTypedLabel = false;
            newScope.HasPendingLabel = true;

            BuildExpression(newScope, exNode.Right, null, true);

            var bodyExpression = newScope.CreateBody(false, null);

            // Array, string and List<T> bodies are converted to IEnumerable<T> when the target
            // parameter is Func<_, IEnumerable<_>> or Expression<Func<_, IEnumerable<_>>>.
            // Expression.Lambda below infers the delegate type from the body, so this makes the
            // inferred return type IEnumerable<T>. For example, int[] becomes IEnumerable<int>,
            // string becomes IEnumerable<char>, and List<Foo> becomes IEnumerable<Foo>.
            if (bodyExpression.Type.IsArray || bodyExpression.Type == typeof(string) || (TypeHelper.IsGenericType(bodyExpression.Type) && bodyExpression.Type.GetGenericTypeDefinition() == typeof(List<>))) {
                if (TypeHelper.IsGenericType(buildFnObject.MethodParameter.ParameterType)) {
                    if (
                         buildFnObject.MethodParameter.ParameterType.GetGenericTypeDefinition() == typeof(Func<,>) && TypeHelper.IsGenericType(buildFnObject.MethodParameter.ParameterType.GetGenericArguments()[1]) && buildFnObject.MethodParameter.ParameterType.GetGenericArguments()[1].GetGenericTypeDefinition() == typeof(IEnumerable<>) ||
                         buildFnObject.MethodParameter.ParameterType.GetGenericTypeDefinition() == typeof(Expression<>) && TypeHelper.IsGenericType(buildFnObject.MethodParameter.ParameterType.GetGenericArguments()[0]) && buildFnObject.MethodParameter.ParameterType.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(Func<,>) && TypeHelper.IsGenericType(buildFnObject.MethodParameter.ParameterType.GetGenericArguments()[0].GetGenericArguments()[1]) && buildFnObject.MethodParameter.ParameterType.GetGenericArguments()[0].GetGenericArguments()[1].GetGenericTypeDefinition() == typeof(IEnumerable<>)
                    ) {
                        if (bodyExpression.Type.IsArray) {
                            bodyExpression = Expression.Convert(bodyExpression, typeof(IEnumerable<>).MakeGenericType(bodyExpression.Type.GetElementType()));
                        }
                        else if (bodyExpression.Type == typeof(string)) {
                            bodyExpression = Expression.Convert(bodyExpression, typeof(IEnumerable<>).MakeGenericType(typeof(char)));
                        }
                        else {
                            bodyExpression = Expression.Convert(bodyExpression, typeof(IEnumerable<>).MakeGenericType(bodyExpression.Type.GetGenericArguments()[0]));
                        }
                    }
                }
            }

            // No delegate type is given here, so Expression.Lambda infers a Func or Action type
            // from the parameter types and the body type.
            return Expression.Lambda(bodyExpression, parameterExpression);
        }
        finally {
            // The parent scope's label state is restored whether or not building the body threw.
            scope.HasPendingTypedLabel = previousHasPendingTypedLabel;
            scope.HasPendingLabel = previousHasPendingLabel;
            scope.LabelType = previousLabelType;
        }
    }

    /// <summary>
    /// Tries to build a lambda for a method parameter of generic delegate type, treating the last
    /// generic argument as the return type. It returns null when the syntax's parameter count does
    /// not fit the delegate or when building fails.
    /// </summary>
    internal static Expression CreateNestedLambda(ExpressionScope scope, SyntaxNode node, MethodInfo method, ParameterInfo parameter)
    {
        try
        {
            var typeArguments = parameter.ParameterType.GetGenericArguments();
            var lambdaScope = scope.CreateNestedScope();
            var parameters = new List<ParameterExpression>();
            // The expected parameter count defaults to 1 for Func-named parameter types and to 0
            // otherwise. It is replaced by the number of nodes on the left side when that side
            // lists them.
            var parameterCount = parameter.ParameterType.Name.StartsWith("Func") ? 1 : 0;

            if (node.Left != null && node.Left.Nodes != null)
                parameterCount = node.Left.Nodes.Count;

            // The delegate must have exactly one more generic argument than the counted
            // parameters. Func<int, bool> fits x => ... (count 1, two arguments). (a, b) => ...
            // gives count 2 and needs three arguments, so against Func<int, bool> it returns null.
            if (typeArguments.Length != parameterCount + 1)
                return null;

            for (var i = 0; i < typeArguments.Length - 1; i++)
            {
                var parameterType = typeArguments[i];
                var parameterName = "";

                // A lambda with no left side cannot supply parameter names, so null is returned as
                // soon as a parameter is needed.
                if (node.Left == null)
                    return null;

                if (node.Left.Nodes != null)
                    parameterName = node.Left.Nodes[i].Token.Value;
                else
                    parameterName = node.Left.Token.Value;

                parameters.Add(lambdaScope.CreateParameter(parameterType, parameterName));
            }

            BuildExpression(lambdaScope, node.Right, null, true);

            return Expression.Lambda(lambdaScope.CreateBody(false, null), parameters);
        }
        catch (Exception)
        {
            // Any exception during parameter creation or body building becomes a null result
            // instead of propagating. No label state is saved or restored in this method.
            return null;
        }
    }
}
#pragma warning restore CS0618
