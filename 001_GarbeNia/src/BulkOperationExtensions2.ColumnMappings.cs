/*
 * Builds the column mappings of one bulk operation from an entity's properties, choosing for each
 * property whether it is mapped at all and in which direction (input, output, both or none), from
 * the action type, value generation, key status, self-hierarchy settings and the explicit value
 * resolution mode. BuildColumnMappings walks the properties and hands each mapping to
 * AddColumnMapping, which registers it in both ColumnMappings and ColumnMappingsDic. Most handled
 * properties, including several that get no mapping, are also recorded by path in addedColumns and
 * propertiesNotMappedInfo with flags describing how they were handled. Because these are
 * dictionaries filled with Add, each property must yield a distinct path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationExtensions2
{
    /// <summary>
    /// The three collections passed in are filled by this method rather than returned. Every
    /// property that passes the custom-column check goes into conconcurrencyProperties, whether or
    /// not it gets a mapping.
    /// </summary>
    public static void BuildColumnMappings<T>(this BulkOperation<T> @this, BulkOperationActionType operation, bool isSelfHierarchy, Dictionary<string, string> addedColumns, IEntityType entityType, List<PropertyZInfo> conconcurrencyProperties, HashSet<PropertyZInfo> propertiesNotMapped, Dictionary<string, BulkPropertyResolver> propertiesNotMappedInfo) where T : class
    {
        // Passed by ref to every HasValueConverter call, so anything one call stores here is seen
        // by the later calls.
        ValueGenerationManager valueGenerationManager = null;

        var state = new MappingState<T>();
        state.ActionType = operation;
        state.Operation = @this;

        // True only when the caller set no key expression and gave no key names (null or empty);
        // AddColumnMapping then marks the entity's own key properties as primary key mappings.
        bool isNoColumnKey = @this.ColumnPrimaryKeyExpression is null && (@this.ColumnPrimaryKeyNames is null || @this.ColumnPrimaryKeyNames.Count == 0);

        // The first flag is true for AlwaysKeepValueOnInsertOrUpdate or AlwaysKeepValueOnInsert
        // and feeds keepValueOnInsert; the second is true for AlwaysKeepValueOnInsertOrUpdate or
        // AlwaysKeepValueOnUpdate and feeds keepValueOnUpdate. Both are applied only to non-key
        // properties.
        bool isExplicitValueResolutionModeKeepKeyValue = @this.ExplicitValueResolutionMode == ExplicitValueResolutionMode.AlwaysKeepValueOnInsertOrUpdate || @this.ExplicitValueResolutionMode == ExplicitValueResolutionMode.AlwaysKeepValueOnInsert;
        bool isExplicitValueResolutionModeKeepValueExceptKeyValue = @this.ExplicitValueResolutionMode == ExplicitValueResolutionMode.AlwaysKeepValueOnInsertOrUpdate || @this.ExplicitValueResolutionMode == ExplicitValueResolutionMode.AlwaysKeepValueOnUpdate;

        var entityZDefinition = entityType.ToZInfo();

        // With parent depth 2, bulkInput is true and justOutput false; with depth 1 or no
        // operation info, justOutput is true. A depth below 1 leaves both false.
        bool bulkInput = @this.BulkOperationInfo != null && @this.BulkOperationInfo.ParentInfo.Depth > 1;
        bool justOutput = @this.BulkOperationInfo == null || @this.BulkOperationInfo.ParentInfo.Depth == 1;

        // Both flags need merge when-then conditions; the action type decides which one applies.
        state.SkipExclusion = @this.BulkOperationInfo != null && @this.BulkOperationInfo.MergeWhenThenList.Count() > 0 && @this.BulkOperationInfo.ActionType == BulkOperationActionType.Merge;
        bool isInsertWithCondition = @this.BulkOperationInfo != null && @this.BulkOperationInfo.MergeWhenThenList.Count() > 0 && @this.BulkOperationInfo.ActionType == BulkOperationActionType.Insert;

        // Reused across iterations: only Column is reassigned, and the holder is passed by ref to
        // IsNotExcluded.
        ColumnHolder<T> current = default;

        foreach (var columnZInfo in propertiesNotMapped)
        {
            current.Column = columnZInfo;

            // A custom auto-map column is skipped without being recorded when no input or
            // input-output columns were given by expression or names; any such column setting
            // makes it throw instead.
            if (@this.BulkOperationInfo != null && @this.BulkOperationInfo.HasMergeCustomColumns && @this.BulkOperationInfo.CustomColumnsForAutoMap.Contains(columnZInfo))
            {
                if ((@this.ColumnInputExpression == null) &&
                                    (@this.ColumnInputOutputExpression == null) &&
                                    (@this.ColumnInputNames == null || @this.ColumnInputNames.Count <= 0) &&
                                    (@this.ColumnInputOutputNames == null || @this.ColumnInputOutputNames.Count <= 0))
                    continue;

                throw new Exception("Oops! Custom mapping is currently not supported with self-hierarchy at this moment.");
            }

            var destinationColumn = columnZInfo.GetColumnName(entityZDefinition);

            // Added before any branch can skip the property, so the list also holds JSON, computed
            // and self-hierarchy-skipped properties.
            conconcurrencyProperties.Add(columnZInfo);

            var columnPathKey = columnZInfo.GetFlatternHierarchyPath(entityType);

            var propertyToCheck = ColumnFlags.None;

            // JSON properties are handled here only when the operation info has no self-hierarchy;
            // otherwise they fall through to the normal rules below.
            if (columnZInfo.IsJson)
            {
                if (@this.BulkOperationInfo.HasSelfHierarchy == false)
                {
                    if (isSelfHierarchy)
                    {
                        // In self-hierarchy mode a JSON value is sent as a single input column, so
                        // any property of the JSON entity type matching IsNonKeyMatch stops the
                        // operation.
                        if (columnZInfo.JsonEntityType.ToZInfo().PropertiesHashSet.Any(state.IsNonKeyMatch))
                            throw new Exception("Oops! The json value is marked as value generated." + ExceptionMessage.PleaseReportTheIssue40());

                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, ColumnMappingDirectionType.Input, state.ActionType, null, destinationColumn);
                    }

                    // Recorded with no flags whether or not a mapping was added.
                    addedColumns.Add(columnPathKey, destinationColumn);
                    propertiesNotMappedInfo.Add(columnPathKey, new BulkPropertyResolver { Flags = propertyToCheck, Property = columnZInfo });
                    continue;
                }
            }

            var column = columnZInfo.InnerProperty;

            // When the parent uses self-hierarchy without auto-mapped custom columns, a key
            // generated on insert that has no value converter (or converters are disabled) must be
            // read back, so AutoMapOutputDirection false is rejected.
            if (@this.BulkOperationInfo != null && @this.BulkOperationInfo.HasSelfHierarchy && !@this.BulkOperationInfo.AutoMapCustomColumns)
                if (IsValueGeneratedForAction(column, BulkOperationActionType.Insert))
                    if (@this.DisableValueGenerated || columnZInfo.HasValueConverter(ref valueGenerationManager, @this, entityType) == false)
                        if (columnZInfo.IsKey)
                            if (@this.AutoMapOutputDirection == false)
                                throw new Exception("Oops! All generated key columns need to be outputted for the self-hierarchy logic to work. For example, you cannot use AutoMapOutputDirection = false.");

            if (@this.BulkOperationInfo != null && @this.BulkOperationInfo.HasSelfHierarchy)
            {
                // In self-hierarchy mode, a property gets no mapping unless it is a custom
                // auto-map column, is in MatchedColumns, or MatchedColumns is null and it is a
                // key. Example: MatchedColumns null and a non-key property gives true, true, true,
                // so it is recorded and skipped.
                if ((@this.BulkOperationInfo.MatchedColumns == null ||
                     !@this.BulkOperationInfo.MatchedColumns.Contains(columnZInfo)) &&
                    (@this.BulkOperationInfo.MatchedColumns != null || !columnZInfo.IsKey) &&
                    !@this.BulkOperationInfo.CustomColumnsForAutoMap.Contains(columnZInfo))
                {
                    addedColumns.Add(columnPathKey, destinationColumn);
                    propertiesNotMappedInfo.Add(columnPathKey, new BulkPropertyResolver
                        { Flags = ColumnFlags.None, Property = columnZInfo });
                    continue;
                }
            }

            // A non-shadow computed column is recorded without a mapping, so the database computes
            // it, unless computed columns are disabled or it is flagged to be excluded on update
            // and insert. In a nested operation it also needs to be absent from
            // ColumnsIgnoreOnMergeInsertOnlyToCompute.
            if (columnZInfo.IsShadowProperty == false &&
                columnZInfo.IsComputed == true &&
                @this.IsComputedColumnDisabled() == false &&
                (justOutput ||
                 (@this.BulkOperationInfo != null && @this.BulkOperationInfo.ColumnsIgnoreOnMergeInsertOnlyToCompute.Contains(columnZInfo) == false)) &&
                columnZInfo.ShouldExcludeOnUpdateInsert == false)
            {
                addedColumns.Add(columnPathKey, destinationColumn);
                propertiesNotMappedInfo.Add(columnPathKey, new BulkPropertyResolver
                    { Flags = ColumnFlags.None, Property = columnZInfo });
                continue;
            }

            if (@this.BulkOperationInfo != null && @this.BulkOperationInfo.HasSelfHierarchy && @this.BulkOperationInfo.AutoMapCustomColumns && @this.BulkOperationInfo.CustomColumnsForAutoMap.Contains(columnZInfo))
                propertyToCheck |= ColumnFlags.CustomAutoMapped;

            var direction = ColumnMappingDirectionType.Input;
            // Output auto-mapping is normally limited to non-shadow properties; a key named by the
            // user in a nested operation lifts that limit below.
            var autoMapOutputPossible = (columnZInfo.IsShadowProperty == false && @this.AutoMapOutputDirection);

            if (bulkInput)
            {
                if (@this.BulkOperationInfo.RawColumnPrimaryKeyNames.Contains(columnZInfo))
                {
                    propertyToCheck |= ColumnFlags.KeyByUser;
                    autoMapOutputPossible = @this.AutoMapOutputDirection;
                }
            }

            var isSaved = columnZInfo.BeforeSaveBehavior != PropertySaveBehavior.Ignore;

            // A saved property with an active value converter is always sent as input and flagged,
            // and this check runs before any value generation rule.
            if (isSaved && @this.DisableValueGenerated == false && columnZInfo.HasValueConverter(ref valueGenerationManager, @this, entityType))
            {
                AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, ColumnMappingDirectionType.Input, state.ActionType, null, destinationColumn);
                propertyToCheck |= ColumnFlags.FromValueConverter;
            }
            else if (IsValueGeneratedForAction(column, state.ActionType) && (isInsertWithCondition == false || @this.BulkOperationInfo.MergeWhenThenList.Contains(columnZInfo) == false))
            {
                var isKey = columnZInfo.IsKey;
                var keepValueOnUpdate = isExplicitValueResolutionModeKeepValueExceptKeyValue && isKey == false;
                var keepValueOnInsert = isExplicitValueResolutionModeKeepKeyValue && isKey == false;
                // True for Merge or Synchronize when the property is generated on update only.
                var isMergeGeneratedOnUpdate = (state.ActionType == BulkOperationActionType.Synchronize || state.ActionType == BulkOperationActionType.Merge) && column.ValueGenerated == ValueGenerated.OnUpdate;

                // A generated key that can be read back: with identity kept its value is only
                // sent; otherwise the converter case sends it and reads it back.
                if (isKey && autoMapOutputPossible && (@this.KeepsIdentity(state.ActionType) || (isSaved && columnZInfo.HasValueConverter(ref valueGenerationManager, @this, entityType))))
                {
                    if (@this.KeepsIdentity(state.ActionType))
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, ColumnMappingDirectionType.Input, state.ActionType, null, destinationColumn);
                    else
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, ColumnMappingDirectionType.InputOutput, state.ActionType, null, destinationColumn);
                }
                else if (isKey && entityZDefinition.IsTPT && entityType != GetOwningEntityType(column) && columnZInfo.IsForeignKey && columnZInfo.IsFromEntityColumn)
                {
                    direction = ColumnMappingDirectionType.Input;
                    AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                }
                else if (autoMapOutputPossible)
                {
                    // Insert, Update, or a property generated on add and update: the keep flags
                    // decide first. Example: AlwaysKeepValueOnInsert with an Update of a non-key
                    // property gives keepValueOnInsert true and keepValueOnUpdate false; the first
                    // three tests fail, so it becomes Output when not excluded and InputOutput
                    // left out of updates otherwise.
                    if (state.ActionType == BulkOperationActionType.Insert
                        || state.ActionType == BulkOperationActionType.Update
                        || column.ValueGenerated == ValueGenerated.OnAddOrUpdate)
                    {
                        if ((keepValueOnInsert && keepValueOnUpdate)
                            || (keepValueOnInsert && state.ActionType == BulkOperationActionType.Insert)
                            || (keepValueOnUpdate && state.ActionType == BulkOperationActionType.Update))
                        {
                            AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                        }
                        else if (keepValueOnInsert && state.ActionType != BulkOperationActionType.Update)
                        {
                            direction = ColumnMappingDirectionType.InputOutput;
                            // Sent on insert, left for the database on every update, and read back
                            // afterwards.
                            AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, true, destinationColumn);
                        }
                        else if (keepValueOnUpdate && state.ActionType == BulkOperationActionType.Insert)
                        {
                            direction = ColumnMappingDirectionType.InputOutput;
                            // Left for the database on insert, sent on update, and read back.
                            AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, false, destinationColumn);
                        }
                        else if (state.IsNotExcluded(ref current))
                        {
                            direction = ColumnMappingDirectionType.Output;
                            AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                        }
                        else
                        {
                            direction = ColumnMappingDirectionType.InputOutput;
                            AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, true, destinationColumn);
                        }
                    }
                    else if ((keepValueOnInsert && column.ValueGenerated == ValueGenerated.OnAdd)
                             || (keepValueOnUpdate && column.ValueGenerated == ValueGenerated.OnUpdate))
                    {
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                    }
                    else if (isMergeGeneratedOnUpdate)
                    {
                        // Merge or Synchronize over an update-generated property: sent on insert,
                        // generated on update, read back.
                        direction = ColumnMappingDirectionType.InputOutput;
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, true, destinationColumn);
                    }
                    else if (state.IsNotExcluded(ref current))
                    {
                        direction = ColumnMappingDirectionType.InputOutput;
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, false, destinationColumn);
                    }
                    else
                    {
                        direction = ColumnMappingDirectionType.Input;
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                    }
                }
                else if (isKey && !(@this.AutoMapOutputDirection && columnZInfo.IsShadowProperty == false))
                {
                    direction = (@this.KeepsIdentity(state.ActionType) || columnZInfo.HasValueConverter(ref valueGenerationManager, @this, entityType))
                        ? ColumnMappingDirectionType.Input
                        : ColumnMappingDirectionType.InputOutput;
                    AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                }
                else if (state.ActionType != BulkOperationActionType.Insert && state.ActionType != BulkOperationActionType.Update && column.ValueGenerated != ValueGenerated.OnAddOrUpdate)
                {
                    if ((keepValueOnUpdate && isMergeGeneratedOnUpdate) || (keepValueOnInsert && isMergeGeneratedOnUpdate == false))
                    {
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                    }
                    else if (isMergeGeneratedOnUpdate)
                    {
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, true, destinationColumn);
                    }
                    else if (state.IsNotExcluded(ref current))
                    {
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, false, destinationColumn);
                    }
                    else
                    {
                        AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                    }
                }
                else if ((state.ActionType == BulkOperationActionType.Insert && keepValueOnInsert) || (state.ActionType == BulkOperationActionType.Update && keepValueOnUpdate))
                {
                    AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
                }
                else if (state.IsNotExcluded(ref current))
                {
                    // Reaching this point with an active concurrency token on Delete, Update or
                    // Merge throws, so the predicate mapping added later is never silently lost.
                    if (column.IsConcurrencyToken && @this.EnableConcurrencyForBulkOperation && @this.AllowConcurrency && (state.ActionType == BulkOperationActionType.Delete || state.ActionType == BulkOperationActionType.Update || state.ActionType == BulkOperationActionType.Merge))
                        throw new Exception("Oops! For an unknown reason, the concurrency property will be ignored." + ExceptionMessage.PleaseReportTheIssue());

                    // This continue also skips the bookkeeping at the end, so the shadow property
                    // is not recorded in addedColumns.
                    if (columnZInfo.IsShadowProperty)
                        continue;

                    // A None direction keeps the property in the mappings while sending and
                    // reading back nothing.
                    AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, ColumnMappingDirectionType.None, state.ActionType, null, destinationColumn);
                }
                else
                {
                    AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, true, destinationColumn);
                }
            }
            else
            {
                AddColumnMapping(@this, isSelfHierarchy, columnPathKey, columnZInfo, isNoColumnKey, direction, state.ActionType, null, destinationColumn);
            }

            // Adds a second mapping used as the concurrency predicate; its alias counts the paths
            // recorded so far, before this one is added. Example: with two properties already
            // recorded, the alias ends in 2. IsOutput follows the direction chosen above.
            if (column.IsConcurrencyToken && @this.EnableConcurrencyForBulkOperation && @this.AllowConcurrency && (state.ActionType == BulkOperationActionType.Delete || state.ActionType == BulkOperationActionType.Update || state.ActionType == BulkOperationActionType.Merge))
                @this.ColumnMappings.Add(new ColumnMapping<T> { IsOutput = direction == ColumnMappingDirectionType.Output || direction == ColumnMappingDirectionType.InputOutput, IsConcurrencyColumn = true, Direction = ColumnMappingDirectionType.None, SourceName = "ZZZPredicate_" + columnPathKey, DestinationName = destinationColumn, DestinationAlias = "ZZZPredicate_" + addedColumns.Count() });

            if (bulkInput)
            {
                // A custom merge column in a nested operation must send a value, so an output-only
                // mapping throws.
                if (@this.BulkOperationInfo.CustomColumns.Contains(columnZInfo))
                {
                    if (direction == ColumnMappingDirectionType.Output)
                        throw new Exception(ExceptionMessage.BulkOperation_InvalidMergeCustomColumn);

                    propertyToCheck |= ColumnFlags.ManuallyMapped;
                }
            }

            // The manual exclusion flag is set only when the property was not mapped by hand, is
            // not output-only, and is not already ignored for update and insert by the parent
            // operation.
            if (columnZInfo.ShouldExcludeOnUpdateInsert)
                if (propertyToCheck.HasFlag(ColumnFlags.ManuallyMapped) == false && direction != ColumnMappingDirectionType.Output)
                    if (!(bulkInput && columnZInfo.PropertyInfo != null && @this.BulkOperationInfo.ParentInfo.IsIgnoredForUpdateInsert(columnZInfo.PropertyInfo)))
                        propertyToCheck |= ColumnFlags.ManualShouldExcludeOnUpdateInsert;

            // A user-named key mapped as input gets the Auto flag as well.
            if (propertyToCheck.HasFlag(ColumnFlags.KeyByUser))
                if (direction == ColumnMappingDirectionType.Input || direction == ColumnMappingDirectionType.InputOutput)
                    propertyToCheck |= ColumnFlags.Auto;

            // Dictionary.Add throws on a repeated path, so two properties flattening to the same
            // path stop the build here.
            addedColumns.Add(columnPathKey, destinationColumn);
            propertiesNotMappedInfo.Add(columnPathKey, new BulkPropertyResolver { Flags = propertyToCheck, Property = columnZInfo });
        }
    }

    /// <summary>
    /// Adds the mapping BuildColumnMappings decided for one property: its path is the source, its
    /// column the destination. Without user keys, the entity key is the key. ignoreOnUpdate true
    /// leaves the value out of every update (the database sets it there), false out of every
    /// insert; null sends it on both.
    /// </summary>
    private static void AddColumnMapping<T>(BulkOperation<T> operation, bool isSelfHierarchy, string columnPathKey, PropertyZInfo property, bool isNoColumnKey, ColumnMappingDirectionType direction, BulkOperationActionType actionType, bool? ignoreOnUpdate, string destinationColumn) where T : class
    {
        // IsPrimaryKey is set only when the caller gave no key, so a user key always overrides the
        // entity key.
        var mapping = new ColumnMapping<T>
        {
            SourceName = columnPathKey,
            DestinationName = destinationColumn,
            Direction = direction,
            IsPrimaryKey = isNoColumnKey && property.IsKey
        };

        // The exclusion is applied to the plain, merge and synchronize forms together, so all
        // three actions behave alike.
        if (ignoreOnUpdate == true)
        {
            mapping.IgnoreOnUpdate = true;
            mapping.IgnoreOnMergeUpdate = true;
            mapping.IgnoreOnSynchronizeUpdate = true;
        }
        else if (ignoreOnUpdate == false)
        {
            mapping.IgnoreOnInsert = true;
            mapping.IgnoreOnMergeInsert = true;
            mapping.IgnoreOnSynchronizeInsert = true;
        }

        operation.ColumnMappings.Add(mapping);
        // Keyed by the mapping instance; the resolver carries only the property, and its flags are
        // kept by the caller in propertiesNotMappedInfo.
        operation.ColumnMappingsDic.Add(mapping, new BulkPropertyResolver { Property = property });
    }
}
