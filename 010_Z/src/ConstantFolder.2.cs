using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;

#pragma warning disable 1591
internal static partial class ConstantFolder
{
    /// <summary>
    /// Builds an Add or Remove call on a collection, converting the item or source collection to
    /// the collection's element type and throwing when no conversion exists.
    /// </summary>
    internal static Expression BuildCollectionAddRemove(Expression _base, Expression expression, SyntaxNode node, bool isRemove = false)
    {
        if (_base.Type.GetInterfaces().Count(p => p.Name == "ICollection`1") > 1)
        {
            throw ErrorMessages.CreateError("Oops! The left expression must inherit from the `ICollection<>` interface in the method `AddRemoveICollection`", node.Left);
        }

        // Single throws if the left type implements no ICollection<T>; more than one is rejected
        // just above.
        var t1 = _base.Type.GetInterfaces().Single(p => p.Name == "ICollection`1");
        var elementType = t1.GetGenericArguments()[0];
        MethodInfo method;

        // When the right side is itself a collection, the whole collection is passed as one
        // argument to the chosen method.
        if (expression.Type.GetInterfaces().Count(p => p.Name == "ICollection`1") > 0)
        {
            var isStaticCall = true;
            var t2 = expression.Type.GetInterfaces().Single(p => p.Name == "ICollection`1")!.GetGenericArguments()[0];
            if (elementType != t2)
            {
                if (ExpressionHelpers.GetConversionRank(t2, elementType) == -1)
                {
                    throw ErrorMessages.CreateError("Oops! The type `" + t2.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", node);
                }

                // Enumerable.Cast is applied only after the conversion check, so an incompatible
                // element type fails here instead of when the call is evaluated.
                expression = Expression.Call(typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).First(p => p.Name == "Cast").MakeGenericMethod(elementType), expression);
            }

            if (isRemove)
            {
                method = InternalPublicMethod.GetRemoveMethod.MakeGenericMethod(elementType);
            }
            else
            {
                var exTypeRemove = typeof(ICollection<>).MakeGenericType(t2);
                var methods = _base.Type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name == "Remove" && p.GetParameters().Length == 1 && exTypeRemove.IsAssignableFrom(p.GetParameters()[0].ParameterType)).ToList();
                if (methods.Count > 0)
                {
                    method = methods.First();
                    isStaticCall = false;
                }
                else
                {
                    method = InternalPublicMethod.GetAddMethod.MakeGenericMethod(elementType);
                }
            }

            // A method found on the left type is called on it as an instance; the internal helper
            // methods are static and take the left side as their first argument.
            if (isStaticCall == false)
            {
                return Expression.Call(_base, method, expression);
            }

            return Expression.Call(method, _base, expression);
        }

        var exConstant = expression as ConstantExpression;
        // Only a constant char is turned into a string here; a non-constant char goes through the
        // general non-string path below.
        if (elementType == typeof(string))
        {
            if (exConstant != null)
            {
                if (exConstant.Type == typeof(char))
                {
                    expression = Expression.Constant(InternalPublicMethod.ToStringSafe(exConstant.Value));
                }
            }
        }

