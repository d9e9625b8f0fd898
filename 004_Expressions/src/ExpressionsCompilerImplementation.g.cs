using Microsoft.CSharp.RuntimeBinder;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class ExpressionBuilder
{
    internal static Expression BuildNullableDoubleBinary(ExpressionScope scope, SyntaxNode node, double? left, double? right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left + right);
                    }
                    else
                    {
                        return Expression.Constant(left + right);
                    }
                }

            case SyntaxKind.SubtractExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left - right);
                    }
                    else
                    {
                        return Expression.Constant(left - right);
                    }
                }

            case SyntaxKind.MultiplyExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left * right);
                    }
                    else
                    {
                        return Expression.Constant(left * right);
                    }
                }

            case SyntaxKind.DivideExpression:
                {
                    return Expression.Constant(left / right);
                }

            case SyntaxKind.ModuloExpression:
                {
                    return Expression.Constant(left % right);
                }

            case SyntaxKind.ExponentExpression:
                {
                    if (!left.HasValue || !right.HasValue)
                    {
                        return Expression.Constant(null);
                    }

                    return Expression.Constant(Math.Pow(left.Value, right.Value));
                }

            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }

            case SyntaxKind.LessThanExpression:
                {
                    return Expression.Constant(left < right);
                }

            case SyntaxKind.GreaterThanExpression:
                {
                    return Expression.Constant(left > right);
                }

            case SyntaxKind.LessThanOrEqualExpression:
                {
                    return Expression.Constant(left <= right);
                }

            case SyntaxKind.GreaterThanOrEqualExpression:
                {
                    return Expression.Constant(left >= right);
                }
        }

        return null;
    }

    internal static Expression BuildDoubleBinary(ExpressionScope scope, SyntaxNode node, double left, double right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left + right);
                    }
                    else
                    {
                        return Expression.Constant(left + right);
                    }
                }

            case SyntaxKind.SubtractExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left - right);
                    }
                    else
                    {
                        return Expression.Constant(left - right);
                    }
                }

            case SyntaxKind.MultiplyExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left * right);
                    }
                    else
                    {
                        return Expression.Constant(left * right);
                    }
                }

            case SyntaxKind.DivideExpression:
                {
                    return Expression.Constant(left / right);
                }

            case SyntaxKind.ModuloExpression:
                {
                    return Expression.Constant(left % right);
                }

            case SyntaxKind.ExponentExpression:
                {
                    return Expression.Constant(Math.Pow(left, right));
                }

            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }

            case SyntaxKind.LessThanExpression:
                {
                    return Expression.Constant(left < right);
                }

            case SyntaxKind.GreaterThanExpression:
                {
                    return Expression.Constant(left > right);
                }

            case SyntaxKind.LessThanOrEqualExpression:
                {
                    return Expression.Constant(left <= right);
                }

            case SyntaxKind.GreaterThanOrEqualExpression:
                {
                    return Expression.Constant(left >= right);
                }
        }

        return null;
    }

    internal static Expression BuildBoolIntExpression(ExpressionScope scope, SyntaxNode node, bool left, int right)
    {
        return null;
    }

    internal static Expression BuildDoubleUnary(ExpressionScope scope, SyntaxNode node, double value)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.UnaryMinusExpression:
                {
                    return Expression.Constant(-value);
                }

            case SyntaxKind.UnaryPlusExpression:
                {
                    return Expression.Constant(value);
                }
        }

        return null;
    }

    internal static Expression BuildNullableDecimalBinary(ExpressionScope scope, SyntaxNode node, decimal? left, decimal? right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left + right);
                    }
                    else
                    {
                        return Expression.Constant(left + right);
                    }
                }

            case SyntaxKind.SubtractExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left - right);
                    }
                    else
                    {
                        return Expression.Constant(left - right);
                    }
                }

            case SyntaxKind.MultiplyExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left * right);
                    }
                    else
                    {
                        return Expression.Constant(left * right);
                    }
                }

            case SyntaxKind.DivideExpression:
                {
                    return Expression.Constant(left / right);
                }

            case SyntaxKind.ModuloExpression:
                {
                    return Expression.Constant(left % right);
                }

            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }

            case SyntaxKind.LessThanExpression:
                {
                    return Expression.Constant(left < right);
                }

            case SyntaxKind.GreaterThanExpression:
                {
                    return Expression.Constant(left > right);
                }

            case SyntaxKind.LessThanOrEqualExpression:
                {
                    return Expression.Constant(left <= right);
                }

            case SyntaxKind.GreaterThanOrEqualExpression:
                {
                    return Expression.Constant(left >= right);
                }
        }

        return null;
    }

    internal static Expression BuildDecimalBinary(ExpressionScope scope, SyntaxNode node, decimal left, decimal right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left + right);
                    }
                    else
                    {
                        return Expression.Constant(left + right);
                    }
                }

            case SyntaxKind.SubtractExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left - right);
                    }
                    else
                    {
                        return Expression.Constant(left - right);
                    }
                }

            case SyntaxKind.MultiplyExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left * right);
                    }
                    else
                    {
                        return Expression.Constant(left * right);
                    }
                }

            case SyntaxKind.DivideExpression:
                {
                    return Expression.Constant(left / right);
                }

            case SyntaxKind.ModuloExpression:
                {
                    return Expression.Constant(left % right);
                }

            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }

            case SyntaxKind.LessThanExpression:
                {
                    return Expression.Constant(left < right);
                }

            case SyntaxKind.GreaterThanExpression:
                {
                    return Expression.Constant(left > right);
                }

            case SyntaxKind.LessThanOrEqualExpression:
                {
                    return Expression.Constant(left <= right);
                }

            case SyntaxKind.GreaterThanOrEqualExpression:
                {
                    return Expression.Constant(left >= right);
                }
        }

        return null;
    }

    internal static Expression BuildBoolIntFallback(ExpressionScope scope, SyntaxNode node, bool left, int right)
    {
        return null;
    }

    internal static Expression BuildDecimalUnary(ExpressionScope scope, SyntaxNode node, decimal value)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.UnaryMinusExpression:
                {
                    return Expression.Constant(-value);
                }

            case SyntaxKind.UnaryPlusExpression:
                {
                    return Expression.Constant(value);
                }
        }

        return null;
    }

    internal static Expression BuildNullableDateTimeBinary(ExpressionScope scope, SyntaxNode node, DateTime? left, DateTime? right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }

            case SyntaxKind.LessThanExpression:
                {
                    return Expression.Constant(left < right);
                }

            case SyntaxKind.GreaterThanExpression:
                {
                    return Expression.Constant(left > right);
                }

            case SyntaxKind.LessThanOrEqualExpression:
                {
                    return Expression.Constant(left <= right);
                }

            case SyntaxKind.GreaterThanOrEqualExpression:
                {
                    return Expression.Constant(left >= right);
                }

            case SyntaxKind.SubtractExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left - right);
                    }
                    else
                    {
                        return Expression.Constant(left - right);
                    }
                }
        }

        return null;
    }

    internal static Expression BuildDateTimeBinary(ExpressionScope scope, SyntaxNode node, DateTime left, DateTime right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }

            case SyntaxKind.LessThanExpression:
                {
                    return Expression.Constant(left < right);
                }

            case SyntaxKind.GreaterThanExpression:
                {
                    return Expression.Constant(left > right);
                }

            case SyntaxKind.LessThanOrEqualExpression:
                {
                    return Expression.Constant(left <= right);
                }

            case SyntaxKind.GreaterThanOrEqualExpression:
                {
                    return Expression.Constant(left >= right);
                }

            case SyntaxKind.SubtractExpression:
                {
                    if (scope.IsNotSecondKind)
                    {
                        return Expression.Constant(left - right);
                    }
                    else
                    {
                        return Expression.Constant(left - right);
                    }
                }
        }

        return null;
    }

    internal static Expression BuildStringBinary(ExpressionScope scope, SyntaxNode node, string left, string right)
    {
        var kind = node.beu;
        switch (kind)
        {
            case SyntaxKind.AddExpression:
                {
                    return Expression.Constant(left + right);
                }

            case SyntaxKind.EqualsExpression:
                {
                    return Expression.Constant(left == right);
                }

            case SyntaxKind.NotEqualsExpression:
                {
                    return Expression.Constant(left != right);
                }
        }

        return null;
    }

    internal static Expression BuildStringIntFallback(ExpressionScope scope, SyntaxNode node, string left, int right)
    {
        return null;
    }

    internal static Expression BuildStringUnary(ExpressionScope scope, SyntaxNode node, string value)
    {
        return null;
    }

    internal static T DynamicCast<T>(object obj)
    {
        if (di<T>.alk == null)
        {
            di<T>.alk = CallSite<Func<CallSite, object, T>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(T), typeof(ExpressionBuilder)));
        }

        return di<T>.alk.Target(di<T>.alk, obj);
    }
}
