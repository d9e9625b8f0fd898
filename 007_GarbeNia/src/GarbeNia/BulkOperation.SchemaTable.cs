/*
 * Maps member-access paths of entity types onto columns of a target schema table, and loads that
 * schema table either from a shared cache keyed by owner name or from the executor. Input and
 * output mapping resolve each path's column name by trying overrides first, then the member's own
 * column name, then the dotted path. They append entries to Context.SizedColumns plus
 * Context.ReadOnlyColumns (input) or Context.DefaultColumns (output), skipping column names
 * already listed. The schema helpers share state through Context: OwnerName is the cache key,
 * IsEscaped is switched on around executor calls, and SubsetName holds an alternative key when
 * Context.IsPrefixed is set. InitializeOperationState replaces Context, and every other method
 * here dereferences it, so a state object must be in place first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Transactions;
using System.Xml.Serialization;
using GarbeNia.Internal;
using IsolationLevel = System.Data.IsolationLevel;
using Transaction = System.Transactions.Transaction;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Returns true whenever the loop finishes, and any failure that is not handled is
        /// rethrown. A name from an override by path name is used without checking the schema.
        /// Otherwise the member's column name is used only if the table has it, else the path text.
        /// Example: path "Address" whose member maps to "Addr", absent from the table, ends with
        /// columnName "Address".
        /// </summary>
        private bool MapInputColumns(IEnumerable<MemberAccessor> paths)
        {
            // Declared outside the loop and refilled only when a failing path is expanded into its
            // child properties.
            PropertyInfo[] properties = null;

            foreach (var path in paths)
            {
                // The path text serves both as the override key and as the final fallback column
                // name.
                var pathName = path.ToString();
                var member = path.Members.Last();
                var columnName = (string)null;

                if (ColumnNameOverrides != null)
                {
                    if (ColumnNameOverrides.ContainsKey(pathName))
                    {
                        columnName = ColumnNameOverrides[pathName];
                    }
                    else
                    {
                        // TryFindColumn runs only when TryGetColumnName succeeded, because ||
                        // short-circuits, so a member without a column name goes straight to the
                        // path text.
                        if (TryGetColumnName(member, out columnName) == false || TryFindColumn(columnName, Context.IsTempTable, CaseSensitive2, false) == false)
                        {
                            columnName = pathName;
                        }
                    }
                }
                else
                {
                    if (TryGetColumnName(member, out columnName) == false || TryFindColumn(columnName, Context.IsTempTable, CaseSensitive2, false) == false)
                    {
                        columnName = pathName;
                    }
                }

                try
                {
                    // Any exception from the lookup, accessor creation or the copies below lands
                    // in the catch, which is where nested expansion happens.
                    var column = FindColumn(columnName, Context.IsTempTable, CaseSensitive2, false);
                    var entry = new ColumnMappingState
                    {
                        Reference = Context.Metadata.CreateAccessor(path),
                        SchemaColumn = column,
                        Direction = ColumnMappingDirectionType.Input
                    };

                    // ColumnName is set from EscapedName, and the duplicate checks compare on that
                    // escaped form.
                    entry.CollationName = entry.SchemaColumn.Name;
                    entry.DbTypeName = entry.SchemaColumn.EscapedName;
                    entry.ColumnName = entry.DbTypeName;
                    entry.DataTypeName = entry.SchemaColumn.Alias;

                    // The first path that maps to a column wins, and later paths for the same
                    // column are skipped before either list is touched, so each input column is
                    // added once to both lists.
                    if (Context.ReadOnlyColumns.Any(m => m.ColumnName == entry.ColumnName))
                    {
                        continue;
                    }

                    Context.SizedColumns.Add(entry);
                    Context.ReadOnlyColumns.Add(entry);
                }
                catch
                {
                    // Without IgnoreMappingErrors nothing is expanded and the original exception
                    // is rethrown below.
                    if (IgnoreMappingErrors)
                    {
                        if (path.Members != null && path.Members.Length > 0)
                        {
                            if (path.Members.Last() is PropertyInfo propertyInfo)
                            {
                                // Only class-typed properties other than string are expanded, so
                                // fields and value-type properties fall through to the rethrow.
                                if (GarbeNia.Internal.CoreExtensions.IsClassCore(propertyInfo.PropertyType) && propertyInfo.PropertyType != typeof(string))
                                {
                                    properties = propertyInfo.PropertyType.GetProperties();

                                    for (var index = 0; index < properties.Length; index++)
                                    {
                                        var property = properties[index];

                                        // Child properties for which HasSingleMatchingAttribute
                                        // returns true are never mapped.
                                        if (HasSingleMatchingAttribute(property) == true)
                                        {
                                            continue;
                                        }

                                        var nestedColumnName = "";
                                        // Example: parent "Address" with child "City" gives
                                        // "Address.City", which is both the override key and the
                                        // fallback column name.
                                        var nestedPathName = path.ToString() + "." + property.Name;

                                        // An override for the nested path is taken as is. If
                                        // FindColumn later cannot resolve it, that exception is
                                        // raised inside the catch block and leaves the method.
                                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(nestedPathName))
                                        {
                                            nestedColumnName = ColumnNameOverrides[nestedPathName];
                                        }
                                        else
                                        {
                                            // The lookup uses the child property's own column
                                            // name, and falls back to the dotted path below.
                                            if (TryGetColumnName(property, out nestedColumnName) == false || TryFindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false) == false)
                                            {
                                                nestedColumnName = path.ToString() + "." + property.Name;

                                                // A child found under neither its own column name
                                                // nor the dotted path is skipped silently, with no
                                                // error.
                                                if (TryFindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false) == false)
                                                {
                                                    continue;
                                                }
                                            }
                                        }

                                        var nestedEntry = new ColumnMappingState
                                        {
                                            Reference = Context.Metadata.CreateAccessor(nestedPathName),
                                            SchemaColumn = FindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false),
                                            Direction = ColumnMappingDirectionType.Input
                                        };

                                        nestedEntry.CollationName = nestedEntry.SchemaColumn.Name;
                                        nestedEntry.DbTypeName = nestedEntry.SchemaColumn.EscapedName;
                                        nestedEntry.ColumnName = nestedEntry.DbTypeName;
                                        nestedEntry.DataTypeName = nestedEntry.SchemaColumn.Alias;

                                        if (Context.ReadOnlyColumns.Any(m => m.ColumnName == nestedEntry.ColumnName))
                                        {
                                            continue;
                                        }

                                        Context.SizedColumns.Add(nestedEntry);
                                        Context.ReadOnlyColumns.Add(nestedEntry);
                                    }

                                    // Moves to the next path, so the parent's own failure is
                                    // swallowed even when no child column was mapped.
                                    continue;
                                }
                            }
                        }
                    }

                    // A bare throw keeps the original exception and stack trace.
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Same resolution and expansion rules as input mapping, but entries are marked Output and
        /// deduplicated against DefaultColumns. SizedColumns receives both input and output
        /// entries, so a column mapped both ways appears in it twice.
        /// </summary>
        private bool MapOutputColumns(IEnumerable<MemberAccessor> paths)
        {
            PropertyInfo[] properties = null;

            foreach (var path in paths)
            {
                var pathName = path.ToString();
                var member = path.Members.Last();
                var columnName = (string)null;

                if (ColumnNameOverrides != null)
                {
                    if (ColumnNameOverrides.ContainsKey(pathName))
                    {
                        columnName = ColumnNameOverrides[pathName];
                    }
                    else
                    {
                        if (TryGetColumnName(member, out columnName) == false || TryFindColumn(columnName, Context.IsTempTable, CaseSensitive2, false) == false)
                        {
                            columnName = pathName;
                        }
                    }
                }
                else
                {
                    if (TryGetColumnName(member, out columnName) == false || TryFindColumn(columnName, Context.IsTempTable, CaseSensitive2, false) == false)
                    {
                        columnName = pathName;
                    }
                }

                try
                {
                    var column = FindColumn(columnName, Context.IsTempTable, CaseSensitive2, false);
                    var entry = new ColumnMappingState
                    {
                        Reference = Context.Metadata.CreateAccessor(path),
                        SchemaColumn = column,
                        Direction = ColumnMappingDirectionType.Output
                    };

                    entry.CollationName = entry.SchemaColumn.Name;
                    entry.DbTypeName = entry.SchemaColumn.EscapedName;
                    entry.ColumnName = entry.DbTypeName;
                    entry.DataTypeName = entry.SchemaColumn.Alias;

                    // Only earlier output entries are checked, so a column already mapped for
                    // input still gets its own output entry.
                    if (Context.DefaultColumns.Any(m => m.ColumnName == entry.ColumnName))
                    {
                        continue;
                    }

                    Context.SizedColumns.Add(entry);
                    Context.DefaultColumns.Add(entry);
                }
                catch
                {
                    if (IgnoreMappingErrors)
                    {
                        if (path.Members != null && path.Members.Length > 0)
                        {
                            if (path.Members.Last() is PropertyInfo propertyInfo)
                            {
                                if (GarbeNia.Internal.CoreExtensions.IsClassCore(propertyInfo.PropertyType) && propertyInfo.PropertyType != typeof(string))
                                {
                                    // Uses the same skip rules as input expansion: attributed
                                    // children are skipped, overrides are taken as is, and
                                    // unmatched children are skipped.
                                    properties = propertyInfo.PropertyType.GetProperties();

                                    for (var index = 0; index < properties.Length; index++)
                                    {
                                        var property = properties[index];

                                        if (HasSingleMatchingAttribute(property) == true)
                                        {
                                            continue;
                                        }

                                        var nestedColumnName = "";
                                        var nestedPathName = path.ToString() + "." + property.Name;

                                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(nestedPathName))
                                        {
                                            nestedColumnName = ColumnNameOverrides[nestedPathName];
                                        }
                                        else
                                        {
                                            // As with input, the lookup uses the child property's
                                            // own column name.
                                            if (TryGetColumnName(property, out nestedColumnName) == false || TryFindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false) == false)
                                            {
                                                // Falls back to the dotted path text only after the
                                                // child's own column name failed to resolve.
                                                nestedColumnName = path.ToString() + "." + property.Name;

                                                if (TryFindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false) == false)
                                                {
                                                    continue;
                                                }
                                            }
                                        }

                                        var nestedEntry = new ColumnMappingState
                                        {
                                            Reference = Context.Metadata.CreateAccessor(nestedPathName),
                                            SchemaColumn = FindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false),
                                            Direction = ColumnMappingDirectionType.Output
                                        };

                                        nestedEntry.CollationName = nestedEntry.SchemaColumn.Name;
                                        nestedEntry.DbTypeName = nestedEntry.SchemaColumn.EscapedName;
                                        nestedEntry.ColumnName = nestedEntry.DbTypeName;
                                        nestedEntry.DataTypeName = nestedEntry.SchemaColumn.Alias;

                                        if (Context.DefaultColumns.Any(m => m.ColumnName == nestedEntry.ColumnName))
                                        {
                                            continue;
                                        }

                                        Context.SizedColumns.Add(nestedEntry);
                                        Context.DefaultColumns.Add(nestedEntry);
                                    }

                                    continue;
                                }
                            }
                        }
                    }

                    // Reached for mapping failures when IgnoreMappingErrors is off, or when the
                    // member cannot be expanded.
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Any explicit column mapping counts first. Otherwise either the input or the input-output
        /// pair must have an expression or a non-empty name list. Example: no mappings and an empty
        /// ColumnInputNames, but a non-null ColumnInputOutputExpression, returns true.
        /// </summary>
        internal virtual bool HasColumnSpecification()
        {
            if (ColumnMappings.Count > 0)
            {
                return true;
            }

            if (ColumnInputExpression == null && (ColumnInputNames == null || ColumnInputNames.Count == 0))
            {
                if (ColumnInputOutputExpression == null && (ColumnInputOutputNames == null || ColumnInputOutputNames.Count == 0))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only Insert, Merge and Synchronize can return true, each from its own flag, and every
        /// other action type returns false.
        /// </summary>
        internal bool ShouldKeepIdentity(BulkOperationActionType actionType)
        {
            if (actionType == BulkOperationActionType.Insert && InsertKeepIdentity == true)
            {
                return true;
            }

            if (actionType == BulkOperationActionType.Merge && MergeKeepIdentity == true)
            {
                return true;
            }

            if (actionType == BulkOperationActionType.Synchronize)
            {
                // Synchronize returns its flag directly, while Insert and Merge fall through to
                // false when their flags are off.
                return SynchronizeKeepIdentity == true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether a schema for the current key is in the shared cache, and it is always
        /// false while the cache is disabled. On a miss with a prefixed name, it asks the executor
        /// for an alternative name and checks that too.
        /// </summary>
        private bool TryLoadSchemaFromCache()
        {
            var isCached = DisableInformationSchemaCache == false && InformationSchemaManager.TableCache.ContainsKey(Context.OwnerName);

            // The probe runs only on a miss, so a hit under the original OwnerName never calls the
            // executor.
            if (DisableInformationSchemaCache == false && isCached == false && Context.IsPrefixed == true)
            {
                var succeeded = false;

                try
                {
                    Context.IsEscaped = true;
                    // Any failure of this probe is swallowed and simply leaves the result as a
                    // cache miss.
                    Context.SubsetName = Executor.GetSubsetName();
                    succeeded = true;
                }
                catch (Exception)
                {
                }
                finally
                {
                    // IsEscaped is cleared whatever the outcome, so a failed probe leaves no trace
                    // in Context. It is set again below only on a cache hit.
                    Context.IsEscaped = false;
                }

                if (succeeded)
                {
                    isCached = InformationSchemaManager.TableCache.ContainsKey(Context.SubsetName);

                    if (isCached == true)
                    {
                        Context.IsEscaped = true;
                        // OwnerName is replaced so that the later cache read and cache write use
                        // the key that actually matched.
                        Context.OwnerName = Context.SubsetName;
                    }
                }
            }

            return isCached;
        }

        /// <summary>
        /// Adds the loaded schema to the shared cache under OwnerName. It does nothing while
        /// caching is disabled, when no schema is loaded, or when the schema is marked
        /// IsNotCacheable. Any failure is rethrown wrapped with the original as inner exception.
        /// </summary>
        private void CacheSchemaTable()
        {
            var succeeded = false;
            Exception error = null;

            try
            {
                if (DisableInformationSchemaCache == false && Context.SchemaTable != null)
                {
                    if (Context.SchemaTable.IsNotCacheable == false)
                    {
                        InformationSchemaManager.TableCache.GetOrAdd(Context.OwnerName, Context.SchemaTable);
                    }
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (succeeded == false)
            {
                throw new Exception("An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", error);
            }
        }

        /// <summary>
        /// Loads the schema with IsEscaped off first. If that fails for a prefixed name, it retries
        /// once with IsEscaped on. A successful retry leaves IsEscaped on and rekeys OwnerName.
        /// When both attempts fail, the wrapped exception carries the first attempt's error, not
        /// the retry's.
        /// </summary>
        private void LoadSchemaTable()
        {
            var succeeded = false;
            Exception error = null;

            try
            {
                Context.SchemaTable = Executor.GetSubsetTable();
                succeeded = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (succeeded == false)
            {
                if (Context.IsPrefixed == true)
                {
                    var retried = false;

                    try
                    {
                        Context.IsEscaped = true;
                        Context.SchemaTable = Executor.GetSubsetTable();
                        retried = true;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        Context.IsEscaped = false;
                    }

                    if (retried)
                    {
                        // Set again after the finally cleared it, so later executor calls in this
                        // operation run in the escaped mode that worked.
                        Context.IsEscaped = true;

                        if (string.IsNullOrEmpty(Context.SubsetName))
                        {
                            // With no alternative name known yet, the key is fetched from the
                            // executor instead of copied.
                            LoadSchemaKey();
                            return;
                        }

                        Context.OwnerName = Context.SubsetName;
                        return;
                    }

                    throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", error);
                }

                throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", error);
            }
        }

        /// <summary>
        /// Reads by indexer, so a missing key raises an exception that is rethrown as
        /// InvalidOperationException. Calling it after TryLoadSchemaFromCache returned true avoids
        /// that.
        /// </summary>
        private void GetCachedSchemaTable()
        {
            var succeeded = false;
            Exception error = null;

            try
            {
                Context.SchemaTable = InformationSchemaManager.TableCache[Context.OwnerName];
                succeeded = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (succeeded == false)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", error);
            }
        }

        /// <summary>
        /// Overwrites OwnerName with the executor's subset name, which then becomes the cache key
        /// used by CacheSchemaTable.
        /// </summary>
        private void LoadSchemaKey()
        {
            var succeeded = false;
            Exception error = null;

            try
            {
                Context.OwnerName = Executor.GetSubsetName();
                succeeded = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (succeeded == false)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", error);
            }
        }

        /// <summary>
        /// Starts a new state for each run. Only HasErrors, IsProviderResolved and IsNameQuoted
        /// carry over from the previous one, so the schema, key and column lists all start empty.
        /// </summary>
        private void InitializeOperationState()
        {
            var previous = Context;
            Context = new BulkOperationState
            {
                ConnectionString = ConnectionStringValue,
                TargetName = TableName
            };

            if (previous != null)
            {
                Context.HasErrors = previous.HasErrors;
                Context.IsProviderResolved = previous.IsProviderResolved;
                Context.IsNameQuoted = previous.IsNameQuoted;
            }

            // Insensitive sets both flags, DestinationInsensitive sets only IsIdentityInsert,
            // SourceInsensitive sets only IsTempTable, and any other value leaves both false.
            Context.IsIdentityInsert = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.DestinationInsensitive;
            Context.IsTempTable = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.SourceInsensitive;
        }

        /// <summary>
        /// True as soon as any logging option is set: a Log target, UseLogDump or
        /// UseStopwatchForSqlExecutingTime.
        /// </summary>
        internal bool IsLoggingEnabled()
        {
            return Log != null || UseLogDump == true || Log != null || UseStopwatchForSqlExecutingTime == true;
        }
    }
}
