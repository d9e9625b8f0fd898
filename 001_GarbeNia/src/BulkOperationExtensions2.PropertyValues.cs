/*
 * Provides helpers for bulk operations over Entity Framework Core metadata and tracked entries.
 * They build dotted paths for navigations and properties of owned types, test shadow properties
 * through a lazily compiled delegate held in PropertyFilter, and pick which generated values apply
 * to each action. They also climb from owned entries to their owner, find the one entry of a
 * ModificationCommand that holds a property in order to read or write it, and convert spatial
 * values through a provider's converter. The path helpers recurse through the first foreign key's
 * PrincipalToDependent navigation only while owner and owned share a table.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Transactions;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Convert = System.Convert;

internal static partial class BulkOperationExtensions2
{
  /// <summary>
  /// Cached shadow-property test, null until the first IsShadowPropertyCached call builds it; after
  /// that, the EFCoreConfig flag is never read again.
  /// </summary>
  public static Func<IProperty, bool> PropertyFilter;

  public static string NavigationPath(this INavigation @this)
  {
    // Only an owned type stored in the same table as its owner gets a prefix, so an owned type in
    // its own table yields just the navigation name.
    if (@this.DeclaringEntityType.ToZInfo().IsOwned)
    {
      // Recursion repeats for each owner that is itself owned in the same table, so nesting two
      // deep gives "Outer.Inner.Name".
      if (@this.DeclaringEntityType.GetFullTableName(false) == Enumerable.First<IForeignKey>((IEnumerable<IForeignKey>) @this.DeclaringEntityType.GetForeignKeys()).PrincipalToDependent.DeclaringEntityType.GetFullTableName(false))
        return @this.DeclaringEntityType.GetForeignKeys().First<IForeignKey>().PrincipalToDependent.NavigationPath() + "." + @this.Name;
    }
    return @this.Name;
  }

  public static bool IsShadowPropertyCached(this IProperty @this)
  {
    if (BulkOperationExtensions2.PropertyFilter == null)
    {
      // The flag chooses between calling the static PropertyBaseExtensions.IsShadowProperty method
      // and reading an IsShadowProperty instance property.
      if (EFCoreConfig.IsUpdateEntryList)
      {
        ParameterExpression parameterExpression = Expression.Parameter(typeof (IPropertyBase));
        // A Func<IPropertyBase, bool> can be stored in a Func<IProperty, bool> field because Func
        // is contravariant and IProperty derives from IPropertyBase.
        BulkOperationExtensions2.PropertyFilter = Expression.Lambda<Func<IPropertyBase, bool>>(Expression.Call(typeof (PropertyBaseExtensions).GetMethod("IsShadowProperty", BindingFlags.Static | BindingFlags.Public), parameterExpression), new ParameterExpression[1]
        {
          parameterExpression
        }).Compile();
      }
      else
      {
        ParameterExpression parameterExpression = Expression.Parameter(typeof (IProperty));
        // NonPublic is in the binding flags, so the property is found even when it is not public.
        BulkOperationExtensions2.PropertyFilter = Expression.Lambda<Func<IProperty, bool>>(Expression.Property(parameterExpression, typeof (IProperty).GetProperty("IsShadowProperty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)), new ParameterExpression[1]
        {
          parameterExpression
        }).Compile();
      }
    }
    // PropertyFilter may also be assigned from outside, and that delegate is used in place of the
    // built one.
    return BulkOperationExtensions2.PropertyFilter(@this);
  }

  public static string PropertyPath(this IProperty @this)
  {
    // This uses the same same-table rule as NavigationPath, prefixing the owner's navigation path
    // to the property's own path.
    if (@this.GetOwningEntityType().ToZInfo().IsOwned)
    {
      if (@this.GetOwningEntityType().GetFullTableName(false) == @this.GetOwningEntityType().GetForeignKeys().First<IForeignKey>().PrincipalToDependent.DeclaringEntityType.GetFullTableName(false))
        return @this.GetOwningEntityType().GetForeignKeys().First<IForeignKey>().PrincipalToDependent.NavigationPath() + "." + @this.GetPropertyPath(false);
    }
    return @this.GetPropertyPath(false);
  }

  public static bool IsValueGeneratedForAction(this IProperty @this, BulkOperationActionType i)
  {
    // For an insert only values generated on add apply. Merge and Synchronize may insert or
    // update, so every generated kind applies.
    if (i == BulkOperationActionType.Insert)
      return @this.ValueGenerated == ValueGenerated.OnAdd || @this.ValueGenerated == ValueGenerated.OnAddOrUpdate;
    // Update uses OnUpdate and OnAddOrUpdate, and any other action type falls through to false.
    if (i == BulkOperationActionType.Update)
      return @this.ValueGenerated == ValueGenerated.OnAddOrUpdate || @this.ValueGenerated == ValueGenerated.OnUpdate;
    if (i == BulkOperationActionType.Merge || i == BulkOperationActionType.Synchronize)
      return @this.ValueGenerated == ValueGenerated.OnAdd || @this.ValueGenerated == ValueGenerated.OnAddOrUpdate || @this.ValueGenerated == ValueGenerated.OnUpdate;
    return false;
  }

  public static IUpdateEntry ResolveOwnedEntry(this IReadOnlyList<IUpdateEntry> @this)
  {
    // A non-owned entry is returned at once; only a list made up entirely of owned entries reaches
    // the walk below, which reads index 0 and casts it to InternalEntityEntry.
    IUpdateEntry updateEntry1 = @this.FirstOrDefault<IUpdateEntry>(entry => !entry.EntityType.IsOwned());
    if (updateEntry1 != null)
      return updateEntry1;
    InternalEntityEntry internalEntityEntry1 = (InternalEntityEntry) @this[0];
    InternalEntityEntry internalEntityEntry2 = null;
    IForeignKey foreignKey1 = null;
    // Each pass moves from the current owned entry to its principal through the first foreign key.
    while (internalEntityEntry1 != null && internalEntityEntry1.EntityType.ToZInfo().IsOwned)
    {
      IEnumerable<IForeignKey> foreignKeys = internalEntityEntry1.EntityType.GetForeignKeys();
      foreignKey1 = foreignKeys.First<IForeignKey>();
      internalEntityEntry2 = BulkOperationDispatcher.PrincipalFinder(internalEntityEntry1.StateManager, internalEntityEntry1, foreignKey1);
      // If no principal is found and several foreign keys exist, the sole ownership key is tried
      // instead; two or more ownership keys throw.
      if (internalEntityEntry2 == null && foreignKeys.Count<IForeignKey>() > 1)
      {
        if (foreignKeys.Where<IForeignKey>(key => key.IsOwnership).Count<IForeignKey>() > 1)
          throw new Exception("Oops! More than one entity (owner) own the same owned." + ExceptionMessage.PleaseReportTheIssue4());
        foreignKey1 = foreignKeys.Where<IForeignKey>(key => key.IsOwnership).First<IForeignKey>();
        internalEntityEntry2 = BulkOperationDispatcher.PrincipalFinder(internalEntityEntry1.StateManager, internalEntityEntry1, foreignKey1);
      }
      // The walk stops before crossing into a principal stored in another table. For example, if A
      // in table T1 owns B in T2 and B owns C in T2, a walk starting at C moves to B and then
      // stops, so B is returned.
      if (internalEntityEntry2 != null && internalEntityEntry2.EntityType != null && (foreignKey1.DeclaringEntityType != null && foreignKey1.DeclaringEntityType.GetFullTableName(false) != internalEntityEntry2.EntityType.GetFullTableName(false)))
        break;
      // A missing principal sets the current entry to null, which the check below turns into an
      // exception.
      internalEntityEntry1 = internalEntityEntry2;
    }
    if (internalEntityEntry1 == null)
      throw new Exception("Oops! We didn't success to resolved owned entity");
    return internalEntityEntry1;
  }

  public static IReadOnlyList<ColumnModification> GetColumnModifications(this ModificationCommand @this)
  {
    // The column modifications are copied into a new list, so later changes to the command do not
    // affect it.
    return Enumerable.ToList<ColumnModification>(Enumerable.Cast<ColumnModification>(@this.ColumnModifications));
  }

  public static IUpdateEntry FindEntryForProperty(
    this ModificationCommand @this,
    object i,
    IProperty s,
    IEntityType u)
  {
    // PropertyOwnerTracker.HasProperty tests each entry for the property, and exactly one entry
    // must match; zero or several matches throw.
    BulkOperationExtensions2.PropertyOwnerTracker tracker = new BulkOperationExtensions2.PropertyOwnerTracker();
    tracker.Property = s;
    List<IUpdateEntry> list = Enumerable.ToList<IUpdateEntry>(Enumerable.Where<IUpdateEntry>(@this.Entries, new Func<IUpdateEntry, bool>(tracker.HasProperty)));
    if (list.Count == 0)
      throw new Exception("Oops! No entity found for this property '" + tracker.Property.GetPropertyPath(false) + "'.");
    if (list.Count > 1)
      throw new Exception($"Oops! Multiples entities ({list.Count} founds) has been found for the property '{tracker.Property.GetPropertyPath(false)}'.");
    return list[0];
  }

  public static void SetPropertyValue(this ModificationCommand @this, object i, IProperty s, object o)
  {
    // The value is written through the EntityEntry API, so it goes through change tracking rather
    // than straight to the column.
    BulkOperationExtensions2.FindEntryForProperty(@this, i, s, s.GetOwningEntityType()).ToEntityEntry().Property(s).CurrentValue = o;
  }

  public static object ConvertToProvider(this object i, IProperty s)
  {
    CoreTypeMapping typeMapping = s.GetTypeMapping();
    if (typeMapping == null)
      throw new Exception("The 'GetTypeMapping()' method returned null for the method 'GetNetTopologySuiteValue'." + ExceptionMessage.PleaseReportTheIssue23());
    Type type = typeMapping.GetType();
    // The spatial type mapping is identified by the prefix of its type's full name; SQL Server,
    // SQLite, Npgsql, Pomelo and Microting are accepted, and any other mapping throws.
    bool isSqlServer = type.FullName.StartsWith("Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal.SqlServerGeo");
    bool isNpgsql = type.FullName.StartsWith("Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal.NpgsqlGeometry");
    bool isPomelo = type.FullName.StartsWith("Pomelo.EntityFrameworkCore.MySql.Storage.Internal.MySqlGeometryTypeMapping");
    bool isMicroting = type.FullName.StartsWith("Microting.EntityFrameworkCore.MySql.Storage.Internal.MySqlGeometryTypeMapping");
    if (!isSqlServer && !type.FullName.StartsWith("Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal.SqliteGeometryTypeMapping") && !isNpgsql && !isPomelo && !isMicroting)
      throw new Exception("Could not find SqlServerGeometryTypeMapping for property '" + s.GetPropertyPath(false) + ".");
    // SpatialConverter is read by reflection from the mapping's base type and called dynamically,
    // so a wrong member name only fails at run time.
    dynamic converter = type.BaseType.GetProperty("SpatialConverter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(typeMapping);
    if (!isSqlServer)
    {
      // When the Npgsql mapping has no converter, the value is returned unchanged.
      if (isNpgsql && converter == null)
        return i;
      return converter.ConvertToProvider(i);
    }
    // Only the SQL Server path reads .Value from the converter's result.
    return converter.ConvertToProvider(i).Value;
  }

  public static bool IsNetTopologySuiteValue(this object i)
  {
    // A null value returns false; otherwise the check is a substring match on the runtime type's
    // full name.
    return i != null && i.GetType().FullName.Contains("NetTopologySuite");
  }
}
