/// <summary>
/// Builds compiled delegates that read, null-check or assign a property, or a chain of properties,
/// on an instance that is typed only as object. Each path step pairs the type the current value
/// must be cast to with the property to read from it. A Convert is inserted only when the
/// expression's static type differs from that type. The final value is boxed to object.
/// </summary>
internal class PropertyPathCompiler
{
    internal static System.Func<object, object> CreatePropertyGetter(System.Type type, System.String propertyName)
    {
        var instance = System.Linq.Expressions.Expression.Parameter(typeof(System.Object));
        // The delegate casts its argument to type, reads the named property and boxes the result.
        // Expression.Property throws here if type has no property of that name.
        return System.Linq.Expressions.Expression.Lambda<System.Func<System.Object, System.Object>>(System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Property(System.Linq.Expressions.Expression.Convert(instance, type), propertyName), typeof(System.Object)), instance).Compile();
    }
    internal static System.Func<object, object> CreatePathGetter(System.Collections.Generic.List<System.Tuple<System.Type, System.Reflection.PropertyInfo>> path)
    {
        var instance = System.Linq.Expressions.Expression.Parameter(typeof(System.Object));
        System.Linq.Expressions.Expression current = instance;
        using (var enumerator = path.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var step = enumerator.Current;
                // The parameter's static type is object, so the first step always gets a cast
                // unless its declared type is object.
                if (current.Type != step.Item1)
                    current = System.Linq.Expressions.Expression.Convert(current, step.Item1);
                current = System.Linq.Expressions.Expression.Property(current, step.Item2);
            }
        }

        // No null checks are built in, so a null intermediate value makes the compiled getter
        // throw when it is called. CreatePathNotNullPredicate builds the matching guard for the
        // intermediate values.
        current = System.Linq.Expressions.Expression.Convert(current, typeof(System.Object));
        return System.Linq.Expressions.Expression.Lambda<System.Func<System.Object, System.Object>>(current, instance).Compile();
    }
    internal static System.Func<object, bool> CreatePathNotNullPredicate(System.Collections.Generic.List<System.Tuple<System.Type, System.Reflection.PropertyInfo>> path)
    {
        System.Linq.Expressions.Expression current = default;
        System.Linq.Expressions.Expression condition = default;
        var instance = System.Linq.Expressions.Expression.Parameter(typeof(System.Object));
        current = instance;
        for (int index = default; index < path.Count; index++)
        {
            var step = path[index];
            // The last property's own value is never tested. For a path of n steps, only the first
            // n−1 values are checked.
            if (index == path.Count - 1)
                break;
            if (current.Type != step.Item1)
                current = System.Linq.Expressions.Expression.Convert(current, step.Item1);
            current = System.Linq.Expressions.Expression.Property(current, step.Item2);
            var notNull = System.Linq.Expressions.Expression.NotEqual(System.Linq.Expressions.Expression.Constant(null), System.Linq.Expressions.Expression.Convert(current, typeof(System.Object)));
            // AndAlso short-circuits, so a later property access runs only after every earlier
            // value has proved non-null. For example, [(Order, Customer), (Customer, Name)] yields
            // ((Order)o).Customer != null.
            condition = (condition != null) ? System.Linq.Expressions.Expression.AndAlso(condition, notNull) : notNull;
        }

        // Paths with fewer than two steps leave nothing to test, and they are rejected with an
        // exception.
        if (condition == null)
            throw new System.Exception(GarbeNia.ExceptionMessage.GeneralException);
        return System.Linq.Expressions.Expression.Lambda<System.Func<System.Object, System.Boolean>>(condition, instance).Compile();
    }
    internal static System.Action<object, object> CreatePathSetter(System.Collections.Generic.List<System.Tuple<System.Type, System.Reflection.PropertyInfo>> path)
    {
        System.Linq.Expressions.ParameterExpression value = default;
        System.Linq.Expressions.Expression current = default;
        var instance = System.Linq.Expressions.Expression.Parameter(typeof(System.Object));
        value = System.Linq.Expressions.Expression.Parameter(typeof(System.Object));
        current = instance;
        foreach (var step in path)
        {
            if (current.Type != step.Item1)
                current = System.Linq.Expressions.Expression.Convert(current, step.Item1);
            current = System.Linq.Expressions.Expression.Property(current, step.Item2);
        }

        // The incoming value is cast to the last property's type. A null value into a value-type
        // property, or a value of the wrong type, therefore fails when the setter is called rather
        // than when it is built.
        var convertedValue = System.Linq.Expressions.Expression.Convert(value, current.Type);
        current = System.Linq.Expressions.Expression.Assign(current, convertedValue);
        return System.Linq.Expressions.Expression.Lambda<System.Action<System.Object, System.Object>>(current, instance, value).Compile();
    }
}
