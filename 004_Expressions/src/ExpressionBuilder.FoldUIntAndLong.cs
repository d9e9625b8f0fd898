/*
 * Folds operators applied to constant operands of type uint, uint?, long and long? into a single
 * ConstantExpression, choosing the operation from node.SyntaxKind. Each method is static and keeps
 * no state. The scope argument is read only through scope.IsNotSecondKind, which switches add,
 * subtract, multiply and negate between checked arithmetic (overflow throws OverflowException out
 * of the fold) and wrapping arithmetic. A null return means the kind is not folded here. Most
 * results keep the operand type, but comparisons give bool, exponents give double and uint
 * negation gives long or int.
 */
using System;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ExpressionBuilder {
    /// <summary>
    /// Lifted C# operators carry null through. Arithmetic and bitwise kinds yield null when either
    /// side is null, and because Expression.Constant boxes the nullable result, a null result
    /// becomes an object-typed constant while a value becomes a uint constant.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldNullableUIntBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Nullable<uint> left, System.Nullable<uint> right) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.ExponentExpression:
                // Math.Pow works on doubles, so the result is a double constant; for example, 2
                // and 10 give 1024.0. A null on either side yields an object-typed null constant.
                return left != null && right != null ? Expression.Constant(Math.Pow(left.Value, right.Value)) : Expression.Constant(null);
            case SyntaxKind.AddExpression:
                // For example, uint.MaxValue + 1u throws OverflowException in the checked branch
                // and wraps to 0 in the other branch.
                return scope.IsNotSecondKind ? Expression.Constant(checked(left + right)) : Expression.Constant(left + right);
            case SyntaxKind.SubtractExpression:
                // For example, 3u - 5u throws in the checked branch and wraps to 4294967294
                // otherwise.
                return scope.IsNotSecondKind ? Expression.Constant(checked(left - right)) : Expression.Constant(left - right);
            case SyntaxKind.MultiplyExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left * right)) : Expression.Constant(left * right);
            case SyntaxKind.DivideExpression:
                // Division and modulo have no overflow mode. A non-null zero divisor throws
                // DivideByZeroException during folding, and a null operand gives null. Integer
                // division truncates, so 7u / 2u gives 3.
                return Expression.Constant(left / right);
            case SyntaxKind.ModuloExpression:
                return Expression.Constant(left % right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);
            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);
            case SyntaxKind.EqualsExpression:
                // Lifted equality treats two nulls as equal and a null and a value as unequal. The
                // ordering operators below return false whenever either side is null.
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
            default:
                
                return null;
        }
    }

    /// <summary>
    /// Takes the same path as the nullable uint version, but without null handling, so every
    /// arithmetic or bitwise kind yields a uint constant.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldUIntBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint left, uint right) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.ExponentExpression:
                // Both uint values are widened to double, so the constant is a double, not a uint.
                return Expression.Constant(Math.Pow(left, right));
            case SyntaxKind.AddExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left + right)) : Expression.Constant(left + right);
            case SyntaxKind.SubtractExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left - right)) : Expression.Constant(left - right);
            case SyntaxKind.MultiplyExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left * right)) : Expression.Constant(left * right);
            case SyntaxKind.DivideExpression:
                // A zero divisor throws DivideByZeroException in both overflow modes. The result
                // truncates toward zero.
                return Expression.Constant(left / right);
            case SyntaxKind.ModuloExpression:
                return Expression.Constant(left % right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);
            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);
            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
            default:
                return null;
        }
    }

    /// <summary>
    /// C# masks a uint shift count to its low five bits, so 1u &lt;&lt; 33 folds to 2. Right shift
    /// on uint fills with zeros. The scope argument is not read.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldUIntShift(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint value, int shift) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.LeftShiftExpression:
                return Expression.Constant(value << shift);
            case SyntaxKind.RightShiftExpression:
                return Expression.Constant(value >> shift);
            default:
                return null;
        }
    }

    /// <summary>
    /// Negation widens to long, so -5u folds to the long -5. Unary plus and bitwise not keep the
    /// uint type.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldUIntUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint value) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.UnaryMinusExpression:
                // The cast maps only 2147483648u to int.MinValue. When that value is written as a
                // bare numeric literal with no suffix, -2147483648 folds to an int constant
                // instead of a long, matching the C# rule for that literal. Any suffix sends it
                // down the long path below.
                if ((int)value == int.MinValue
                    && node.Operand.Token.SyntaxKind == SyntaxKind.NumericLiteralToken
                    && node.Operand.Token.Suffix.Kind == SyntaxKind.None)
                {
                    return Expression.Constant(int.MinValue);
                }

                // The operand is at most uint.MaxValue, so its negation always fits in long. Both
                // branches give the same long value; for example, 7u gives -7L.
                return scope.IsNotSecondKind ? Expression.Constant(checked(0L - (long)value)) : Expression.Constant(-(long)value);
            case SyntaxKind.UnaryPlusExpression:
                return Expression.Constant(value);
            case SyntaxKind.BitwiseNotExpression:
                // Every bit is flipped within 32 bits, so ~5u gives 4294967290.
                return Expression.Constant(~value);
            default:
                return null;
        }
    }

    /// <summary>
    /// Lifted long operators follow the same null rules as the nullable uint version. Division and
    /// modulo also handle the long.MinValue and -1 pair.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldNullableLongBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Nullable<long> left, System.Nullable<long> right) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.ExponentExpression:
                // The longs are converted to double, so values above 2^53 can lose precision. A
                // negative exponent gives a fraction, for example 2 and -1 give 0.5.
                return left != null && right != null ? Expression.Constant(Math.Pow(left.Value, right.Value)) : Expression.Constant(null);
            case SyntaxKind.AddExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left + right)) : Expression.Constant(left + right);
            case SyntaxKind.SubtractExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left - right)) : Expression.Constant(left - right);
            case SyntaxKind.MultiplyExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left * right)) : Expression.Constant(left * right);
            case SyntaxKind.DivideExpression:
                // long.MinValue / -1 has no long result. In wrapping mode it folds to
                // long.MinValue, the left operand. In checked mode it falls to the real division
                // and throws. A zero divisor still throws DivideByZeroException.
                return !scope.IsNotSecondKind && left == long.MinValue && right == -1 ? 
                    Expression.Constant(long.MinValue) : 
                    Expression.Constant(left / right);
            case SyntaxKind.ModuloExpression:
                // Any value modulo -1 is 0, so this returns 0L without running the operation that
                // overflows for long.MinValue % -1. This happens in both modes.
                return right == -1 ? 
                    Expression.Constant((long)0) : 
                    Expression.Constant(left % right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);
            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);
            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
            default:
                
                return null;
        }
    }

    /// <summary>
    /// Same rules as the nullable long version, without null handling. Arithmetic and bitwise kinds
    /// give long constants and comparisons give bool.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldLongBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, long left, long right) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.ExponentExpression:
                return Expression.Constant(Math.Pow(left, right));
            case SyntaxKind.AddExpression:
                return scope.IsNotSecondKind ? Expression.Constant(checked(left + right)) : Expression.Constant(left + right);
            case SyntaxKind.SubtractExpression:
                // Here the mode test sits inside Expression.Constant, and both branches are long,
                // so the constant type matches the add case above. For example, long.MaxValue - -1
                // throws in checked mode and wraps to long.MinValue otherwise.
                return Expression.Constant(scope.IsNotSecondKind ? checked(left - right) : left - right);
            case SyntaxKind.MultiplyExpression:
                return Expression.Constant(scope.IsNotSecondKind ? checked(left * right) : left * right);
            case SyntaxKind.DivideExpression:
                // Only the long.MinValue and -1 pair in wrapping mode skips the division, folding
                // to long.MinValue. Checked mode throws OverflowException and a zero divisor
                // throws DivideByZeroException.
                return !scope.IsNotSecondKind && (left == long.MinValue && right == -1L)
                    ? Expression.Constant(long.MinValue)
                    : Expression.Constant(left / right);
            case SyntaxKind.ModuloExpression:
                return right == -1 ? Expression.Constant((long)0) : Expression.Constant(left % right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);
            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);
            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
            default:
                return null;
        }
    }

    /// <summary>
    /// C# masks a long shift count to its low six bits, so 1L &lt;&lt; 65 folds to 2. Right shift
    /// keeps the sign, so -8L &gt;&gt; 1 gives -4.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldLongShift(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, long value, int shift) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.LeftShiftExpression:
                return Expression.Constant(value << shift);
            case SyntaxKind.RightShiftExpression:
                return Expression.Constant(value >> shift);
            default:
                return null;
        }
    }

    /// <summary>
    /// Negation is the only kind here that depends on the overflow mode. Plus and not cannot
    /// overflow.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldLongUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, long value) {

        switch (node.SyntaxKind)
        {
            case SyntaxKind.UnaryMinusExpression:
                // long.MinValue has no positive counterpart. The checked 0L - value throws
                // OverflowException, while unchecked -value gives long.MinValue back unchanged.
                return scope.IsNotSecondKind ? Expression.Constant(checked(0L - value)) : Expression.Constant(-value);
            case SyntaxKind.UnaryPlusExpression:
                return Expression.Constant(value);
            case SyntaxKind.BitwiseNotExpression:
                // Flips all 64 bits, which equals -value - 1, so ~5L gives -6.
                return Expression.Constant(~value);
            default:
                return null;
        }
    }
}
