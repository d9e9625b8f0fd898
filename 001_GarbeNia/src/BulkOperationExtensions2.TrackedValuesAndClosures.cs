/*
 * Resolves property values for entities in a bulk operation and moves values between EF Core
 * modification commands and data rows. PropertyContext<T> draws values from three places: the
 * change tracker entry for shadow properties, the saving selector's principal-entity maps by
 * following a chain of keys, and the selector set's ExtraValues, looked up by a combined hash. The
 * small closure classes hold the state read by cached LINQ predicates and callbacks, so their
 * fields must be set before the delegate runs. CommandParameterBinder and ColumnValueCollector
 * pass values from a command into a row and back, and ZZZPredicate_ columns carry the original
 * values of concurrency tokens. Several wrappers invoke a user callback on an operation and then
 * set flags on it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.Logging;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationExtensions2
{
    private sealed partial class PropertyContext<T> where T : class
    {
        /// <summary>
        /// Reads a shadow value for the entity from the tracked entry, marking the owner for a
        /// pending change when no explicit value exists. A non-nullable property never comes back
        /// null: a default from Property.GetDefaultValue is used instead.
        /// </summary>
        internal object ResolveShadowValue(object entity)
        {
            // Stays null when tracking lookup is disabled or the owner already has a pending
            // change, and then only the non-nullable default below can fill it.
            object value = null;

            // When DisableGetShadowValueFromTracking is set, both the tracker lookup and the
            // shadow-key check are skipped.
            if (!Owner.Batch.Operation.DisableGetShadowValueFromTracking)
            {
                // After HasPendingChange is set on the owner, later calls skip the lookup and go
                // straight to the default step.
                if (!Owner.HasPendingChange)
                {
                    if (Owner.ExistingEntry == null)
                    {
                        // The entry is fetched once and cached on Owner, so the owner's other
                        // shadow properties reuse it without another tracker lookup.
                        Owner.ExistingEntry = Owner.Batch.StateTracker.TryGetEntry(entity, true);
                    }

                    var property = Property.InnerProperty;
                    // The tracked value is used when the entry holds an explicit, non-temporary
                    // value, or when the property is neither generated on add nor tied to a
                    // generation property. For example, an OnAdd store-generated key holding only
                    // a temporary value fails both tests and marks a pending change instead.
                    if (Owner.ExistingEntry != null
                        && ((!Owner.ExistingEntry.HasTemporaryValue(property) && Owner.ExistingEntry.HasExplicitValue(property))
                            || (property.ValueGenerated != ValueGenerated.OnAdd && property.FindGenerationProperty() == null)))
                    {
                        value = Owner.ExistingEntry[property];
                        // Clearing IsEnabled records that a real tracked value was found, which
                        // keeps the shadow-key exception below from being thrown.
                        Owner.IsEnabled = false;
                    }
                    else
                    {
                        Owner.HasPendingChange = true;
                    }
                }

                // The check fires only at the last position, while IsEnabled has not been cleared.
                // Plain inserts without InsertIfNotExists and operations in UnsafeMode bypass it.
                if (Owner.Position == Owner.LastIndex && Owner.IsEnabled
                    && (Owner.Batch.ActionType != BulkOperationActionType.Insert || Owner.Batch.Operation.InsertIfNotExists)
                    && !Owner.Batch.Operation.UnsafeMode)
                {
                    throw new Exception("Oops! The `Bulk` method is currently used, and the entity type has a shadow key. However, at least one key needs to exist in the original context for this scenario to ensure we don't insert all entities by mistake. You can use the `UnsafeMode = true` option to disable this error and allow this scenario.");
                }
            }

            // This also applies when the tracked value itself was null, so a non-nullable property
            // gets a default from either path.
            if (value == null && !Property.IsNullable)
            {
                value = Property.GetDefaultValue(Owner.Batch.EntityZInfo);
            }

            return value;
        }

        /// <summary>
        /// Follows the key chain through earlier saved selectors up to Config.CurrentIndex and
        /// reads the value from the last property reached. Returns false when the entity has no
        /// saved key for Property.
        /// </summary>
        internal bool TryLoadSelectedValue()
        {
            var found = false;
            var operation = Owner.Batch.Operation;

            // The entity must be recorded under Property in the root selector. Otherwise nothing
            // is read and the method returns false.
            if (operation.SavingSelector.PrincipalEntities[Property].ContainsKey(Entity))
            {
                var closure = new KeyLookupClosure<T>();
                closure.KeyValue = operation.SavingSelector.PrincipalEntities[Property][Entity];
                SavingSelector selector = operation.SavingSelector;
                // Config.CurrentIndex must be at least 0 so the loop sets closure.Property before
                // GetClrValue reads it.
                closure.Property = null;

                // The loop runs through CurrentIndex inclusive so Property ends as the property
                // at that index, but the lookup at that index is skipped. For example, with
                // CurrentIndex 2, keys are followed through indexes 0 and 1, and the value is read
                // with the property at index 2.
                for (var index = 0; index <= Config.CurrentIndex; index++)
                {
                    closure.Property = Property.Properties.ElementAt(index);
                    if (index == Config.CurrentIndex)
                    {
                        continue;
                    }

                    // Each step searches the child selectors registered for PrincipalKeyProperty
                    // for one whose map for the current property contains the current key.
                    var selectors = selector.PrincipalSelectors[Property.PrincipalKeyProperty];
                    // When no child selector knows the key, the walk stops early, and the value is
                    // read with the property and key reached so far.
                    if (!selectors.Any(closure.FirstPredicate ??= new Func<SavingSelector, bool>(closure.ContainsFirstKey)))
                    {
                        break;
                    }

                    // The Any check above means this Where finds at least one selector. The
                    // current key is then replaced by the value that selector maps it to.
                    selector = selectors.Where(closure.SecondPredicate ??= new Func<SavingSelector, bool>(closure.ContainsSecondKey)).First();
                    closure.KeyValue = selector.PrincipalEntities[closure.Property][closure.KeyValue];
                }

                // The value is read from the object reached at the end of the key chain, not from
                // Entity. With CurrentIndex 0 this is the object mapped directly from Entity in
                // the root selector.
                Value = closure.Property.GetClrValue(closure.KeyValue);
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Reads the CLR value unless Property.IsValueUnset says the entity needs a default, in which case
        /// the default is assigned instead.
        /// </summary>
        internal void ApplyClrValue()
        {
            if (!Property.IsValueUnset(Entity))
            {
                Value = Property.GetClrValue(Entity);
                return;
            }

            // AssignDefaultValue runs only for unset values, so a set value, even one equal to the
            // default, is read as is.
            AssignDefaultValue();
        }

        /// <summary>
        /// Looks up the value stored for the entity's mapped key in SelectorSet.ExtraValues.
        /// Returns false and leaves Value and HasValue untouched when the entity has no mapped key
        /// under Property.
        /// </summary>
        internal bool HasTrackedValue()
        {
            var found = false;
            var operation = Owner.Batch.Operation;

            if (operation.SavingSelector.PrincipalEntities[Property].ContainsKey(Entity))
            {
                var key = operation.SavingSelector.PrincipalEntities[Property][Entity];
                // The hash must be built the same way as when the value was stored: the key's
                // hash, or the operation comparer's hash when one is set, combined with the hash
                // of Property.PrincipalKeyProperty.
                var hash = HashCodeCombiner.Combine2(operation.DictionaryEqualityComparer == null ? key.GetHashCode() : operation.DictionaryEqualityComparer.GetHashCode(key), Property.PrincipalKeyProperty.GetHashCode());

                // A mapped key with no stored value counts as an internal inconsistency, so it
                // throws rather than returning false.
                if (!operation.SavingSelector.SelectorSet.ExtraValues.TryGetValue(hash, out Value))
                {
                    throw new Exception("Oops! A property has been found but no value was set in the internal tracking. " + ExceptionMessage.PleaseReportTheIssue2());
                }

                found = true;
            }

            if (found)
            {
                // HasValue is cleared only when a tracked value was found; otherwise its earlier
                // state is kept.
                HasValue = false;
            }

            return found;
        }

        /// <summary>
        /// Walks the key chain like TryLoadSelectedValue, then takes the value from ExtraValues
        /// like HasTrackedValue, using the key and property reached at the end of the walk.
        /// </summary>
        internal bool TryLoadPathValue()
        {
            var found = false;
            var operation = Owner.Batch.Operation;

            if (operation.SavingSelector.PrincipalEntities[Property].ContainsKey(Entity))
            {
                var closure = new PathLookupClosure<T>();
                closure.KeyValue = operation.SavingSelector.PrincipalEntities[Property][Entity];
                SavingSelector selector = operation.SavingSelector;
                closure.Property = null;

                // The walk is the same as in TryLoadSelectedValue, including the early break when
                // no child selector holds the current key.
                for (var index = 0; index <= Config.CurrentIndex; index++)
                {
                    closure.Property = Property.Properties.ElementAt(index);
                    if (index == Config.CurrentIndex)
                    {
                        continue;
                    }

                    var selectors = selector.PrincipalSelectors[Property.PrincipalKeyProperty];
                    if (!selectors.Any(closure.FirstPredicate ??= new Func<SavingSelector, bool>(closure.ContainsFirstPathKey)))
                    {
                        break;
                    }

                    selector = selectors.Where(closure.SecondPredicate ??= new Func<SavingSelector, bool>(closure.ContainsSecondPathKey)).First();
                    closure.KeyValue = selector.PrincipalEntities[closure.Property][closure.KeyValue];
                }

                // This hash combines the final key with the last property reached in the path, not
                // with Property.PrincipalKeyProperty as HasTrackedValue does.
                var hash = HashCodeCombiner.Combine2(operation.DictionaryEqualityComparer == null ? closure.KeyValue.GetHashCode() : operation.DictionaryEqualityComparer.GetHashCode(closure.KeyValue), closure.Property.GetHashCode());

                // As in HasTrackedValue, a key reached without a stored value throws instead of
                // returning false.
                if (!operation.SavingSelector.SelectorSet.ExtraValues.TryGetValue(hash, out Value))
                {
                    throw new Exception("Oops! A property in the path has been found but no value was set in the internal tracking. " + ExceptionMessage.PleaseReportTheIssue2());
                }

                found = true;
            }

            if (found)
            {
                // HasValue is cleared only on success, matching HasTrackedValue.
                HasValue = false;
            }

            return found;
        }

        internal bool MatchesProperty(NavigationZInfo navigation)
        {
            // Reference identity is compared, so an equal but distinct foreign key object does not
            // match.
            return ReferenceEquals(navigation.InnerNavigation.ForeignKey, Property.Ownership);
        }
    }

    /// <summary>
    /// Captured state for the selector predicates in TryLoadSelectedValue. Property and KeyValue
    /// are updated on each step, so the cached delegates always see the current values.
    /// </summary>
    private sealed class KeyLookupClosure<T> where T : class
    {
        public PropertyZInfo Property;
        public object KeyValue;
        /// <summary>
        /// Null until the first step that needs it. The ??= at the call site creates each predicate
        /// once per walk and reuses it on later steps.
        /// </summary>
        public Func<SavingSelector, bool> FirstPredicate;
        public Func<SavingSelector, bool> SecondPredicate;

        internal bool ContainsFirstKey(SavingSelector selector)
        {
            return selector.PrincipalEntities[Property].ContainsKey(KeyValue);
        }

        internal bool ContainsSecondKey(SavingSelector selector)
        {
            return selector.PrincipalEntities[Property].ContainsKey(KeyValue);
        }
    }

    /// <summary>
    /// Holds the same captured state as KeyLookupClosure, for the walk in TryLoadPathValue.
    /// </summary>
    private sealed class PathLookupClosure<T> where T : class
    {
        public PropertyZInfo Property;
        public object KeyValue;
        public Func<SavingSelector, bool> FirstPredicate;
        public Func<SavingSelector, bool> SecondPredicate;

        internal bool ContainsFirstPathKey(SavingSelector selector)
        {
            return selector.PrincipalEntities[Property].ContainsKey(KeyValue);
        }

        internal bool ContainsSecondPathKey(SavingSelector selector)
        {
            return selector.PrincipalEntities[Property].ContainsKey(KeyValue);
        }
    }

    /// <summary>
    /// Maps a row index to an entity through Keys, an entity to its ModificationCommand through
    /// Commands, and a column name to a property through PropertiesByName. Together these let
    /// values read back per row be written into the right command.
    /// </summary>
    private sealed class CommandParameterBinder<T> where T : class
    {
        public EntityDataReader Entry;
        public List<object> Keys;
        public Dictionary<object, ModificationCommand> Commands;
        public IEntityType EntityType;
        public DbContext Context;
        public BulkOperation<T> Operation;
        public Dictionary<string, PropertyZInfo> PropertiesByName;

        internal void BindParameterValue(int index, string name, object value)
        {
            // Names carrying the ZZZPredicate_ prefix, which BuildColumnValues uses for
            // concurrency-token columns, are stripped so they resolve to the same property in
            // PropertiesByName.
            if (name.StartsWith("ZZZPredicate_"))
            {
                name = name.Replace("ZZZPredicate_", "");
            }

            var entity = Keys[index];
            var command = Commands[entity];
            var property = PropertiesByName[name];
            // The provider value is converted back to the model type before SetPropertyValue
            // writes it into that entity's command.
            value = property.ConvertValueFromProvider(Context, Operation, value);
            SetPropertyValue(command, entity, property.InnerProperty, value);
        }

        internal object GetKey(int index)
        {
            return Keys[index];
        }
    }

    /// <summary>
    /// Builds one row per reader position from the ModificationCommand of the entity at that
    /// position, caching the key and command between calls.
    /// </summary>
    private sealed class ColumnValueCollector<T> where T : class
    {
        public int LastIndex;
        public object CurrentKey;
        public ModificationCommand Command;
        public CommandParameterBinder<T> Binder;

        internal DataRow2 BuildColumnValues(EntityDataReader reader)
        {
            var row = Binder.Entry.CreateRow();

            // The key and command are looked up again only when the reader moves to a new
            // position, so repeated calls for one position reuse the cached command.
            if (LastIndex != reader.Position)
            {
                LastIndex = reader.Position;
                CurrentKey = Binder.Keys[reader.Position];
                Command = Binder.Commands[CurrentKey];
            }

            foreach (var column in Command.ColumnModifications)
            {
                var closure = new ColumnPredicateClosure<T>();
                var property = PublicExtensions.ToZInfo(column.Property);
                closure.ColumnName = property.GetFlatternHierarchyPath(Binder.EntityType);

                // The current value takes precedence over the original value. A column that uses
                // neither parameter leaves the cell as CreateRow set it.
                if (column.UseCurrentValueParameter)
                {
                    row[closure.ColumnName] = column.Value;
                }
                else if (column.UseOriginalValueParameter)
                {
                    row[closure.ColumnName] = column.OriginalValue;
                }

                // For a concurrency token whose predicate column exists in the table, the original
                // value is also written there in provider form. The row then carries both the new
                // value and the value to compare against.
                if (property.IsConcurrencyToken && row.Table.Columns.Any(closure.MatchesColumnName))
                {
                    row["ZZZPredicate_" + closure.ColumnName] = property.ConvertValueToProvider(Binder.Context, Binder.Operation, column.OriginalValue);
                }

                // Conversion runs last and reads back the cell just written, so the current and
                // original values both reach provider form the same way.
                row[closure.ColumnName] = property.ConvertValueToProvider(Binder.Context, Binder.Operation, row[closure.ColumnName]);
            }

            return row;
        }
    }

    private sealed class ColumnPredicateClosure<T> where T : class
    {
        public string ColumnName;

        internal bool MatchesColumnName(ColumnInfo column)
        {
            // The comparison is case-sensitive and ordinal, so the table column must use exactly
            // the ZZZPredicate_ prefix plus the flattened path.
            return column.ColumnName == "ZZZPredicate_" + ColumnName;
        }
    }

    /// <summary>The property BuildColumnMappings is deciding on, handed by reference to the exclusion check.</summary>
    private struct ColumnHolder<T> where T : class
    {
        public PropertyZInfo Column;
    }

    private sealed class MappingState<T> where T : class
    {
        public bool SkipExclusion;
        public BulkOperation<T> Operation;
        public BulkOperationActionType ActionType;
        public Func<IProperty, bool> KeyPropertyFilter;

        internal bool IsNotExcluded(ref ColumnHolder<T> holder)
        {
            // When SkipExclusion is false, every column passes. When it is true, columns listed in
            // ExcludedProperties are filtered out.
            return !SkipExclusion || !Operation.SavingSelector.ExcludedProperties.Contains(holder.Column);
        }

        internal bool IsNonKeyMatch(IProperty property)
        {
            // Keeps only non-key properties for which IsValueGeneratedForAction holds under the
            // captured ActionType.
            return !PublicExtensions.ToZInfo(property).IsKey && IsValueGeneratedForAction(property, ActionType);
        }
    }

    private sealed class EntityTypeHolder<T> where T : class
    {
        public IEntityType EntityType;

        internal string GetPathName(PropertyZInfo property)
        {
            // The path is flattened relative to the captured EntityType, so the same property can
            // give different names for different root types.
            return property.GetFlatternHierarchyPath(EntityType);
        }
    }

    private sealed class BatchState<T> where T : class
    {
        public Action<BulkOperation<T>> PostAction;

        /// <summary>
        /// The callback runs before UseExternalEntityType is set, so the callback still sees the earlier flag value.
        /// </summary>
        internal void InvokePostAction(BulkOperation<T> operation)
        {
            PostAction?.Invoke(operation);
            operation.UseExternalEntityType = true;
        }
    }

    private sealed class ColumnMappingHolder<T> where T : class
    {
        public string ExpectedName;

        /// <summary>
        /// This class and the five that follow each capture one name and match mappings whose
        /// SourceName equals it exactly, with case-sensitive ordinal string equality.
        /// </summary>
        internal bool MatchesFirstSource(ColumnMapping<T> mapping)
        {
            return mapping.SourceName == ExpectedName;
        }
    }

    private sealed class OutputNameHolder<T> where T : class
    {
        public string ExpectedName;

        internal bool MatchesSecondSource(ColumnMapping<T> mapping)
        {
            return mapping.SourceName == ExpectedName;
        }
    }

    private sealed class InputNameHolder<T> where T : class
    {
        public string ExpectedName;

        internal bool MatchesThirdSource(ColumnMapping<T> mapping)
        {
            return mapping.SourceName == ExpectedName;
        }
    }

    private sealed class FourthSourceNameMatcher<T> where T : class
    {
        public string ExpectedName;

        internal bool MatchesFourthSource(ColumnMapping<T> mapping)
        {
            return mapping.SourceName == ExpectedName;
        }
    }

    private sealed class ColumnNameFilter<T> where T : class
    {
        public string ExpectedName;

        internal bool MatchesFifthSource(ColumnMapping<T> mapping)
        {
            return mapping.SourceName == ExpectedName;
        }
    }

    private sealed class OutputColumnState<T> where T : class
    {
        public string ExpectedName;

        internal bool MatchesSixthSource(ColumnMapping<T> mapping)
        {
            return mapping.SourceName == ExpectedName;
        }
    }

    private sealed class CommandLogger
    {
        public DiagnosticsLogger<DbLoggerCategory.Database.Command> DbCommandLogger;

        internal void LogCommand(string message)
        {
            // Every message is logged at Information level through the inner logger of the command
            // diagnostics logger, whatever the message contains.
            DbCommandLogger.Logger.Log(LogLevel.Information, message);
        }
    }

    private sealed class DbContextHolder<T> where T : class
    {
        /// <summary>
        /// Shared by reference, so ParameterNameResolver reads the context through Holder at call
        /// time rather than capturing it.
        /// </summary>
        public DbContext Context;
    }

    private sealed class ParameterNameResolver<T> where T : class
    {
        public IRelationalParameter Parameter;
        public object Value;
        public MethodInfo Setter;
        public object SetterTarget;
        public DbContextHolder<T> Holder;

        internal string BindAndGetName(DbCommand command, string name)
        {
            // Adds Parameter with Value to the command under the name argument, but the returned
            // placeholder is built from the parameter's own name, not from that argument.
            QueryExtensions.AddParameter(command, Holder.Context, Parameter, Value, name, Setter, SetterTarget, true, false, false, false);
            return "@" + PublicExtensions.GetParameterName(Parameter);
        }
    }

    private sealed class PropertyOwnerTracker
    {
        public IProperty Property;

        internal bool HasProperty(IUpdateEntry entry)
        {
            // Checks whether the entry's entity type declares Property, which limits matching to
            // entries of types that own the property.
            return PublicExtensions.ToZInfo(entry.EntityType).PropertiesHashSet.Contains(Property);
        }
    }

    private sealed class PropertyHolder<T>
    {
        public PropertyInfo[] Properties;

        /// <summary>
        /// Matches names with case-sensitive equality. An empty Properties array gives false.
        /// </summary>
        internal bool ContainsPropertyName(string name)
        {
            var closure = new NameEqualityClosure<T>();
            closure.Name = name;
            return Properties.Any(closure.NameMatches);
        }
    }

    private sealed class NameEqualityClosure<T>
    {
        public string Name;

        internal bool NameMatches(PropertyInfo property)
        {
            return property.Name == Name;
        }
    }

    private sealed class PropertyHolderWithValue<T>
    {
        public PropertyInfo[] Properties;

        /// <summary>
        /// Behaves like PropertyHolder.ContainsPropertyName, matching names by exact case-sensitive
        /// equality.
        /// </summary>
        internal bool HasPropertyNamed(string name)
        {
            var closure = new NameEqualityClosureB<T>();
            closure.Name = name;
            return Properties.Any(closure.IsNamed);
        }
    }

    private sealed class NameEqualityClosureB<T>
    {
        public string Name;

        internal bool IsNamed(PropertyInfo property)
        {
            return property.Name == Name;
        }
    }

    private sealed class BulkActionClosure<T> where T : class
    {
        public Action<BulkOperation<T>> PostAction;

        internal void InvokeAndMarkDone(BulkOperation<T> operation)
        {
            // The callback runs before IsSingleAction is set, so it still sees the earlier value.
            // A null callback still sets the flag.
            PostAction?.Invoke(operation);
            operation.IsSingleAction = true;
        }
    }

    private sealed class BulkActionClosure2
    {
        public Action<BulkOperation> PostAction;

        /// <summary>
        /// Untyped counterpart of InvokeAndMarkDone for a non-generic BulkOperation.
        /// </summary>
        internal void InvokeAndMarkDoneUntyped(BulkOperation operation)
        {
            PostAction?.Invoke(operation);
            operation.IsSingleAction = true;
        }
    }

    private sealed class UniqueFilter<T>
    {
        public HashSet<T> SeenItems;

        internal bool IsDuplicate(T item)
        {
            // HashSet.Add returns false for an item already present, so the first occurrence is
            // kept and later equal items count as duplicates. SeenItems persists across calls, and
            // equality follows its comparer.
            return !SeenItems.Add(item);
        }
    }

    private sealed class CallbackMetadataApplier<T> where T : class
    {
        public Action<BulkOperation<T>> PostAction;
        /// <summary>
        /// Copied onto the operation after the callback runs, so it overrides the callback's
        /// IncludeGraphMerge setting.
        /// </summary>
        public bool IsMergeEnabled;
        public bool IsUpdateEnabled;

        /// <summary>
        /// The callback runs first, and then the merge and update flags are written, so these flags
        /// win over anything the callback set on IncludeGraphMerge or IncludeGraphUpdate.
        /// </summary>
        internal void ApplyFlags(BulkOperation<T> operation)
        {
            PostAction?.Invoke(operation);
            operation.IncludeGraphMerge = IsMergeEnabled;
            operation.IncludeGraphUpdate = IsUpdateEnabled;
        }
    }
}
