/*
 * Builds compiled delegates that read, null-check or write a property, or a chain of properties,
 * on an argument typed only as object. A chain is a list of (type, property) pairs walked from the
 * argument outward. Before each hop, the current expression is cast to the pair's type if the
 * types differ, so a hop can reach a property declared on a derived type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;

internal class PropertyExpressionFactory
{
    /// <summary>
    /// Casts the argument to type, reads propertyName and boxes the result. Building the expression
    /// throws if type has no such property.
    /// </summary>
    internal static Func<object, object> CreatePropertyGetter(Type type, string propertyName)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(object));
        return Expression.Lambda<Func<object, object>>(
            Expression.Convert(Expression.Property(Expression.Convert(parameter, type), propertyName), typeof(object)),
            parameter).Compile();
    }

    internal static Func<object, object> CreatePropertyChainGetter(List<Tuple<Type, PropertyInfo>> properties)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(object));
        Expression expression = parameter;

        foreach (Tuple<Type, PropertyInfo> property in properties)
        {
            if (expression.Type != property.Item1)
            {
                expression = Expression.Convert(expression, property.Item1);
            }

            expression = Expression.Property(expression, property.Item2);
        }

        // Boxing lets value-type results fit the Func<object, object> signature.
        expression = Expression.Convert(expression, typeof(object));
        return Expression.Lambda<Func<object, object>>(expression, parameter).Compile();
    }

    /// <summary>
    /// For the chain [a, b, c], the predicate is obj.a != null &amp;&amp; obj.a.b != null. AndAlso
    /// short-circuits, so obj.a.b is never read when obj.a is null.
    /// </summary>
    internal static Func<object, bool> CreateNullCheckPredicate(List<Tuple<Type, PropertyInfo>> properties)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(object));
        Expression expression = parameter;
        Expression predicate = null;

        for (int index = 0; index < properties.Count; index++)
        {
            Tuple<Type, PropertyInfo> property = properties[index];

            // The final property is not checked, because only the intermediate values would be
            // dereferenced when the chain is read.
            if (index == properties.Count - 1)
            {
                break;
            }

            if (expression.Type != property.Item1)
            {
                expression = Expression.Convert(expression, property.Item1);
            }

            expression = Expression.Property(expression, property.Item2);

            BinaryExpression notNull = Expression.NotEqual(Expression.Constant(null), expression);
            predicate = predicate != null ? Expression.AndAlso(predicate, notNull) : notNull;
        }

        // A one-property chain yields no check and is rejected.
        if (predicate == null)
        {
            throw new Exception(ExceptionMessage.GeneralException);
        }

        return Expression.Lambda<Func<object, bool>>(predicate, parameter).Compile();
    }

    internal static Action<object, object> CreatePropertyChainSetter(List<Tuple<Type, PropertyInfo>> properties)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(object));
        ParameterExpression valueParameter = Expression.Parameter(typeof(object));
        Expression expression = parameter;

        foreach (Tuple<Type, PropertyInfo> property in properties)
        {
            if (expression.Type != property.Item1)
            {
                expression = Expression.Convert(expression, property.Item1);
            }

            expression = Expression.Property(expression, property.Item2);
        }

        // Casts the incoming value to the final property's type. A value of the wrong type, or
        // null for a value-type property, makes the setter throw when invoked.
        UnaryExpression value = Expression.Convert(valueParameter, expression.Type);
        expression = Expression.Assign(expression, value);

        return Expression.Lambda<Action<object, object>>(expression, parameter, valueParameter).Compile();
    }
}
