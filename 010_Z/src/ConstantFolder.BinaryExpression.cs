/*
 * Builds the LINQ expression node for one binary operator, given the two already-compiled operands
 * and the factory that creates the node (for example Expression.Add). It first gives a bare null
 * constant the type of the other side. It folds two constants through EvaluateBinary. Otherwise it
 * either routes the operation through the generic CompileBinaryDynamic helper at run time, or
 * aligns both operands to a common type and calls the factory. Enums, char, DateTime strings,
 * nullable and ulong operands get special handling around the factory call, and settings on
 * scope.TopScope decide which path is taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
#nullable disable

internal static partial class ConstantFolder
{
        #region CompileBinary

        #region NonDynamic

        /// <summary>
        /// Returns the finished node; the factory is compared against Expression method groups,
        /// such as Equal or AddAssign, to pick operator-specific handling.
        /// </summary>
        internal static Expression BuildBinaryExpression(ExpressionScope scope, SyntaxNode node, Expression leftExpression, Expression rightExpression, Func<Expression, Expression, Expression> expressionCompileMethod)
        {
            #region Modified

            // Stays null until a branch builds the node; several later checks use null to mean no
            // branch has produced a result yet.
            Expression expression = null;

            // Non-null only when the operand is a literal constant; these locals are used for
            // folding and for the char and ulong constant rewrites below.
            ConstantExpression left = leftExpression as ConstantExpression;
            ConstantExpression right = rightExpression as ConstantExpression;

            // Convert NULL to valid type
            if (left != null && left.Value == null && rightExpression.Type != typeof(object))
            {
                // A null constant typed as object cannot take part in a typed operator. When the
                // other side is a reference or nullable type, the null simply takes that type.
                if (TypeExtensions.IsReferenceOrNullable(rightExpression.Type))
                {
                    leftExpression = Expression.Constant(left.Value, rightExpression.Type);
                    left = leftExpression as ConstantExpression;
                }
                else
                {
                    // For a value-type partner such as int, the null becomes an int? constant, so
                    // an expression like null == x compares x against a nullable.
                    Type nullableType = typeof(Nullable<>).MakeGenericType(rightExpression.Type);
                    leftExpression = Expression.Constant(left.Value, nullableType);
                    left = leftExpression as ConstantExpression;
                }
            }
            else if (right != null && right.Value == null && leftExpression.Type != typeof(object))
            {
                if (TypeExtensions.IsReferenceOrNullable(leftExpression.Type))
                {
                    rightExpression = Expression.Constant(right.Value, leftExpression.Type);
                    right = rightExpression as ConstantExpression;
                }
                else
                {
                    Type nullableType = typeof(Nullable<>).MakeGenericType(leftExpression.Type);
                    rightExpression = Expression.Constant(right.Value, nullableType);
                    right = rightExpression as ConstantExpression;
                }
            }

            // Folding is skipped when either constant is still an object-typed null and dynamic
            // resolution is on, because such a value has no usable static type. That case falls
            // through to the dynamic path.
            if (left != null && right != null)
                if (scope.TopScope.DisableDynamicResolution || ((left.Value != null || left.Type != typeof(object)) && (right.Value != null || right.Type != typeof(object))))
                {
                    // Both operands are constants here, so the result is computed once at compile
                    // time instead of being built as a tree.
                    expression = EvaluateBinary(scope, node, left, right);
                    return expression;
                }

            // Dynamic dispatch is forced when either operand is a dynamic candidate, or exactly
            // one side is typed object, so the real operator can only be chosen from run-time
            // values.
            bool isForceDynamic = !scope.TopScope.DisableDynamicResolution && (IsDynamicCandidate(leftExpression) || IsDynamicCandidate(rightExpression) || ((leftExpression.Type == typeof(object) && rightExpression.Type != typeof(object)) || (leftExpression.Type != typeof(object) && rightExpression.Type == typeof(object))));

            if (!isForceDynamic)
            {
                // Equal and NotEqual with object operands fall back to reference comparison unless
                // ForceObjectAsDynamic is set. Every other operator goes dynamic when either side,
                // or a member it reads, is declared as object.
                if ((expressionCompileMethod != Expression.Equal && expressionCompileMethod != Expression.NotEqual) || scope.TopScope.ForceObjectAsDynamic)
                {
                    if (!scope.TopScope.DisableDynamicResolution && (leftExpression.Type == typeof(object) || rightExpression.Type == typeof(object)
                        || (leftExpression.NodeType == ExpressionType.MemberAccess && BindingFlagsHelper.GetMemberType(((MemberExpression)leftExpression).Member) == typeof(object))
                        || (rightExpression.NodeType == ExpressionType.MemberAccess && BindingFlagsHelper.GetMemberType(((MemberExpression)rightExpression).Member) == typeof(object))))
                        isForceDynamic = true;
                }
            }

            // The right operand must exist before either path builds anything from it.
            ErrorMessages.RequireNonNullExpression(rightExpression, node);

            if (isForceDynamic)
            {
                try
                {
                    // Calls CompileBinaryDynamic closed over the two static operand types, passing
                    // the factory as a constant so the helper can apply the same operator to the
                    // run-time values.
                    expression = Expression.Call(typeof(ConstantFolder).GetMethod("CompileBinaryDynamic", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public)!.MakeGenericMethod(leftExpression.Type, rightExpression.Type), leftExpression, rightExpression, Expression.Constant(expressionCompileMethod));
                    // The dynamic helper returns only the computed value, so a compound assignment
                    // must write it back to the left operand itself.
                    if (expressionCompileMethod == Expression.AddAssign
                        || expressionCompileMethod == Expression.AddAssignChecked
                        || expressionCompileMethod == Expression.AndAssign
                        || expressionCompileMethod == Expression.DivideAssign
                        || expressionCompileMethod == Expression.ModuloAssign
                        || expressionCompileMethod == Expression.ExclusiveOrAssign
                        || expressionCompileMethod == Expression.MultiplyAssign
                        || expressionCompileMethod == Expression.MultiplyAssignChecked
                        || expressionCompileMethod == Expression.OrAssign
                        || expressionCompileMethod == Expression.SubtractAssign
                        || expressionCompileMethod == Expression.SubtractAssignChecked)
                    {
                        // Assign needs matching types. For example, if left is int and the
                        // helper's result has another type, the result is cast to int first.
                        if (leftExpression.Type != expression.Type)
                        {
                            expression = Expression.Convert(expression, leftExpression.Type);
                        }
                        expression = Expression.Assign(leftExpression, expression);
                    }
                    else if (expressionCompileMethod == Expression.Equal
                        || expressionCompileMethod == Expression.GreaterThan
                        || expressionCompileMethod == Expression.GreaterThanOrEqual
                        || expressionCompileMethod == Expression.LessThan
                        || expressionCompileMethod == Expression.LessThanOrEqual
                        || expressionCompileMethod == Expression.NotEqual
                        || expressionCompileMethod == Expression.OrElse
                        || expressionCompileMethod == Expression.AndAlso)
                    {
                        // Comparison and logical operators must yield bool for their callers, so
                        // the dynamic result is cast to bool.
                        expression = Expression.Convert(expression, typeof(bool));
                    }


                    return expression;
                }
                catch
                {
                    // Any failure while building the dynamic call is replaced by a generic
                    // exception, so the original message is not passed on.
                    throw new Exception("Oops! A general error has occurred." + "Contact our support team for more information or if you believe it's an error on our part: help@vendor.example");
                }
            }

            // The left operand's enum type wins when both are enums. The result is converted back
            // to this type at the end.
            Type enumType = TypeHelper.IsEnumType(leftExpression.Type) ? leftExpression.Type : (TypeHelper.IsEnumType(rightExpression.Type) ? rightExpression.Type : null);
            // A null common type means no shared numeric type was found; the ulong rewrite below
            // handles one case of that.
            Type expressionType = GetCommonNumericType(leftExpression.Type, rightExpression.Type);
            Type expressionTypeInt = null;
            // When the common type is an enum, arithmetic is done on its underlying integer type,
            // for example int for an enum without an explicit base.
            if (enumType != null && expressionType.IsEnum)
                expressionTypeInt = expressionType.GetEnumUnderlyingType();

            // A common type of object means no numeric promotion applies. These branches instead
            // line up nullable and dynamic operands before building.
            if (expressionType == typeof(object))
            {
                if (TypeHelper.IsGenericType(leftExpression.Type) && leftExpression.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // Only the generic type definitions are compared, so int? against long? counts
                    // as matching and is left unconverted here. int? against int converts the int
                    // side to int?.
                    if (!TypeHelper.IsGenericType(rightExpression.Type) || leftExpression.Type.GetGenericTypeDefinition() != rightExpression.Type.GetGenericTypeDefinition())
                    {
                        rightExpression = Expression.Convert(rightExpression, leftExpression.Type);
                        expression = expressionCompileMethod(leftExpression, rightExpression);
                    }
                }
                else if (TypeHelper.IsGenericType(rightExpression.Type) && rightExpression.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    if (!TypeHelper.IsGenericType(leftExpression.Type) || leftExpression.Type.GetGenericTypeDefinition() != rightExpression.Type.GetGenericTypeDefinition())
                    {
                        leftExpression = Expression.Convert(leftExpression, rightExpression.Type);
                        expression = expressionCompileMethod(leftExpression, rightExpression);
                    }
                }
                else if (!IsDynamicCandidate(leftExpression) && IsDynamicCandidate(rightExpression))
                {
                    // A dynamic-candidate operand takes the static type of the other side. No node
                    // is built yet, so the operator-call lookup below still runs.
                    rightExpression = Expression.Convert(rightExpression, leftExpression.Type);
                }
                else if (!IsDynamicCandidate(rightExpression) && IsDynamicCandidate(leftExpression))
                {
                    leftExpression = Expression.Convert(leftExpression, rightExpression.Type);
                }

                // BuildBinaryOperatorCall is tried only outside LINQ mode. In LINQ mode the plain
                // factory is used, so the tree stays made of standard nodes.
                if (expression == null && !scope.TopScope.IsLinq)
                {
                    // Looks for a matching operator method on the operand types. A null result
                    // falls back to the plain factory call.
                    expression = BuildBinaryOperatorCall(scope, node, leftExpression, rightExpression);
                }

                if (expression != null)
                {
                    return expression;
                }

                expression = expressionCompileMethod(leftExpression, rightExpression);
                return expression;
            }

            // Only the six relational operators get the DateTime-against-string handling.
            if (expressionCompileMethod == Expression.Equal || expressionCompileMethod == Expression.GreaterThan || expressionCompileMethod == Expression.GreaterThanOrEqual || expressionCompileMethod == Expression.LessThan || expressionCompileMethod == Expression.LessThanOrEqual || expressionCompileMethod == Expression.NotEqual)
            {
                if (expressionType == typeof(string))
                {
                    if (leftExpression.Type == typeof(DateTime) || rightExpression.Type == typeof(DateTime))
                    {
                        if (leftExpression.Type == typeof(string) || rightExpression.Type == typeof(string))
                        {
                            if (leftExpression.Type == typeof(DateTime))
                            {
                                // The string side is parsed to DateTime with the invariant
                                // culture, so the comparison becomes DateTime against DateTime.
                                rightExpression = Expression.Call(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.ConvertToDateTimeMethod, new List<Expression>()
                                    {
                                        rightExpression, Expression.Constant(CultureInfo.InvariantCulture)
                                    });
                            }
                            else if (rightExpression.Type == typeof(DateTime))
                            {
                                leftExpression = Expression.Call(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.ConvertToDateTimeMethod, new List<Expression>()
                                    {
                                        leftExpression, Expression.Constant(CultureInfo.InvariantCulture)
                                    });
                            }

                            // Skips the common-type conversions below, since those would turn the
                            // DateTime side into a string.
                            goto label_SetResult;
                        }
                    }
                }
            }

            if (leftExpression.Type != expressionType && expressionType != null)
            {
                // A char constant can't be converted to string with Expression.Convert. It is
                // replaced by a string constant instead, so 'a' + "b" becomes "a" + "b".
                if (expressionType == typeof(string) && left != null && left.Type == typeof(char))
                {
                    leftExpression = Expression.Constant(left.Value.ToString());
                }
                else
                {
                    leftExpression = Expression.Convert(leftExpression, expressionType);
                }
            }

            if (rightExpression.Type != expressionType && expressionType != null)
            {
                if (expressionType == typeof(string) && right != null && right.Type == typeof(char))
                {
                    rightExpression = Expression.Constant(right.Value.ToString());
                }
                else
                {
                    rightExpression = Expression.Convert(rightExpression, expressionType);
                }
            }

            // With no common type, a constant paired with a ulong operand is promoted to ulong
            // when it is a non-negative integer. For example, x + 5 with x a ulong uses 5UL.
            if (expressionType == null)
            {
                if ((left != null && TypeHelper.GetTypeCode(left.Type) != TypeCode.UInt64 || (right != null && TypeHelper.GetTypeCode(right.Type) != TypeCode.UInt64))
                    && (TypeHelper.GetTypeCode(leftExpression.Type) == TypeCode.UInt64 || TypeHelper.GetTypeCode(rightExpression.Type) == TypeCode.UInt64))
                {
                    // When the left operand is a non-ulong constant, only the left side is
                    // considered for promotion; the right constant is not checked in that case.
                    if (left != null && TypeHelper.GetTypeCode(left.Type) != TypeCode.UInt64)
                    {
                        // Negative or non-integer constants are left unchanged, because
                        // Convert.ToUInt64 cannot represent negative values.
                        if (IsNonNegativeInteger(TypeHelper.GetTypeCode(left.Type), left.Value))
                            leftExpression = Expression.Constant(Convert.ToUInt64(left.Value), typeof(ulong));
                    }
                    else if (right != null && IsNonNegativeInteger(TypeHelper.GetTypeCode(right.Type), right.Value))
                    {
                        rightExpression = Expression.Constant(Convert.ToUInt64(right.Value), typeof(ulong));
                    }
                }
            }

            if (expressionType != null && expressionType.IsEnum && enumType != null && expressionTypeInt != null)
            {
                // For these operators both enum operands are lowered to the underlying integer
                // type. For example, A | B on an int-based enum becomes (int)A | (int)B.
                if (node.Kind == SyntaxKind.AddExpression || node.Kind == SyntaxKind.SubtractExpression || node.Kind == SyntaxKind.BitwiseAndExpression || node.Kind == SyntaxKind.BitwiseOrExpression || node.Kind == SyntaxKind.ExclusiveOrExpression || node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression || node.Kind == SyntaxKind.GreaterThanExpression || node.Kind == SyntaxKind.GreaterThanOrEqualExpression || node.Kind == SyntaxKind.LessThanExpression || node.Kind == SyntaxKind.LessThanOrEqualExpression)
                {
                    leftExpression = Expression.Convert(leftExpression, expressionTypeInt);
                    rightExpression = Expression.Convert(rightExpression, expressionTypeInt);
                }
            }

            label_SetResult:
            try
            {
                // The factory validates the operand types, and any mismatch it reports is rethrown
                // as a compile error tied to the syntax node.
                expression = expressionCompileMethod(leftExpression, rightExpression);
            }
            catch (Exception ex)
            {
                throw ErrorMessages.CreateError(ex.Message, node);
            }

            // A result that already has the common type is cast to the enum type found earlier.
            // Skipping to the end avoids a second conversion below.
            if (enumType != null && expression.Type == expressionType)
            {
                expression = Expression.Convert(expression, enumType);
                goto label_End;
            }

            // Arithmetic and bitwise results come back as the underlying integer and are cast back
            // to the enum. Relational results are bool and never match, so they stay bool.
            if (enumType != null && expressionTypeInt != null && expression.Type == expressionTypeInt && expressionType != null && expressionType.IsEnum)
            {
                if (node.Kind == SyntaxKind.AddExpression || node.Kind == SyntaxKind.SubtractExpression || node.Kind == SyntaxKind.BitwiseAndExpression || node.Kind == SyntaxKind.BitwiseOrExpression || node.Kind == SyntaxKind.ExclusiveOrExpression || node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression || node.Kind == SyntaxKind.GreaterThanExpression || node.Kind == SyntaxKind.GreaterThanOrEqualExpression || node.Kind == SyntaxKind.LessThanExpression || node.Kind == SyntaxKind.LessThanOrEqualExpression)
                {
                    expression = Expression.Convert(expression, expressionType);
                }
            }

            // Every successful branch of the non-dynamic path ends here with the final node.
            label_End:

            #endregion

            return expression;
        }

        #endregion

        #endregion
}
