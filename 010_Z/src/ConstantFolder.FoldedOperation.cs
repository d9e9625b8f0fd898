/*
 * Builds binary expressions from a syntax node's two operands, evaluating them directly when both
 * are constants and folding is enabled. Otherwise the right operand is coerced to int before the
 * supplied operation combines them.
 */
using System;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ConstantFolder
{
    internal static Expression BuildFoldedOperation(ExpressionScope scope, SyntaxNode node, Func<Expression, Expression, Expression> operation)
    {
        var left = BuildExpression(scope, node.Left, null, false);
        var right = BuildExpression(scope, node.Right, null, false);
        var leftConstantExpression = left as ConstantExpression;
        var rightConstantExpression = right as ConstantExpression;
        ErrorMessages.RequireNonNullExpression(right, node.Right);

        if (leftConstantExpression != null
            && rightConstantExpression != null
            && !scope.TopScope.DisableConstantFolding)
        {
            return EvaluateShift(scope, node, leftConstantExpression, rightConstantExpression);
        }

        ErrorMessages.RequireNonNullExpression(right, node.Right);
        // A non-int right operand, such as a long, is wrapped in a conversion to int.
        if (right.Type != typeof(int))
            right = Expression.Convert(right, typeof(int));

        if (leftConstantExpression != null
            && rightConstantExpression != null
            && scope.TopScope.DisableConstantFolding)
        {
            // Expression factory methods throw InvalidOperationException when no operator fits the
            // operand types, so the catch retries with the left operand also converted to int.
            try
            {
                return operation(left, right);
            }
            catch (InvalidOperationException)
            {
                if(left.Type != typeof(int))
                    left = Expression.Convert(left, typeof(int));
                return operation(left, right);
            }
        }
        return operation(left, right);
    }

    internal static Expression BuildTypedOperation(ExpressionScope scope, SyntaxNode node, Type typeLeft,
        Func<Expression, Type, Expression> operation)
    {
        // Only the left operand is built; node.Right is never read here.
        var left = BuildExpression(scope, node.Left, null, false);

        return operation(left, typeLeft);
    }
}
