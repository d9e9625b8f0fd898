/*
 * Filters an Entity Framework Core query so that only rows whose key values appear in a given
 * input list are kept, or excluded for WhereNotContains. Execute turns the input into an object
 * list and handles empty input. It then resolves the entity type and key properties, and calls
 * CollectValueGroups, which runs BuildMemberAccess and CollectValues once per key property.
 * ApplyContainsFilter turns the resulting groups into either a List.Contains call or an OR of
 * AND-ed equalities, and either wraps it in Where or splices it into an Include lambda. A
 * useWhereBulk flag passed by ref lets any of these steps hand the work to
 * WhereBulkContainsInternal when UseWhereBulkSmart is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

internal class ContainsQueryHelper
{
    /// <summary>
    /// Pairs one key property's access expression with one value per input item, kept in input
    /// order, so index i in every group of a call describes the same item.
    /// </summary>
    internal class ValueGroup
    {
        private Expression keyExpression;

        /// <summary>
        /// ApplyContainsFilter looks this property up by name with BindingFlags.NonPublic, so
        /// renaming it or making it public makes that lookup return null.
        /// </summary>
        internal List<object> Values
        {
            get
            {
                return values;
            }
            set
            {
                values = value;
            }
        }

        internal Expression KeyExpression
        {
            get
            {
                return keyExpression;
            }
            set
            {
                keyExpression = value;
            }
        }

        private List<object> values = new List<object>();
    }

    /// <summary>
    /// Builds one group per key property, in keyProperties order, and stops as soon as
    /// BuildMemberAccess sets useWhereBulk. When that happens the last group has no values and the
    /// caller must not use the returned list.
    /// </summary>
    internal static List<ValueGroup> CollectValueGroups<T>(DbContext dbContext,
        List<object> values,
        List<PropertyZInfo> keyProperties, bool useSameReader,
        Expression parameter,
        ref bool useWhereBulk)
        where T : class
    {
        var valueGroups = new List<ValueGroup>();

        foreach (var keyProperty in keyProperties)
        {
            var valueGroup = new ValueGroup();

            valueGroups.Add(valueGroup);

            BuildMemberAccess(valueGroup, keyProperty, parameter, ref useWhereBulk);

            // Checked before collecting values, so no values are read for a member that cannot be
            // accessed.
            if (useWhereBulk)
            {
                break;
            }

            CollectValues<T>(dbContext, valueGroup, keyProperties, keyProperty, values, useSameReader);
        }

        return valueGroups;
    }

    public static void BuildMemberAccess(ValueGroup valueGroup, PropertyZInfo keyProperty, Expression parameter, ref bool useWhereBulk)
    {
        // A shadow property has no CLR member, so it is reached through EF.Property<object>(x,
        // name), which EF maps to the column by name.
        if (keyProperty.IsShadowProperty)
        {
            var propertyMethod = typeof(EF).GetMethod("Property", new Type[] { typeof(object), typeof(string) }).MakeGenericMethod(typeof(object));

            valueGroup.KeyExpression = Expression.Call(null, propertyMethod, parameter, Expression.Constant(keyProperty.InnerProperty.Name));

            return;
        }

        MemberInfo member = Microsoft.EntityFrameworkCore.Metadata.Internal.PropertyBaseExtensions.GetIdentifyingMemberInfo(keyProperty.InnerProperty);
        var propertyInfo = member as PropertyInfo;
        var fieldInfo = member as FieldInfo;

        // With UseWhereBulkSmart on, a missing member, or a member that is neither a property nor
        // a field, switches to the bulk path instead of reaching the throws below.
        if (WhereContainsManager.UseWhereBulkSmart)
        {
            if (member == null || (propertyInfo == null && fieldInfo == null))
            {
                useWhereBulk = true;

                return;
            }
        }

        if (member == null)
        {
            throw new InvalidOperationException("The property '" + keyProperty.InnerProperty.Name + "' does not have a valid member.");
        }

        if (propertyInfo == null && fieldInfo == null)
        {
            throw new InvalidOperationException("The member '" + member.Name + "' is not a property or field.");
        }

        // Boxing to object makes the key comparable with the object-typed constants and with the
        // List<object>.Contains argument.
        valueGroup.KeyExpression = Expression.Convert(propertyInfo != null ? Expression.Property(parameter, propertyInfo) : Expression.Field(parameter, fieldInfo), typeof(object));
    }

    /// <summary>
    /// Each branch appends exactly one value or throws, and a null item stays null, so group
    /// indices stay aligned. useSameReader means the items come from listResolve as T entities.
    /// </summary>
    public static void CollectValues<T>(DbContext dbContext, ValueGroup valueGroup, List<PropertyZInfo> keyProperties, PropertyZInfo keyProperty, List<object> values, bool useSameReader)
    {
        ColumnBinding reader = null;

        foreach (var value in values)
        {
            if (value == null)
            {
                valueGroup.Values.Add(null);

                continue;
            }

            if (keyProperty.IsShadowProperty && useSameReader)
            {
                // Shadow values exist only in the change tracker, so the entity must be tracked
                // and a detached one throws.
                var entry = dbContext.Entry(value);

                if (!(entry.State != EntityState.Detached))
                {
                    throw new Exception($"Oops! The shadow property '{keyProperty.InnerProperty.Name}' cannot be accessed because the entity is detached. The entity must be tracked by the context to retrieve the value of a shadow property.");
                }

                valueGroup.Values.Add(entry.Property(keyProperty.InnerProperty.Name).CurrentValue);

                continue;
            }

            if (useSameReader)
            {
                valueGroup.Values.Add(keyProperty.GetClrValue(value));

                continue;
            }

            // For input that is not resolved: a scalar item is itself the key value, for example a
            // list of ints. An item of type T is read through the property. Anything else is read
            // by property name through a PropertyAccessor.
            var valueType = value.GetType();

            if (BulkOperationExtensions2.IsScalarType(valueType))
            {
                valueGroup.Values.Add(value);

                continue;
            }

            if (typeof(T) == valueType)
            {
                valueGroup.Values.Add(keyProperty.GetClrValue(value));

                continue;
            }

            // The accessor is created on the first item that needs it and reused for the rest.
            if (reader == null)
            {
                reader = new PropertyAccessor(keyProperty.InnerProperty.Name);
            }

            valueGroup.Values.Add(reader.GetValue(value));
        }
    }

    /// <summary>
    /// Gets TProperty from the lambda's type, Expression&lt;Func&lt;T,TProperty&gt;&gt; giving
    /// Func&lt;T,TProperty&gt; and then argument 1. A non-collection navigation either sets the
    /// flag, returning the query without an Include, or throws. Only a collection navigation gets
    /// the Include.
    /// </summary>
    internal static IQueryable<T> ApplyInclude<T, TProperty>(IQueryable<T> query, Expression<Func<T, TProperty>> navigation, ref bool useWhereBulk)
        where T : class
        where TProperty : class
    {
        var result = query;
        var navigationType = navigation.GetType().GetGenericArguments()[0].GetGenericArguments()[1];

        if (!typeof(IEnumerable).IsAssignableFrom(navigationType))
        {
            if (WhereContainsManager.UseWhereBulkSmart)
            {
                useWhereBulk = true;
            }
            else
            {
                throw new Exception("Oops! The `WhereContains` and `WhereNotContains` methods don't support one-to-one relationships. You can enable this support by setting `WhereContainsManager.UseWhereBulkSmart = true`.");
            }
        }
        else
        {
            result = query.Include(navigation);
        }

        return result;
    }

    /// <summary>
    /// The equality chain ORs one clause per item, each clause ANDing key == value across groups.
    /// For example, keys (A,B) with items (1,2) and (3,4) give (A==1 &amp;&amp; B==2) || (A==3
    /// &amp;&amp; B==4). The Contains branch uses only the first group, so it fits a single key.
    /// </summary>
    internal static IQueryable<T> ApplyContainsFilter<T, T2>(IQueryable<T> query, List<ValueGroup> valueGroups, ParameterExpression parameter, bool isNotContains, bool useEqualityChain, bool isInclude, ProviderType providerType)
        where T2 : class
    {
        Expression predicate = null;

        if (useEqualityChain || WhereContainsManager.DisableWhereContainsResolution)
        {
            for (int i = 0; i < valueGroups[0].Values.Count; i++)
            {
                Expression keyClause = null;

                foreach (var valueGroup in valueGroups)
                {
                    var equal = Expression.Equal(valueGroup.KeyExpression,
                        Expression.Constant(valueGroup.Values[i], typeof(object)));

                    keyClause = keyClause == null ? equal : Expression.AndAlso(keyClause, equal);
                }

                predicate = predicate == null ? keyClause : Expression.OrElse(predicate, keyClause);
            }
        }
        else
        {
            var containsMethod = typeof(List<object>).GetMethod("Contains", new Type[] { typeof(object) });

            // For SQL Server within ContainsMaxItemsForParameters items, the list is read through
            // a property of a constant ValueGroup rather than embedded as a bare constant list.
            if (providerType == ProviderType.SqlServer && valueGroups[0].Values.Count <= WhereContainsManager.ContainsMaxItemsForParameters)
            {
                var valueGroupConstant = Expression.Constant(valueGroups[0]);
                var valuesProperty = typeof(ValueGroup).GetProperty("Values", BindingFlags.Instance | BindingFlags.NonPublic);

                predicate = Expression.Call(Expression.Property(valueGroupConstant, valuesProperty), containsMethod, valueGroups[0].KeyExpression);
            }
            else
            {
                predicate = Expression.Call(Expression.Constant(valueGroups[0].Values, typeof(List<object>)), containsMethod, valueGroups[0].KeyExpression);
            }
        }

        if (isNotContains)
        {
            // The negation wraps the whole predicate, so an item is excluded if it matches any
            // listed entry.
            predicate = Expression.Not(predicate);
        }

        if (isInclude)
        {
            // Assumes query.Expression is the Include call built by ApplyInclude. Its quoted
            // navigation lambda body is wrapped as Enumerable.Where(body, filter), so Include(x =>
            // x.Items) becomes Include(x => x.Items.Where(filter)). The filter therefore narrows
            // the included children, not the root rows.
            var includeCall = (MethodCallExpression)query.Expression;
            var includeLambda = (LambdaExpression)((UnaryExpression)((MethodCallExpression)query.Expression).Arguments.Last()).Operand;
            var filter = Expression.Lambda<Func<T2, bool>>(predicate, parameter);
            var whereCall = Expression.Call(typeof(Enumerable), "Where", new Type[] { typeof(T2) }, includeLambda.Body, filter);
            var filteredLambda = Expression.Lambda(whereCall, includeLambda.Parameters);
            var genericMethod = includeCall.Method.GetGenericMethodDefinition();
            var genericArguments = includeCall.Method.GetGenericArguments();
            // The last generic argument, TProperty, is replaced by the Where result type
            // IEnumerable<T2>, so the rebuilt Include matches its new lambda.
            genericArguments[genericArguments.Length - 1] = whereCall.Type;
            var includeMethod = genericMethod.MakeGenericMethod(genericArguments);
            var arguments = includeCall.Arguments.ToArray();
            arguments[arguments.Length - 1] = Expression.Quote(filteredLambda);
            var filteredCall = Expression.Call(includeCall.Object, includeMethod, arguments);

            query = query.Provider.CreateQuery<T>(filteredCall);

            return query;
        }

        // The lambda is typed Func<T, bool> but uses the T2 parameter, so this path needs T and T2
        // to be the same type.
        var wherePredicate = Expression.Lambda<Func<T, bool>>(predicate, parameter);

        return query.Where(wherePredicate);
    }

    public static IQueryable<T> Execute<T, T2>(IQueryable<T> query, List<T2> listResolve, IEnumerable listNotResolveOrObject, Expression<Func<T2, object>> keyExpression, List<string> keyNames, bool IsNotContains, bool IsInclud)
        where T : class
        where T2 : class
    {
        List<object> values = null;
        bool useSameReader = false;

        // A non-null listResolve holds T2 entities, so key values are read from them directly; any
        // other input is flattened by EntityListBuilder.
        if (listResolve != null)
        {
            useSameReader = true;
            values = new List<object>(listResolve);
        }
        else
        {
            values = EntityListBuilder.ToObjectList(listNotResolveOrObject);
        }

        // With empty input, Contains matches nothing, giving Where(false), and NotContains matches
        // everything, returning the query unchanged.
        if (values.Count == 0)
        {
            if (!IsNotContains)
            {
                query = query.Where(x => false);
            }

            return query;
        }

        var dbContext = QueryExtensions.GetDbContext<T>(query);
        var providerType = QueryExtensions.GetProviderType(dbContext);
        var entityType = BulkOperationExtensions2.ResolveEntityType<T2>(dbContext, values, null);

        if (entityType == null)
        {
            throw new Exception("Oops! The entity type '" + typeof(T2).Name + "' could not be found in the current DbContext model.");
        }

        var keyProperties = GetKeyProperties<T2>(keyExpression, keyNames, entityType).Select(x => Z.EntityFramework.Extensions.PublicExtensions.ToZInfo(x)).ToList();

        // Bulk is chosen up front when smart mode is on, the provider is SQL Server or PostgreSQL,
        // and keys times values exceeds MinValuesForWhereBulk. For example, 2 keys × 2500 values =
        // 5000, which is more than the default 4000.
        var useWhereBulk = WhereContainsManager.UseWhereBulkSmart
                           && (providerType == ProviderType.SqlServer || providerType == ProviderType.PostgreSql)
                           && keyProperties.Count * values.Count > WhereContainsManager.MinValuesForWhereBulk;

        if (!useWhereBulk)
        {
            try
            {
                var parameter = Expression.Parameter(typeof(T2), "x");

                var valueGroups = CollectValueGroups<T2>(dbContext, values, keyProperties, useSameReader, parameter, ref useWhereBulk);

                if (!useWhereBulk)
                {
                    // On providers other than SQL Server, any key property with a Lookup forces
                    // the equality chain even for a single key. Otherwise the chain is used only
                    // for composite keys.
                    if (providerType != ProviderType.SqlServer && keyProperties.Any(x => x.Lookup != null))
                    {
                        query = ApplyContainsFilter<T, T2>(query, valueGroups, parameter, IsNotContains, true, IsInclud, providerType);
                    }
                    else
                    {
                        query = ApplyContainsFilter<T, T2>(query, valueGroups, parameter, IsNotContains, valueGroups.Count > 1, IsInclud, providerType);
                    }
                }
            }
            catch
            {
                // Any failure while building the filter falls back to bulk when smart mode is on;
                // otherwise throw; rethrows it with its original stack. query is assigned only
                // after ApplyContainsFilter returns, so a failure leaves it unfiltered.
                if (!WhereContainsManager.UseWhereBulkSmart)
                {
                    throw;
                }

                useWhereBulk = true;
            }
        }

        if (useWhereBulk)
        {
            // The original input, with the resolved list preferred, goes to the bulk method
            // together with keyExpression and keyNames instead of the extracted values.
            IEnumerable list = listResolve;

            return WhereBulkContainsExtensions.WhereBulkContainsInternal<T, T2>(query, list ?? listNotResolveOrObject, keyExpression, keyNames, IsNotContains);
        }

        return query;
    }

    /// <summary>
    /// ResolveKeyProperties fills all the passed lists, but only keyProperties is returned;
    /// memberNames and otherNames are discarded.
    /// </summary>
    internal static List<IProperty> GetKeyProperties<T>(Expression<Func<T, object>> keyExpression, List<string> keyNames, IEntityType entityType)
        where T : class
    {
        var memberNames = new List<string>();
        var otherNames = new List<string>();
        var keyProperties = new List<IProperty>();

        WhereBulkContainsBuilder<T>.ResolveKeyProperties(keyNames, keyExpression, memberNames, otherNames, entityType, keyProperties);

        return keyProperties;
    }
}
