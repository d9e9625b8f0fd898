/*
 * Turns a unary operator applied to an already built expression into a LINQ expression tree.
 * BuildOperand picks the route. Dynamic-looking operands go to dynamic unary binding, constants
 * are folded at build time by FoldConstantUnary, and object-typed operands go through an operator
 * call. Primitive operands get the factory passed as operation, except that increments and
 * decrements on sbyte, byte, short or ushort, or on a Convert node, go through
 * BuildIncrementOperation. That method widens small types to int, applies the step, narrows back
 * and stores through BuildAssign, so prefix forms yield the new value and postfix forms the old
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;
using Z.Expressions.Compiler.Shared;

#pragma warning disable 1591 // XML Comment

internal static partial class ConstantFolder
{
    /// <summary>
    /// Folds a unary operator over a constant by the type code of its static type, handing the
    /// unboxed value to a type-specific helper; sbyte, byte, short and ushort are widened with
    /// Convert.ToInt32 so they share the int helper.
    /// </summary>
    internal static Expression FoldConstantUnary(ExpressionScope scope, SyntaxNode node, ConstantExpression left)
    {
        ErrorMessages.RequireNonNullExpression(left, node);

        Expression result;
        TypeCode typeCode = TypeHelper.GetTypeCode(left.Type);

        // Only OverflowException is caught; it is rethrown as the same type, with an inner error
        // giving the expression, position and nearby text taken from node.
        try
        {
            switch (typeCode)
            {
                case TypeCode.Boolean:
                    result = FoldLogicalNot(scope, node, (bool)left.Value);
                    break;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    result = FoldIntUnary(scope, node, Convert.ToInt32(left.Value));
                    break;
                case TypeCode.Int32:
                    result = FoldIntUnary(scope, node, (int)left.Value);
                    break;
                case TypeCode.UInt32:
                    result = FoldUIntUnary(scope, node, (uint)left.Value);
                    break;
                case TypeCode.Int64:
                    result = FoldInt64Unary(scope, node, (long)left.Value);
                    break;
                case TypeCode.UInt64:
                    result = BuildUlongUnary(scope, node, (ulong)left.Value);
                    break;
                case TypeCode.Single:
                    result = BuildFloatUnary(scope, node, (float)left.Value);
                    break;
                case TypeCode.Double:
                    result = FoldDoubleUnary(scope, node, (double)left.Value);
                    break;
                case TypeCode.Decimal:
                    result = FoldDecimalUnary(scope, node, (decimal)left.Value);
                    break;
                case TypeCode.String:
                    result = FoldStringOperand(scope, node, (string)left.Value);
                    break;

                case TypeCode.Char:
                    result = FoldCharUnary(scope, node, (char)left.Value);
                    break;

                default:
                    result = null;
                    break;
            }
        }
        catch (OverflowException)
        {
            var overflowInner = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
            throw new OverflowException("The operation overflows at compile time in checked mode", overflowInner);
        }

        // A null result means no case matched (for example a DateTime or Object type code) or a
        // helper returned null; either way it becomes an EvalException naming the operator token
        // and the operand type.
        if (result is null)
        {
            var inner = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
            throw new EvalException(ErrorMessages.CreateTypeError("Operator '{0}' cannot be applied to operand of type '{1}'", node.Token.ToString(), left.Type, node), inner);
        }

        return result;
    }

    /// <summary>
    /// Builds ++ or -- as read, step, narrow and store, choosing the prefix or postfix shape by
    /// comparing operation with the Expression factory methods.
    /// </summary>
    internal static Expression BuildIncrementOperation(ExpressionScope scope, SyntaxNode node, Expression exp, Func<Expression, Expression> operation)
    {
        Expression result = null;

        ErrorMessages.RequireNonNullExpression(exp, node);

        // When exp is a unary node such as a Convert, the store goes to its operand, since a
        // conversion result cannot be assigned; each BuildAssign call converts the new value back
        // to that operand's type.
        Expression target = exp is UnaryExpression unary ? unary.Operand : exp;
        Type originalType = exp.Type;
        // Only these four types are widened to int before the step and narrowed back afterwards.
        bool isSmallType = exp.Type == typeof(sbyte) || exp.Type == typeof(byte) || exp.Type == typeof(short) || exp.Type == typeof(ushort);

        if (isSmallType)
        {
            exp = Expression.Convert(exp, typeof(int));
        }

        // Delegates to the same static method compare equal, so the method group the caller passed
        // selects the branch.
        if (operation == Expression.PostIncrementAssign)
        {
            result = Expression.Increment(exp);

            if (isSmallType)
            {
                // For a byte holding 255, exp is (int)255, Increment gives 256, and the unchecked
                // Convert back to byte gives 0, which is stored.
                result = Expression.Convert(result, originalType);
            }

            // Continuing that example, the block below still yields 255, but typed int, because
            // previousValue takes exp.Type after widening.
            result = BuildAssign(scope, node, target, Expression.Convert(result, target.Type));

            // the value before the increment is returned
            ParameterExpression previousValue = Expression.Variable(exp.Type);
            // A block yields its last expression, so the value read before the change is kept in
            // a variable and returned after the store.
            result = Expression.Block(new[] { previousValue }, Expression.Assign(previousValue, exp), result, previousValue);
        }
        else if (operation == Expression.PostDecrementAssign)
        {
            result = Expression.Decrement(exp);

            if (isSmallType)
            {
                result = Expression.Convert(result, originalType);
            }

            result = BuildAssign(scope, node, target, Expression.Convert(result, target.Type));

            // the value before the decrement is returned
            ParameterExpression previousValue = Expression.Variable(exp.Type);
            result = Expression.Block(new[] { previousValue }, Expression.Assign(previousValue, exp), result, previousValue);
        }
        else if (operation == Expression.PreIncrementAssign)
        {
            result = Expression.Increment(exp);

            if (isSmallType)
            {
                result = Expression.Convert(result, originalType);
            }

            result = BuildAssign(scope, node, target, Expression.Convert(result, target.Type));
            // Re-reading exp after the store makes the block yield the new value; for small types
            // exp is the widened int read of the target, so the block is typed int.
            result = Expression.Block(result, exp);
        }
        else if (operation == Expression.PreDecrementAssign)
        {
            result = Expression.Decrement(exp);

            if (isSmallType)
            {
                result = Expression.Convert(result, originalType);
            }

            result = BuildAssign(scope, node, target, Expression.Convert(result, target.Type));
            result = Expression.Block(result, exp);
        }
        else
        {
            // Any factory other than the four increment and decrement methods ends here with a
            // general error.
            throw ErrorMessages.CreateError("Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: info@vendor.example", node);
        }

        return result;
    }

    /// <summary>
    /// Create an assign expression
    /// <para>Example: a = b </para>
    /// </summary>
    internal static Expression BuildAssign(ExpressionScope scope, SyntaxNode node, Expression left, UnaryExpression right)
    {
        Expression result = null;

        try
        {
            // Expression.Assign throws when left is not writable or the value type does not fit
            // it; any such failure falls back to BuildMemberAssignment with the same operands.
            result = Expression.Assign(left, right);
        }
        catch
        {
            result = BuildMemberAssignment(scope, node, left, right);
        }

        return result;
    }

    internal static Expression BuildOperand(ExpressionScope scope, SyntaxNode node, Expression exp, Func<Expression, Expression> operation)
    {
        Expression result = null;

        // Dynamic candidates are checked before constants, so a dynamic or object-returning call
        // never reaches constant folding.
        if (exp.IsDynamicCandidate())
        {
            result = BuildUnaryOperation(scope, node, exp);

            // with a dynamic not (x!) we must be sure that we have the right type. Unless its dynamic call.test(null)
            if (exp.Type == typeof(object) && node.Kind == SyntaxKind.LogicalNotExpression)
            {
                // The dynamic result is typed object, so a logical not is converted to bool so
                // that it can be used as a condition.
                result = Expression.Convert(result, typeof(bool));
            }
        }
        else if (exp is ConstantExpression constant)
        {
            // Constants are folded immediately, so errors such as overflow are raised while the
            // tree is built rather than when it runs.
            result = FoldConstantUnary(scope, node, constant);
        }
        else
        {
            ErrorMessages.RequireNonNullExpression(exp, node);
            // Type code Object covers operands without a primitive type code, whose operators are
            // not handled by the primitive branches below.
            if (TypeHelper.GetTypeCode(exp.Type) == TypeCode.Object)
            {
                // with a dynamic not (x!) we must be sure that we have the right type. Unless its dynamic call.test(null)
                if (exp.Type == typeof(object) && node.Kind == SyntaxKind.LogicalNotExpression)
                {
                    UnaryExpression unaryExpression = Expression.Convert(exp, typeof(bool));
                    // Converting the object to bool first lets the plain Not factory build the
                    // expression; the conversion fails at run time if the value is not a boolean.
                    result = operation(unaryExpression);
                }
                else
                {
                    // For a variable operand and a postfix form, the block below reads the old
                    // value, stores the operator result into the variable and yields the old
                    // value.
                    result = BuildUnaryOperatorCall(scope, node, exp);

                    // A postfix form on a variable stores the new value and yields the one from before.
                    if (exp is ParameterExpression && result != null && (operation == Expression.PostIncrementAssign || operation == Expression.PostDecrementAssign))
                    {
                        var before = Expression.Variable(exp.Type);
                        result = Expression.Block(new[] { before }, Expression.Assign(before, exp), Expression.Assign(exp, result), before);
                    }
                }
            }
            else
            {
                // A Convert node cannot be assigned to, so increments on it are routed to
                // BuildIncrementOperation, which stores through the node's operand instead.
                if (exp.NodeType == ExpressionType.Convert || exp.NodeType == ExpressionType.ConvertChecked)
                {
                    if (operation == Expression.PostIncrementAssign
                        || operation == Expression.PostDecrementAssign
                        || operation == Expression.PreIncrementAssign
                        || operation == Expression.PreDecrementAssign)
                    {
                        result = BuildIncrementOperation(scope, node, exp, operation);
                        return result;
                    }
                }

                if (operation == Expression.PostIncrementAssign
                    || operation == Expression.PostDecrementAssign
                    || operation == Expression.PreIncrementAssign
                    || operation == Expression.PreDecrementAssign)
                {
                    // The four small integer types need the widening path; other primitive types
                    // take the factory directly.
                    if (exp.Type == typeof(sbyte) || exp.Type == typeof(byte) || exp.Type == typeof(short) || exp.Type == typeof(ushort))
                    {
                        result = BuildIncrementOperation(scope, node, exp, operation);
                    }
                    else
                    {
                        result = operation(exp);
                    }
                }
                else if (operation == Expression.Negate)
                {
                    if (exp.Type != null && exp.Type == typeof(char))
                    {
                        // Negating a char produces an int, so -'a' builds as -(int)'a', yielding
                        // -97 rather than a char.
                        exp = Expression.Convert(exp, typeof(int));
                    }

                    result = operation(exp);
                }
                else if (operation == Expression.NegateChecked)
                {
                    if (exp.Type != null && exp.Type == typeof(char))
                    {
                        exp = Expression.Convert(exp, typeof(int));
                    }

                    result = operation(exp);
                }
                else
                {
                    result = operation(exp);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Marks expressions that must be bound dynamically: Dynamic nodes and method calls whose
    /// static return type is object; null and every other node kind give false.
    /// </summary>
    public static bool IsDynamicCandidate(this Expression exp)
    {
        if (exp is null)
        {
            return false;
        }

        switch (exp.NodeType)
        {
            case ExpressionType.Dynamic:
                return true;
            case ExpressionType.Call:
                return exp.Type == typeof(object);
            default:
                return false;
        }
    }

    #region Class

    /// <summary>
    /// Nested class pairing a callback that takes an object and a string and returns an object with
    /// a set of reflection binding flags.
    /// </summary>
    public class DynamicGetMemberContext
    {
        public Func<object, string, object> MissingValueFactory { get; set; }
        public BindingFlags BindingFlags { get; set; }
    }

    /// <summary>
    /// Nested class holding a syntax node together with its left and right child nodes.
    /// </summary>
    internal class BinaryFrame
    {
        public SyntaxNode Node;
        public SyntaxNode LeftNode;
        public SyntaxNode RightNode;
    }

    #endregion
}
