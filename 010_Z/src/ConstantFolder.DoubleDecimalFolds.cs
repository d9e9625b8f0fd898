/*
 * Turns a binary or unary operation on two known double, decimal or DateTime values (nullable or
 * not) into a single constant expression. Each method reads the operator kind from the syntax
 * node, computes the result at once with C#'s own operators, and wraps it with
 * Expression.Constant. For an operator kind it does not handle, a method returns null so the
 * caller can keep the operation as it is. The scope is read only for its IsNotUnchecked flag. The
 * two bool/int methods never fold anything.
 */
#nullable enable

using System;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Folds nullable doubles using C#'s lifted operators, so a null operand makes arithmetic
    /// results null rather than throwing. Because Expression.Constant takes an object, a non-null
    /// result is boxed as its underlying type: the constant's Type is double or bool, not double?.
    /// </summary>
    internal static Expression? FoldNullableDoubleBinary(ExpressionScope scope, SyntaxNode node, double? left, double? right)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
            {
                // With a null operand the sum is a null double?, which boxes to null, so the
                // constant has Type object. For example, 2 + null gives null.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left + right : right + left);
                break;
            }
            case SyntaxKind.SubtractExpression:
            {
                // Both branches compute left - right, so the IsNotUnchecked flag does not change
                // this result.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left - right : left - right);
                break;
            }
            case SyntaxKind.MultiplyExpression:
            {
                // IEEE multiplication is commutative, so swapping the operands when IsNotUnchecked is false
                // leaves the value unchanged. The same holds for addition above.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left * right : right * left);
                break;
            }
            case SyntaxKind.DivideExpression:
            {
                // Double division never throws: 1 / 0 gives PositiveInfinity, and 0 / 0 gives NaN,
                // and both are folded as constants.
                result = Expression.Constant(
                    left / right);
                break;
            }
            case SyntaxKind.ModuloExpression:
            {
                // The remainder takes the sign of the left operand: 7.5 % 2 gives 1.5 and -7.5 % 2
                // gives -1.5. A zero divisor gives NaN.
                result = Expression.Constant(
                    left % right);
                break;
            }
            case SyntaxKind.EqualsExpression:
            {
                // Lifted equality yields a plain bool: null == null is true and null == 3.0 is
                // false. NaN == NaN is false, following IEEE rules.
                result = Expression.Constant(
                    left == right);
                break;
            }
            case SyntaxKind.NotEqualsExpression:
            {
                result = Expression.Constant(
                    left != right);
                break;
            }
            case SyntaxKind.LessThanExpression:
            {
                // Lifted relational operators return false whenever either side is null or NaN, so
                // null < 1 and null >= 1 both fold to false.
                result = Expression.Constant(
                    left < right);
                break;
            }
            case SyntaxKind.GreaterThanExpression:
            {
                result = Expression.Constant(
                    left > right);
                break;
            }
            case SyntaxKind.LessThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left <= right);
                break;
            }
            case SyntaxKind.GreaterThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left >= right);
                break;
            }
            case SyntaxKind.ExponentExpression:
            {
                // Math.Pow only accepts non-null doubles, so nulls are checked first. A null
                // operand gives Expression.Constant(null), whose Type is object. Otherwise 2 ** 10
                // folds to 1024, and a negative base with a fractional exponent gives NaN.
                result = left is null || right is null ? Expression.Constant(null) : Expression.Constant(
                    Math.Pow(left.Value, right.Value));
                break;
            }
            default:
            {
                // A null return means this operator was not folded here.
                result = null;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Folds non-nullable doubles. Results are always boxed doubles or bools, so the constant is
    /// never null-valued.
    /// </summary>
    internal static Expression? FoldDoubleBinary(ExpressionScope scope, SyntaxNode node, double left, double right)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
            {
                // Double arithmetic does not throw on overflow in either checked or unchecked
                // context; double.MaxValue + double.MaxValue gives PositiveInfinity whichever
                // branch runs.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left + right : right + left);
                break;
            }
            case SyntaxKind.SubtractExpression:
            {
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left - right : left - right);
                break;
            }
            case SyntaxKind.MultiplyExpression:
            {
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left * right : right * left);
                break;
            }
            case SyntaxKind.DivideExpression:
            {
                result = Expression.Constant(
                    left / right);
                break;
            }
            case SyntaxKind.ModuloExpression:
            {
                result = Expression.Constant(
                    left % right);
                break;
            }
            case SyntaxKind.EqualsExpression:
            {
                result = Expression.Constant(
                    left == right);
                break;
            }
            case SyntaxKind.NotEqualsExpression:
            {
                result = Expression.Constant(
                    left != right);
                break;
            }
            case SyntaxKind.LessThanExpression:
            {
                result = Expression.Constant(
                    left < right);
                break;
            }
            case SyntaxKind.GreaterThanExpression:
            {
                result = Expression.Constant(
                    left > right);
                break;
            }
            case SyntaxKind.LessThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left <= right);
                break;
            }
            case SyntaxKind.GreaterThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left >= right);
                break;
            }
            case SyntaxKind.ExponentExpression:
            {
                // Math.Pow follows IEEE rules: Math.Pow(0, 0) gives 1, and Math.Pow(2, -1) gives
                // 0.5.
                result = Expression.Constant(
                    Math.Pow(left, right));
                break;
            }
            default:
            {
                result = null;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Takes its arguments but never inspects them; a bool/int pair always comes back unfolded.
    /// </summary>
    internal static Expression? FoldBoolInt(ExpressionScope scope, SyntaxNode node, bool left, int right)
    {
        Expression? result;
        result = null;
        return result;
    }

    /// <summary>
    /// Handles the two sign operators for a double; unary plus folds to the operand unchanged.
    /// </summary>
    internal static Expression? FoldDoubleUnary(ExpressionScope scope, SyntaxNode node, double value)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.UnaryPlusExpression:
            {
                result = Expression.Constant(
                    value);
                break;
            }
            case SyntaxKind.UnaryMinusExpression:
            {
                // Negation only flips the sign bit: 0.0 becomes -0.0 and NaN stays NaN.
                result = Expression.Constant(-value);
                break;
            }
            default:
            {
                result = null;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Folds nullable decimals with the same lifted-operator rules as the nullable double method,
    /// with the same boxing of results. This method has no exponent case, so ExponentExpression
    /// falls to the default and returns null.
    /// </summary>
    internal static Expression? FoldNullableDecimalBinary(ExpressionScope scope, SyntaxNode node, decimal? left, decimal? right)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
            {
                // Decimal overflow throws OverflowException in both checked and unchecked
                // contexts, so decimal.MaxValue + 1 makes this fold throw instead of returning a
                // constant.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left + right : right + left);
                break;
            }
            case SyntaxKind.SubtractExpression:
            {
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left - right : left - right);
                break;
            }
            case SyntaxKind.MultiplyExpression:
            {
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left * right : right * left);
                break;
            }
            case SyntaxKind.DivideExpression:
            {
                // Division by zero throws DivideByZeroException unless an operand is null. A
                // non-zero result is rounded to 28 significant digits, so 1m / 3m folds to
                // 0.3333333333333333333333333333.
                result = Expression.Constant(
                    left / right);
                break;
            }
            case SyntaxKind.ModuloExpression:
            {
                result = Expression.Constant(
                    left % right);
                break;
            }
            case SyntaxKind.EqualsExpression:
            {
                // Decimal equality ignores scale, so 1.0m == 1.00m is true.
                result = Expression.Constant(
                    left == right);
                break;
            }
            case SyntaxKind.NotEqualsExpression:
            {
                result = Expression.Constant(
                    left != right);
                break;
            }
            case SyntaxKind.LessThanExpression:
            {
                result = Expression.Constant(
                    left < right);
                break;
            }
            case SyntaxKind.GreaterThanExpression:
            {
                result = Expression.Constant(
                    left > right);
                break;
            }
            case SyntaxKind.LessThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left <= right);
                break;
            }
            case SyntaxKind.GreaterThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left >= right);
                break;
            }
            default:
            {
                result = null;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Folds non-nullable decimals. Any exception thrown by the operators, such as overflow or
    /// division by zero, escapes from this method.
    /// </summary>
    internal static Expression? FoldDecimalBinary(ExpressionScope scope, SyntaxNode node, decimal left, decimal right)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
            {
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left + right : right + left);
                break;
            }
            case SyntaxKind.SubtractExpression:
            {
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left - right : left - right);
                break;
            }
            case SyntaxKind.MultiplyExpression:
            {
                // Operand order does not change the product. A result with too many digits is
                // rounded, and a result beyond the decimal range throws OverflowException.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left * right : right * left);
                break;
            }
            case SyntaxKind.DivideExpression:
            {
                result = Expression.Constant(
                    left / right);
                break;
            }
            case SyntaxKind.ModuloExpression:
            {
                // A zero divisor throws DivideByZeroException. Otherwise the remainder takes the
                // sign of the dividend, as in -7m % 2m giving -1m.
                result = Expression.Constant(
                    left % right);
                break;
            }
            case SyntaxKind.EqualsExpression:
            {
                result = Expression.Constant(
                    left == right);
                break;
            }
            case SyntaxKind.NotEqualsExpression:
            {
                result = Expression.Constant(
                    left != right);
                break;
            }
            case SyntaxKind.LessThanExpression:
            {
                result = Expression.Constant(
                    left < right);
                break;
            }
            case SyntaxKind.GreaterThanExpression:
            {
                result = Expression.Constant(
                    left > right);
                break;
            }
            case SyntaxKind.LessThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left <= right);
                break;
            }
            case SyntaxKind.GreaterThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left >= right);
                break;
            }
            default:
            {
                result = null;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Like FoldBoolInt, it ignores its inputs and always returns null.
    /// </summary>
    internal static Expression? FoldBoolIntFallback(ExpressionScope scope, SyntaxNode node, bool left, int right)
    {
        Expression? result;
        result = null;
        return result;
    }

    /// <summary>
    /// Handles unary plus and minus for decimal, returning null for any other kind.
    /// </summary>
    internal static Expression? FoldDecimalUnary(ExpressionScope scope, SyntaxNode node, decimal value)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.UnaryPlusExpression:
            {
                result = Expression.Constant(
                    value);
                break;
            }
            case SyntaxKind.UnaryMinusExpression:
            {
                // Decimal's range is symmetric around zero, so negation cannot overflow:
                // -decimal.MinValue equals decimal.MaxValue.
                result = Expression.Constant(-value);
                break;
            }
            default:
            {
                result = null;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Folds nullable DateTime operands. Only subtraction and the comparison operators are handled,
    /// since C# defines no DateTime + DateTime. Every other kind returns null.
    /// </summary>
    internal static Expression? FoldNullableDateTimeBinary(ExpressionScope scope, SyntaxNode node, DateTime? left, DateTime? right)
    {
        Expression? result;
        var kind = node.Kind;
        switch (kind)
        {
            case SyntaxKind.SubtractExpression:
            {
                // Subtracting two DateTime? values gives a TimeSpan?, so a non-null result becomes
                // a TimeSpan constant. A null operand gives a null constant of Type object.
                result = Expression.Constant(
                    scope.IsNotUnchecked ? left - right : left - right);
                break;
            }
            case SyntaxKind.EqualsExpression:
            {
                result = Expression.Constant(
                    left == right);
                break;
            }
            case SyntaxKind.NotEqualsExpression:
            {
                result = Expression.Constant(
                    left != right);
                break;
            }
            case SyntaxKind.LessThanExpression:
            {
                // DateTime comparisons use Ticks only and ignore Kind, so a UTC and a local value
                // with equal ticks compare as equal. Any comparison with a null side other than ==
                // and != gives false.
                result = Expression.Constant(
                    left < right);
                break;
            }
            case SyntaxKind.GreaterThanExpression:
            {
                result = Expression.Constant(
                    left > right);
                break;
            }
            case SyntaxKind.LessThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left <= right);
                break;
            }
            case SyntaxKind.GreaterThanOrEqualExpression:
            {
                result = Expression.Constant(
                    left >= right);
                break;
            }
            default:
            {
                result = null;
                break;
            }
        }

        return result;
    }
}
