/*
 * Folds operators over constant ulong, float and float? operands into Expression constants,
 * picking the operation from the syntax node's Kind. Each method switches on node.Kind and returns
 * a ConstantExpression with the computed value, or null when that kind is not handled. A caller
 * can therefore treat a non-null result as a completed fold. The scope's IsNotUnchecked flag
 * selects checked arithmetic for ulong addition, subtraction and multiplication. Unary minus on a
 * ulong folds only the one literal that names long.MinValue.
 */
using System;
using System.Linq.Expressions;

internal static partial class ConstantFolder
{
  /// <summary>
  /// Both operands are already ulong, so every case is computed at fold time. Exceptions from
  /// checked overflow or from division are not caught here and reach the caller. Null comes back
  /// only for kinds that are not listed.
  /// </summary>
  internal static Expression BuildUlongBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, ulong x, ulong y)
  {
    Expression expression;
    Z.Expressions.CodeAnalysis.SyntaxKind kind = node.Kind;
    switch (kind)
    {
    case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression:
      // When scope.IsNotUnchecked is set, overflow throws OverflowException during folding instead of
      // wrapping; for example, ulong.MaxValue + 1 throws rather than giving 0.
      expression = Expression.Constant(scope.IsNotUnchecked ? checked(x + y) : x + y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression:
      // Under checked mode, 3 - 5 throws. Unchecked, it wraps to 18446744073709551614
      // (ulong.MaxValue - 1).
      expression = Expression.Constant(scope.IsNotUnchecked ? checked(x - y) : x - y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression:
      expression = Expression.Constant(scope.IsNotUnchecked ? checked(x * y) : x * y);
      break;
    // Division and modulo ignore the checked flag, and a y of zero throws DivideByZeroException in
    // both modes. Integer division truncates, so 7 / 2 gives 3 and 7 % 2 gives 1.
    case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression:
      expression = Expression.Constant(x / y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression:
      expression = Expression.Constant(x % y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression:
      expression = Expression.Constant(x | y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression:
      expression = Expression.Constant(x & y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression:
      expression = Expression.Constant(x ^ y);
      break;
    // Comparisons give bool constants, so the folded type differs from the ulong operand type.
    case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
      expression = Expression.Constant(x == y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
      expression = Expression.Constant(x != y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression:
      expression = Expression.Constant(x < y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression:
      expression = Expression.Constant(x > y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression:
      expression = Expression.Constant(x <= y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression:
      expression = Expression.Constant(x >= y);
      break;
    // Math.Pow converts both operands to double, so this constant is a double, not a ulong.
    // Results above 2^53 can lose exactness.
    case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression:
      expression = Expression.Constant(Math.Pow(x, y));
      break;
    default:
      expression = null;
      break;
    }
    return expression;
  }

  /// <summary>
  /// The count is an int, and C# uses only its low six bits when shifting a ulong. A count of 65
  /// therefore shifts by 1, and a count of 64 leaves x unchanged. Right shift on ulong fills with
  /// zeros.
  /// </summary>
  internal static Expression BuildUlongShift(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, ulong x, int y)
  {
    Expression expression;
    Z.Expressions.CodeAnalysis.SyntaxKind kind = node.Kind;
    switch (kind)
    {
    case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftExpression:
      expression = Expression.Constant(x << y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftExpression:
      expression = Expression.Constant(x >> y);
      break;
    default:
      expression = null;
      break;
    }
    return expression;
  }

  internal static Expression BuildUlongUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, ulong x)
  {
    Expression expression;
    switch (node.Kind)
    {
    case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryMinusExpression:
      ConstantExpression constant = null;
      // C# gives no unary minus for ulong. The only value folded is 9223372036854775808, written
      // as a bare literal or with an L suffix as the direct operand, and it becomes long.MinValue,
      // as C# treats -9223372036854775808. Any other value, a U or UL suffix, or a non-literal
      // operand leaves the result null.
      if (x == 9223372036854775808UL
          && node.Container.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.Number
          && (node.Container.Body.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None
              || node.Container.Body.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberL))
      {
        constant = Expression.Constant(long.MinValue);
      }
      expression = constant;
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryPlusExpression:
      expression = Expression.Constant(x);
      break;
    // ~ flips all 64 bits, so ~0UL gives ulong.MaxValue.
    case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseNotExpression:
      expression = Expression.Constant(~x);
      break;
    default:
      expression = null;
      break;
    }
    return expression;
  }

  /// <summary>
  /// Lifted float? operators propagate null: arithmetic with a null operand yields null. Ordering
  /// comparisons with a null operand yield false. == is true only when both operands are null, and
  /// != is true when exactly one is.
  /// </summary>
  internal static Expression BuildNullableFloatBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, float? x, float? y)
  {
    Expression expression;
    Z.Expressions.CodeAnalysis.SyntaxKind kind = node.Kind;
    switch (kind)
    {
    case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression:
      // Expression.Constant takes the value boxed: with a non-null result, the constant's type is
      // float rather than float?. With a null result, the constant has type object.
      expression = Expression.Constant(scope.IsNotUnchecked ? x + y : x + y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression:
      expression = Expression.Constant(scope.IsNotUnchecked ? x - y : x - y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression:
      expression = Expression.Constant(scope.IsNotUnchecked ? x * y : x * y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression:
      // Float division by zero does not throw: 1f / 0f gives positive infinity and 0f / 0f gives
      // NaN. A zero divisor with % also gives NaN.
      expression = Expression.Constant(x / y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression:
      expression = Expression.Constant(x % y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
      expression = Expression.Constant(x == y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
      expression = Expression.Constant(x != y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression:
      expression = Expression.Constant(x < y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression:
      expression = Expression.Constant(x > y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression:
      expression = Expression.Constant(x <= y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression:
      expression = Expression.Constant(x >= y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression:
      // Math.Pow takes no nullable arguments, so the values are unwrapped first. When both are
      // present the result is a double constant, and otherwise it is a null constant of type
      // object.
      if (x.HasValue && y.HasValue)
      {
        expression = Expression.Constant(Math.Pow(x.Value, y.Value));
        break;
      }
      expression = Expression.Constant(null);
      break;
    default:
      expression = null;
      break;
    }
    return expression;
  }

  /// <summary>
  /// Uses the same operator set as the nullable version, without null handling. NaN compares
  /// unequal to everything, itself included, so == is false and != is true when either operand is
  /// NaN.
  /// </summary>
  internal static Expression BuildFloatBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, float x, float y)
  {
    Expression expression;
    Z.Expressions.CodeAnalysis.SyntaxKind kind = node.Kind;
    switch (kind)
    {
    case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression:
      expression = Expression.Constant(scope.IsNotUnchecked ? x + y : x + y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression:
      expression = Expression.Constant(scope.IsNotUnchecked ? x - y : x - y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression:
      expression = Expression.Constant(scope.IsNotUnchecked ? x * y : x * y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression:
      expression = Expression.Constant(x / y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression:
      expression = Expression.Constant(x % y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
      expression = Expression.Constant(x == y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
      expression = Expression.Constant(x != y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression:
      expression = Expression.Constant(x < y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression:
      expression = Expression.Constant(x > y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression:
      expression = Expression.Constant(x <= y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression:
      expression = Expression.Constant(x >= y);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression:
      // Pow widens to double, so 2f and 0.5f fold to the double 1.4142135623730951.
      expression = Expression.Constant(Math.Pow(x, y));
      break;
    default:
      expression = null;
      break;
    }
    return expression;
  }

  internal static Expression BuildBoolIntBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, bool x, int y)
  {
    return null;
  }

  /// <summary>
  /// Only unary plus and minus are folded for float, and any other kind, such as bitwise not,
  /// returns null. Negating 0f yields -0f, which still compares equal to 0f.
  /// </summary>
  internal static Expression BuildFloatUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, float x)
  {
    Expression expression;
    Z.Expressions.CodeAnalysis.SyntaxKind kind = node.Kind;
    switch (kind)
    {
    case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryPlusExpression:
      expression = Expression.Constant(x);
      break;
    case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryMinusExpression:
      expression = Expression.Constant(-x);
      break;
    default:
      expression = null;
      break;
    }
    return expression;
  }
}
