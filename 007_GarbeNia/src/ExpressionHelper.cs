/*
 * Compiles expression trees into delegates that read, null-check or write properties on objects
 * passed as plain object, so each later call skips reflection. The chain builders walk a list of
 * pairs, each a type and a property. For each pair they cast the running expression to the pair's
 * type only when it differs, then step into the property. Getters box the final value to object,
 * and the setter converts the incoming object to the last property's type.
 */
#pragma warning disable

using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;
using GarbeNia;

internal class ExpressionHelper
{ 
    internal static Func<object, object> CreatePropertyGetter(Type type, string propertyName)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(object));
        // Casts the argument to type, reads propertyName and boxes the result; a name missing on
        // type makes Expression.Property throw while the getter is being built.
        return Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Property(Expression.Convert(parameter, type), propertyName), typeof(object)), parameter).Compile();
    }

    internal static Func<object, object> CreateChainGetter(List<Tuple<Type, PropertyInfo>> properties)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(object));
        Expression current = parameter;

        foreach (var item in properties)
        {
            // Casting only on a type mismatch lets a pair name a type other than the previous
            // property's declared type.
            if (current.Type != item.Item1) current = Expression.Convert(current, item.Item1);

            current = Expression.Property(current, item.Item2);
        }

        current = Expression.Convert(current, typeof(object));
        return Expression.Lambda<Func<object, object>>(current, parameter).Compile();
    }

    internal static Func<object, bool> CreateNotNullPredicate(List<Tuple<Type, PropertyInfo>> properties)
    {
        Expression current = null;
        Expression predicate = null;
        ParameterExpression parameter = Expression.Parameter(typeof(object));

        for (int j = 0; j < properties.Count; j++)
        {
            var item = properties[j];

            if (j == 0) current = parameter;
            if (current.Type != item.Item1) current = Expression.Convert(current, item.Item1);

            current = Expression.Property(current, item.Item2);

            // Boxing before the null comparison lets value-type properties join the test. AndAlso
            // stops at the first false, so for a chain A then B the delegate tests A != null &&
            // A.B != null and never reads B through a null A.
            var exp = Expression.NotEqual(Expression.Constant(null), Expression.Convert(current, typeof(object)));

            predicate = predicate == null ? exp : Expression.AndAlso(predicate, exp);
        }

        // An empty list leaves predicate unset.
        if (predicate == null) throw new Exception(ExceptionMessage.GeneralException);

        return Expression.Lambda<Func<object, bool>>(predicate, parameter).Compile();
    }

    internal static Action<object, object> CreateChainSetter(List<Tuple<Type, PropertyInfo>> properties)
    {
        ParameterExpression value;
        Expression target = null;
        ParameterExpression parameter = Expression.Parameter(typeof(object));

        value = Expression.Parameter(typeof(object));
        target = parameter;

        foreach (var item in properties)
        {
            if (target.Type != item.Item1) target = Expression.Convert(target, item.Item1);

            target = Expression.Property(target, item.Item2);
        }

        // Converting from object unboxes value types; an incompatible value throws
        // InvalidCastException when the setter runs.
        var unaryValue = Expression.Convert(value, target.Type);
        target = Expression.Assign(target, unaryValue);

        return Expression.Lambda<Action<object, object>>(target, parameter, value).Compile();
    }
}
