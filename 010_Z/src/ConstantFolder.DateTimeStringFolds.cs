/*
 * Folds binary operations on two constant DateTime or string operands into a single constant
 * Expression, chosen by the syntax node's kind. Each fold method returns null for any kind it does
 * not handle, which signals that no fold was made. DynamicCast converts an object to a requested
 * type through runtime binding.
 */
using System;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Comparisons use the DateTime operators, which compare Ticks only and ignore Kind, so a Utc
    /// value and a Local value with equal ticks compare equal. Addition and any other kind return
    /// null.
    /// </summary>
    internal static Expression FoldDateTimeBinary(ExpressionScope scope, SyntaxNode node, DateTime left, DateTime right)
    {
        var kind = node.Kind;

        switch (kind)
        {
            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);
            case SyntaxKind.SubtractExpression:
                // Both branches subtract the same way, so IsNotUnchecked does not change the
                // result; the constant is a TimeSpan, e.g. 2024-01-03 minus 2024-01-01 gives
                // 2.00:00:00.
                return Expression.Constant(scope.IsNotUnchecked ? left - right : left - right);
        }

        return null;
    }

    /// <summary>
    /// String == compares contents ordinally, not references. For +, a null operand acts as empty,
    /// so "ab" + "c" folds to "abc" and null + "x" folds to "x".
    /// </summary>
    internal static Expression FoldStringBinary(ExpressionScope scope, SyntaxNode node, string left, string right)
    {
        var kind = node.Kind;

        switch (kind)
        {
            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);
            case SyntaxKind.AddExpression:
                return Expression.Constant(left + right);
        }

        return null;
    }

    internal static Expression FoldStringIntOperands(ExpressionScope scope, SyntaxNode node, string left, int right)
    {
        return null;
    }

    internal static Expression FoldStringOperand(ExpressionScope scope, SyntaxNode node, string value)
    {
        return null;
    }

    /// <summary>
    /// The dynamic cast lets the runtime binder pick the conversion, so a boxed int can become a
    /// long, which a plain (T)obj unboxing cast would reject with InvalidCastException.
    /// </summary>
    internal static T DynamicCast<T>(object obj)
    {
        return (T)(dynamic)obj;
    }
}