        if (elementType == typeof(string))
        {
            if (expression.Type != typeof(string))
            {
                expression = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(expression, typeof(object)));
            }
        }

        // Compares against the type left after the string handling, so a value already rewritten
        // to string skips the conversion.
        if (elementType != expression.Type)
        {
            if (ExpressionHelpers.GetConversionRank(expression.Type, elementType) == -1)
            {
                throw ErrorMessages.CreateError("Oops! The type `" + expression.Type.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", node);
            }

            expression = Expression.Convert(expression, elementType);
        }

        if (isRemove)
        {
            method = t1.GetMethod("Remove", BindingFlags.Instance | BindingFlags.Public)!;
        }
        else
        {
            method = t1.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public)!;
        }

        return Expression.Call(_base, method, expression);
    }

    internal static Expression BuildNodeExpression(ExpressionScope scope, SyntaxNode expression, Func<Expression, Expression, Expression> func)
    {
        var left = BuildExpression(scope, expression.Left, null, false);
        var right = BuildExpression(scope, expression.Right, null, false);

        // Only the left side must be non-null; the right may be null when passed on to
        // BuildBinaryExpression.
        ErrorMessages.RequireNonNullExpression(left, expression.Left);
        return BuildBinaryExpression(scope, expression, left, right, func);
    }

    /// <summary>
    /// Builds one binary node from two built operands; func is the Expression factory of the
    /// operator (Expression.Add...), compared by identity to choose each branch. Two constants
    /// are folded; an operand of type object or dynamic makes the operation late-bound
    /// (CompileBinaryDynamic); operands of different types are converted to their common type.
    /// </summary>
    internal static Expression BuildBinaryExpression(ExpressionScope scope, SyntaxNode node, Expression leftExpression, Expression rightExpression, Func<Expression, Expression, Expression> func)
    {
        Expression expression;

        var left = leftExpression as ConstantExpression;
        var right = rightExpression as ConstantExpression;

        // A null constant takes the type of the other operand, made nullable: null == 5 compares
        // two int? values.
        if (left != null && left.Value == null && rightExpression.Type != typeof(object))
        {
            leftExpression = Expression.Constant(null, TypeExtensions.IsReferenceOrNullable(rightExpression.Type) ? rightExpression.Type : typeof(Nullable<>).MakeGenericType(rightExpression.Type));
            left = (ConstantExpression)leftExpression;
        }
        else if (right != null && right.Value == null && leftExpression.Type != typeof(object))
        {
            rightExpression = Expression.Constant(null, TypeExtensions.IsReferenceOrNullable(leftExpression.Type) ? leftExpression.Type : typeof(Nullable<>).MakeGenericType(leftExpression.Type));
            right = (ConstantExpression)rightExpression;
        }

        // Two constants are folded, unless one is an untyped object null while dynamic resolution
        // is on.
        if (left != null && right != null
            && (scope.TopScope.DisableDynamicResolution || ((left.Value != null || left.Type != typeof(object)) && (right.Value != null || right.Type != typeof(object)))))
        {
            return EvaluateBinary(scope, node, left, right);
        }

        // Late binding is forced when either side is dynamic, or when exactly one side is object.
        var isForceDynamic = !scope.TopScope.DisableDynamicResolution
            && (leftExpression.IsDynamicCandidate() || rightExpression.IsDynamicCandidate()
                || (leftExpression.Type == typeof(object)) != (rightExpression.Type == typeof(object)));

        // Equality on object stays a reference comparison unless ForceObjectAsDynamic is set;
        // any other operator on an object operand, or on a member declared object, is late-bound.
        if (!isForceDynamic && !scope.TopScope.DisableDynamicResolution
            && ((func != Expression.Equal && func != Expression.NotEqual) || scope.TopScope.ForceObjectAsDynamic)
            && (leftExpression.Type == typeof(object) || rightExpression.Type == typeof(object)
                || (leftExpression is MemberExpression leftMember && BindingFlagsHelper.GetMemberType(leftMember.Member) == typeof(object))
                || (rightExpression is MemberExpression rightMember && BindingFlagsHelper.GetMemberType(rightMember.Member) == typeof(object))))
        {
            isForceDynamic = true;
        }

        ErrorMessages.RequireNonNullExpression(rightExpression, node);

        if (isForceDynamic)
        {
            expression = Expression.Call(typeof(ConstantFolder).GetMethod("CompileBinaryDynamic", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public)!.MakeGenericMethod(leftExpression.Type, rightExpression.Type), leftExpression, rightExpression, Expression.Constant(func));

            // A compound assignment writes the late-bound result back into the left operand, and
            // a comparison or logical operator must give bool.
            if (func == Expression.AddAssign || func == Expression.AddAssignChecked || func == Expression.AndAssign || func == Expression.DivideAssign || func == Expression.ModuloAssign || func == Expression.ExclusiveOrAssign
                || func == Expression.MultiplyAssign || func == Expression.MultiplyAssignChecked || func == Expression.OrAssign || func == Expression.SubtractAssign || func == Expression.SubtractAssignChecked)
            {
                if (leftExpression.Type != expression.Type)
                    expression = Expression.Convert(expression, leftExpression.Type);

                expression = Expression.Assign(leftExpression, expression);
            }
            else if (func == Expression.Equal || func == Expression.GreaterThan || func == Expression.GreaterThanOrEqual || func == Expression.LessThan || func == Expression.LessThanOrEqual
                     || func == Expression.NotEqual || func == Expression.OrElse || func == Expression.AndAlso)
            {
                expression = Expression.Convert(expression, typeof(bool));
            }

            return expression;
        }

        // When both sides are enums, the left enum type wins; enum operations run on the
        // underlying integer type.
        var enumType = TypeHelper.IsEnumType(leftExpression.Type) ? leftExpression.Type : TypeHelper.IsEnumType(rightExpression.Type) ? rightExpression.Type : null;
        var commonType = GetCommonNumericType(leftExpression.Type, rightExpression.Type);
        var underlyingType = enumType != null && commonType != null && commonType.IsEnum ? commonType.GetEnumUnderlyingType() : null;

        // No common type: a Nullable side converts the other to its type, a dynamic side converts
        // to the other's type, and a user-defined operator is tried outside LINQ.
        if (commonType == typeof(object))
        {
            expression = null;

            if (TypeHelper.IsGenericType(leftExpression.Type) && leftExpression.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                if (!TypeHelper.IsGenericType(rightExpression.Type) || leftExpression.Type.GetGenericTypeDefinition() != rightExpression.Type.GetGenericTypeDefinition())
                {
                    rightExpression = Expression.Convert(rightExpression, leftExpression.Type);
                    expression = func(leftExpression, rightExpression);
                }
            }
            else if (TypeHelper.IsGenericType(rightExpression.Type) && rightExpression.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                if (!TypeHelper.IsGenericType(leftExpression.Type) || leftExpression.Type.GetGenericTypeDefinition() != rightExpression.Type.GetGenericTypeDefinition())
                {
                    leftExpression = Expression.Convert(leftExpression, rightExpression.Type);
                    expression = func(leftExpression, rightExpression);
                }
            }
            else if (!leftExpression.IsDynamicCandidate() && rightExpression.IsDynamicCandidate())
            {
                rightExpression = Expression.Convert(rightExpression, leftExpression.Type);
            }
            else if (!rightExpression.IsDynamicCandidate() && leftExpression.IsDynamicCandidate())
            {
                leftExpression = Expression.Convert(leftExpression, rightExpression.Type);
            }

            if (expression == null && !scope.TopScope.IsLinq)
                expression = BuildBinaryOperatorCall(scope, node, leftExpression, rightExpression);

            return expression ?? func(leftExpression, rightExpression);
        }

        var isComparison = func == Expression.Equal || func == Expression.GreaterThan || func == Expression.GreaterThanOrEqual || func == Expression.LessThan || func == Expression.LessThanOrEqual || func == Expression.NotEqual;

        // A DateTime compared with a string parses the string with the invariant culture.
        if (isComparison && commonType == typeof(string)
            && (leftExpression.Type == typeof(DateTime) || rightExpression.Type == typeof(DateTime))
            && (leftExpression.Type == typeof(string) || rightExpression.Type == typeof(string)))
        {
            if (leftExpression.Type == typeof(DateTime))
                rightExpression = Expression.Call(InternalPublicMethod.ConvertToDateTimeX, rightExpression, Expression.Constant(System.Globalization.CultureInfo.InvariantCulture));
            else
                leftExpression = Expression.Call(InternalPublicMethod.ConvertToDateTimeX, leftExpression, Expression.Constant(System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            // A char constant next to a string becomes a string constant: "a" + 'b' gives "ab".
            if (commonType != null && leftExpression.Type != commonType)
                leftExpression = commonType == typeof(string) && left != null && left.Type == typeof(char) ? Expression.Constant(left.Value.ToString()) : Expression.Convert(leftExpression, commonType);

            if (commonType != null && rightExpression.Type != commonType)
                rightExpression = commonType == typeof(string) && right != null && right.Type == typeof(char) ? Expression.Constant(right.Value.ToString()) : Expression.Convert(rightExpression, commonType);

            // With a ulong and no common type, a non-negative integer constant on the other side
            // is retyped as ulong: x > 5 compares against 5UL.
            if (commonType == null && (TypeHelper.GetTypeCode(leftExpression.Type) == TypeCode.UInt64 || TypeHelper.GetTypeCode(rightExpression.Type) == TypeCode.UInt64))
            {
                if (left != null && TypeHelper.GetTypeCode(left.Type) != TypeCode.UInt64 && IsNonNegativeInteger(TypeHelper.GetTypeCode(left.Type), left.Value))
                    leftExpression = Expression.Constant(Convert.ToUInt64(left.Value), typeof(ulong));
                else if (right != null && TypeHelper.GetTypeCode(right.Type) != TypeCode.UInt64 && IsNonNegativeInteger(TypeHelper.GetTypeCode(right.Type), right.Value))
                    rightExpression = Expression.Constant(Convert.ToUInt64(right.Value), typeof(ulong));
            }

            if (underlyingType != null && IsEnumOperation(node.Kind))
            {
                leftExpression = Expression.Convert(leftExpression, underlyingType);
                rightExpression = Expression.Convert(rightExpression, underlyingType);
            }
        }

        try
        {
            expression = func(leftExpression, rightExpression);
        }
        catch (Exception ex)
        {
            throw ErrorMessages.CreateError(ex.Message, node);
        }

        // Enum arithmetic done on the underlying integer gives the enum type back.
        if (underlyingType != null && expression.Type == underlyingType && IsEnumOperation(node.Kind))
            expression = Expression.Convert(expression, commonType);

        return expression;
    }

    /// <summary>The operators C# defines on enum values, which expression trees only define on integers.</summary>
    internal static bool IsEnumOperation(SyntaxKind kind)
    {
        return kind is SyntaxKind.AddExpression or SyntaxKind.SubtractExpression or SyntaxKind.BitwiseAndExpression or SyntaxKind.BitwiseOrExpression or SyntaxKind.ExclusiveOrExpression
            or SyntaxKind.EqualsExpression or SyntaxKind.NotEqualsExpression or SyntaxKind.GreaterThanExpression or SyntaxKind.GreaterThanOrEqualExpression or SyntaxKind.LessThanExpression or SyntaxKind.LessThanOrEqualExpression;
    }
}
