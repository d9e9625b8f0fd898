/*
 * Builds LINQ expression trees for operator nodes: BuildBinaryOperation builds both child operands
 * and, when both are constants, takes its result from FoldShiftConstants; otherwise it converts
 * the right operand to int and applies the supplied factory. BuildTypedOperation builds a single
 * operand and hands it, with the given type, to its factory.
 */
using System;

internal static partial class ExpressionBuilder
{
    internal static System.Linq.Expressions.Expression BuildBinaryOperation(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, Func<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression, System.Linq.Expressions.Expression> operation)
    {
        var left = BuildExpression(scope, node.bev, null, false);
        var right = BuildExpression(scope, node.bey, null, false);
        var leftConstant = left as System.Linq.Expressions.ConstantExpression;
        var rightConstant = right as System.Linq.Expressions.ConstantExpression;
        ExpressionErrors.acc(right, node.bey);
        
        System.Linq.Expressions.Expression result;
        // When both operands are constants, the operation delegate is never invoked.
        if (leftConstant != null && rightConstant != null)
            result = FoldShiftConstants(scope, node, leftConstant, rightConstant);
        else
        {
            ExpressionErrors.acc(right, node.bey);
            // A right operand of any other type, such as long, is wrapped in a Convert to int
            // before the delegate receives it.
            if (right.Type != typeof(int))
                right = System.Linq.Expressions.Expression.Convert(right, typeof(int));
            
            result = operation(left, right);
        }

        return result;
    }

    internal static System.Linq.Expressions.Expression BuildTypedOperation(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, Type type, Func<System.Linq.Expressions.Expression, System.Type, System.Linq.Expressions.Expression> operation)
    {
        var operand = BuildExpression(scope, node.bev, null, false);
        return operation(operand, type);
    }
}
