/*
 * Evaluates unary operators at runtime through cached C# binder call sites, checks members against
 * a safe-mode registry, and builds expression trees for dynamic member reads, member writes and
 * unary operators. BuildGetMember emits a DynamicGetMember call; IsMemberAssignmentTarget
 * recognizes that call, or a dynamic GetMember expression, so that BuildMemberAssignment can turn
 * it into a SetMember. BuildUnaryOperation relies on that pair to write a postfix increment or
 * decrement back to a member. Other helpers collect BinaryFrame links along binary chains, test
 * integer signs and convert constants to a target numeric type, while UnarySiteCache holds call
 * sites keyed by runtime type and operator.
 */
using Microsoft.CSharp.RuntimeBinder;

using Z;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Applies a unary operator to a boxed value with C# runtime binding, so the overload is chosen
    /// from the value's runtime type rather than a static type.
    /// </summary>
    internal static object DynamicUnary(object obj, ExpressionType expressionType)
    {
        // The key joins runtime type and operator, for example
        // "System.Int32:expressionType:Negate", so each type/operator pair gets its own site; obj
        // must not be null, since GetType would throw.
        var key = obj.GetType().FullName + ":expressionType:" + expressionType.ToString();
        CallSite<Func<CallSite, object, object>> callSite = null;

        // On a miss a new site is built and offered to the cache; the local site is used for this
        // call either way.
        if (!UnarySiteCache.TryGetValue(key, out callSite))
        {
            var argumentInfos = new List<CSharpArgumentInfo>()
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
            };

            callSite = CallSite<Func<CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, expressionType, obj.GetType(), argumentInfos));
            UnarySiteCache.TryAdd(key, callSite);
        }

        // Invoking Target binds on first use and then runs the operator on obj, returning the
        // result boxed as object.
        return callSite.Target(callSite, obj);
    }

    /// <summary>
    /// Throws when safe mode is on and neither the member nor every type it depends on is
    /// registered; outside safe mode it accepts everything.
    /// </summary>
    public static void EnsureMemberRegistered(ExpressionScope scope, MemberInfo member, SyntaxNode node)
    {
        if (!scope.TopScope.SafeMode)
        {
            return;
        }

        if (member.DeclaringType == null)
        {
            return;
        }

        // A member passes at once if its declaring type is aliased by full name, or if the member
        // itself is listed under its name in the instance or static alias maps.
        var isRegistered = scope.TopScope.AliasTypes.ContainsKey(member.DeclaringType.FullName)
            || (scope.TopScope.AliasMembers.ContainsKey(member.Name) && scope.TopScope.AliasMembers[member.Name].ContainsKey(member))
            || (scope.TopScope.AliasStaticMembers.ContainsKey(member.Name) && scope.TopScope.AliasStaticMembers[member.Name].ContainsKey(member));

        if (isRegistered)
        {
            return;
        }

        // Only constructors, methods, properties and fields yield a declaring type here; any other
        // member kind, such as an event, leaves it null and is rejected below.
        var constructorInfo = member as ConstructorInfo;
        var methodInfo = member as MethodInfo;
        var propertyInfo = member as PropertyInfo;
        var fieldInfo = member as FieldInfo;
        var declaringType = constructorInfo != null ? constructorInfo.DeclaringType : null;

        if (declaringType == null)
        {
            declaringType = methodInfo != null ? methodInfo.DeclaringType : null;

            if (declaringType == null)
            {
                declaringType = propertyInfo != null ? propertyInfo.DeclaringType : null;

                if (declaringType == null)
                {
                    declaringType = fieldInfo != null ? fieldInfo.DeclaringType : null;
                }
            }
        }

        if (declaringType == null)
        {
            throw ErrorMessages.CreateError(string.Format("Oops! The following member '{0}' is not supported in safe mode. The member must be registered", member), node);
        }

        // Stack walk over the declaring type: a closed generic type is replaced by its arguments
        // and then its definition, and each non-generic or open type must pass IsSafeType; the
        // first failure ends the loop. For List<Foo>, List<Foo> is popped, Foo and List<> are
        // pushed, List<> is checked first, then Foo.
        var types = new List<Type>();
        types.Add(declaringType);
        isRegistered = true;

        while (isRegistered && types.Count > 0)
        {
            var type = types[types.Count - 1];
            types.RemoveAt(types.Count - 1);

            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                var genericArguments = type.GetGenericArguments();

                foreach (var genericArgument in genericArguments)
                {
                    types.Add(genericArgument);
                }

                types.Add(type.GetGenericTypeDefinition());
            }
            else
            {
                isRegistered = IsSafeType(scope, type);
            }
        }

        if (!isRegistered)
        {
            throw ErrorMessages.CreateError(string.Format("Oops! The following member '{0}' is not supported in safe mode. The member must be registered", member), node);
        }
    }

    internal static bool IsSafeType(ExpressionScope scope, Type type)
    {
        var isSafe = false;

        // A type counts as safe if it is among the resolved types or its full name is an alias
        // key.
        if (scope.TopScope.ResolvedTypes.Contains(type) || scope.TopScope.AliasTypes.ContainsKey(type.FullName))
        {
            isSafe = true;
        }
        return isSafe;
    }

    /// <summary>
    /// Builds a call to DynamicGetMember with the target, the member name taken from the node's
    /// token and a context capturing the top scope's binding flags and missing-value factory when
    /// the expression is built.
    /// </summary>
    internal static Expression BuildGetMember(ExpressionScope scope, SyntaxNode node, Expression expression)
    {
        var method = typeof(ConstantFolder).GetMethod("DynamicGetMember", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var context = new DynamicGetMemberContext
        {
            BindingFlags = scope.TopScope.BindingFlags,
            MissingValueFactory = scope.TopScope.DynamicGetMemberMissingValueFactory,
        };
        // The argument order matters: BuildMemberAssignment reads the instance from argument 0 and
        // the member name from argument 1.
        return Expression.Call(method, new List<Expression>
        {
            expression,
            Expression.Constant(node.Token.Value),
            Expression.Constant(context),
        });
    }

    /// <summary>
    /// Rewrites a member read into a dynamic SetMember on the same instance and name, typed object;
    /// expression must satisfy IsMemberAssignmentTarget, or the casts below throw
    /// InvalidCastException.
    /// </summary>
    internal static Expression BuildMemberAssignment(ExpressionScope scope, SyntaxNode node, Expression expression, Expression value)
    {
        string memberName;
        Expression instance;
        if (expression is MethodCallExpression methodCall)
        {
            // The name is the constant that BuildGetMember placed as the second call argument.
            memberName = (string)((ConstantExpression)methodCall.Arguments[1]).Value;
            instance = methodCall.Arguments[0];
        }
        else
        {
            var dynamicExpression = (DynamicExpression)expression;
            memberName = ((GetMemberBinder)dynamicExpression.Binder).Name;
            instance = dynamicExpression.Arguments[0];
        }
        // The SetMember binder takes two argument infos: one for the instance and one for the
        // assigned value.
        return TypeHelper.MakeDynamicBinary(Microsoft.CSharp.RuntimeBinder.Binder.SetMember(CSharpBinderFlags.None, memberName, expression.Type, new[]
        {
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
        }), typeof(object), instance, value);
    }

    /// <summary>
    /// A member read that BuildMemberAssignment can turn into a write: a DynamicGetMember call or
    /// a dynamic GetMember expression.
    /// </summary>
    internal static bool IsMemberAssignmentTarget(Expression expression)
    {
        // && binds tighter than ||, so these are two separate alternatives.
        return expression is MethodCallExpression methodCall && methodCall.Method.Name == "DynamicGetMember"
            || expression is DynamicExpression dynamicExpression && dynamicExpression.Binder is GetMemberBinder;
    }

    /// <summary>
    /// Maps the node kind to a runtime unary binder; with no node it builds an IsTrue test instead,
    /// and a node kind not listed leaves the binder null.
    /// </summary>
    internal static Expression BuildUnaryOperation(ExpressionScope scope, SyntaxNode node, Expression expression)
    {
        Expression result = default;
        CallSiteBinder binder = null;
        var isPostfix = false;
        ParameterExpression variable = default;
        // The original expression is kept as the operand so a postfix write-back can target the
        // same member read.
        Expression operand = expression;

        if (node != null)
        {
            switch (node.Kind)
            {
                case SyntaxKind.PostDecrementExpression:
                    isPostfix = true;
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Decrement, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.PostIncrementExpression:
                    isPostfix = true;
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Increment, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.PreDecrementExpression:
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Decrement, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.PreIncrementExpression:
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Increment, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.BitwiseNotExpression:
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.OnesComplement, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.LogicalNotExpression:
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Not, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.UnaryMinusExpression:
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.Negate, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
                case SyntaxKind.UnaryPlusExpression:
                    binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.UnaryPlus, expression.Type, new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    });
                    break;
            }
        }
        else
        {
            // A null node asks for the operand's truth value through the dynamic IsTrue operator.
            binder = Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, expression.Type, new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
            });
        }

        // For postfix forms the block stores the current value, computes the new one, writes it
        // back when the operand is a member read, and returns the stored value; with obj.Count at
        // 3, obj.Count++ yields 3 and leaves the member at 4.
        if (isPostfix)
        {
            var blockScope = scope.CreateChildScope();
            variable = blockScope.CreateVariable(expression.Type);
            blockScope.Expressions.Add(Expression.Assign(variable, expression));
            // The dynamic unary computes a new value, which is written back when the operand is a
            // member read; the block still returns the copy taken before it.
            var newValue = TypeHelper.MakeDynamicUnary(binder, typeof(object), operand);
            blockScope.Expressions.Add(IsMemberAssignmentTarget(operand) ? BuildMemberAssignment(scope, node, operand, newValue) : newValue);
            blockScope.Expressions.Add(Expression.Return(blockScope.GetReturnLabelForType(null), variable));
            result = blockScope.CreateBody(true, expression.Type);
        }
        else
        {
            // Prefix and other unary forms return the operator's result directly.
            result = TypeHelper.MakeDynamicUnary(binder, typeof(object), operand);
        }
        return result;
    }

    /// <summary>
    /// Walks down the left spine while the left child sits in a BinaryContainer, appending one
    /// frame per parent/left pair from top to bottom; reassigning node affects only this local.
    /// </summary>
    internal static void BuildChainLinks(List<BinaryFrame> frames, SyntaxNode node)
    {
        while (node.Left?.Container != null && node.Left.Container.Kind == SyntaxKind.BinaryContainer)
        {
            var frame = new BinaryFrame
            {
                Node = node,
                LeftNode = node.Left,
            };
            node = node.Left;
            frames.Add(frame);
        }
    }

    /// <summary>
    /// Adds at most one frame, for a right child inside a BinaryContainer; as and is nodes never
    /// get one, and the return value is true only when a frame was added.
    /// </summary>
    internal static bool TryCreateChainLink(List<BinaryFrame> frames, SyntaxNode node, out BinaryFrame frame)
    {
        frame = null;
        if (node.Kind != SyntaxKind.AsKeyword && node.Kind != SyntaxKind.IsKeyword)
        {
            if (node.Right?.Container != null)
            {
                if (node.Right.Container.Kind == SyntaxKind.BinaryContainer)
                {
                    frame = new BinaryFrame
                    {
                        Node = node,
                        RightNode = node.Right,
                    };
                    frames.Add(frame);
                }
            }
        }
        return frame != null;
    }

    /// <summary>
    /// Only Int16, Int32 and Int64 are tested, and value must be boxed as exactly that type or
    /// unboxing throws; any other type code or a null value gives false. Int32 0 gives true, -1
    /// gives false.
    /// </summary>
    internal static bool IsNonNegativeInteger(TypeCode typeCode, object value)
    {
        var isNonNegative = false;

        switch (typeCode)
        {
            case TypeCode.Int16:
                isNonNegative = value != null && !((short)value < 0);
                break;
            case TypeCode.Int32:
                isNonNegative = value != null && !((int)value < 0);
                break;
            case TypeCode.Int64:
                isNonNegative = value != null && !((long)value < 0);
                break;
        }
        return isNonNegative;
    }

    /// <summary>
    /// Produces a constant of the requested numeric type: an exact type match is used as is,
    /// otherwise the value is converted, so type long with int 5 yields a constant 5L of type
    /// Int64. value must not be null.
    /// </summary>
    internal static Expression CreateConstant(Type type, object value)
    {
        var valueType = value.GetType();
        Expression constant;
        if (type == valueType)
        {
            constant = Expression.Constant(value);
        }
        else
        {
            switch (TypeHelper.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    // Convert throws OverflowException when the value does not fit, for example
                    // 300 to SByte or Byte.
                    constant = Expression.Constant(Convert.ToSByte(value));
                    break;
                case TypeCode.Byte:
                    constant = Expression.Constant(Convert.ToByte(value));
                    break;
                case TypeCode.Int16:
                    constant = Expression.Constant(Convert.ToInt16(value));
                    break;
                case TypeCode.UInt16:
                    constant = Expression.Constant(Convert.ToUInt16(value));
                    break;
                case TypeCode.Int32:
                    constant = Expression.Constant(Convert.ToInt32(value));
                    break;
                case TypeCode.UInt32:
                    constant = Expression.Constant(Convert.ToUInt32(value));
                    break;
                case TypeCode.Int64:
                    constant = Expression.Constant(Convert.ToInt64(value));
                    break;
                case TypeCode.UInt64:
                    constant = Expression.Constant(Convert.ToUInt64(value));
                    break;
                case TypeCode.Single:
                    constant = Expression.Constant(Convert.ToSingle(value));
                    break;
                case TypeCode.Double:
                    constant = Expression.Constant(Convert.ToDouble(value));
                    break;
                case TypeCode.Decimal:
                    constant = Expression.Constant(Convert.ToDecimal(value));
                    break;
                default:
                    // Non-numeric type codes keep the value and its own runtime type.
                    constant = Expression.Constant(value);
                    break;
            }
        }
        return constant;
    }
}
