/*
 * Turns parsed assignment nodes into LINQ expression trees, and folds operators whose operands are
 * already known constants into single constant expressions. BuildAssignmentExpression picks one of
 * three paths by the kind of the right-hand node. It resolves or declares the left-hand target
 * through the scope, then brings the right side to the target's type before emitting a plain
 * assign, a DynamicIndexSet call or a dynamic member set. Each Fold method takes already evaluated
 * operand values of one type and switches on the node kind. A kind it does not handle yields null,
 * which callers must read as "not folded". Whether integer arithmetic is checked depends on
 * scope.IsNotSecondKind.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.Compiler.Shared;

internal static partial class ExpressionBuilder
{
    /// <summary>
    /// Builds the tree for an assignment node. Brace initializers and anonymous methods are handled
    /// before the general path because the type of their right side can only be known from the
    /// target. Every path ends with left holding the target and right holding a value of the
    /// target's type.
    /// </summary>
    internal static Expression BuildAssignmentExpression(ExpressionScope scope, SyntaxNode node)
    {
        Expression expression;

        // Array initializer path. The right node is a brace body, so the left side is resolved
        // first to learn the element type.
        if (node.Right!.NodeType == SyntaxKind.ArrayBodyContainer)
        {
            Expression left;
            // When the left node has its own Left, that child is treated as a declared type, and a
            // new scope variable is created under the identifier's name.
            if (node.Left!.Left != null)
            {
                var leftType = ResolveTypeForExpression(scope, node.Left.Left, true);
                left = scope.CreateVariable(leftType, node.Left.Identifier!.Value);
            }
            else
            {
                // With no declared type, an identifier is looked up in the scope; any other left
                // node, such as a member or index access, is built as an ordinary expression.
                left = node.Left.Identifier != null ? scope.GetValueExpressionOrNull(scope, node.Left.Identifier.Value, false) : BuildExpression(scope, node.Left, null, false);
            }

            var expressions = new List<Expression>();
            // Only the first entry of the body's expression list is read; its own list holds the
            // element expressions in source order.
            foreach (var item in node.Right.Expression!.ExpressionList![0].ExpressionList!)
                expressions.Add(BuildExpression(scope, item, null, false));
            // The element type comes from the target, so the target must be an array type; an
            // int[] target with elements 1 and 2 gives new int[] { 1, 2 }.
            var right = Expression.NewArrayInit(left.Type.GetElementType()!, expressions);
            expression = Expression.Assign(left, right);
        }
        else if (node.Right.NodeType == SyntaxKind.DelegateKeyword)
        {
            Expression left;
            if (node.Left!.Left != null)
            {
                var leftType = ResolveTypeForExpression(scope, node.Left.Left, true);
                left = scope.CreateVariable(leftType, node.Left.Identifier!.Value);
            }
            else
            {
                left = node.Left.Identifier != null ? scope.GetValueExpressionOrNull(scope, node.Left.Identifier.Value, false) : BuildExpression(scope, node.Left, null, false);
            }

            var right = BuildLambda(scope, left.Type, node, LambdaKind.AnonymousMethod, false);
            expression = Expression.Assign(left, right);
        }
        else
        {
            // The right side is built before the left because a 'var' declaration takes its type
            // from it.
            Expression right = BuildExpression(scope, node.Right, null, false);
            Expression left;

            if (node.Left!.Left != null)
            {
                // For "var x = 5" the declared type is right.Type, here int; any other type node
                // is resolved through ResolveTypeForExpression.
                var leftType = node.Left.Left.Identifier != null && node.Left.Left.Identifier.Value == "var" ? right.Type : ResolveTypeForExpression(scope, node.Left.Left, true);
                // A type that cannot be resolved stops the build with an error that carries the
                // node's position.
                if (leftType == null)
                {
                    var exception = ExpressionErrors.CreateException("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
                    if (scope.globalScope.IsLinq)
                    {
                        // In LINQ mode, an error whose message holds a single '=' but no '==' is
                        // wrapped with a hint, since a lone '=' there is often a mistyped
                        // comparison.
                        if (exception.Message.Contains("=") && !exception.Message.Contains("=="))
                            throw EvalException.Create("This error often occurs when you try to use the equal operators with '=' instead of '==' in a LINQ expression. ", exception);
                        throw exception;
                    }
                    throw exception;
                }
                left = scope.CreateVariable(leftType, node.Left.Identifier!.Value);
            }
            else if (scope.scopeType != null)
            {
                left = scope.CreateVariable(scope.scopeType, node.Left.Identifier!.Value);
            }
            else
            {
                left = node.Left.Identifier != null ? scope.GetValueExpressionOrNull(scope, node.Left.Identifier.Value, false) : BuildExpression(scope, node.Left, null, false);
            }

            // Conversion wrappers are stripped so that the assignment targets the underlying
            // variable or member, and later type checks compare against that unwrapped type.
            ExpressionErrors.CheckNode(left, node);
            while (left.NodeType == ExpressionType.Convert || left.NodeType == ExpressionType.ConvertChecked)
                left = ((UnaryExpression)left).Operand;
            // When BuildExpression gave nothing for a brace body and the target is an array, the
            // elements are built here. Unlike the first path, the list is read from the right node
            // itself, not from its Expression child.
            if (right == null && node.Right.NodeType == SyntaxKind.AnonymousBodyContainer)
            {
                if (left.Type.IsArray)
                {
                    var expressions = new List<Expression>();
                    foreach (var item in node.Right.ExpressionList![0].ExpressionList!)
                        expressions.Add(BuildExpression(scope, item, null, false));
                    right = Expression.NewArrayInit(left.Type.GetElementType()!, expressions);
                }
            }
            else if (right == null && node.Right.NodeType == SyntaxKind.SimpleLambdaExpression)
            {
                // A simple lambda needs the target's delegate type, so it is built only now that
                // the left side is known.
                right = BuildLambda(scope, left.Type, node.Right, LambdaKind.Lambda, false);
            }
            ExpressionErrors.CheckNode(right, node);
            // A right side of another type is converted to the target type. A char constant
            // assigned to a string becomes the string of that char ('a' becomes "a"); anything
            // else, such as an int assigned to a long target, is wrapped in Convert.
            if (right!.Type != left.Type)
            {
                if (left.Type == typeof(string) && right is ConstantExpression expressionConstant && right.Type == typeof(char))
                    right = Expression.Constant(expressionConstant.Value!.ToString());
                else
                    right = Expression.Convert(right, left.Type);
            }
            // A DynamicIndex read on the left is rewritten as a DynamicIndexSet call, which reuses
            // that call's first two arguments and takes the value boxed to object.
            if (!scope.globalScope.DisableDynamicResolution &&
                left.NodeType == ExpressionType.Call && ((MethodCallExpression)left).Method.Name == "DynamicIndex")
            {
                right = right.Type == typeof(object) ? right : Expression.Convert(right, typeof(object));
                var parameters = ((MethodCallExpression)left).Arguments.ToList();
                expression = Expression.Call(
                    typeof(ExpressionBuilder).GetMethod("DynamicIndexSet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!,
                    parameters[0], parameters[1], right);
            }
            else if (AssignSetIsDynamic(left))
                expression = BuildDynamicSetMember(scope, node, left, right);
            else
                expression = Expression.Assign(left, right);
        }

        // The result is the assignment expression itself.
        return expression;
    }

    /// <summary>
    /// Folds a binary operator over two bool constants. Unsupported kinds return null.
    /// </summary>
    internal static Expression FoldBooleanBinary(ExpressionScope scope, SyntaxNode node, bool left, bool right)
    {
        Expression? result = null;
        switch (node.NodeType)
        {
            // Both operands arrive already evaluated, so && and || have nothing left to
            // short-circuit; they give the same results as & and |.
            case SyntaxKind.LogicalAndExpression:
                result = Expression.Constant(left && right);
                break;
            case SyntaxKind.LogicalOrExpression:
                result = Expression.Constant(left || right);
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
                result = Expression.Constant(left != right);
                break;
        }

        // Any other node kind, such as a comparison by order, leaves result null.
        return result!;
    }

    /// <summary>
    /// Gives null for every input, so callers see this pair of operand types as never folded.
    /// </summary>
    internal static Expression FoldNullOperation(ExpressionScope scope, SyntaxNode node, bool left, int right)
    {
        return null!;
    }

    /// <summary>
    /// Folds '!' over a bool constant; any other unary kind gives null.
    /// </summary>
    internal static Expression FoldLogicalNot(ExpressionScope scope, SyntaxNode node, bool value)
    {
        Expression? result;
        if (node.NodeType == SyntaxKind.LogicalNotExpression)
            result = Expression.Constant(!value);
        else
            result = null;

        return result!;
    }

    /// <summary>
    /// Folds a binary operator over two char constants. Per C# rules both chars are promoted to
    /// int, so '+', '&amp;', '|' and '^' yield int constants, not char: 'A' + 'B' gives 131.
    /// </summary>
    internal static Expression FoldCharBinary(ExpressionScope scope, SyntaxNode node, char left, char right)
    {
        Expression? result = null;
        switch (node.NodeType)
        {
            case SyntaxKind.AddExpression:
                result = Expression.Constant(left + right);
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

            // Equality and ordering compare the chars' code values and yield bool constants.
            case SyntaxKind.EqualsExpression:
                result = Expression.Constant(left == right);
                break;

            case SyntaxKind.NotEqualsExpression:
                result = Expression.Constant(left != right);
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
        }

        return result!;
    }

    /// <summary>
    /// Shifts a char constant by an int count. The char is promoted to int first, so 'A' &lt;&lt; 1
    /// gives the int 130, and the count is masked to its low five bits.
    /// </summary>
    internal static Expression? FoldCharShift(ExpressionScope scope, SyntaxNode node, char left, int right)
    {
        Expression? result = null;
        switch (node.NodeType)
        {
            case SyntaxKind.LeftShiftExpression:
                result = Expression.Constant(left << right);
                break;

            case SyntaxKind.RightShiftExpression:
                result = Expression.Constant(left >> right);
                break;
        }

        return result;
    }

    /// <summary>
    /// Folds a binary operator over two nullable int constants using C# lifted operators. A null
    /// operand makes arithmetic, shift and bitwise results null. With == and !=, two nulls count as
    /// equal. The ordering comparisons give false whenever either side is null.
    /// </summary>
    internal static Expression? FoldNullableIntBinary(ExpressionScope scope, SyntaxNode node, int? left, int? right)
    {
        Expression? result;
        switch (node.NodeType)
        {
            case SyntaxKind.AddExpression:
                // When IsNotSecondKind is set, overflow throws OverflowException; otherwise the
                // result wraps around.
                result = Expression.Constant(scope.IsNotSecondKind ? checked(left + right) : left + right);
                break;

            case SyntaxKind.SubtractExpression:
                result = Expression.Constant(scope.IsNotSecondKind ? checked(left - right) : left - right);
                break;

            case SyntaxKind.MultiplyExpression:
                result = Expression.Constant(scope.IsNotSecondKind ? checked(left * right) : left * right);
                break;

            case SyntaxKind.DivideExpression:
                // Outside IsNotSecondKind, int.MinValue / -1 folds to int.MinValue instead of
                // overflowing. A zero divisor still throws DivideByZeroException, while a null
                // operand gives null without throwing.
                result = Expression.Constant(!scope.IsNotSecondKind && left == int.MinValue && right == -1 ? int.MinValue : left / right);
                break;

            case SyntaxKind.ModuloExpression:
                // A divisor of -1 always folds to 0, the exact result, which also avoids the
                // overflow int.MinValue % -1 would raise. A null divisor fails the -1 test and
                // yields null.
                result = Expression.Constant(right == -1 ? 0 : left % right);
                break;

            case SyntaxKind.LeftShiftExpression:
                result = Expression.Constant(left << right);
                break;

            case SyntaxKind.RightShiftExpression:
                result = Expression.Constant(left >> right);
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
                result = Expression.Constant(left != right);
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
                // Power is computed in double, so 2 ^ 10 gives 1024.0; a null on either side gives
                // null.
                result = Expression.Constant(left != null && right != null ? Math.Pow(left.Value, right.Value) : null);
                break;

            default:
                result = null;
                break;
        }

        return result;
    }

    /// <summary>
    /// Folds a binary operator over two int constants with the same rules as the nullable version,
    /// minus the null cases. Unsupported kinds give null.
    /// </summary>
    internal static Expression FoldIntBinary(ExpressionScope scope, SyntaxNode node, int left, int right)
    {
        Expression? result;
        switch (node.NodeType)
        {
            case SyntaxKind.AddExpression:
                // With IsNotSecondKind set, int.MaxValue + 1 throws OverflowException; without it,
                // it wraps to int.MinValue.
                result = Expression.Constant(scope.IsNotSecondKind ? checked(left + right) : left + right);
                break;

            case SyntaxKind.SubtractExpression:
                result = Expression.Constant(scope.IsNotSecondKind ? checked(left - right) : left - right);
                break;

            case SyntaxKind.MultiplyExpression:
                result = Expression.Constant(scope.IsNotSecondKind ? checked(left * right) : left * right);
                break;

            case SyntaxKind.DivideExpression:
                // Outside IsNotSecondKind, int.MinValue / -1 folds to int.MinValue. In every other
                // case plain division runs, so it can throw OverflowException or
                // DivideByZeroException.
                result = Expression.Constant(!scope.IsNotSecondKind && left == int.MinValue && right == -1 ? int.MinValue : left / right);
                break;

            case SyntaxKind.ModuloExpression:
                // Any value modulo -1 is 0, so that case skips the operator; a zero divisor still
                // throws DivideByZeroException.
                result = Expression.Constant(right == -1 ? 0 : left % right);
                break;

            case SyntaxKind.LeftShiftExpression:
                // C# masks an int shift count to its low five bits, so 1 << 33 folds to 2.
                result = Expression.Constant(left << right);
                break;

            case SyntaxKind.RightShiftExpression:
                result = Expression.Constant(left >> right);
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
                result = Expression.Constant(left != right);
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
                // Math.Pow returns double, so the folded constant is a double even for int
                // operands: 2 ^ 10 gives 1024.0.
                result = Expression.Constant(Math.Pow(left, right));
                break;

            default:
                result = null;
                break;
        }

        return result!;
    }

    /// <summary>
    /// Folds a unary operator over an int constant; kinds other than minus, plus and bitwise not
    /// give null.
    /// </summary>
    internal static Expression FoldIntUnary(ExpressionScope scope, SyntaxNode node, int right)
    {
        Expression? result;

        switch (node.NodeType)
        {
            case SyntaxKind.UnaryMinusExpression:
                // Negating int.MinValue throws OverflowException under IsNotSecondKind; otherwise
                // it wraps back to int.MinValue.
                result = Expression.Constant(scope.IsNotSecondKind ? checked(0 - right) : -right);
                break;

            case SyntaxKind.UnaryPlusExpression:
                result = Expression.Constant(right);
                break;

            case SyntaxKind.BitwiseNotExpression:
                // Bitwise complement flips every bit, so ~5 gives -6.
                result = Expression.Constant(~right);
                break;

            default:
                result = null;
                break;
        }

        return result!;
    }
}
