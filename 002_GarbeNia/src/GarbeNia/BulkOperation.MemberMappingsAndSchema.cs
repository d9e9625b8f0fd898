/*
 * Builds input and output column mappings from member accessors against the destination table's
 * columns, and loads that table's schema either from the InformationSchemaManager cache or from
 * BulkWriter. The mapping methods and schema loaders all read and write the shared context, which
 * InitializeContext replaces while carrying over its shared mappings, options and state.
 * GetCachedSchemaTable and CacheSchemaTable both use context.SchemaCacheKey, so that key must be
 * set first, either by LoadSchemaKey or by the local-form probe in TryLoadSchemaFromCache. When a
 * normal schema lookup fails and UseLocalFunction is on, the loaders retry with
 * context.IsLocalFunctionCall set and leave it set on success, so later writer calls keep using
 * the local form.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Private

        /// <summary>
        /// Maps each accessor to a destination column as an input mapping. Name lookup order is an
        /// explicit entry in PropertyToColumnNames, then the member's name attribute if that column
        /// resolves, else the accessor's own string. Always returns true; a column that cannot be
        /// found rethrows unless the flattening path below applies.
        /// </summary>
        private bool AddInsertMappings(IEnumerable<MemberAccessor> accessors)
        {
            // Accessors are handled one at a time, and a rethrow on any of them ends the loop, so
            // mappings already added for earlier accessors stay in the context.
            foreach (var accessor in accessors)
            {
                string memberPath = accessor.ToString();
                // The attribute lookup uses only the last member of the path. For a path like
                // "Address.City", that member is City.
                MemberInfo member = Enumerable.Last(accessor.Members);
                string columnName = null;

                if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(memberPath))
                {
                    columnName = PropertyToColumnNames[memberPath];
                }
                else if (!TryGetNameAttributeValue(member, out columnName) || !TryResolveColumn(columnName, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false))
                {
                    columnName = memberPath;
                }

                try
                {
                    // Any exception from here to the end of the try block, including a failed
                    // column lookup, goes to the catch below, where it is either handled by
                    // flattening or rethrown.
                    Column destinationColumn = FindColumn(columnName, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false);

                    var newMapping = new ColumnMapping2
                    {
                        Accessor = context.Source.CreateAccessor(accessor),
                        DestinationColumn = destinationColumn,
                        Direction = ColumnMappingDirectionType.Input
                    };
                    // Name comes from the resolved column, not from the member, so case
                    // differences allowed by the lookup are normalised to the table's own
                    // spelling.
                    newMapping.Name = newMapping.DestinationColumn.Name;
                    newMapping.DestinationName = newMapping.DestinationColumn.EscapedName;
                    // The staging name is the escaped destination name, so staging and destination
                    // columns share one identifier.
                    newMapping.StagingName = newMapping.DestinationName;
                    newMapping.DestinationDataType = newMapping.DestinationColumn.DataTypeName;

                    // Dedupe is on the escaped destination name. A second accessor that resolves
                    // to an already mapped column is dropped, and the first one wins.
                    // ColumnMappings and InputMappings are only ever added to together, which
                    // keeps them in step.
                    if (!context.InputMappings.Any(x => x.DestinationName == newMapping.DestinationName))
                    {
                        context.ColumnMappings.Add(newMapping);
                        context.InputMappings.Add(newMapping);
                    }
                }
                catch
                {
                    // Flattening needs all of these: cpu is set, the last member is a property,
                    // its type passes IsClassCore, and its type is not string. Any other failure
                    // reaches the rethrow below.
                    if (cpu && accessor.Members != null && accessor.Members.Length > 0 && Enumerable.Last(accessor.Members) is PropertyInfo
                        && CoreExtensions.IsClassCore(((PropertyInfo)Enumerable.Last(accessor.Members)).PropertyType)
                        && ((PropertyInfo)Enumerable.Last(accessor.Members)).PropertyType != typeof(string))
                    {
                        // Type.GetProperties() with no arguments returns the type's public
                        // properties. Each one is a candidate child column.
                        var props = ((PropertyInfo)Enumerable.Last(accessor.Members)).PropertyType.GetProperties();
                        for (int i2 = 0; i2 < props.Length; i2++)
                        {
                            PropertyInfo property = props[i2];
                            // Properties for which HasSingleAttribute is true get no mapping at
                            // all.
                            if (!HasSingleAttribute(property))
                            {
                                string destination = "";
                                // The child key is the parent path, a dot, then the property name.
                                // For example, accessor "Address" and property "City" give
                                // "Address.City". The same key serves the explicit-name lookup and
                                // creating the source accessor.
                                string myMemberKey = accessor.ToString() + "." + property.Name;
                                if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(myMemberKey))
                                {
                                    // An explicit entry is not checked with TryResolveColumn. If
                                    // it names a missing column, FindColumn below throws from
                                    // inside this catch block and out of the method.
                                    destination = PropertyToColumnNames[myMemberKey];
                                }
                                else if (!TryGetNameAttributeValue(property, out destination) || !TryResolveColumn(destination, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false))
                                {
                                    // A child with no matching column is skipped by continue
                                    // instead of being thrown, so unmatched nested properties are
                                    // simply ignored.
                                    destination = accessor.ToString() + "." + property.Name;
                                    if (!TryResolveColumn(destination, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false)) continue;
                                }

                                var newMapping = new ColumnMapping2
                                {
                                    Accessor = context.Source.CreateAccessor(myMemberKey),
                                    DestinationColumn = FindColumn(destination, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false),
                                    Direction = ColumnMappingDirectionType.Input
                                };
                                newMapping.Name = newMapping.DestinationColumn.Name;
                                newMapping.DestinationName = newMapping.DestinationColumn.EscapedName;
                                newMapping.StagingName = newMapping.DestinationName;
                                newMapping.DestinationDataType = newMapping.DestinationColumn.DataTypeName;

                                if (!context.InputMappings.Any(x => x.DestinationName == newMapping.DestinationName))
                                {
                                    context.ColumnMappings.Add(newMapping);
                                    context.InputMappings.Add(newMapping);
                                }
                            }
                        }

                        // After flattening, the parent accessor itself gets no mapping. Only its
                        // resolved child properties do.
                        continue;
                    }

                    // A bare throw keeps the original exception and its stack trace for the
                    // caller.
                    throw;
                }
            }

            // The result is true on every path that returns, so callers learn of failures only
            // through exceptions.
            return true;
        }

        /// <summary>
        /// Same resolution and flattening rules as AddInsertMappings, but builds output-direction
        /// mappings and dedupes against OutputMappings. A column can therefore appear once as input
        /// and once as output in context.ColumnMappings.
        /// </summary>
        private bool AddOutputMappings(IEnumerable<MemberAccessor> accessors)
        {
            // Name resolution and fallbacks follow the input path step for step; only Direction
            // and the list used for dedupe differ.
            foreach (var accessor in accessors)
            {
                string memberPath = accessor.ToString();
                MemberInfo member = Enumerable.Last(accessor.Members);
                string columnName = null;

                if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(memberPath))
                {
                    columnName = PropertyToColumnNames[memberPath];
                }
                else if (!TryGetNameAttributeValue(member, out columnName) || !TryResolveColumn(columnName, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false))
                {
                    columnName = memberPath;
                }

                try
                {
                    Column destinationColumn = FindColumn(columnName, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false);

                    var newMapping = new ColumnMapping2
                    {
                        Accessor = context.Source.CreateAccessor(accessor),
                        DestinationColumn = destinationColumn,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    newMapping.Name = newMapping.DestinationColumn.Name;
                    newMapping.DestinationName = newMapping.DestinationColumn.EscapedName;
                    newMapping.StagingName = newMapping.DestinationName;
                    newMapping.DestinationDataType = newMapping.DestinationColumn.DataTypeName;

                    if (!context.OutputMappings.Any(x => x.DestinationName == newMapping.DestinationName))
                    {
                        context.ColumnMappings.Add(newMapping);
                        context.OutputMappings.Add(newMapping);
                    }
                }
                catch
                {
                    // Flattening uses the same gate on cpu and the last property's type as the
                    // input path, and skips unmatched child columns the same way.
                    if (cpu && accessor.Members != null && accessor.Members.Length > 0 && Enumerable.Last(accessor.Members) is PropertyInfo
                        && CoreExtensions.IsClassCore(((PropertyInfo)Enumerable.Last(accessor.Members)).PropertyType)
                        && ((PropertyInfo)Enumerable.Last(accessor.Members)).PropertyType != typeof(string))
                    {
                        var props = ((PropertyInfo)Enumerable.Last(accessor.Members)).PropertyType.GetProperties();
                        for (int i2 = 0; i2 < props.Length; i2++)
                        {
                            PropertyInfo property = props[i2];

                            if (!HasSingleAttribute(property))
                            {
                                string destination = "";
                                string myMemberKey = accessor.ToString() + "." + property.Name;
                                if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(myMemberKey))
                                {
                                    destination = PropertyToColumnNames[myMemberKey];
                                }
                                else if (!TryGetNameAttributeValue(property, out destination) || !TryResolveColumn(destination, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false))
                                {
                                    destination = accessor.ToString() + "." + property.Name;
                                    if (!TryResolveColumn(destination, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false)) continue;
                                }

                                var newMapping = new ColumnMapping2
                                {
                                    Accessor = context.Source.CreateAccessor(myMemberKey),
                                    DestinationColumn = FindColumn(destination, context.IsSourceCaseInsensitive, AllowIgnoreCaseFallback, false),
                                    Direction = ColumnMappingDirectionType.Output
                                };
                                newMapping.Name = newMapping.DestinationColumn.Name;
                                newMapping.DestinationName = newMapping.DestinationColumn.EscapedName;
                                newMapping.StagingName = newMapping.DestinationName;
                                newMapping.DestinationDataType = newMapping.DestinationColumn.DataTypeName;

                                // Dedupe here looks only at OutputMappings, so an existing input
                                // mapping for the same column does not block this one.
                                if (!context.OutputMappings.Any(x => x.DestinationName == newMapping.DestinationName))
                                {
                                    context.ColumnMappings.Add(newMapping);
                                    context.OutputMappings.Add(newMapping);
                                }
                            }
                        }

                        continue;
                    }

                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true if any mapping source is present: explicit ColumnMappings, an input or
        /// input-output expression, or a name list. Because &amp;&amp; binds tighter than ||, each
        /// name list counts only when it is non-null and has at least one entry.
        /// </summary>
        internal virtual bool HasValidColumnMappings()
        {
            if (ColumnMappings.Count > 0 || ColumnInputExpression != null || ColumnInputNames != null && ColumnInputNames.Count > 0 ||
                ColumnInputOutputExpression != null || ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Each action type checks only its own keep-identity flag, and every other action type
        /// returns false. For example, Merge with only InsertKeepIdentity set returns false.
        /// </summary>
        internal bool RequiresIdentityInsert(BulkOperationActionType bk)
        {
            if (bk == BulkOperationActionType.Insert && InsertKeepIdentity) return true;
            if (bk == BulkOperationActionType.Merge && MergeKeepIdentity) return true;
            if (bk == BulkOperationActionType.Synchronize) return SynchronizeKeepIdentity;
            return false;
        }

        private bool TryLoadSchemaFromCache()
        {
            // When DisableInformationSchemaCache is set, cacheFound starts false and nothing below
            // changes it, so the method returns false without probing.
            bool cacheFound = DisableInformationSchemaCache == false && InformationSchemaManager.Current.ContainsKey(context.SchemaCacheKey);
            if (!DisableInformationSchemaCache)
            {
                // The local-form key is tried only after the normal key misses, and only when
                // UseLocalFunction is on.
                if (!cacheFound && context.UseLocalFunction)
                {
                    bool success = false;
                    try
                    {
                        // GetSchemaCacheKey is called while IsLocalFunctionCall is true so the name
                        // resolves in local form. Failures are swallowed because this is only a
                        // cache probe.
                        context.IsLocalFunctionCall = true;
                        context.LocalSchemaCacheKey = BulkWriter.GetSchemaCacheKey();
                        success = true;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        context.IsLocalFunctionCall = false;
                    }

                    if (success)
                    {
                        // A failed key computation leaves cacheFound false, so a local-form
                        // problem is reported as a cache miss, never as an error.
                        cacheFound = InformationSchemaManager.Current.ContainsKey(context.LocalSchemaCacheKey);
                        if (cacheFound)
                        {
                            // On a hit under the local key, IsLocalFunctionCall stays true and
                            // SchemaCacheKey is replaced. GetCachedSchemaTable then reads the
                            // local entry, and later writer calls keep the local form.
                            context.IsLocalFunctionCall = true;
                            context.SchemaCacheKey = context.LocalSchemaCacheKey;
                        }
                    }
                }
            }

            return cacheFound;
        }

        private void CacheSchemaTable()
        {
            bool success = false;
            Exception ex = null;
            try
            {
                // Nothing is stored when the cache is disabled, when no table was loaded, or when
                // the table sets SkipCache. These cases still count as success.
                if (!DisableInformationSchemaCache && context.DestinationTable != null && !context.DestinationTable.SkipCache)
                {
                    InformationSchemaManager.Current.GetOrAdd(context.SchemaCacheKey, context.DestinationTable);
                }

                success = true;
            }
            catch (Exception ex2)
            {
                ex = ex2;
            }

            if (!success)
            {
                // Any failure while storing is wrapped in a plain Exception, with the original
                // kept as the inner exception.
                throw new Exception("An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", ex);
            }
        }

        private void LoadSchemaTable()
        {
            bool success = false;
            Exception ex = null;
            try
            {
                // The first attempt uses the normal, non-local form. Its exception is kept so it
                // can become the inner exception if the local retry fails or is not allowed.
                context.DestinationTable = BulkWriter.GetInformationSchemaTable();
                success = true;
            }
            catch (Exception ex2)
            {
                ex = ex2;
            }

            if (!success)
            {
                if (context.UseLocalFunction)
                {
                    bool localSuccess = false;
                    try
                    {
                        context.IsLocalFunctionCall = true;
                        // An exception from this retry is discarded, so the error thrown below
                        // carries the first attempt's exception.
                        context.DestinationTable = BulkWriter.GetInformationSchemaTable();
                        localSuccess = true;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The flag is cleared even on success, then set again below, so a failed
                        // retry never leaves local mode on.
                        context.IsLocalFunctionCall = false;
                    }

                    if (localSuccess)
                    {
                        // On local success the cache key switches to local form. If the probe in
                        // TryLoadSchemaFromCache produced no local key, LoadSchemaKey computes one
                        // now while IsLocalFunctionCall is true.
                        context.IsLocalFunctionCall = true;
                        if (string.IsNullOrEmpty(context.LocalSchemaCacheKey))
                        {
                            LoadSchemaKey();
                        }
                        else
                        {
                            context.SchemaCacheKey = context.LocalSchemaCacheKey;
                        }
                    }
                    else
                    {
                        throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", ex);
                    }
                }
                else
                {
                    throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", ex);
                }
            }
        }

        private void GetCachedSchemaTable()
        {
            bool success = false;
            Exception ex = null;
            try
            {
                // The table is read by the current SchemaCacheKey. Any lookup failure, such as a
                // key that is no longer present, is wrapped as InvalidOperationException.
                context.DestinationTable = InformationSchemaManager.Current[context.SchemaCacheKey];
                success = true;
            }
            catch (Exception ex2)
            {
                ex = ex2;
            }

            if (!success)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", ex);
            }
        }

        private void LoadSchemaKey()
        {
            bool success = false;
            Exception ex = null;
            try
            {
                // The key that results depends on IsLocalFunctionCall at the time of the call.
                // When LoadSchemaTable calls this after a local success, the key is in local form.
                context.SchemaCacheKey = BulkWriter.GetSchemaCacheKey();
                success = true;
            }
            catch (Exception ex2)
            {
                ex = ex2;
            }

            if (!success)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", ex);
            }
        }

        private void InitializeContext()
        {
            // The previous context is held only long enough to carry over SharedMappings,
            // SharedOptions and SharedState. Every other context value takes whatever a new
            // MappingContext starts with.
            MappingContext previousContext = context;
            context = new MappingContext
            {
                SchemaName = this.DestinationSchemaName,
                DestinationTableName = this.DestinationTableName
            };

            if (previousContext != null)
            {
                context.SharedMappings = previousContext.SharedMappings;
                context.SharedOptions = previousContext.SharedOptions;
                context.SharedState = previousContext.SharedState;
            }

            // Insensitive sets both flags, while DestinationInsensitive and SourceInsensitive each
            // set only their own side. Any other value leaves both flags false.
            context.IsDestinationCaseInsensitive = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.DestinationInsensitive;
            context.IsSourceCaseInsensitive = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.SourceInsensitive;
        }

        #endregion

        internal bool ShouldUseStopwatchTiming()
        {
            // Timing is needed whenever something consumes it: an error handler, notifications, a
            // progress handler, or the explicit UseStopwatchForSqlExecutingTime option. With none
            // of these, the result is false.
            if (ErrorHandler != null || NotificationsEnabled == true || ProgressHandler != null || UseStopwatchForSqlExecutingTime) return true;
            return false;
        }
    }
}
