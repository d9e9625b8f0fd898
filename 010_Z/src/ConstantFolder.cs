/*
 * Folds binary and shift operations whose operands are both constants into a single constant
 * expression at compile time. EvaluateBinary asks GetConstantOperandTypeCode for a common type
 * code and a nullable flag, converts each operand's boxed value to that type, and hands the pair
 * to a per-type folder. EvaluateShift instead keys on the left operand's type code and converts
 * the right operand to an int count. A null result from either method becomes an EvalException
 * naming the operator and both operand types, except in EvaluateBinary when both operands have the
 * Object type code. An OverflowException raised during folding is rethrown with the node's
 * position context, and the static caches are thread-safe dictionaries shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.Compiler.Shared;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Resolves Convert.ToString(double, IFormatProvider) once, when the class is initialized;
    /// GetMethod returns null rather than throwing if no such overload exists.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo CompareMethod = typeof(Convert).GetMethod("ToString", new Type[] { typeof(double), typeof(IFormatProvider) });
    /// <summary>
    /// Resolves the two-string String.Concat overload once, so building concatenation calls needs
    /// no repeated reflection lookup.
    /// </summary>
    internal static readonly System.Reflection.MethodInfo ConcatMethod = typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) });
    /// <summary>
    /// These call-site caches use case-insensitive keys, while the delegate, invoke and
    /// UnarySiteCache caches below compare keys exactly.
    /// </summary>
    internal static ConcurrentDictionary<string, CallSite> BinarySiteCache = new ConcurrentDictionary<string, CallSite>(StringComparer.OrdinalIgnoreCase);
    internal static ConcurrentDictionary<string, CallSite> CallSiteCache = new ConcurrentDictionary<string, CallSite>(StringComparer.OrdinalIgnoreCase);
    internal static ConcurrentDictionary<string, CallSite> ConvertSiteCache = new ConcurrentDictionary<string, CallSite>(StringComparer.OrdinalIgnoreCase);
    internal static ConcurrentDictionary<string, CallSite> CompareSiteCache = new ConcurrentDictionary<string, CallSite>(StringComparer.OrdinalIgnoreCase);
    internal static ConcurrentDictionary<string, CallSite> IndexSiteCache = new ConcurrentDictionary<string, CallSite>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Like the call-site caches, these dictionaries are static, so entries added during one
    /// evaluation stay visible to all later ones on any thread.
    /// </summary>
    internal static ConcurrentDictionary<string, Delegate> DelegateCache = new ConcurrentDictionary<string, Delegate>();
    internal static ConcurrentDictionary<string, CallSite> InvokeSiteCache = new ConcurrentDictionary<string, CallSite>();
    /// <summary>
    /// Typed to the one-argument dynamic signature (call site, operand) returning object, so
    /// entries can be invoked without casting the CallSite.
    /// </summary>
    internal static ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> UnarySiteCache = new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();
    /// <summary>
    /// Returns the folded constant; it returns null only when both operands have the Object type
    /// code, and otherwise a missing fold throws EvalException.
    /// </summary>
    internal static Expression EvaluateBinary(ExpressionScope scope, SyntaxNode node, ConstantExpression left, ConstantExpression right)
    {
        Expression result = null;
        ErrorMessages.RequireNonNullExpression(left, node);
        ErrorMessages.RequireNonNullExpression(right, node);
        // Whichever side is an enum, checking left first, supplies the enum type used to rewrap
        // the folded value at the end.
        var enumType = TypeHelper.IsEnumType(left.Type) ? left.Type : TypeHelper.IsEnumType(right.Type) ? right.Type : null;
        // Item1 is the type code both operands are folded in, and Item2 selects the nullable
        // folder; the per-side codes on the next line decide whether each value can be unboxed
        // directly or must go through Convert.
        var typeCodes = GetConstantOperandTypeCode(left, right);
        var leftCode = TypeHelper.GetTypeCode(left.Type); var rightCode = TypeHelper.GetTypeCode(right.Type);
        // Enum operands only support additive, bitwise, equality and relational operators; any
        // other operator leaves result null so the check after the switch reports it, e.g.
        // multiplying two enum constants.
        if (enumType != null && node.Kind != SyntaxKind.AddExpression && node.Kind != SyntaxKind.SubtractExpression
            && node.Kind != SyntaxKind.BitwiseAndExpression && node.Kind != SyntaxKind.BitwiseOrExpression
            && node.Kind != SyntaxKind.ExclusiveOrExpression && node.Kind != SyntaxKind.EqualsExpression
            && node.Kind != SyntaxKind.NotEqualsExpression
            && node.Kind != SyntaxKind.GreaterThanExpression && node.Kind != SyntaxKind.GreaterThanOrEqualExpression
            && node.Kind != SyntaxKind.LessThanExpression && node.Kind != SyntaxKind.LessThanOrEqualExpression)
            result = null;
        else
            try
            {
                switch (typeCodes.Item1)
                {
                    // Boolean and char have no nullable folder here, so a nullable combination
                    // leaves result null and is reported as unsupported.
                    case TypeCode.Boolean:
                        if (typeCodes.Item2)
                            result = null;
                        else
                            result = FoldBooleanBinary(scope, node, leftCode == typeCodes.Item1 ? (bool)left.Value : Convert.ToBoolean(left.Value),
                                rightCode == typeCodes.Item1 ? (bool)right.Value : Convert.ToBoolean(right.Value));
                        break;
                    case TypeCode.Char:
                        if (typeCodes.Item2)
                            result = null;
                        else
                            result = FoldCharBinary(scope, node, leftCode == typeCodes.Item1 ? (char)left.Value : Convert.ToChar(left.Value),
                                rightCode == typeCodes.Item1 ? (char)right.Value : Convert.ToChar(right.Value));
                        break;
                    // Direct casts are used only when a side already has the folding type, because
                    // unboxing to a different value type throws InvalidCastException; otherwise
                    // Convert changes it, e.g. if left is a short 5 and Item1 is Int32,
                    // Convert.ToInt32 yields 5. On the nullable path a null value skips Convert
                    // and is cast straight to the nullable type, so it stays null.
                    case TypeCode.Int32:
                        if (typeCodes.Item2)
                            result = FoldNullableIntBinary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToInt32(left.Value) : (int?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToInt32(right.Value) : (int?)right.Value);
                        else
                            result = FoldIntBinary(scope, node, leftCode == typeCodes.Item1 ? (int)left.Value : Convert.ToInt32(left.Value),
                                rightCode == typeCodes.Item1 ? (int)right.Value : Convert.ToInt32(right.Value));
                        break;
                    case TypeCode.UInt32:
                        if (typeCodes.Item2)
                            result = FoldNullableUIntBinary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToUInt32(left.Value) : (uint?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToUInt32(right.Value) : (uint?)right.Value);
                        else
                            result = FoldUIntBinary(scope, node, leftCode == typeCodes.Item1 ? (uint)left.Value : Convert.ToUInt32(left.Value),
                                rightCode == typeCodes.Item1 ? (uint)right.Value : Convert.ToUInt32(right.Value));
                        break;
                    case TypeCode.Int64:
                        if (typeCodes.Item2)
                            result = FoldNullableInt64Binary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToInt64(left.Value) : (long?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToInt64(right.Value) : (long?)right.Value);
                        else
                            result = FoldInt64Binary(scope, node, leftCode == typeCodes.Item1 ? (long)left.Value : Convert.ToInt64(left.Value),
                                rightCode == typeCodes.Item1 ? (long)right.Value : Convert.ToInt64(right.Value));
                        break;
                    case TypeCode.UInt64:
                        if (typeCodes.Item2)
                            result = FoldNullableUInt64Binary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToUInt64(left.Value) : (ulong?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToUInt64(right.Value) : (ulong?)right.Value);
                        else
                            result = BuildUlongBinary(scope, node, leftCode == typeCodes.Item1 ? (ulong)left.Value : Convert.ToUInt64(left.Value),
                                rightCode == typeCodes.Item1 ? (ulong)right.Value : Convert.ToUInt64(right.Value));
                        break;
                    case TypeCode.Single:
                        if (typeCodes.Item2)
                            result = BuildNullableFloatBinary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToSingle(left.Value) : (float?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToSingle(right.Value) : (float?)right.Value);
                        else
                            result = BuildFloatBinary(scope, node, leftCode == typeCodes.Item1 ? (float)left.Value : Convert.ToSingle(left.Value),
                                rightCode == typeCodes.Item1 ? (float)right.Value : Convert.ToSingle(right.Value));
                        break;
                    case TypeCode.Double:
                        if (typeCodes.Item2)
                            result = FoldNullableDoubleBinary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToDouble(left.Value) : (double?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToDouble(right.Value) : (double?)right.Value);
                        else
                            result = FoldDoubleBinary(scope, node, leftCode == typeCodes.Item1 ? (double)left.Value : Convert.ToDouble(left.Value),
                                rightCode == typeCodes.Item1 ? (double)right.Value : Convert.ToDouble(right.Value));
                        break;
                    // An overflow raised while converting or folding decimals is caught below and
                    // reported with a decimal-specific message.
                    case TypeCode.Decimal:
                        if (typeCodes.Item2)
                            result = FoldNullableDecimalBinary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToDecimal(left.Value) : (decimal?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToDecimal(right.Value) : (decimal?)right.Value);
                        else
                            result = FoldDecimalBinary(scope, node, leftCode == typeCodes.Item1 ? (decimal)left.Value : Convert.ToDecimal(left.Value),
                                rightCode == typeCodes.Item1 ? (decimal)right.Value : Convert.ToDecimal(right.Value));
                        break;
                    case TypeCode.DateTime:
                        if (typeCodes.Item2)
                            result = FoldNullableDateTimeBinary(scope, node, leftCode != typeCodes.Item1 && left.Value != null ? Convert.ToDateTime(left.Value) : (DateTime?)left.Value,
                                rightCode != typeCodes.Item1 && right.Value != null ? Convert.ToDateTime(right.Value) : (DateTime?)right.Value);
                        else
                            result = FoldDateTimeBinary(scope, node, leftCode == typeCodes.Item1 ? (DateTime)left.Value : Convert.ToDateTime(left.Value),
                                rightCode == typeCodes.Item1 ? (DateTime)right.Value : Convert.ToDateTime(right.Value));
                        break;
                    case TypeCode.String:
                        // A nullable combination with a string is not folded and falls through to
                        // the operator error.
                        if (typeCodes.Item2)
                        {
                            result = null;
                            break;
                        }

                        // A char operand is replaced by a one-character string constant so the
                        // string folder sees text, e.g. 'a' becomes "a".
                        if (left.Type == typeof(char))
                            left = Expression.Constant(left.Value.ToString());

                        if (right.Type == typeof(char))
                            right = Expression.Constant(right.Value.ToString());

                        // For == and != both sides must be strings after the char step; comparing
                        // a string with, say, an int leaves result null and is reported rather
                        // than comparing their text.
                        if (node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression)
                        {
                            if (left.Type != typeof(string) || right.Type != typeof(string))
                            {
                                result = null; break;
                            }
                        }
                        // For other operators a non-string side is converted with ToString, e.g.
                        // "x" and 5 pass "x" and "5". A char side replaced above still has
                        // leftCode Char, so it too goes through ToString, which returns the same
                        // string.
                        result = FoldStringBinary(scope, node, leftCode == typeCodes.Item1 ? (string)left.Value : left.Value.ToString(),
                            rightCode == typeCodes.Item1 ? (string)right.Value : right.Value.ToString());
                        break;
                    default:
                        result = null; break;
                }
            }
            catch (OverflowException)
            {
                // Overflow from any conversion or checked fold above is rethrown with the node's
                // expression, position and nearby text as the inner error.
                if (typeCodes.Item1 == TypeCode.Decimal)
                {
                    var decimalError = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                    throw new OverflowException("Evaluation of the decimal constant expression failed", decimalError);
                }
                else
                {
                    var overflowError = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                    throw new OverflowException("The operation overflows at compile time in checked mode", overflowError);
                }
            }
        // When both operands have the Object type code, a null result is returned to the caller
        // rather than reported, and no enum rewrapping happens.
        if (leftCode != TypeCode.Object || rightCode != TypeCode.Object)
        {
            if (result == null)
            {
                var operatorError = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                throw new EvalException(ErrorMessages.CreateTwoTypeError("Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'", node.Token.ToString(), left.Type, right.Type, node), operatorError);
            }

            // Folding works on the underlying numeric value, so a result whose type code still
            // equals the fold code is turned back into the enum type; comparisons yield bool and
            // stay as they are, and enum minus enum keeps the plain number. Example: if the fold
            // code is Int32, two flags OR-ed fold to an Int32 constant, which Enum.ToObject turns
            // back into the enum.
            if (enumType != null && TypeHelper.GetTypeCode(result.Type) == typeCodes.Item1 && (node.Kind != SyntaxKind.SubtractExpression || !TypeHelper.IsEnumType(left.Type) || !TypeHelper.IsEnumType(right.Type)))
                result = Expression.Constant(Enum.ToObject(enumType, ((ConstantExpression)result).Value));
        }

        return result;
    }
    /// <summary>
    /// The left operand's type code picks the folder and the right operand is always treated as an
    /// int count; unlike EvaluateBinary, a null result here is reported for every operand type.
    /// </summary>
    internal static Expression EvaluateShift(ExpressionScope scope, SyntaxNode node, ConstantExpression left, ConstantExpression right)
    {
        ErrorMessages.RequireNonNullExpression(left, node);
        ErrorMessages.RequireNonNullExpression(right, node);
        Expression result;
        var leftCode = TypeHelper.GetTypeCode(left.Type);
        // The count is taken before the enum check and outside the try, so a right operand that
        // cannot be converted to int throws straight from Convert; e.g. a long 3 becomes 3, while
        // a long beyond int range raises an OverflowException without the position context.
        int count = right.Type == typeof(int) ? (int)right.Value : Convert.ToInt32(right.Value);
        // Enum operands on either side are not folded for this operator and end in the operator
        // error below.
        if (TypeHelper.IsEnumType(left.Type) || TypeHelper.IsEnumType(right.Type))
            result = null;
        else
            try
            {
                switch (leftCode)
                {
                    // Boolean, float, double, decimal and string left operands are passed to the
                    // shared folders with the count as their right operand; if a folder returns
                    // null for this operator, the check below reports it.
                    case TypeCode.Boolean:
                        result = FoldMixedBinary(scope, node, (bool)left.Value, count);
                        break;
                    case TypeCode.Char:
                        result = FoldCharShift(scope, node, (char)left.Value, count);
                        break;
                    // Byte, sbyte, short and ushort values are widened to int first and folded by
                    // the Int32 folder, e.g. a byte 1 with count 3 reaches it as int 1 and 3.
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                        result = FoldIntBinary(scope, node, Convert.ToInt32(left.Value), count);
                        break;
                    case TypeCode.Int32:
                        result = FoldIntBinary(scope, node, (int)left.Value, count);
                        break;
                    case TypeCode.UInt32:
                        result = FoldUIntShift(scope, node, (uint)left.Value, count);
                        break;
                    case TypeCode.Int64:
                        result = FoldInt64Shift(scope, node, (long)left.Value, count);
                        break;
                    case TypeCode.UInt64:
                        result = BuildUlongShift(scope, node, (ulong)left.Value, count);
                        break;
                    case TypeCode.Single:
                        result = BuildFloatBinary(scope, node, (float)left.Value, count);
                        break;
                    case TypeCode.Double:
                        result = FoldDoubleBinary(scope, node, (double)left.Value, count);
                        break;
                    case TypeCode.Decimal:
                        result = FoldDecimalBinary(scope, node, (decimal)left.Value, count);
                        break;
                    case TypeCode.String:
                        result = FoldStringIntOperands(scope, node, (string)left.Value, count);
                        break;
                    default:
                        result = null; break;
                }
            }
            catch (OverflowException)
            {
                // Every overflow here, decimal included, carries the generic checked-mode message,
                // unlike EvaluateBinary's decimal-specific one.
                var overflowError = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                throw new OverflowException("The operation overflows at compile time in checked mode", overflowError);
            }

        // A null result here covers enum operands, unsupported left type codes and folders that
        // return null for the operator.
        if (result == null)
        {
            var operatorError = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
            throw new EvalException(ErrorMessages.CreateTwoTypeError("Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'", node.Token.ToString(), left.Type, right.Type, node), operatorError);
        }

        return result;
    }
}
