/*
 * Folds operators over compile-time 64-bit integer constants into LINQ constant expressions. Each
 * method switches on the syntax node's kind, computes the value with C# arithmetic and wraps it
 * with Expression.Constant. Kinds a method does not handle yield null. For addition, subtraction,
 * multiplication and unary minus, the scope's IsNotUnchecked flag chooses between checked
 * arithmetic, which throws OverflowException, and wrapping arithmetic. The nullable variants lift
 * the operators: arithmetic and bitwise results become null when either side is null, while
 * comparisons fold to plain booleans.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Lifted fold for long? operands. The ternaries test the scope first and the null operands
    /// inside each branch, so a null operand gives a null long? constant in both modes; for example
    /// 3 + null folds to a null constant of type long?.
    /// </summary>
    internal static Expression FoldNullableInt64Binary(ExpressionScope scope, SyntaxNode node, long? left, long? right)
    {
        Expression result;
        switch (node.Kind)
        {
            case SyntaxKind.AddExpression:
                // When IsNotUnchecked is false the sum wraps, so long.MaxValue + 1 folds to
                // long.MinValue; when it is true the checked sum throws OverflowException during
                // folding.
                result = Expression.Constant(!scope.IsNotUnchecked ? (left is null || right is null ? (long?)null : left.GetValueOrDefault() + right.GetValueOrDefault()) : left is null || right is null ? (long?)null : checked(left.GetValueOrDefault() + right.GetValueOrDefault()));
                break;
            case SyntaxKind.SubtractExpression:
                result = Expression.Constant(!scope.IsNotUnchecked ? (left is null || right is null ? (long?)null : left.GetValueOrDefault() - right.GetValueOrDefault()) : left is null || right is null ? (long?)null : checked(left.GetValueOrDefault() - right.GetValueOrDefault()));
                break;
            case SyntaxKind.MultiplyExpression:
                result = Expression.Constant(!scope.IsNotUnchecked ? (left is null || right is null ? (long?)null : left.GetValueOrDefault() * right.GetValueOrDefault()) : left is null || right is null ? (long?)null : checked(left.GetValueOrDefault() * right.GetValueOrDefault()));
                break;
            case SyntaxKind.ModuloExpression:
                // A right side of -1 short-circuits to the constant 0, since any long modulo -1 is
                // 0 and long.MinValue % -1 throws OverflowException in .NET. Any other right side
                // takes the general path, where a zero right side throws DivideByZeroException.
                result = right == -1L
                    ? Expression.Constant(0L)
                    : Expression.Constant(left is null || right is null ? (long?)null : left.GetValueOrDefault() % right.GetValueOrDefault());
                break;
            case SyntaxKind.DivideExpression:
                // Only in unchecked mode is long.MinValue / -1 folded to long.MinValue, the
                // wrapped result; in checked mode the division runs and throws OverflowException.
                // The lifted comparison right == -1L is false when right is null.
                result = !scope.IsNotUnchecked && left.GetValueOrDefault() == long.MinValue && right == -1L
                    ? Expression.Constant(long.MinValue)
                    : Expression.Constant(left is null || right is null ? (long?)null : left.GetValueOrDefault() / right.GetValueOrDefault());
                break;
            case SyntaxKind.BitwiseAndExpression:
                result = Expression.Constant(left is null || right is null ? (long?)null : left.GetValueOrDefault() & right.GetValueOrDefault());
                break;
            case SyntaxKind.BitwiseOrExpression:
                result = Expression.Constant(left is null || right is null ? (long?)null : left.GetValueOrDefault() | right.GetValueOrDefault());
                break;
            case SyntaxKind.ExclusiveOrExpression:
                result = Expression.Constant(left is null || right is null ? (long?)null : left.GetValueOrDefault() ^ right.GetValueOrDefault());
                break;
            case SyntaxKind.EqualsExpression:
                // Equality compares the defaulted values and the HasValue flags together: null ==
                // null folds to true, while null == 0 folds to false even though both default to
                // 0.
                result = Expression.Constant(left.GetValueOrDefault() == right.GetValueOrDefault() && left.HasValue == right.HasValue);
                break;
            case SyntaxKind.NotEqualsExpression:
                result = Expression.Constant(!(left.GetValueOrDefault() == right.GetValueOrDefault() && left.HasValue == right.HasValue));
                break;
            case SyntaxKind.LessThanExpression:
                // Ordering comparisons fold to false whenever either side is null, so neither null
                // < 1 nor null >= 1 is true.
                result = Expression.Constant(left.GetValueOrDefault() < right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.GreaterThanExpression:
                result = Expression.Constant(left.GetValueOrDefault() > right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.LessThanOrEqualExpression:
                result = Expression.Constant(left.GetValueOrDefault() <= right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.GreaterThanOrEqualExpression:
                result = Expression.Constant(left.GetValueOrDefault() >= right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.ExponentExpression:
                // Math.Pow takes doubles, so the result is a double constant; for example 2 ** 10
                // gives 1024.0. With a null side the constant is an untyped null, which
                // Expression.Constant types as object.
                if (left.HasValue && right.HasValue)
                    result = Expression.Constant(Math.Pow(left.Value, right.Value));
                else
                    result = Expression.Constant(null);

                break;
            default:
                // Unhandled kinds return null, so callers must test the result before using it.
                result = null;
                break;
        }

        return result;
    }

    /// <summary>
    /// Folds a binary operator over two long constants. Overflow follows scope.IsNotUnchecked only for
    /// +, - and *; division and modulo handle the -1 edge themselves.
    /// </summary>
    internal static Expression FoldInt64Binary(ExpressionScope scope, SyntaxNode node, long left, long right)
    {
        Expression result;
        switch (node.Kind)
        {
            case SyntaxKind.AddExpression:
                // Same overflow rule as the nullable fold, without the null checks; for example,
                // unchecked long.MinValue - 1 folds to long.MaxValue.
                result = Expression.Constant(scope.IsNotUnchecked ? checked(left + right) : left + right);
                break;
            case SyntaxKind.SubtractExpression:
                result = Expression.Constant(scope.IsNotUnchecked ? checked(left - right) : left - right);
                break;
            case SyntaxKind.MultiplyExpression:
                result = Expression.Constant(scope.IsNotUnchecked ? checked(left * right) : left * right);
                break;
            case SyntaxKind.DivideExpression:
                result = !scope.IsNotUnchecked && left == long.MinValue && right == -1L ? Expression.Constant(long.MinValue) : Expression.Constant(left / right);
                break;
            case SyntaxKind.ModuloExpression:
                result = right != -1L ? Expression.Constant(left % right) : Expression.Constant(0L);
                break;
            case SyntaxKind.BitwiseAndExpression:
                result = Expression.Constant(left & right);
                break;
            case SyntaxKind.BitwiseOrExpression:
                result = Expression.Constant(left | right);
                break;
            case SyntaxKind.ExclusiveOrExpression:
                result = Expression.Constant(left ^ right);
                break;
            case SyntaxKind.EqualsExpression:
                result = Expression.Constant(left == right);
                break;
            case SyntaxKind.NotEqualsExpression:
                // Not-equal is folded as the negation of equality.
                result = Expression.Constant(!(left == right));
                break;
            case SyntaxKind.LessThanExpression:
                result = Expression.Constant(left < right);
                break;
            case SyntaxKind.GreaterThanExpression:
                result = Expression.Constant(left > right);
                break;
            case SyntaxKind.LessThanOrEqualExpression:
                result = Expression.Constant(left <= right);
                break;
            case SyntaxKind.GreaterThanOrEqualExpression:
                result = Expression.Constant(left >= right);
                break;
            case SyntaxKind.ExponentExpression:
                // The result type here is double, not long, so results beyond 2^53 may not be
                // exact; 3 ** 40 is one such value.
                result = Expression.Constant(Math.Pow(left, right));
                break;
            default:
                result = null;
                break;
        }

        return result;
    }

    /// <summary>
    /// Folds shifts of a long by an int count. C# masks a long shift count to its low six bits, so
    /// 1L &lt;&lt; 65 folds to 2. The &gt;&gt; operator is arithmetic and keeps the sign, so -8L
    /// &gt;&gt; 1 folds to -4. The scope is not consulted, so bits shifted out are dropped in both
    /// modes.
    /// </summary>
    internal static Expression FoldInt64Shift(ExpressionScope scope, SyntaxNode node, long left, int count)
    {
        Expression result;
        switch (node.Kind)
        {
            case SyntaxKind.LeftShiftExpression:
                result = Expression.Constant(left << count);
                break;
            case SyntaxKind.RightShiftExpression:
                result = Expression.Constant(left >> count);
                break;
            default:
                result = null;
                break;
        }

        return result;
    }

    /// <summary>
    /// Folds unary operators on a long constant, using the same checked or unchecked choice as the
    /// binary folds for negation.
    /// </summary>
    internal static Expression FoldInt64Unary(ExpressionScope scope, SyntaxNode node, long operand)
    {
        Expression result;
        switch (node.Kind)
        {
            case SyntaxKind.UnaryMinusExpression:
                // In checked mode negation is written as 0 - operand, so negating long.MinValue
                // throws OverflowException; in unchecked mode -long.MinValue wraps back to
                // long.MinValue.
                result = Expression.Constant(scope.IsNotUnchecked ? checked(0L - operand) : -operand);
                break;
            case SyntaxKind.UnaryPlusExpression:
                result = Expression.Constant(operand);
                break;
            case SyntaxKind.BitwiseNotExpression:
                // Bitwise complement flips every bit; for example ~0L folds to -1.
                result = Expression.Constant(~operand);
                break;
            default:
                result = null;
                break;
        }

        return result;
    }

    /// <summary>
    /// Lifted fold for ulong? operands, with the same null and comparison rules as the long? fold.
    /// There is no -1 special case here, because ulong division has no overflowing pair; a zero
    /// divisor still throws DivideByZeroException.
    /// </summary>
    internal static Expression FoldNullableUInt64Binary(ExpressionScope scope, SyntaxNode node, ulong? left, ulong? right)
    {
        Expression result;
        switch (node.Kind)
        {
            case SyntaxKind.AddExpression:
                result = Expression.Constant(!scope.IsNotUnchecked ? (left is null || right is null ? (ulong?)null : left.GetValueOrDefault() + right.GetValueOrDefault()) : left is null || right is null ? (ulong?)null : checked(left.GetValueOrDefault() + right.GetValueOrDefault()));
                break;
            case SyntaxKind.SubtractExpression:
                // Unsigned wraparound shows most on subtraction: unchecked 0 - 1 folds to
                // ulong.MaxValue, while checked it throws OverflowException.
                result = Expression.Constant(!scope.IsNotUnchecked ? (left is null || right is null ? (ulong?)null : left.GetValueOrDefault() - right.GetValueOrDefault()) : left is null || right is null ? (ulong?)null : checked(left.GetValueOrDefault() - right.GetValueOrDefault()));
                break;
            case SyntaxKind.MultiplyExpression:
                // Unchecked multiplication keeps only the low 64 bits of the product; checked, any
                // product above ulong.MaxValue throws OverflowException.
                result = Expression.Constant(!scope.IsNotUnchecked ? (left is null || right is null ? (ulong?)null : left.GetValueOrDefault() * right.GetValueOrDefault()) : left is null || right is null ? (ulong?)null : checked(left.GetValueOrDefault() * right.GetValueOrDefault()));
                break;
            case SyntaxKind.ModuloExpression:
                result = Expression.Constant(left is null || right is null ? (ulong?)null : left.GetValueOrDefault() % right.GetValueOrDefault());
                break;
            case SyntaxKind.DivideExpression:
                result = Expression.Constant(left is null || right is null ? (ulong?)null : left.GetValueOrDefault() / right.GetValueOrDefault());
                break;
            case SyntaxKind.BitwiseAndExpression:
                result = Expression.Constant(left is null || right is null ? (ulong?)null : left.GetValueOrDefault() & right.GetValueOrDefault());
                break;
            case SyntaxKind.BitwiseOrExpression:
                result = Expression.Constant(left is null || right is null ? (ulong?)null : left.GetValueOrDefault() | right.GetValueOrDefault());
                break;
            case SyntaxKind.ExclusiveOrExpression:
                result = Expression.Constant(left is null || right is null ? (ulong?)null : left.GetValueOrDefault() ^ right.GetValueOrDefault());
                break;
            case SyntaxKind.EqualsExpression:
                // As in the signed fold, a null side compares unequal to any value, including 0,
                // and two nulls compare equal.
                result = Expression.Constant(left.GetValueOrDefault() == right.GetValueOrDefault() && left.HasValue == right.HasValue);
                break;
            case SyntaxKind.NotEqualsExpression:
                result = Expression.Constant(!(left.GetValueOrDefault() == right.GetValueOrDefault() && left.HasValue == right.HasValue));
                break;
            case SyntaxKind.LessThanExpression:
                result = Expression.Constant(left.GetValueOrDefault() < right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.GreaterThanExpression:
                result = Expression.Constant(left.GetValueOrDefault() > right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.LessThanOrEqualExpression:
                result = Expression.Constant(left.GetValueOrDefault() <= right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.GreaterThanOrEqualExpression:
                result = Expression.Constant(left.GetValueOrDefault() >= right.GetValueOrDefault() && left.HasValue && right.HasValue);
                break;
            case SyntaxKind.ExponentExpression:
                // Both ulong values are converted to double before Math.Pow, so the constant is a
                // double, and a null side again yields an object-typed null constant.
                if (left.HasValue && right.HasValue)
                    result = Expression.Constant(Math.Pow(left.Value, right.Value));
                else
                    result = Expression.Constant(null);

                break;
            default:
                result = null;
                break;
        }

        return result;
    }
}
