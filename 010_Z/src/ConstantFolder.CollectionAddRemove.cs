/*
 * Builds expression-tree calls that add items to or remove items from a collection, plus a helper
 * that builds both sides of a binary syntax node and combines them. BuildCollectionAddRemove first
 * finds the element type from the collection's closed ICollection<T> interface. It then takes one
 * of two paths. If the operand is itself a generic collection, it may cast that collection's
 * elements and then calls either a matching instance Add or a static generic helper. Otherwise it
 * converts the single operand to the element type and calls the interface's Add or Remove.
 * Incompatible types raise errors tied to the syntax node.
 */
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
    internal static Expression BuildCollectionAddRemove(Expression collection, Expression expression, SyntaxNode node, bool isRemove = false)
    {
        // Several closed ICollection<T> interfaces would make the element type ambiguous, so that
        // case is rejected here; with none at all, the Single call below throws instead.
        if (collection.Type.GetInterfaces().Count(p => p.Name == "ICollection`1") > 1)
        {
            throw ErrorMessages.CreateError("Oops! The left expression must inherit from the `ICollection<>` interface in the method `AddRemoveICollection`", node.Left);
        }

        var t1 = collection.Type.GetInterfaces().Single(p => p.Name == "ICollection`1");
        var elementType = t1.GetGenericArguments()[0];
        MethodInfo method;

        if (expression.Type.GetInterfaces().Count(p => p.Name == "ICollection`1") > 0)
        {
            var isStaticCall = true;
            var t2 = expression.Type.GetInterfaces().Single(p => p.Name == "ICollection`1")!.GetGenericArguments()[0];
            // Example: adding a List<int> to a List<long> gives t2 = int and elementType = long,
            // so the right side is wrapped in Enumerable.Cast<long> unless the conversion rank is
            // -1.
            if (elementType != t2)
            {
                if (ExpressionHelpers.GetConversionRank(t2, elementType) == -1)
                {
                    throw ErrorMessages.CreateError("Oops! The type `" + t2.FullName + "` is not compatible with the type `" + elementType.FullName + "` in the method `AddRemoveICollection`.", node);
                }

                // Takes the first public static Enumerable method named Cast and closes it over
                // the element type.
                expression = Expression.Call(typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).First(p => p.Name == "Cast").MakeGenericMethod(elementType), expression);
            }

            if (isRemove)
            {
                method = InternalPublicMethod.GetRemoveMethod.MakeGenericMethod(elementType);
            }
            else
            {
                var exTypeRemove = typeof(ICollection<>).MakeGenericType(t2);
                // An instance Add that takes one parameter able to hold an ICollection<t2> is
                // preferred, so the collection's own bulk-add overload runs instead of the static
                // helper.
                var methods = collection.Type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name == "Add" && p.GetParameters().Length == 1 && exTypeRemove.IsAssignableFrom(p.GetParameters()[0].ParameterType)).ToList();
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

            if (isStaticCall == false)
            {
                return Expression.Call(collection, method, expression);
            }

            // The static helpers receive the collection as their first argument.
            return Expression.Call(method, collection, expression);
        }

        var exConstant = expression as ConstantExpression;
        if (elementType == typeof(string))
        {
            if (exConstant != null)
            {
                // A char constant going into a string collection is turned into a string constant
                // at build time, so no runtime call is needed for it.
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
                // Any other non-string operand is boxed to object and passed to ToStringSafe at
                // run time.
                expression = Expression.Call(InternalPublicMethod.ToStringSafeMethod, Expression.Convert(expression, typeof(object)));
            }
        }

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
            // Add and Remove are looked up on the ICollection<T> interface type and invoked on the
            // collection instance.
            method = t1.GetMethod("Remove", BindingFlags.Instance | BindingFlags.Public)!;
        }
        else
        {
            method = t1.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public)!;
        }

        return Expression.Call(collection, method, expression);
    }

    internal static Expression BuildNodeExpression(ExpressionScope scope, SyntaxNode expression, Func<Expression, Expression, Expression> func)
    {
        // Both operands are built with no expected type, and only the left one is checked for null
        // before combining.
        var left = BuildExpression(scope, expression.Left, null, false);
        var right = BuildExpression(scope, expression.Right, null, false);

        ErrorMessages.RequireNonNullExpression(left, expression.Left);
        return BuildBinaryExpression(scope, expression, left, right, func);
    }
}
