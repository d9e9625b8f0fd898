/*
 * Turns assignment syntax nodes into expression-tree assignments, and folds operator nodes whose
 * operands are already known bool, char or int? values into constant expressions.
 * BuildAssignmentExpression first declares or looks up the target. It then builds the right side
 * and adapts its type to the target. Last, it picks a plain assign, a dynamic index setter call or
 * a member assignment helper. Each fold method switches on the node's kind and returns null for
 * any kind it does not handle, so the caller gets no constant. The int? fold reads the scope's
 * checked flag, so overflow either throws or wraps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.Compiler.Shared;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Handles three right-side shapes: an array initializer, a delegate body, or any other
    /// expression. The first two need the target's type before they can be built; the third builds
    /// the right side first.
    /// </summary>
    internal static Expression BuildAssignmentExpression(ExpressionScope scope, SyntaxNode syntax)
    {
        Expression item;

        // An initializer body such as { 1, 2 } becomes a new array of the target's element type.
        if (syntax.Right.Kind == SyntaxKind.AnonymousBodyContainer)
        {
            Expression? result = null;
            // A node to the left of the name means a declaration with a type, so a new variable is
            // created; otherwise the name is looked up in scope, or the left node is built as an
            // expression.
            if (syntax.Left.Left != null)
            {
                var type = ResolveTypeWithLeft(scope, syntax.Left.Left, true);
                result = scope.CreateVariable(type!, syntax.Left.Token.Value);
            }
            else
                result = syntax.Left.Token != null ? scope.GetValueExpressionOrNull(scope, syntax.Left.Token.Value, false) : BuildExpression(scope, syntax.Left, null, false);

            var results = new List<Expression>();
            foreach (var item2 in syntax.Right.Body!.Nodes[0].Nodes)
                results.Add(BuildExpression(scope, item2, null, false));

            // The target must be an array type; for any other type GetElementType yields null and
            // NewArrayInit throws.
            var expressions = Expression.NewArrayInit(result!.Type.GetElementType()!, results);

            item = Expression.Assign(result, expressions);
        }
        else if (syntax.Right.Kind == SyntaxKind.DelegateKeyword)
        {
            Expression? result = null;
            if (syntax.Left.Left != null)
            {
                var type = ResolveTypeWithLeft(scope, syntax.Left.Left, true);
                result = scope.CreateVariable(type!, syntax.Left.Token.Value);
            }
            else
                result = syntax.Left.Token != null ? scope.GetValueExpressionOrNull(scope, syntax.Left.Token.Value, false) : BuildExpression(scope, syntax.Left, null, false);

            // The delegate lambda takes its signature from the target's type, so the target has to
            // be resolved first.
            item = CreateDelegateLambda(scope, result!.Type, syntax, Mode.Method, false);

            item = Expression.Assign(result, item);
        }
        else
        {
            // The right side is built before the target so a "var" declaration can copy its type.
            var expressionLeft = BuildExpression(scope, syntax.Right, null, false);

            Expression? result = null;
            if (syntax.Left.Left != null)
            {
                // For "var n = 5" the variable gets the right side's type, int; otherwise the
                // declared type is resolved.
                var type2 = syntax.Left.Left.Token?.Value == "var" ? expressionLeft.Type : ResolveTypeWithLeft(scope, syntax.Left.Left, true);
                if (type2 == null)
                {
                    var error = ErrorMessages.CreateError("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", syntax);
                    // Inside a LINQ scope, a message that shows a single '=' but no '==' gets a
                    // hint wrapped around the original error.
                    if (scope.TopScope.IsLinq && error.Message.Contains("=") && !error.Message.Contains("=="))
                        throw EvalException.Create("This error often occurs when you try to use the equal operators with '=' instead of '==' in a LINQ expression. ", error);

                    throw error;
                }

                result = scope.CreateVariable(type2, syntax.Left.Token!.Value);
            }
            else if (scope.ReturnType != null)
                result = scope.CreateVariable(scope.ReturnType!, syntax.Left.Token!.Value);
            else
                result = syntax.Left.Token != null ? scope.GetValueExpressionOrNull(scope, syntax.Left.Token.Value, false) : BuildExpression(scope, syntax.Left, null, false);
            
            // The target must exist. The loop that follows peels Convert/ConvertChecked wrappers
            // because Expression.Assign needs a writable left side, so result.Type below is the
            // unwrapped node's type.
            ErrorMessages.RequireNonNullExpression(result!, syntax);

            while (result!.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked) result = ((UnaryExpression)result).Operand;

            if (expressionLeft == null && syntax.Right.Kind == SyntaxKind.AnonymousBodyContainer)
            {
                if (result.Type.IsArray)
                {
                    var enumerable = new List<Expression>();
                    foreach (var item3 in syntax.Right.Nodes[0].Nodes)
                        enumerable.Add(BuildExpression(scope, item3, null, false));

                    expressionLeft = Expression.NewArrayInit(result.Type.GetElementType()!, enumerable);
                }
            }
            else if (expressionLeft == null && syntax.Right.Kind == SyntaxKind.SimpleLambdaExpression)
                expressionLeft = CreateDelegateLambda(scope, result.Type, syntax.Right, Mode.Action, false);

            // By here the right side must have been built, either directly or as a lambda typed
            // from the target.
            ErrorMessages.RequireNonNullExpression(expressionLeft!, syntax);

            // Types are made to match before assigning, because Expression.Assign rejects a
            // mismatch.
            if (expressionLeft!.Type != result.Type)
            {
                // A char constant assigned to a string becomes that one-character string: 'x'
                // gives "x".
                if (result.Type == typeof(string) && expressionLeft is ConstantExpression expression && expression.Type == typeof(char))
                    expressionLeft = Expression.Constant(expression.Value!.ToString());
                else
                {
                    // A null constant can only go into a reference or Nullable<T> target; "int i =
                    // null" is rejected here instead of failing inside Expression.Convert.
                    if (expressionLeft is ConstantExpression expression2 && expression2.Value == null)
                    {
                        if (!TypeExtensions.IsReferenceOrNullable(result.Type))
                            throw ErrorMessages.CreateError("Cannot convert null to '" + result.Type.Name + "' because it is a non-nullable value type.", syntax);
                    }

                    expressionLeft = Expression.Convert(expressionLeft!, result.Type);
                }
            }

            // A target that reads through DynamicIndex is turned into a call to DynamicIndexSet.
            // It passes the read call's first two arguments, then the value boxed to object
            // because the setter takes it that way.
            if (!scope.TopScope.DisableDynamicResolution && result.NodeType == ExpressionType.Call && ((MethodCallExpression)result).Method.Name == "DynamicIndex")
                item = Expression.Call(typeof(ConstantFolder).GetMethod("DynamicIndexSet", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!, ((MethodCallExpression)result).Arguments.ToList()[0], ((MethodCallExpression)result).Arguments.ToList()[1], expressionLeft.Type == typeof(object) ? expressionLeft : Expression.Convert(expressionLeft, typeof(object)));
            else if (IsMemberAssignmentTarget(result))
                item = BuildMemberAssignment(scope, syntax, result, expressionLeft);
            else
                item = Expression.Assign(result, expressionLeft);
        }

        // Each branch assigns item exactly once; the result is the assignment node or the setter
        // call.
        return item;
    }

    /// <summary>
    /// Both operands are already constants, so short-circuiting has nothing left to skip. The
    /// logical and bitwise forms give the same values.
    /// </summary>
    internal static Expression FoldBooleanBinary(ExpressionScope scope, SyntaxNode syntax, bool left, bool right)
    {
        Expression expression;
        switch (syntax.Kind)
        {
            case SyntaxKind.LogicalAndExpression:
                expression = Expression.Constant(left && right);
                break;

            case SyntaxKind.LogicalOrExpression:
                expression = Expression.Constant(left || right);
                break;

            case SyntaxKind.BitwiseAndExpression:
                expression = Expression.Constant(left && right);
                break;

            case SyntaxKind.BitwiseOrExpression:
                expression = Expression.Constant(left || right);
                break;

            // Exclusive or on bools is inequality: true ^ false is true, true ^ true is false.
            case SyntaxKind.ExclusiveOrExpression:
                expression = Expression.Constant(left != right);
                break;

            case SyntaxKind.EqualsExpression:
                expression = Expression.Constant(left == right);
                break;

            case SyntaxKind.NotEqualsExpression:
                expression = Expression.Constant(left != right);
                break;

            // Null means the node's kind cannot be folded for two bools.
            default:
                expression = null;
                break;
        }

        return expression;
    }

    /// <summary>
    /// Returns null for every input, so no bool and int pair is folded to a constant.
    /// </summary>
    internal static Expression FoldMixedBinary(ExpressionScope scope, SyntaxNode syntax, bool left, int right)
    {
        return null;
    }

    /// <summary>
    /// Only logical not is folded; any other unary kind gives null.
    /// </summary>
    internal static Expression FoldLogicalNot(ExpressionScope scope, SyntaxNode syntax, bool operand)
    {
        return syntax.Kind == SyntaxKind.LogicalNotExpression ? Expression.Constant(!operand) : null;
    }

    /// <summary>
    /// C# promotes char operands to int. Arithmetic and bitwise cases therefore yield int constants
    /// and comparisons yield bool, never char.
    /// </summary>
    internal static Expression FoldCharBinary(ExpressionScope scope, SyntaxNode syntax, char left, char right)
    {
        Expression expression;
        switch (syntax.Kind)
        {
            case SyntaxKind.AddExpression:
                // 'a' + 'b' is 97 + 98 = 195, an int constant rather than a character.
                expression = Expression.Constant(left + right);
                break;

            case SyntaxKind.BitwiseAndExpression:
                expression = Expression.Constant(left & right);
                break;

            case SyntaxKind.BitwiseOrExpression:
                expression = Expression.Constant(left | right);
                break;

            case SyntaxKind.ExclusiveOrExpression:
                expression = Expression.Constant(left ^ right);
                break;

            case SyntaxKind.EqualsExpression:
                expression = Expression.Constant(left == right);
                break;

            case SyntaxKind.NotEqualsExpression:
                expression = Expression.Constant(left != right);
                break;

            // Relational operators compare UTF-16 code units, so 'Z' < 'a' is true (90 < 97).
            case SyntaxKind.LessThanExpression:
                expression = Expression.Constant(left < right);
                break;

            case SyntaxKind.GreaterThanExpression:
                expression = Expression.Constant(left > right);
                break;

            case SyntaxKind.LessThanOrEqualExpression:
                expression = Expression.Constant(left <= right);
                break;

            case SyntaxKind.GreaterThanOrEqualExpression:
                expression = Expression.Constant(left >= right);
                break;

            default:
                expression = null;
                break;
        }

        return expression;
    }

    /// <summary>
    /// The shifted value is an int, and C# masks the count to its low five bits.
    /// </summary>
    internal static Expression FoldCharShift(ExpressionScope scope, SyntaxNode syntax, char left, int count)
    {
        Expression expression;
        switch (syntax.Kind)
        {
            case SyntaxKind.LeftShiftExpression:
                // 'A' << 1 is 65 << 1 = 130, as an int.
                expression = Expression.Constant(left << count);
                break;

            case SyntaxKind.RightShiftExpression:
                expression = Expression.Constant(left >> count);
                break;

            default:
                expression = null;
                break;
        }

        return expression;
    }

    /// <summary>
    /// Both cases produce an int: -'A' is -65 and +'A' is 65.
    /// </summary>
    internal static Expression FoldCharUnary(ExpressionScope scope, SyntaxNode syntax, char operand)
    {
        Expression expression;
        switch (syntax.Kind)
        {
            case SyntaxKind.UnaryMinusExpression:
                expression = Expression.Constant(-operand);
                break;

            case SyntaxKind.UnaryPlusExpression:
                expression = Expression.Constant((int)operand);
                break;

            default:
                expression = null;
                break;
        }

        return expression;
    }

    /// <summary>
    /// Operators are C#'s lifted forms. A null operand makes arithmetic, bitwise and shift results
    /// null, which Expression.Constant stores as a null of type object.
    /// </summary>
    internal static Expression FoldNullableIntBinary(ExpressionScope scope, SyntaxNode syntax, int? left, int? right)
    {
        Expression expression;
        switch (syntax.Kind)
        {
            case SyntaxKind.AddExpression:
                // When the scope is checked, overflow throws OverflowException at fold time;
                // otherwise it wraps, so int.MaxValue + 1 gives int.MinValue.
                expression = Expression.Constant(scope.IsNotUnchecked ? checked(left + right) : left + right);
                break;

            case SyntaxKind.SubtractExpression:
                expression = Expression.Constant(scope.IsNotUnchecked ? checked(left - right) : left - right);
                break;

            case SyntaxKind.MultiplyExpression:
                expression = Expression.Constant(scope.IsNotUnchecked ? checked(left * right) : left * right);
                break;

            case SyntaxKind.DivideExpression:
                // int.MinValue / -1 overflows even in unchecked C#. An unchecked scope gets the
                // wrapped result int.MinValue; a checked scope lets the division throw. A zero
                // divisor still throws DivideByZeroException.
                if (!scope.IsNotUnchecked && left == int.MinValue && right == -1)
                    expression = Expression.Constant(int.MinValue);
                else
                    expression = Expression.Constant(left / right);
                break;

            case SyntaxKind.ModuloExpression:
                // Any value % -1 is 0. Returning it directly avoids the overflow that int.MinValue
                // % -1 raises.
                if (right == -1)
                    expression = Expression.Constant(0);
                else
                    expression = Expression.Constant(left % right);
                break;

            // The shift count is masked to five bits, so 1 << 33 equals 1 << 1 = 2.
            case SyntaxKind.LeftShiftExpression:
                expression = Expression.Constant(left << right);
                break;

            case SyntaxKind.RightShiftExpression:
                expression = Expression.Constant(left >> right);
                break;

            case SyntaxKind.BitwiseAndExpression:
                expression = Expression.Constant(left & right);
                break;

            case SyntaxKind.BitwiseOrExpression:
                expression = Expression.Constant(left | right);
                break;

            case SyntaxKind.ExclusiveOrExpression:
                expression = Expression.Constant(left ^ right);
                break;

            // Equality is lifted too: null == null is true and 5 == null is false.
            case SyntaxKind.EqualsExpression:
                expression = Expression.Constant(left == right);
                break;

            case SyntaxKind.NotEqualsExpression:
                expression = Expression.Constant(left != right);
                break;

            // Relational comparisons with a null operand are false in both directions.
            case SyntaxKind.LessThanExpression:
                expression = Expression.Constant(left < right);
                break;

            case SyntaxKind.GreaterThanExpression:
                expression = Expression.Constant(left > right);
                break;

            case SyntaxKind.LessThanOrEqualExpression:
                expression = Expression.Constant(left <= right);
                break;

            case SyntaxKind.GreaterThanOrEqualExpression:
                expression = Expression.Constant(left >= right);
                break;
            
            case SyntaxKind.ExponentExpression:
                // Math.Pow returns double, so 2 ** 10 folds to 1024.0 rather than an int; a null
                // operand gives a null constant.
                expression = left is not null && right is not null ? Expression.Constant(Math.Pow(left.Value, right.Value)) : Expression.Constant(null);
                break;

            // Null signals the kind is not foldable for int? operands.
            default:
                expression = null;
                break;
        }

        return expression;
    }
}
