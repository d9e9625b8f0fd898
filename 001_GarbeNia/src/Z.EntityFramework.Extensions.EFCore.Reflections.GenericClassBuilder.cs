/*
 * Picks how one property of a bulk operation is sourced by running an ordered chain of checks in
 * ResolvePropertyState, where the first check that matches sets Result to a ColumnKind2 value and
 * returns. Callers set Property and Flags beforehand; Flags is both read and extended, since
 * several branches add ColumnFlags.WriteBack. For concurrency-tracked properties whose Properties
 * collection has more than one entry, FilterSelectors walks the child selectors along that path
 * and leaves its stopping position in CurrentIndex. If no check matches, Result keeps the value it
 * had before the call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class BulkPropertyResolver
{
    /// <summary>
    /// Set by FilterSelectors to the index of the last path element it examined, including one
    /// whose lookup found nothing; with a three-element path where the second lookup fails, it ends
    /// at 1.
    /// </summary>
    internal int CurrentIndex { get; set; }
    internal PropertyZInfo Property { get; set; }
    internal ColumnFlags Flags { get; set; }
    internal ColumnKind2 Result { get; set; }

    /// <summary>
    /// Precedence matters: the null-value flag beats the generated-value flag, which beats row
    /// versioning, then exclusion, then concurrency. valueGenerationManager is only passed on, by
    /// ref, to HasValueConverter.
    /// </summary>
    internal void ResolvePropertyState<T>(BulkOperation<T> bulk, DbContext context, IEntityType entityType, BulkOperationActionType actionType, bool ignoreOnSet, ref ValueGenerationManager valueGenerationManager)
        where T : class
    {
        if (Flags.HasFlag(ColumnFlags.EqualNullValue))
        {
            Result = ColumnKind2.IsNull;
            return;
        }

        if (Flags.HasFlag(ColumnFlags.EqualGeneratedValue))
        {
            Result = ColumnKind2.EntryValue;
            return;
        }

        if (bulk.UseRowVersion)
        {
            Result = ColumnKind2.CustomValue;
            return;
        }

        // With ignoreOnSet true the exclusion flag is skipped, and ignoreOnSet later forces the
        // ClrValue/PropertyValue branch.
        if (!ignoreOnSet && Flags.HasFlag(ColumnFlags.ExcludedFromSet))
        {
            Result = ColumnKind2.None;
            return;
        }

        var selector = bulk.SavingSelector;

        if (Flags.HasFlag(ColumnFlags.ConcurrencyProperty))
        {
            // A concurrency-flagged property must be registered in the selector's
            // ConcurrencyProperties, otherwise the operation stops with an exception.
            if (!selector.ConcurrencyProperties.ContainsKey(Property))
            {
                throw new Exception("ERROR_35: Oops! the error occured in the bulk operations." + ExceptionMessage.PleaseReportTheIssue39());
            }

            // Shadow is the final result only for a shadow property with a single-element path.
            Result = ColumnKind2.Shadow;

            // FilterSelectors runs before Result is reassigned, so CurrentIndex is current once
            // SelectedValue or SelectedValueOrClr is chosen; only the non-shadow case adds
            // WriteBack.
            if (Property.Properties.Count > 1)
            {
                FilterSelectors(selector);
                Result = ColumnKind2.SelectedValue;

                if (Property.IsShadowProperty)
                {
                    return;
                }

                Result = ColumnKind2.SelectedValueOrClr;
                if (!Flags.HasFlag(ColumnFlags.WriteBack))
                {
                    Flags |= ColumnFlags.WriteBack;
                }
                return;
            }

            if (!Property.IsShadowProperty)
            {
                Result = ColumnKind2.ShadowValue;
                if (!Flags.HasFlag(ColumnFlags.WriteBack))
                {
                    Flags |= ColumnFlags.WriteBack;
                }
            }
            return;
        }

        // Every path inside this block returns or throws, so foreign keys that meet these
        // conditions never reach the checks further down.
        if (selector != null
            && (selector.Settings.IsConcurrencyFilter || selector.IncludeForeignKeys)
            && Property.IsForeignKey
            && Property.SkipKeyOrSkipUpdate.HasValue)
        {
            // Navigation keys, or required keys when no concurrency filter is active, resolve here
            // only if their column is absent from InsertableProperties; otherwise they fall
            // through to the concurrency lookup.
            if (Property.IsNavigationKey || (Property.IsRequired && !selector.Settings.IsConcurrencyFilter))
            {
                if (!selector.InsertableProperties.Contains(Property.ColumnName))
                {
                    if (Property.IsShadowProperty)
                    {
                        Result = ColumnKind2.ShadowResolved;
                        return;
                    }

                    if (Property.IsNavigationKey)
                    {
                        Result = ColumnKind2.NavigationValue;
                        return;
                    }

                    Result = ColumnKind2.KeyValue;
                    if (!Flags.HasFlag(ColumnFlags.WriteBack))
                    {
                        Flags |= ColumnFlags.WriteBack;
                    }
                    return;
                }
            }

            // Mirrors the concurrency-flag branch above, with its own result values for
            // single-element and multi-element paths.
            if (selector.ConcurrencyProperties.ContainsKey(Property))
            {
                Result = ColumnKind2.TrackedValueIfKey;

                if (Property.Properties.Count > 1)
                {
                    FilterSelectors(selector);
                    Result = ColumnKind2.PathValueIfKey;

                    if (Property.IsShadowProperty)
                    {
                        return;
                    }

                    Result = ColumnKind2.PathValueOrClr;
                    if (!Flags.HasFlag(ColumnFlags.WriteBack))
                    {
                        Flags |= ColumnFlags.WriteBack;
                    }
                    return;
                }

                if (Property.IsShadowProperty)
                {
                    return;
                }

                Result = ColumnKind2.TrackedValueOrClr;
                if (!Flags.HasFlag(ColumnFlags.WriteBack))
                {
                    Flags |= ColumnFlags.WriteBack;
                }
                return;
            }

            // Reached for untracked foreign keys; without the concurrency filter this means only
            // IncludeForeignKeys was set, which ends in the ERROR_38 exception.
            if (selector.Settings.IsConcurrencyFilter)
            {
                if (!Property.IsShadowProperty)
                {
                    Result = ColumnKind2.AppliedClrValue;
                    return;
                }

                Result = ColumnKind2.IsNull;
                return;
            }

            throw new Exception("ERROR_38: Oops! the error occured in the bulk operations." + ExceptionMessage.PleaseReportTheIssue39());
        }

        // Any one of these conditions is enough; the result then depends only on whether the
        // entity type's property set contains the underlying property (ClrValue) or not
        // (PropertyValue).
        if (ignoreOnSet
            || (Property.IsReadOnly.HasValue && !Property.IsReadOnly.Value && Property.ComputedColumnSql == null && !Property.IsNavigationKey)
            || (!bulk.ShouldUseKeyColumn(actionType, Property) && Property.IsOnlyOnChanges && Property.UseEntityEntryValue)
            || (Property.IsShadowProperty && Property.IsKey && Property.ComputedColumnSql == null))
        {
            if (PublicExtensions.ToZInfo(entityType).PropertiesHashSet.Contains(Property.InnerProperty))
            {
                Result = ColumnKind2.ClrValue;
                return;
            }

            Result = ColumnKind2.PropertyValue;
            return;
        }

        // Covers writable properties with computed SQL, keys with computed SQL and navigation
        // keys; only a non-shadow, non-key, non-navigation property with computed SQL reaches
        // KeyValue.
        if ((Property.IsReadOnly.HasValue && !Property.IsReadOnly.Value && Property.ComputedColumnSql != null)
            || (Property.IsKey && Property.ComputedColumnSql != null)
            || Property.IsNavigationKey)
        {
            if (Property.IsShadowProperty || Property.IsKey)
            {
                Result = ColumnKind2.ShadowResolved;
                return;
            }

            if (Property.IsNavigationKey)
            {
                Result = ColumnKind2.NavigationValue;
                return;
            }

            Result = ColumnKind2.KeyValue;
            if (!Flags.HasFlag(ColumnFlags.WriteBack))
            {
                Flags |= ColumnFlags.WriteBack;
            }
            return;
        }

        // On a delete the converter check applies only when UseOnDelete is set.
        if (!bulk.ShouldUseKeyColumn(actionType, Property)
            && (actionType != BulkOperationActionType.Delete || Property.UseOnDelete)
            && Property.HasValueConverter(ref valueGenerationManager, bulk, entityType))
        {
            Result = ColumnKind2.UpdateValues;
            return;
        }

        // A non-nullable shadow property gets ShadowDate, a nullable one IsNull, a computed
        // non-shadow one None, and anything else leaves Result untouched.
        if (!Property.IsNullable && Property.IsShadowProperty)
        {
            Result = ColumnKind2.ShadowDate;
            return;
        }

        if (Property.IsShadowProperty)
        {
            Result = ColumnKind2.IsNull;
        }
        else if (Property.IsComputed)
        {
            Result = ColumnKind2.None;
        }
    }

    /// <summary>
    /// Each step looks up ChildSelectors under the same ColumnName on the selector reached so far
    /// and keeps the first match for the next path element. The walk stops at the first step with
    /// no match. The selector it ends on is discarded; only CurrentIndex is kept.
    /// </summary>
    internal void FilterSelectors(SavingSelector selector)
    {
        for (int i = 0; i < Property.Properties.Count; i++)
        {
            var filter = new SelectorFilter();
            filter.Target = Property.Properties.ElementAt(i);

            selector = selector.ChildSelectors[Property.ColumnName].Where(filter.MatchesSelector).FirstOrDefault();
            CurrentIndex = i;

            if (selector == null)
            {
                break;
            }
        }
    }

    private sealed class SelectorFilter
    {
        public PropertyZInfo Target;

        /// <summary>
        /// A child selector matches when it tracks Target as a concurrency property and is not
        /// marked ignored.
        /// </summary>
        internal bool MatchesSelector(SavingSelector selector)
        {
            return selector.ConcurrencyProperties.ContainsKey(Target) && !selector.IsIgnored;
        }
    }
}
