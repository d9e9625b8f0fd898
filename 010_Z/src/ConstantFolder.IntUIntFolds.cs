internal static partial class ConstantFolder
{
    /// <summary>
    /// Folds a binary operator whose operands are both constant ints into a constant expression.
    /// Returns null when the operator is not folded. Checked arithmetic follows
    /// scope.IsNotUnchecked.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldIntBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, int left1, int right1)
    {
        // Each case builds a constant from the two already-known operands, so the result type
        // follows the C# operator: arithmetic and bitwise cases give int, comparisons give bool,
        // and the exponent case gives double.
        switch (node.Kind)
        {
            // When scope.IsNotUnchecked is set, overflow throws OverflowException during folding;
            // otherwise it wraps. For example, int.MaxValue + 1 folds to int.MinValue in an
            // unchecked scope.
            case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(left1 + right1) : left1 + right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(left1 - right1) : left1 - right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(left1 * right1) : left1 * right1);
            // In an unchecked scope, int.MinValue / -1 yields int.MinValue, the value wrapped
            // negation gives. In a checked scope that pair goes to the runtime division, which
            // raises an overflow. A zero divisor raises DivideByZeroException in either scope.
            case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression: return !scope.IsNotUnchecked && left1 == int.MinValue && right1 == -1 ? System.Linq.Expressions.Expression.Constant(int.MinValue) : System.Linq.Expressions.Expression.Constant(left1 / right1);

            // Any int modulo -1 is 0, so this returns 0 without evaluating int.MinValue % -1,
            // which the runtime would reject as an overflow. A zero divisor still throws.
            case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression: return right1 == -1 ? System.Linq.Expressions.Expression.Constant(0) : System.Linq.Expressions.Expression.Constant(left1 % right1);

            // C# uses only the low five bits of an int shift count, so 1 << 33 folds to 2. A
            // negative count is masked the same way.
            case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftExpression: return System.Linq.Expressions.Expression.Constant(left1 << right1);
            // Right shift of an int is arithmetic and keeps the sign, so -8 >> 1 folds to -4.
            case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftExpression: return System.Linq.Expressions.Expression.Constant(left1 >> right1);

            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression: return System.Linq.Expressions.Expression.Constant(left1 & right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression: return System.Linq.Expressions.Expression.Constant(left1 | right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression: return System.Linq.Expressions.Expression.Constant(left1 ^ right1);

            case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression: return System.Linq.Expressions.Expression.Constant(left1 == right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression: return System.Linq.Expressions.Expression.Constant(left1 != right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression: return System.Linq.Expressions.Expression.Constant(left1 < right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression: return System.Linq.Expressions.Expression.Constant(left1 <= right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression: return System.Linq.Expressions.Expression.Constant(left1 > right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression: return System.Linq.Expressions.Expression.Constant(left1 >= right1);
            // Math.Pow works on doubles, so the constant changes type. For example, 2 and 10 give
            // 1024.0, and 2 and -1 give 0.5.
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression: return System.Linq.Expressions.Expression.Constant(System.Math.Pow(left1, right1));
            // Logical operators have no int meaning here, so they are not folded and the caller
            // gets null, as it does for any kind not listed.
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalOrExpression:
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalAndExpression: return null;
        }

        return null;
    }

    internal static System.Linq.Expressions.Expression FoldIntUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, int number)
    {
        switch (node.Kind)
        {
            // Negation is written as 0 - number so the checked form can detect int.MinValue, the
            // one value whose negation does not fit. Unchecked, -int.MinValue wraps back to
            // int.MinValue.
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryMinusExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(0 - number) : -number);
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryPlusExpression: return System.Linq.Expressions.Expression.Constant(number);
            // For example, ~0 folds to -1 and ~5 folds to -6.
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseNotExpression: return System.Linq.Expressions.Expression.Constant(~number);
        }

        return null;
    }

    /// <summary>
    /// Arithmetic and bitwise cases follow lifted-operator rules: if either operand is null the
    /// constant is null, otherwise the uint operator runs on both values. Comparisons always give a
    /// non-null bool.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldNullableUIntBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint? left1, uint? right1)
    {
        switch (node.Kind)
        {
            // The HasValue test is done before the add, so a null operand never reaches checked
            // arithmetic. For example, null + 3 folds to null, and 1 - 2 in a checked scope throws
            // instead of wrapping.
            case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? (left1.HasValue & right1.HasValue ? checked(left1 + right1) : null) : (left1.HasValue & right1.HasValue ? left1 + right1 : null));
            case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? (left1.HasValue & right1.HasValue ? checked(left1 - right1) : null) : (left1.HasValue & right1.HasValue ? left1 - right1 : null));
            case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? (left1.HasValue & right1.HasValue ? checked(left1 * right1) : null) : (left1.HasValue & right1.HasValue ? left1 * right1 : null));
            // Unsigned division cannot overflow, so no checked variant is used. A zero divisor
            // with both values present still throws DivideByZeroException.
            case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression: return System.Linq.Expressions.Expression.Constant(left1.HasValue & right1.HasValue ? left1 / right1 : null);
            case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression: return System.Linq.Expressions.Expression.Constant(left1.HasValue & right1.HasValue ? left1 % right1 : null);
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression: return System.Linq.Expressions.Expression.Constant(left1.HasValue & right1.HasValue ? left1 & right1 : null);
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression: return System.Linq.Expressions.Expression.Constant(left1.HasValue & right1.HasValue ? left1 | right1 : null);
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression: return System.Linq.Expressions.Expression.Constant(left1.HasValue & right1.HasValue ? left1 ^ right1 : null);

            // Lifted equality treats two nulls as equal and a null against a value as unequal. For
            // example, null == null folds to true, and null == 0 folds to false.
            case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression: return System.Linq.Expressions.Expression.Constant(left1 == right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression: return System.Linq.Expressions.Expression.Constant(left1 != right1);

            // Ordering comparisons fold to false whenever either side is null, including null <
            // null.
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression: return System.Linq.Expressions.Expression.Constant(left1 < right1 && left1.HasValue && right1.HasValue);
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression: return System.Linq.Expressions.Expression.Constant(left1 > right1 && left1.HasValue && right1.HasValue);
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression: return System.Linq.Expressions.Expression.Constant(left1 <= right1 && left1.HasValue && right1.HasValue);
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression: return System.Linq.Expressions.Expression.Constant(left1 >= right1 && left1.HasValue && right1.HasValue);

            // The result is a double? so that the null case has the same type as Math.Pow. For
            // example, 3 and 2 give 9.0, and any null operand gives null.
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression: return System.Linq.Expressions.Expression.Constant(left1.HasValue && right1.HasValue ? System.Math.Pow(left1.Value, right1.Value) : (double?)null);
        }

        return null;
    }

    internal static System.Linq.Expressions.Expression FoldUIntBinary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint left1, uint right1)
    {
        switch (node.Kind)
        {
            // uint arithmetic wraps modulo 2^32 when unchecked. For example, 3 - 5 folds to
            // 4294967294, while a checked scope throws OverflowException.
            case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(left1 + right1) : left1 + right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(left1 - right1) : left1 - right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression: return System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(left1 * right1) : left1 * right1);
            // Unsigned division and remainder have no overflow case, so only a zero divisor can
            // fail.
            case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression: return System.Linq.Expressions.Expression.Constant(left1 / right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression: return System.Linq.Expressions.Expression.Constant(left1 % right1);

            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression: return System.Linq.Expressions.Expression.Constant(left1 & right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression: return System.Linq.Expressions.Expression.Constant(left1 | right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression: return System.Linq.Expressions.Expression.Constant(left1 ^ right1);

            case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression: return System.Linq.Expressions.Expression.Constant(left1 == right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression: return System.Linq.Expressions.Expression.Constant(left1 != right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression: return System.Linq.Expressions.Expression.Constant(left1 < right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression: return System.Linq.Expressions.Expression.Constant(left1 <= right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression: return System.Linq.Expressions.Expression.Constant(left1 > right1);
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression: return System.Linq.Expressions.Expression.Constant(left1 >= right1);
            // The uint operands widen to double for Math.Pow. Large inputs, such as 2 and 40, give
            // 1099511627776.0, which is beyond uint range.
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression: return System.Linq.Expressions.Expression.Constant(System.Math.Pow(left1, right1));
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalOrExpression:
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalAndExpression: return null;
        }

        return null;
    }

    /// <summary>
    /// The shift count is an int, as in C#, where the right operand of a uint shift is int. The
    /// count is masked to its low five bits.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldUIntShift(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint number, int shift)
    {
        switch (node.Kind)
        {
            case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftExpression: return System.Linq.Expressions.Expression.Constant(number << shift);
            // Right shift of a uint fills with zeros, so 2147483648u >> 31 folds to 1.
            case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftExpression: return System.Linq.Expressions.Expression.Constant(number >> shift);
        }

        return null;
    }

    internal static System.Linq.Expressions.Expression FoldUIntUnary(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, uint number)
    {
        switch (node.Kind)
        {
            // The literal 2147483648 does not fit in int, so it arrives here as uint. When the
            // node's Container body is a Number token with no suffix, the negation folds to
            // int.MinValue so that -2147483648 stays an int. Every other value is widened to long
            // before negating, so 5u folds to -5L.
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryMinusExpression: return number == 2147483648 && node.Container.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.Number && node.Container.Body.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None ? System.Linq.Expressions.Expression.Constant(int.MinValue) : System.Linq.Expressions.Expression.Constant(scope.IsNotUnchecked ? checked(0 - (long)number) : -(long)number);
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryPlusExpression: return System.Linq.Expressions.Expression.Constant(number);
            // Complement works on all 32 bits, so ~0u folds to 4294967295.
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseNotExpression: return System.Linq.Expressions.Expression.Constant(~number);
        }

        return null;
    }
}
