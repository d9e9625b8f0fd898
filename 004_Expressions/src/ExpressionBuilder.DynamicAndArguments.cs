/*
 * Builds LINQ expression trees for dynamic member reads and writes and dynamic unary operators,
 * and converts parsed call arguments into expressions, types and parameter records. Dynamic
 * operations use the C# runtime binder. BuildDynamicGetMember emits a call whose argument layout
 * BuildDynamicSetMember later takes apart, so the two must stay in step. Safe mode admits only
 * registered members. GetPromotedType picks a common type for two operand types by a fixed table
 * and returns null when no rule applies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections;
using Microsoft.CSharp.RuntimeBinder;
using Binder = System.Reflection.Binder;
using System.Dynamic;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Runs a unary operator on a boxed value at run time through a cached call site. The cache key
    /// joins the value's runtime type full name with the operator name. For example, negating an
    /// int uses "System.Int32:expressionType:Negate", so each type and operator pair builds its
    /// binder once. A null obj throws at GetType before any lookup.
    /// </summary>
    internal static object DynamicUnary(object obj, ExpressionType expressionType)
    {
        var cacheKey = obj.GetType().FullName + ":expressionType:" + expressionType.ToString();
        if (!CallSiteCache2.TryGetValue(cacheKey, out var callSite))
        {
            // The single argument info stands for the operand, and obj.GetType() is passed as the
            // binder's context type.
            var argumentInfo = new List<CSharpArgumentInfo> { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), };
            callSite = CallSite<Func<CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, expressionType, obj.GetType(),argumentInfo));
            // If an entry for this key is already present, this call still uses the call site it
            // just built.
            CallSiteCache2.TryAdd(cacheKey, callSite);
        }
        return callSite.Target.Invoke(callSite, obj);
    }
    
    /// <summary>
    /// Returns quietly when the member is allowed and throws a syntax error otherwise. Outside safe
    /// mode every member passes, and so does a member with no declaring type.
    /// </summary>
    public static void ValidateSafeModeMember(ExpressionScope scope, MemberInfo memberInfo, SyntaxNode syntax)
    {
        if (!scope.globalScope.SafeMode)
            return;
        if (memberInfo.DeclaringType == null)
            return;
        // A member passes if its declaring type's full name is a registered alias type, or if this
        // exact MemberInfo is registered under its name.
        if (scope.globalScope.AliasTypes.ContainsKey(memberInfo.DeclaringType.FullName) ||
            (scope.globalScope.AliasMembers.ContainsKey(memberInfo.Name) && scope.globalScope.AliasMembers[memberInfo.Name].ContainsKey(memberInfo)))
            return;
        var isOK = false;
        var constructorInfo = memberInfo as ConstructorInfo;
        var methodInfo = memberInfo as MethodInfo;
        // A constructor on a type with generic arguments also passes when any member registered
        // under the same name is declared on the open generic definition. For example, a
        // constructor of List<int> is accepted when a constructor of List<T> was registered.
        if (constructorInfo != null && constructorInfo.DeclaringType != null && TypeExtensions.HasGenericArguments(constructorInfo.DeclaringType))
        {
            var genericTypeDefinition = constructorInfo.DeclaringType.GetGenericTypeDefinition();
            if (scope.globalScope.AliasMembers.ContainsKey(memberInfo.Name) && scope.globalScope.AliasMembers[memberInfo.Name].Any(item => item.Key.DeclaringType == genericTypeDefinition))
                isOK = true;
        }
        // The same open-definition match applies only to generic methods whose declaring type is
        // also generic.
        if (methodInfo != null && methodInfo.DeclaringType != null && methodInfo.IsGenericMethod && methodInfo.DeclaringType.IsGenericType)
        {
            var genericTypeDefinition = methodInfo.DeclaringType.GetGenericTypeDefinition();
            if (scope.globalScope.AliasMembers.ContainsKey(memberInfo.Name) && scope.globalScope.AliasMembers[memberInfo.Name].Any(item => item.Key.DeclaringType == genericTypeDefinition))
                isOK = true;
        }
        if (isOK)
            return;
        throw ExpressionErrors.SyntaxError(string.Format("Oops! The following member '{0}' is not supported in safe mode. The member must be registered", memberInfo), syntax);
    }
    
    /// <summary>
    /// Emits a call to the static method named "DynamicGetMember" with three arguments: the target
    /// expression, the member name as a constant, and a context object. The context captures the
    /// global scope's binding flags and missing-value factory at build time. BuildDynamicSetMember
    /// depends on this order, reading the target from argument 0 and the name from argument 1.
    /// </summary>
    internal static Expression BuildDynamicGetMember(ExpressionScope scope, SyntaxNode syntax, Expression expression)
    {
        var method = typeof(ExpressionBuilder).GetMethod("DynamicGetMember", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var visitor = new DynamicMemberContext();
        visitor.BindingFlags = scope.globalScope.BindingFlags;
        visitor.MissingValueFactory = scope.globalScope.DynamicGetMemberMissingValueFactory;
        return Expression.Call(method, new List<Expression> { expression, Expression.Constant(syntax.ValueText) , Expression.Constant(visitor) });
    }

    /// <summary>
    /// Turns an earlier member read into a write. The read may be the call shape from
    /// BuildDynamicGetMember or a DynamicExpression bound by a GetMemberBinder. Any other shape
    /// throws an InvalidCastException at the cast in the else branch.
    /// </summary>
    internal static Expression BuildDynamicSetMember(ExpressionScope scope, SyntaxNode syntax, Expression expression, Expression expressionValue)
    {
        string memberName;
        Expression expressionTarget;
        if (expression is MethodCallExpression)
        {
            var methodCallExpression = (MethodCallExpression)expression; // FROM MethodCallExpression
            memberName = (string)((ConstantExpression)methodCallExpression.Arguments[1]).Value;
            expressionTarget = methodCallExpression.Arguments[0];
        }
        else
        {
            var dynamicExpression = (DynamicExpression)expression; // FROM DynamicExpression
            memberName = ((GetMemberBinder)dynamicExpression.Binder).Name;
            expressionTarget = dynamicExpression.Arguments[0];
        }
        // The SetMember binder takes two argument infos, one for the target and one for the
        // assigned value. Its context type is the type of the original read expression.
        var mss = Microsoft.CSharp.RuntimeBinder.Binder.SetMember(CSharpBinderFlags.None, memberName, expression.Type,
            new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
        return TypeExtensions.CreateDynamicWithArgument(mss, typeof(object), expressionTarget, expressionValue);
    }

    /// <summary>
    /// Maps a unary syntax kind to a runtime-binder unary operation on the operand. A null syntax
    /// produces an IsTrue test, used to evaluate a dynamic value as a condition. Prefix and postfix
    /// forms bind the same Increment or Decrement operation and differ only in what value the
    /// result yields.
    /// </summary>
    internal static Expression BuildUnaryExpression(ExpressionScope scope, SyntaxNode syntax, Expression expression)
    {
        var result = expression;
        CallSiteBinder csb = null;
        var isLoop = false;
        switch (syntax?.SyntaxKind)
        {
            case null:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                    ExpressionType.IsTrue, expression.Type,
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.PostDecrementExpression:
                // Postfix forms set isLoop so the built expression yields the operand's value from
                // before the operation, as in C#.
                isLoop = true;
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                        ExpressionType.Decrement, expression.Type,
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.PostIncrementExpression:
                isLoop = true;
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                       ExpressionType.Increment, expression.Type,
                       new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.PreDecrementExpression:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                        ExpressionType.Decrement, expression.Type,
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.PreIncrementExpression:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                       ExpressionType.Increment, expression.Type,
                      new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.BitwiseNotExpression:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                      ExpressionType.OnesComplement, expression.Type,
                      new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.LogicalNotExpression:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                      ExpressionType.Not, expression.Type,
                      new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.UnaryMinusExpression:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                      ExpressionType.Negate, expression.Type,
                      new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
            case SyntaxKind.UnaryPlusExpression:
                csb = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None,
                    ExpressionType.UnaryPlus, expression.Type,
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                break;
        }

        if (isLoop)
        {
            // The block saves the operand into a new variable, evaluates the dynamic operation,
            // and then returns the saved value through the block's return label. The block body is
            // typed as the operand's type.
            var childScope = scope.CreateBlockScope();
            var variableExpression = childScope.CreateVariable(expression.Type);
            childScope.Expressions.Add(Expression.Assign(variableExpression, expression));
            childScope.Expressions.Add(TypeExtensions.CreateDynamic(csb, typeof(object), expression));
            childScope.Expressions.Add(Expression.Return(childScope.EnsureReturnLabel(null), variableExpression));
            result = childScope.CreateBody(true, expression.Type);
        }
        else
            result = TypeExtensions.CreateDynamic(csb, typeof(object), expression);
        return result;
    }

    /// <summary>
    /// Walks upward from the given node through SourceSyntax links while each source's parent is a
    /// BinaryContainer. Each step adds one PendingNode holding the current node and its source,
    /// nearest first. The walk stops at the first source with no parent or with a parent of any
    /// other kind. If the first check fails, nothing is added.
    /// </summary>
    static internal void CollectNodeChain(List<PendingNode> parameters, SyntaxNode syntax)
    {
        while (syntax.SourceSyntax?.ParentSyntax != null)
        {
            if (syntax.SourceSyntax.ParentSyntax.SyntaxKind != SyntaxKind.BinaryContainer)
                break;
            var pendingNode = new PendingNode { Syntax = syntax, RootSytax = syntax.SourceSyntax };
            syntax = syntax.SourceSyntax;
            parameters.Add(pendingNode);
        }
    }

    /// <summary>
    /// Records a pending link only for nodes that are not element accesses (plain or
    /// null-conditional) and whose RootSyntax has a BinaryContainer parent. The return value is
    /// true exactly when a node was added to the list.
    /// </summary>
    static internal bool TryCreateOperandLink(List<PendingNode> syntaxNodeInfoList, SyntaxNode syntax, out PendingNode syntaxNodeInfo)
    {
        syntaxNodeInfo = null;
        if (syntax.SyntaxKind != SyntaxKind.ElementAccessExpression && syntax.SyntaxKind != SyntaxKind.QuestionElementAccessExpression)
        {
            if (syntax.RootSyntax?.ParentSyntax != null && syntax.RootSyntax.ParentSyntax.SyntaxKind == SyntaxKind.BinaryContainer)
            {
                syntaxNodeInfo = new PendingNode { Syntax = syntax, OperandSyntax = syntax.RootSyntax };
                syntaxNodeInfoList.Add(syntaxNodeInfo);
            }
        }

        return syntaxNodeInfo != null;
    }

    /// <summary>
    /// Only Int16, Int32 and Int64 type codes can give true. Every other code, including the
    /// unsigned ones, gives false. The unboxing cast needs the boxed value to be exactly that type.
    /// For example, (Int32, 5) gives true, (Int32, -1) gives false, and (Int32, a boxed long)
    /// throws InvalidCastException.
    /// </summary>
    internal static bool IsNonNegativeInteger(TypeCode typeCode, object nodeListValue)
    {
        var result = false;
        switch (typeCode)
        {
            case TypeCode.Int16:
                result = nodeListValue != null && (short)nodeListValue >= 0;
                break;
            case TypeCode.Int32:
                result = nodeListValue != null && (int)nodeListValue >= 0;
                break;
            case TypeCode.Int64:
                result = nodeListValue != null && (long)nodeListValue >= 0;
                break;
        }
        return result;
    }

    /// <summary>
    /// Returns the expression unchanged when its type already equals the parameter type. Otherwise
    /// it adapts the expression to the target type.
    /// </summary>
    public static Expression ConvertExpression(Expression expression, Type parameterType)
    {
        var result = expression;
        if (parameterType != expression.Type)
        {
            // Special case: the target is List<T>, the source is a generic type whose first type
            // argument is the same T, and the source is not already assignable to List<T>. For
            // example, an IEnumerable<string> passed to a List<string> parameter goes through the
            // helper method made generic over T instead of a cast.
            if (parameterType.IsGenericType
                && expression.Type.IsGenericType
                && parameterType.GetGenericTypeDefinition() == typeof(List<>)
                && parameterType.GetGenericArguments()[0] == expression.Type.GetGenericArguments()[0]
                && typeof(IEnumerable<>).MakeGenericType(new[] { expression.Type.GetGenericArguments()[0] }).IsAssignableFrom(parameterType)
                && !typeof(List<>).MakeGenericType(new[] { expression.Type.GetGenericArguments()[0] }).IsAssignableFrom(expression.Type))
            {
                var method = Helper.InternalPublicMethod.ToListMethodInfo.MakeGenericMethod(new[] { parameterType.GetGenericArguments()[0] });
                result = Expression.Call(null, method, new[] { expression });
            }
            else
                result = Expression.Convert(expression, parameterType);
        }
        return result;
    }

    /// <summary>
    /// Only the interfaces returned by GetDirectInterfaces are checked for
    /// IDynamicMetaObjectProvider.
    /// </summary>
    static internal bool IsDynamicType(Type type)
    {
        var allInterfaces = TypeExtensions.GetDirectInterfaces(type);
        return allInterfaces.Contains(typeof(IDynamicMetaObjectProvider));
    }

    /// <summary>
    /// Produces one ParameterExpressionInfo per argument node, in source order. A single
    /// CommaContainer child is unwrapped, so both one argument and a comma-separated list are
    /// handled the same way. Each record is added to the result before its value is built.
    /// </summary>
    internal static List<ParameterExpressionInfo> GetParameterInfos(ExpressionScope scope, SyntaxNode syntax)
    {
        var result = new List<ParameterExpressionInfo>();
        var count = syntax.ChildSyntaxList.Count;
        var childSyntaxList = count == 1 && syntax.ChildSyntaxList[0].SyntaxKind == SyntaxKind.CommaContainer ? syntax.ChildSyntaxList[0].ChildSyntaxList : syntax.ChildSyntaxList;
        foreach (var item in childSyntaxList)
        {
            var parameterExpressionInfo = new ParameterExpressionInfo();
            result.Add(parameterExpressionInfo);
            switch (item.SyntaxKind)
            {
                // ReSharper disable SwitchStatementMissingSomeCases
                case SyntaxKind.OutKeyword:
                // For out and ref arguments the value comes from RootSyntax. When that node's
                // SourceSyntax text is "var", as in an out var declaration, the declared name is
                // recorded and the argument is flagged as an out assignment. Either way the
                // argument is marked by-ref.
                case SyntaxKind.RefKeyword:
                    parameterExpressionInfo.Value = BuildExpression(scope, item.RootSyntax, null, false);
                    if (item.RootSyntax?.SourceSyntax != null && item.RootSyntax.SourceSyntax.ValueText == "var")
                    {
                        parameterExpressionInfo.ParameterName = item.RootSyntax.ValueText;
                        parameterExpressionInfo.IsOutAssignment = true;
                    }

                    parameterExpressionInfo.IsByRef = true;
                    break;
                case SyntaxKind.BinaryContainer:
                {
                    // A colon inside a BinaryContainer means a named argument, name: value. The
                    // name is taken from the colon's SourceSyntax and the value from its
                    // RootSyntax.
                    if (item.InnerSyntax.SyntaxKind == SyntaxKind.ColonToken)
                    {
                        parameterExpressionInfo.Name = item.InnerSyntax.SourceSyntax.ValueText;
                        SyntaxNode innerSyntax = item.InnerSyntax.RootSyntax;
                        if (innerSyntax.SyntaxKind == SyntaxKind.OutKeyword || innerSyntax.SyntaxKind == SyntaxKind.RefKeyword)
                        {
                            parameterExpressionInfo.Value = BuildExpression(scope, innerSyntax.RootSyntax, null, false);
                            if (innerSyntax.SourceSyntax != null && innerSyntax.SourceSyntax.ValueText == "var")
                            {
                                parameterExpressionInfo.ParameterName = innerSyntax.ValueText;
                                parameterExpressionInfo.IsOutAssignment = true;
                            }

                            // The "var" declaration is checked one level deeper as well. If both
                            // levels match, the deeper name overwrites the one set just above.
                            if (innerSyntax.RootSyntax != null && innerSyntax.RootSyntax.SourceSyntax != null)
                                if (innerSyntax.RootSyntax.SourceSyntax.ValueText == "var")
                                {
                                    parameterExpressionInfo.ParameterName = innerSyntax.RootSyntax.ValueText;
                                    parameterExpressionInfo.IsOutAssignment = true;
                                }

                            parameterExpressionInfo.IsByRef = true;
                        }
                        else
                            parameterExpressionInfo.Value = BuildExpression(scope, item.InnerSyntax.RootSyntax, null, false);
                    }
                    else
                        parameterExpressionInfo.Value = item.InnerSyntax.SyntaxKind == SyntaxKind.SimpleLambdaExpression ? Expression.Constant(item.InnerSyntax) : BuildExpression(scope, item.InnerSyntax, null, false);
                    break;
                }
                // Any other node kind is built directly as the argument value.
                default:
                    parameterExpressionInfo.Value = BuildExpression(scope, item, null, false);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds argument expressions together with a parallel array of their types, one entry per
    /// argument in source order, for matching against method signatures. Each built expression goes
    /// through safe-mode validation. The comma-container unwrapping works as in GetParameterInfos.
    /// </summary>
    internal static ParameterExpressionInfo GetArgumentExpressionInfo(ExpressionScope scope, SyntaxNode syntax)
    {
        var valueList = new List<Expression>();
        var typeList = new List<Type>();
        var count = syntax.ChildSyntaxList.Count;
        var childSyntaxList = count == 1 && syntax.ChildSyntaxList[0].SyntaxKind == SyntaxKind.CommaContainer ? syntax.ChildSyntaxList[0].ChildSyntaxList : syntax.ChildSyntaxList;
        foreach (var item in childSyntaxList)
        {
            Expression expression;
            Type type;
            switch (item.SyntaxKind)
            {
                // ReSharper disable SwitchStatementMissingSomeCases
                case SyntaxKind.OutKeyword:
                case SyntaxKind.RefKeyword:
                    expression = BuildExpression(scope, item.RootSyntax, null, false);
                    ExpressionErrors.SafeModeValidation(expression, item.RootSyntax);
                    // Out and ref arguments report the by-ref form of their type, for example
                    // Int32& for an int variable, so overloads with ref parameters can match.
                    type = expression.Type.MakeByRefType();
                    break;
                case SyntaxKind.BinaryContainer:
                {
                    // A simple lambda is kept unbuilt, as a constant holding its syntax node, so
                    // its reported type is that of the constant. Unlike GetParameterInfos, no
                    // colon check is made here.
                    expression = item.InnerSyntax.SyntaxKind == SyntaxKind.SimpleLambdaExpression ? Expression.Constant(item.InnerSyntax) : BuildExpression(scope, item.InnerSyntax, null, false);
                    ExpressionErrors.SafeModeValidation(expression, item.InnerSyntax);
                    type = expression.Type;
                    break;
                }
                default:
                    expression = BuildExpression(scope, item, null, false);
                    ExpressionErrors.SafeModeValidation(expression, item);
                    type = expression.Type;
                    break;
            }
            valueList.Add(expression);
            typeList.Add(type);
        }

        return new ParameterExpressionInfo(valueList, typeList.ToArray());
    }

    /// <summary>
    /// Chooses a common type for a binary operation, or returns null when no rule applies. Two
    /// identical enum types give that enum type straight away.
    /// </summary>
    static internal Type GetPromotedType(Type leftType, Type rightType)
    {
        if (leftType.IsEnum && rightType.IsEnum && leftType == rightType)
            return leftType;

        // swap Type
        var typeCode1 = TypeExtensions.GetTypeCode(leftType);
        var typeCode2 = TypeExtensions.GetTypeCode(rightType);
        // After this swap typeCode1 is the larger TypeCode value, so each rule below only needs to
        // handle the wider type on the left. TypeCode runs Char, SByte, Byte, Int16, UInt16,
        // Int32, UInt32, Int64, UInt64, Single, Double, Decimal, DateTime, String.
        if (typeCode1 < typeCode2)
        {
            var temp = leftType;
            var typeCodeTemp = typeCode1;
            leftType = rightType;
            typeCode1 = typeCode2;
            rightType = temp;
            typeCode2 = typeCodeTemp;
        }

        Type resultType = null;
        // Object on either side makes the result object.
        if (typeCode1 == TypeCode.Object || typeCode2 == TypeCode.Object)
            resultType = typeof(object);
        else if (typeCode1 == typeCode2 && typeCode1 != TypeCode.Char && typeCode1 != TypeCode.SByte &&
                 typeCode1 != TypeCode.Byte && typeCode1 != TypeCode.Int16 && typeCode1 != TypeCode.UInt16)
            resultType = TypeExtensions.IsEnumType(leftType) && TypeExtensions.IsEnumType(rightType) ? rightType : TypeExtensions.IsEnumType(leftType) ? rightType : leftType;
        else
        {
            switch (typeCode1)
            {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    // Any mix of types from Char through Int32, where the other type is at most
                    // UInt16, gives int. For example, byte with short gives int.
                    if (typeCode2 >= TypeCode.Char && typeCode2 <= TypeCode.UInt16)
                        resultType = typeof(int);
                    break;
                case TypeCode.UInt32:
                    // UInt32 with an unsigned narrower type stays uint, while UInt32 with a signed
                    // type widens to long. For example, uint with sbyte gives long.
                    switch (typeCode2)
                    {
                        case TypeCode.Char:
                        case TypeCode.Byte:
                        case TypeCode.UInt16:
                            resultType = typeof(uint);
                            break;
                        case TypeCode.SByte:
                        case TypeCode.Int16:
                        case TypeCode.Int32:
                            resultType = typeof(long);
                            break;
                    }
                    break;
                case TypeCode.Int64:
                    if (typeCode2 >= TypeCode.Char && typeCode2 <= TypeCode.UInt32)
                        resultType = typeof(long);
                    break;
                // UInt64 pairs only with unsigned narrower types and Char. For example, ulong with
                // int or long leaves the result null.
                case TypeCode.UInt64:
                    switch (typeCode2)
                    {
                        case TypeCode.Char:
                        case TypeCode.Byte:
                        case TypeCode.UInt16:
                        case TypeCode.UInt32:
                            resultType = typeof(ulong);
                            break;
                    }
                    break;
                // Single absorbs every integral type and Char. Double takes Single as well.
                // Decimal takes integral types but not Single or Double, so decimal with double
                // gives null.
                case TypeCode.Single:
                    if (typeCode2 >= TypeCode.Char && typeCode2 <= TypeCode.UInt64)
                        resultType = typeof(float);
                    break;
                case TypeCode.Double:
                    if (typeCode2 >= TypeCode.Char && typeCode2 <= TypeCode.Single)
                        resultType = typeof(double);
                    break;
                case TypeCode.Decimal:
                    if (typeCode2 >= TypeCode.Char && typeCode2 <= TypeCode.UInt64)
                        resultType = typeof(decimal);
                    break;
                // When DateTime or String is the wider code, the result is string whatever the
                // other type is. For example, string with int gives string.
                case TypeCode.DateTime:
                case TypeCode.String:
                    resultType = typeof(string);
                    break;
            }
        }

        return resultType;
    }
}
