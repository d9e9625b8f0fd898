/*
 * Helpers for the C# expression compiler that decide how constants and operands of different
 * numeric types combine, and that turn argument syntax nodes into expressions. CanParseConstant,
 * UnifyNullableType, GetCommonNumericType and GetConstantOperandTypeCode share one promotion table
 * keyed on TypeCode, in which small integer types widen to int and signed/unsigned mixes widen or
 * fail. The two argument builders unwrap a single comma container, pass each argument node to
 * BuildExpression, and either collect named/ref/out metadata or produce parallel expression and
 * type lists. CoerceExpression and FindStaticMethods support later binding of those arguments.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp.Helper;

// ReSharper disable UseExpressionAsStatement
// ReSharper disable once ConditionIsAlwaysTrueOrFalse
// ReSharper disable ConditionIsAlwaysTrueOrFalse

    static partial class ConstantFolder
    {
        /// <summary>
        /// Reports whether a constant may be treated as the target numeric type. A null constant
        /// always qualifies. A char qualifies for any of the eleven numeric types. Otherwise the
        /// value's ToString text must parse into the target. For example, int 200 qualifies for
        /// byte but not for sbyte, and long -1 does not qualify for uint.
        /// </summary>
        internal static bool CanParseConstant(ConstantExpression constant, Type type)
        {
            // Null values are accepted before the type checks, so a null constant of any type
            // passes.
            bool isConv = constant.Value is null;
            if (!isConv)
            {
                if (constant.Type == typeof(char))
                    isConv = type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
                else
                {
                    var value = constant.Value.ToString();
                    // sbyte through int accept only an int constant, while uint, long and ulong
                    // accept any constant whose text parses. A non-char constant never qualifies
                    // for float, double or decimal.
                    bool isInt = constant.Type == typeof(int);
                    isConv = type == typeof(sbyte) && isInt && sbyte.TryParse(value, out _)
                        || type == typeof(byte) && isInt && byte.TryParse(value, out _)
                        || type == typeof(short) && isInt && short.TryParse(value, out _)
                        || type == typeof(ushort) && isInt && ushort.TryParse(value, out _)
                        || type == typeof(int) && isInt && int.TryParse(value, out _)
                        || type == typeof(uint) && uint.TryParse(value, out _)
                        || type == typeof(long) && long.TryParse(value, out _)
                        || type == typeof(ulong) && ulong.TryParse(value, out _);
                }
            }
            return isConv;
        }

        /// <summary>
        /// Gives the unified type for two Nullable&lt;T&gt; operands by finding the common type of
        /// their underlying types. If either type is not Nullable&lt;&gt;, the result is object.
        /// For example, int? with long? gives long?, and ulong? with sbyte? gives null, because
        /// GetCommonNumericType has no rule for that pair.
        /// </summary>
        internal static Type UnifyNullableType(Type type1, Type type2)
        {
            Type result = default;
            if (type1.IsGenericType && type2.IsGenericType && type1.GetGenericTypeDefinition() == typeof(Nullable<>) && type2.GetGenericTypeDefinition() == typeof(Nullable<>)){
                Type argument = GetCommonNumericType(type1.GetGenericArguments()[0], type2.GetGenericArguments()[0]);
                // null, object and string cannot be wrapped in Nullable<>, so they are returned
                // bare.
                result = argument is null || argument == typeof(object) || argument == typeof(string)
                    ? argument
                    : typeof(Nullable<>).MakeGenericType(argument);
            }
            else
                result = typeof(object);
            return result;
        }

        /// <summary>
        /// Returns the expression unchanged when it already has toType. Otherwise it either
        /// materializes a sequence into a List&lt;T&gt; or wraps it in Expression.Convert, which
        /// throws when no conversion between the types exists.
        /// </summary>
        public static Expression CoerceExpression(Expression expression, Type toType)
        {
            Expression expressionConverted = expression;

            if (toType != expression.Type)
            {
                // This takes the ToList path when the target is List<T>, the source is generic
                // with the same first type argument T, and the source is not already a List<T>.
                // For example, IEnumerable<int> coerced to List<int> becomes a call to ToList.
                if (toType.IsGenericType && expression.Type.IsGenericType && toType.GetGenericTypeDefinition() == typeof(List<>) && toType.GetGenericArguments()[0] == expression.Type.GetGenericArguments()[0] && typeof(IEnumerable<>).MakeGenericType(expression.Type.GetGenericArguments()[0]).IsAssignableFrom(toType) && !typeof(List<>).MakeGenericType(expression.Type.GetGenericArguments()[0]).IsAssignableFrom(expression.Type))
                {
                    MethodInfo toListMethodInfo = InternalPublicMethod.ToListMethod.MakeGenericMethod(new[] { toType.GetGenericArguments()[0] });
                    // The static call has no instance, and the source expression is its single
                    // argument.
                    expressionConverted = Expression.Call(null, toListMethodInfo, new[] { expression });
                }
                else
                    expressionConverted = Expression.Convert(expression, toType);
            }

            return expressionConverted;
        }

        /// <summary>
        /// True when the interfaces that TypeHelper.GetAllInterfaces returns for the type include
        /// IDynamicMetaObjectProvider.
        /// </summary>
        internal static bool IsDynamicType(Type type) => TypeHelper.GetAllInterfaces(type).Contains(typeof(IDynamicMetaObjectProvider));

        /// <summary>
        /// Builds one ParameterExpressionInfo per argument, capturing the name of a named argument,
        /// ref/out status, and the variable name of an out var declaration. A lambda argument is
        /// not built. Its syntax node is stored as a constant so it can be resolved once a target
        /// delegate type is known.
        /// </summary>
        internal static List<ParameterExpressionInfo> BuildParameterInfos(ExpressionScope scope, SyntaxNode current)
        {
            List<ParameterExpressionInfo> list = new List<ParameterExpressionInfo>();

            // A lone CommaContainer holds several arguments, so its children are iterated instead
            // of the container.
            var nodes = current.Nodes.Count == 1 && current.Nodes[0].Kind == SyntaxKind.CommaContainer ? current.Nodes[0].Nodes : current.Nodes;
            foreach (var syntaxNode in nodes)
            {
                ParameterExpressionInfo argInfo = new ParameterExpressionInfo();

                if (syntaxNode.Kind is SyntaxKind.RefKeyword or SyntaxKind.OutKeyword)
                {
                    argInfo.Value = BuildExpression(scope, syntaxNode.Right, null, false);
                    // For an out var declaration, the declared name is recorded and
                    // IsOutAssignment is set, which lets the argument pass the null check below
                    // even without a value.
                    if (syntaxNode.Right.Left?.Token.Value == "var")
                    {
                        argInfo.ParameterName = syntaxNode.Right.Token.Value;
                        argInfo.IsOutAssignment = true;
                    }
                    argInfo.IsByRef = true;
                }
                else if (syntaxNode.Kind == SyntaxKind.BinaryContainer)
                {
                    // A colon root marks a named argument such as name: value. The left token
                    // becomes Name, and the right side is handled like a positional argument.
                    if (syntaxNode.Root.Kind == SyntaxKind.ColonToken)
                    {
                        argInfo.Name = syntaxNode.Root.Left.Token.Value;
                        var right = syntaxNode.Root.Right;
                        if (right.Kind is SyntaxKind.RefKeyword or SyntaxKind.OutKeyword)
                        {
                            argInfo.Value = BuildExpression(scope, right.Right, null, false);
                            if (right.Left?.Token.Value == "var")
                            {
                                argInfo.ParameterName = right.Token.Value;
                                argInfo.IsOutAssignment = true;
                            }
                            // The var declaration may sit one level deeper under the ref/out node.
                            // If both checks match, this one wins because it runs last.
                            if (right.Right?.Left?.Token.Value == "var")
                            {
                                argInfo.ParameterName = right.Right.Token.Value;
                                argInfo.IsOutAssignment = true;
                            }
                            argInfo.IsByRef = true;
                        }
                        else
                            argInfo.Value = BuildExpression(scope, right, null, false);
                    }
                    else
                        argInfo.Value = syntaxNode.Root.Kind == SyntaxKind.SimpleLambdaExpression ? Expression.Constant(syntaxNode.Root) : BuildExpression(scope, syntaxNode.Root, null, false);
                }
                else
                    argInfo.Value = BuildExpression(scope, syntaxNode, null, false);

                // An argument fails unless it produced a value or is an out var declaration.
                if (argInfo.Value is null && argInfo.Values is null && !argInfo.IsOutAssignment)
                    throw ErrorMessages.CreateError("Oops! The parameter expression could not have been resolved", current);

                list.Add(argInfo);
            }
            return list;
        }

        /// <summary>
        /// Builds the argument expressions along with a type array of the same length and order,
        /// for use in overload matching. Each non-lambda argument must build to a non-null
        /// expression, otherwise RequireNonNullExpression reports the node.
        /// </summary>
        internal static ParameterExpressionInfo BuildArgumentExpressions(ExpressionScope scope, SyntaxNode current)
        {
            List<Expression> parameters = [];
            List<Type> types = [];

            var nodes = current.Nodes.Count == 1 && current.Nodes[0].Kind == SyntaxKind.CommaContainer ? current.Nodes[0].Nodes : current.Nodes;
            foreach (var syntaxNode in nodes)
            {
                Expression parameterExpression;
                Type type = default;

                switch (syntaxNode.Kind)
                {
                    case SyntaxKind.RefKeyword or SyntaxKind.OutKeyword:
                        parameterExpression = BuildExpression(scope, syntaxNode.Right, null, false);
                        ErrorMessages.RequireNonNullExpression(parameterExpression, syntaxNode.Right);
                        // A ref/out argument is recorded with its by-ref type, for example Int32&,
                        // so it matches by-ref parameters.
                        type = parameterExpression.Type.MakeByRefType();
                        break;
                    case SyntaxKind.BinaryContainer:
                        // A lambda is kept as a constant holding its syntax node, so its recorded
                        // type is the node's own type rather than a delegate type.
                        parameterExpression = syntaxNode.Root.Kind == SyntaxKind.SimpleLambdaExpression ? Expression.Constant(syntaxNode.Root) : BuildExpression(scope, syntaxNode.Root, null, false);
                        ErrorMessages.RequireNonNullExpression(parameterExpression, syntaxNode.Root);
                        type = parameterExpression.Type;
                        break;
                    default:
                        parameterExpression = BuildExpression(scope, syntaxNode, null, false);
                        ErrorMessages.RequireNonNullExpression(parameterExpression, syntaxNode);
                        type = parameterExpression.Type;
                        break;
                }

                parameters.Add(parameterExpression);
                types.Add(type);
            }

            return new ParameterExpressionInfo(parameters, types.ToArray());
        }

        /// <summary>
        /// Chooses the result type for a binary numeric operation, or null when the pair has no
        /// rule. Examples: byte with byte gives int, uint with int gives long, ulong with int gives
        /// null, float with long gives float, decimal with double gives null, and int with string
        /// gives string.
        /// </summary>
        internal static Type GetCommonNumericType(Type type1, Type type2)
        {
            // Identical enum types short-circuit before any TypeCode comparison.
            if (type1.IsEnum && type2.IsEnum && type1 == type2)
                return type1;

            var typeCode1 = TypeHelper.GetTypeCode(type1);
            var typeCode2 = TypeHelper.GetTypeCode(type2);
            // After the swap, type1 holds the larger TypeCode, so each case below only has to
            // check smaller partners.
            if (typeCode1 < typeCode2)
            {
                (type1, type2) = (type2, type1);
                (typeCode1, typeCode2) = (typeCode2, typeCode1);
            }

            Type result = default;
            // Equal codes keep their type, except char, sbyte, byte, short and ushort, which fall
            // through and promote to int. With equal codes, type2 is returned when type1 is an
            // enum. DateTime with DateTime therefore stays DateTime, and bool with bool stays
            // bool.
            if (typeCode1 == TypeCode.Object || typeCode2 == TypeCode.Object)
                result = typeof(object);
            else if (typeCode1 == typeCode2 && typeCode1 != TypeCode.Char && typeCode1 != TypeCode.SByte && typeCode1 != TypeCode.Byte && typeCode1 != TypeCode.Int16 && typeCode1 != TypeCode.UInt16)
                result = TypeHelper.IsEnumType(type1) ? type2 : type1;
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
                        // Covers pairs where both codes are at most Int32 and the smaller one is
                        // at most UInt16. Bool is below Char, so any pair with bool falls through
                        // and yields null.
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt16)
                            result = typeof(int);
                        break;
                    case TypeCode.UInt32:
                        switch (typeCode2)
                        {
                            case TypeCode.Char or TypeCode.Byte or TypeCode.UInt16:
                                result = typeof(uint);
                                break;
                            // A signed partner of uint cannot fit in uint, so both widen to long.
                            case TypeCode.SByte or TypeCode.Int16 or TypeCode.Int32:
                                result = typeof(long);
                                break;
                        }
                        break;
                    case TypeCode.Int64:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt32)
                            result = typeof(long);
                        break;
                    // ulong has no rule for signed partners, so the result stays null.
                    case TypeCode.UInt64:
                        if (typeCode2 is TypeCode.Char or TypeCode.Byte or TypeCode.UInt16 or TypeCode.UInt32)
                            result = typeof(ulong);
                        break;
                    case TypeCode.Single:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt64)
                            result = typeof(float);
                        break;
                    case TypeCode.Double:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.Single)
                            result = typeof(double);
                        break;
                    // Decimal does not mix with float or double, since those codes exceed UInt64.
                    case TypeCode.Decimal:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt64)
                            result = typeof(decimal);
                        break;
                    // DateTime and String sort above every numeric code, so pairing them with any
                    // non-object type yields string.
                    case TypeCode.DateTime or TypeCode.String:
                        result = typeof(string);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Works like GetCommonNumericType on TypeCodes, but uses the constant's actual value to
        /// settle signed/unsigned mixes. It returns TypeCode.Empty when no rule applies. The bool
        /// is true when either operand was Nullable&lt;&gt;.
        /// </summary>
        internal static Tuple<TypeCode, bool> GetConstantOperandTypeCode(ConstantExpression left, ConstantExpression right)
        {
            Type type1 = left.Type.IsGenericType && left.Type.GetGenericTypeDefinition() == typeof(Nullable<>) ? left.Type.GetGenericArguments()[0] : left.Type;
            Type type2 = right.Type.IsGenericType && right.Type.GetGenericTypeDefinition() == typeof(Nullable<>) ? right.Type.GetGenericArguments()[0] : right.Type;
            // isConv records that at least one side was unwrapped from Nullable<>.
            var isConv = type1 != left.Type || type2 != right.Type;
            TypeCode typeCode1 = TypeHelper.GetTypeCode(type1);
            TypeCode typeCode2 = TypeHelper.GetTypeCode(type2);
            if (typeCode1 < typeCode2)
            {
                (typeCode1, typeCode2) = (typeCode2, typeCode1);
                // Swapping the codes means left now holds the operand with the smaller type code, so
                // right is pointed at it and its value is the one read below.
                right = left;
            }

            // value belongs to the operand with the smaller code, which is the signed side in the
            // uint and ulong cases. For a null nullable constant, Convert.ToInt32 and
            // Convert.ToInt64 return 0.
            var value = right.Value;
            TypeCode result = TypeCode.Empty;
            if (typeCode1 == TypeCode.Object || typeCode2 == TypeCode.Object)
                result = TypeCode.Object;
            else if (typeCode1 == typeCode2 && typeCode1 != TypeCode.Char && typeCode1 != TypeCode.SByte && typeCode1 != TypeCode.Byte && typeCode1 != TypeCode.Int16 && typeCode1 != TypeCode.UInt16)
                result = typeCode1;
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
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt16)
                            result = TypeCode.Int32;
                        break;
                    case TypeCode.UInt32:
                        switch (typeCode2)
                        {
                            case TypeCode.Char or TypeCode.Byte or TypeCode.UInt16:
                                result = TypeCode.UInt32;
                                break;
                            case TypeCode.SByte or TypeCode.Int16 or TypeCode.Int32:
                                // Unlike the type-only version, a non-negative signed constant
                                // stays uint. For example, uint with int 5 gives UInt32, while
                                // uint with int -1 gives Int64.
                                result = Convert.ToInt32(value) >= 0 ? TypeCode.UInt32 : TypeCode.Int64;
                                break;
                        }
                        break;
                    case TypeCode.Int64:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt32)
                            result = TypeCode.Int64;
                        break;
                    case TypeCode.UInt64:
                        switch (typeCode2)
                        {
                            case TypeCode.Char or TypeCode.Byte or TypeCode.UInt16 or TypeCode.UInt32:
                                result = TypeCode.UInt64;
                                break;
                            // A non-negative int or long constant joins ulong. A negative one, or
                            // any sbyte or short, leaves the result Empty.
                            case TypeCode.Int32 or TypeCode.Int64:
                                if (Convert.ToInt64(value) >= 0L)
                                    result = TypeCode.UInt64;
                                break;
                        }
                        break;
                    case TypeCode.Single:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt64)
                            result = TypeCode.Single;
                        break;
                    case TypeCode.Double:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.Single)
                            result = TypeCode.Double;
                        break;
                    case TypeCode.Decimal:
                        if (typeCode2 is >= TypeCode.Char and <= TypeCode.UInt64)
                            result = TypeCode.Decimal;
                        break;
                    case TypeCode.DateTime or TypeCode.String:
                        result = TypeCode.String;
                        break;
                }
            }

            // The promoted code and the Nullable flag are returned together in one Tuple.
            return new Tuple<TypeCode, bool>(result, isConv);
        }

        /// <summary>
        /// Returns the public static methods of the type whose name matches exactly and
        /// case-sensitively, including all overloads. Without FlattenHierarchy, static methods from
        /// base types are not returned, and the list is empty when nothing matches.
        /// </summary>
        internal static List<MethodInfo> FindStaticMethods(ExpressionScope scope, Type type, string methodName)
        {
            Func<MethodInfo, bool> func = m => m.Name == methodName;
            return type.GetMethods(BindingFlags.Static | BindingFlags.Public).Where(func).ToList();
        }
    }
