/*
 * Turns a unary, binary or shift operation whose operands are already known `ulong`, nullable
 * `ulong` or `float` values into a LINQ `ConstantExpression` holding the computed result. Each
 * method switches on the node's `beu` kind, does the arithmetic in C# right away and boxes the
 * result into `Expression.Constant`. Any kind a method does not handle gives a null return instead
 * of an expression. For `ulong` add, subtract and multiply, `scope.IsNotSecondKind` decides
 * whether overflow throws during folding or wraps around.
 */
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Operands use C# lifted operators, so a null on either side usually yields a null result
    /// rather than an exception. Boxing a non-null `ulong?` gives a `ulong` constant, and boxing a
    /// null gives a constant of type `object`, never a `ulong?` constant.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldNullableULongBinary(ExpressionScope scope, SyntaxNode node, System.Nullable<ulong> left, System.Nullable<ulong> right)
    {
        // `beu` is the operator kind of the node being folded; the operand values arrive already
        // evaluated.
        switch (node.beu)
        {
            case SyntaxKind.AddExpression:
                // With the flag true, `ulong.MaxValue + 1` throws `OverflowException` here; with
                // it false, the sum wraps to 0. If either operand is null, the result is null and
                // no overflow check applies.
                return System.Linq.Expressions.Expression.Constant((object)(scope.IsNotSecondKind ? checked(left + right) : left + right));
            case SyntaxKind.SubtractExpression:
                return System.Linq.Expressions.Expression.Constant((object)(scope.IsNotSecondKind ? checked(left - right) : left - right));
            case SyntaxKind.MultiplyExpression:
                return System.Linq.Expressions.Expression.Constant((object)(scope.IsNotSecondKind ? checked(left * right) : left * right));
            case SyntaxKind.DivideExpression:
                // When both operands have values and `right` is 0, this throws
                // `DivideByZeroException` no matter what the scope flag says; `%` below behaves
                // the same. A null operand gives a null result instead.
                return System.Linq.Expressions.Expression.Constant((object)(left / right));
            case SyntaxKind.ModuloExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left % right));
            case SyntaxKind.OrExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left | right));
            case SyntaxKind.AndExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left & right));
            case SyntaxKind.ExclusiveOrExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left ^ right));
            case SyntaxKind.EqualsExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left == right));
            case SyntaxKind.NotEqualsExpression:
                // Written as the negation of `==`, so two nulls give false and null against 5
                // gives true, which matches C# lifted inequality.
                return System.Linq.Expressions.Expression.Constant((object)!(left == right));
            case SyntaxKind.LessThanExpression:
                // Lifted ordering comparisons give false whenever either side is null, so `null <
                // 5` and `null >= 5` are both false.
                return System.Linq.Expressions.Expression.Constant((object)(left < right));
            case SyntaxKind.LessThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left <= right));
            case SyntaxKind.GreaterThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left > right));
            case SyntaxKind.GreaterThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left >= right));
            case SyntaxKind.ExponentExpression:
                // `Math.Pow` has no lifted form, so nulls are checked by hand before converting to
                // `double`.
                if (left.HasValue && right.HasValue)
                {
                    // The result is a `double`, not a `ulong`: 2 and 10 give 1024.0. Operands
                    // above 2^53 lose precision when converted.
                    return System.Linq.Expressions.Expression.Constant((object)System.Math.Pow((double)left.Value, (double)right.Value));
                }

                // Boxing a null gives a constant of type `object` with a null value.
                return System.Linq.Expressions.Expression.Constant((object)null);
            default:
                return null;
        }
    }

    /// <summary>
    /// Same rules as the nullable version, but with no null paths: every handled kind yields a
    /// boxed `ulong` or `bool`, except the exponent case, which yields a `double`.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldULongBinary(ExpressionScope scope, SyntaxNode node, ulong left, ulong right)
    {
        switch (node.beu)
        {
            case SyntaxKind.AddExpression:
                // Example: 10 - 20 throws `OverflowException` when `scope.IsNotSecondKind` is
                // true, and gives 18446744073709551606 when it is false.
                return System.Linq.Expressions.Expression.Constant((object)(scope.IsNotSecondKind ? checked(left + right) : left + right));
            case SyntaxKind.SubtractExpression:
                return System.Linq.Expressions.Expression.Constant((object)(scope.IsNotSecondKind ? checked(left - right) : left - right));
            case SyntaxKind.MultiplyExpression:
                return System.Linq.Expressions.Expression.Constant((object)(scope.IsNotSecondKind ? checked(left * right) : left * right));
            case SyntaxKind.DivideExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left / right));
            case SyntaxKind.ModuloExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left % right));
            case SyntaxKind.OrExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left | right));
            case SyntaxKind.AndExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left & right));
            case SyntaxKind.ExclusiveOrExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left ^ right));
            case SyntaxKind.EqualsExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left == right));
            case SyntaxKind.NotEqualsExpression:
                return System.Linq.Expressions.Expression.Constant((object)!(left == right));
            case SyntaxKind.LessThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left < right));
            case SyntaxKind.LessThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left <= right));
            case SyntaxKind.GreaterThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left > right));
            case SyntaxKind.GreaterThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left >= right));
            case SyntaxKind.ExponentExpression:
                // Gives a `double` for any operand values, such as 3 and 2 giving 9.0, with no
                // overflow check.
                return System.Linq.Expressions.Expression.Constant((object)System.Math.Pow((double)left, (double)right));
            default:
                return null;
        }
    }

    /// <summary>
    /// C# uses only the low six bits of the shift count for `ulong`. So `1 &lt;&lt; 64` gives 1 and
    /// `1 &lt;&lt; 65` gives 2, and a negative count is masked the same way rather than rejected.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldULongShift(ExpressionScope scope, SyntaxNode node, ulong left, int right)
    {
        switch (node.beu)
        {
            case SyntaxKind.LeftShiftExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left << right));
            case SyntaxKind.RightShiftExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left >> right));
            default:
                return null;
        }
    }

    internal static System.Linq.Expressions.Expression FoldULongUnary(ExpressionScope scope, SyntaxNode node, ulong value)
    {
        switch (node.beu)
        {
            case SyntaxKind.UnaryMinusExpression:
                // `ulong` has no unary minus, so the only negation folded is the one where C#
                // turns the unsigned literal 9223372036854775808 into `long.MinValue`. The value
                // must equal 2^63, and the node reached through `bep.beo` must be a
                // `NumberExpression` whose `bfa.bln` is `None` or `NumberL`.
                if ((long)value == long.MinValue
                    && node.bep.beo.beu == SyntaxKind.NumberExpression
                    && (node.bep.beo.bfa.bln == SyntaxKind.None || node.bep.beo.bfa.bln == SyntaxKind.NumberL))
                {
                    return System.Linq.Expressions.Expression.Constant((object)long.MinValue);
                }

                // Any other negation of a `ulong`, including 2^63 written another way, is not
                // folded here.
                return null;
            case SyntaxKind.UnaryPlusExpression:
                return System.Linq.Expressions.Expression.Constant((object)value);
            case SyntaxKind.BitwiseNotExpression:
                // Flips all 64 bits, so 0 becomes `ulong.MaxValue` and 1 becomes
                // 18446744073709551614.
                return System.Linq.Expressions.Expression.Constant((object)~value);
            default:
                return null;
        }
    }

    /// <summary>
    /// Float arithmetic never throws and the scope flag is not read, so there is no checked path.
    /// Bitwise kinds are missing because `float` has no such operators, so they fall to the null
    /// default.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldNullableFloatBinary(ExpressionScope scope, SyntaxNode node, System.Nullable<float> left, System.Nullable<float> right)
    {
        switch (node.beu)
        {
            case SyntaxKind.AddExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left + right));
            case SyntaxKind.SubtractExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left - right));
            case SyntaxKind.MultiplyExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left * right));
            case SyntaxKind.DivideExpression:
                // Dividing by zero does not throw: 1f / 0f gives positive infinity and 0f / 0f
                // gives NaN. A null operand still gives null.
                return System.Linq.Expressions.Expression.Constant((object)(left / right));
            case SyntaxKind.ModuloExpression:
                // The remainder takes the sign of `left`: -7f % 3f gives -1f, and any value % 0f
                // gives NaN.
                return System.Linq.Expressions.Expression.Constant((object)(left % right));
            case SyntaxKind.EqualsExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left == right));
            case SyntaxKind.NotEqualsExpression:
                // Because this negates `==`, NaN compared with NaN gives true here, while all the
                // ordering comparisons with NaN give false.
                return System.Linq.Expressions.Expression.Constant((object)!(left == right));
            case SyntaxKind.LessThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left < right));
            case SyntaxKind.LessThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left <= right));
            case SyntaxKind.GreaterThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left > right));
            case SyntaxKind.GreaterThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left >= right));
            case SyntaxKind.ExponentExpression:
                // A null operand skips the `double` conversion and yields an untyped null
                // constant, the same as the nullable `ulong` path.
                if (left.HasValue && right.HasValue)
                {
                    return System.Linq.Expressions.Expression.Constant((object)System.Math.Pow((double)left.Value, (double)right.Value));
                }

                return System.Linq.Expressions.Expression.Constant((object)null);
            default:
                return null;
        }
    }

    /// <summary>
    /// Same operator set and rules as the nullable float version, with every handled kind yielding
    /// a boxed `float`, `bool` or `double`.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldFloatBinary(ExpressionScope scope, SyntaxNode node, float left, float right)
    {
        switch (node.beu)
        {
            case SyntaxKind.AddExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left + right));
            case SyntaxKind.SubtractExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left - right));
            case SyntaxKind.MultiplyExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left * right));
            case SyntaxKind.DivideExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left / right));
            case SyntaxKind.ModuloExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left % right));
            case SyntaxKind.EqualsExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left == right));
            case SyntaxKind.NotEqualsExpression:
                return System.Linq.Expressions.Expression.Constant((object)!(left == right));
            case SyntaxKind.LessThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left < right));
            case SyntaxKind.LessThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left <= right));
            case SyntaxKind.GreaterThanExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left > right));
            case SyntaxKind.GreaterThanOrEqualExpression:
                return System.Linq.Expressions.Expression.Constant((object)(left >= right));
            case SyntaxKind.ExponentExpression:
                // Widening to `double` happens before the power, so 2f and 0.5f give about
                // 1.4142135623730951 as a `double`, not a rounded `float`.
                return System.Linq.Expressions.Expression.Constant((object)System.Math.Pow((double)left, (double)right));
            default:
                return null;
        }
    }

    internal static System.Linq.Expressions.Expression FoldBoolIntOperator(ExpressionScope scope, SyntaxNode node, bool left, int right)
    {
        return null;
    }

    internal static System.Linq.Expressions.Expression FoldFloatUnary(ExpressionScope scope, SyntaxNode node, float value)
    {
        switch (node.beu)
        {
            // Returns the value as is; unlike the `ulong` method, bitwise not is not a case here
            // and falls to null.
            case SyntaxKind.UnaryPlusExpression:
                return System.Linq.Expressions.Expression.Constant((object)value);
            case SyntaxKind.UnaryMinusExpression:
                // Only flips the sign, so 0f becomes -0f, NaN stays NaN and infinity becomes
                // negative infinity.
                return System.Linq.Expressions.Expression.Constant((object)(-value));
            default:
                return null;
        }
    }
}
