/*
 * Evaluates one binary operator on two constant values at run time, choosing the operator by
 * matching the passed expression factory delegate against the Expression factory methods. Both
 * values are treated as dynamic, so the operator is bound to their actual run-time types and the
 * result comes back boxed as object. The checks run in order and the first match returns, so each
 * factory maps to exactly one branch.
 */
using System;
using System.Linq.Expressions;

internal static partial class ConstantFolder
{
    /// <summary>
    /// The factory is matched by delegate equality against method groups converted to the same
    /// delegate type. It only matches if it was built from the two-argument Expression factory
    /// itself, not from a lambda wrapping it.
    /// </summary>
    internal static object CompileBinaryDynamic<T1, T2>(T1 leftValueTyped, T2 rightValueTyped, Func<Expression, Expression, Expression> factory)
    {
        dynamic left = leftValueTyped;
        dynamic right = rightValueTyped;

        // Two null values carry no run-time type, so the dynamic binder would have no addition
        // operator to choose. When either declared type is Nullable, null is returned instead,
        // matching lifted addition where null plus null is null.
        if (left == null && right == null && factory == Expression.Add
            && ((typeof(T1).IsGenericType && typeof(T1).GetGenericTypeDefinition() == typeof(Nullable<>))
                || (typeof(T2).IsGenericType && typeof(T2).GetGenericTypeDefinition() == typeof(Nullable<>))))
        {
            return null;
        }

        if (factory == Expression.Add)
        {
            return left + right;
        }

        if (factory == Expression.AddAssign)
        {
            // Compound assignment only updates the local dynamic copy and yields the new value.
            // The result is the same as the plain operator.
            return left += right;
        }

        if (factory == Expression.AddAssignChecked)
        {
            // The checked context also governs the dynamic operation. Int32.MaxValue plus 1 throws
            // OverflowException here, while the unchecked Add branch wraps to Int32.MinValue.
            return checked(left += right);
        }

        if (factory == Expression.AddChecked)
        {
            return checked(left + right);
        }

        if (factory == Expression.And)
        {
            return left & right;
        }

        if (factory == Expression.AndAlso)
        {
            // With constant operands, short-circuiting changes nothing observable; the result is
            // the logical AND.
            return left && right;
        }

        if (factory == Expression.AndAssign)
        {
            return left &= right;
        }

        if (factory == Expression.Divide)
        {
            // Integer division by zero throws DivideByZeroException, while double division gives
            // infinity or NaN.
            return left / right;
        }

        if (factory == Expression.DivideAssign)
        {
            return left /= right;
        }
        if (factory == Expression.Equal)
        {
            return left == right;
        }

        if (factory == Expression.ExclusiveOr)
        {
            return left ^ right;
        }

        if (factory == Expression.ExclusiveOrAssign)
        {
            return left ^= right;
        }

        if (factory == Expression.GreaterThan)
        {
            return left > right;
        }

        if (factory == Expression.GreaterThanOrEqual)
        {
            return left >= right;
        }

        if (factory == Expression.LessThan)
        {
            return left < right;
        }

        if (factory == Expression.LessThanOrEqual)
        {
            return left <= right;
        }

        if (factory == Expression.Modulo)
        {
            return left % right;
        }

        if (factory == Expression.ModuloAssign)
        {
            return left %= right;
        }

        if (factory == Expression.Multiply)
        {
            return left * right;
        }

        if (factory == Expression.MultiplyAssign)
        {
            return left *= right;
        }

        if (factory == Expression.MultiplyAssignChecked)
        {
            return checked(left *= right);
        }

        if (factory == Expression.MultiplyChecked)
        {
            return checked(left * right);
        }

        if (factory == Expression.NotEqual)
        {
            return left != right;
        }

        if (factory == Expression.Or)
        {
            return left | right;
        }

        if (factory == Expression.OrAssign)
        {
            return left |= right;
        }

        if (factory == Expression.OrElse)
        {
            return left || right;
        }

        if (factory == Expression.Subtract)
        {
            return left - right;
        }

        if (factory == Expression.SubtractAssign)
        {
            return left -= right;
        }

        if (factory == Expression.SubtractAssignChecked)
        {
            return checked(left -= right);
        }

        if (factory == Expression.SubtractChecked)
        {
            return checked(left - right);
        }

        // Reached when the factory matches none of the listed operators.
        throw new Exception("Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: info@support.example");
    }
}
