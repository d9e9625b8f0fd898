/*
 * Builds the column mappings that tie source members to destination columns and manages the
 * schema-table cache those mappings depend on. For each member accessor, the two mapping methods
 * look up a destination column by name and add an input or output mapping to the shared Context.
 * When that lookup throws and nested mapping is allowed, they map the member's own properties one
 * level down instead. The schema helpers work through the same Context, using SchemaCacheKey,
 * TableNameKey, IsUsingTableName and Table to read the cached schema table or to load it from the
 * provider and store it. InitializeMappingContext creates that Context, so it has to run before
 * any method here that reads Context.
 */
using System.Linq;
using GarbeNia.Internal;
using Z.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Reflection;

namespace GarbeNia
{
#pragma warning disable 1591
    public partial class BulkOperation
    {
        /// <summary>
        /// Maps each accessor to a destination column as an input mapping. Name resolution order is
        /// the explicit ColumnMap entry, then a column attribute name that resolves, then
        /// the member path itself. Returns true whenever it finishes; an unresolvable non-nested
        /// member rethrows instead.
        /// </summary>
        private bool AddInputMappings2(System.Collections.Generic.IEnumerable<MemberAccessor> accessors)
        {
            string memberName = default(string);
            System.Reflection.MemberInfo member = default(System.Reflection.MemberInfo);
            Column column = default(Column);

            foreach (var accessor in accessors)
            {
                memberName = accessor.ToString();
                // The innermost member of the accessor path is the one whose column attribute is
                // consulted.
                member = accessor.Members.Last();
                string columnName = null;

                // An explicit ColumnMap entry wins even when the column attribute names
                // something else.
                if (ColumnMap != null && ColumnMap.ContainsKey(memberName))
                {
                    columnName = ColumnMap[memberName];
                }
                else if (TryGetColumnAttributeName(member, out columnName) == false ||
                         TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                {
                    columnName = memberName;
                }

                // Any exception from the lookup or from building the mapping goes to the catch,
                // which either expands nested properties or rethrows.
                try
                {
                    column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                    // The staging name reuses the escaped destination name, so the staging column
                    // and the destination column carry the same identifier.
                    var entry = new
                                 {
                                     column6 =
                                         new ColumnMapping2
                                         {
                                             Accessor = Context.Iterator.AsAccessor(accessor),
                                             DestinationColumn = column,
                                             Direction = ColumnMappingDirectionType.Input,
                                             DestinationName = column.Name,
                                             DestinationEscapedName = column.EscapedName,
                                             StagingName = column.EscapedName,
                                             Collation = column.Collation
                                         }
                                 };
                    // Uniqueness is by destination column name within InputMappings. When a second
                    // accessor resolves to an already mapped column, it is skipped without error,
                    // so the first accessor wins.
                    if (Context.InputMappings.Any(mapping => mapping.DestinationColumn.IsSameNameAs(entry.column6.DestinationColumn)) == false)
                    {
                        Context.Mappings.Add(entry.column6);
                        Context.InputMappings.Add(entry.column6);
                    }
                }
                catch
                {
                    // Expansion happens only when the innermost member is a property whose type
                    // passes IsClassCore and is not string. Any other failure falls through to the
                    // rethrow.
                    if (AllowNestedMapping &&
                        accessor.Members != null &&
                        accessor.Members.Length > 0 &&
                        accessor.Members.Last() is PropertyInfo &&
                        ((PropertyInfo)accessor.Members.Last()).PropertyType.IsClassCore() &&
                        ((PropertyInfo)accessor.Members.Last()).PropertyType != typeof(string))
                    {
                        // This iterates the properties returned by the parameterless GetProperties
                        // of the member's declared type, and only one level deep.
                        foreach (PropertyInfo property in ((PropertyInfo)accessor.Members.Last()).PropertyType.GetProperties())
                        {
                            // Properties for which HasSingleMatchingAttribute returns true are
                            // left out of the nested mapping.
                            if (HasSingleMatchingAttribute(property) == false)
                            {
                                string nestedColumnName = "";
                                string nestedMemberName = accessor.ToString() + "." + property.Name;

                                // An explicit ColumnMap entry for the dotted path takes
                                // precedence here too.
                                if (ColumnMap != null && ColumnMap.ContainsKey(nestedMemberName))
                                {
                                    nestedColumnName = ColumnMap[nestedMemberName];
                                }
                                else if (TryGetColumnAttributeName(property, out nestedColumnName) == false ||
                                         TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                                {
                                    // As a last resort the dotted path itself is tried. A property
                                    // whose path matches no column is skipped rather than failing
                                    // the whole accessor.
                                    nestedColumnName = accessor.ToString() + "." + property.Name;
                                    if (TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                                    {
                                        continue;
                                    }
                                }

                                // A ColumnMap name is not checked with TryResolveColumn, so if it
                                // names no column, FindColumn throws here from inside the catch
                                // block and the exception leaves the method.
                                var nestedEntry =
                                    new
                                        {
                                            nestedColumn =
                                                new ColumnMapping2
                                                {
                                                    Accessor = Context.Iterator.ForPath(nestedMemberName),
                                                    DestinationColumn = FindColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false),
                                                    Direction = ColumnMappingDirectionType.Input
                                                }
                                        };
                                // These fields are filled after construction because they all
                                // derive from the DestinationColumn found in the initializer.
                                nestedEntry.nestedColumn.DestinationName = nestedEntry.nestedColumn.DestinationColumn.Name;
                                nestedEntry.nestedColumn.DestinationEscapedName = nestedEntry.nestedColumn.DestinationColumn.EscapedName;
                                nestedEntry.nestedColumn.StagingName = nestedEntry.nestedColumn.DestinationEscapedName;
                                nestedEntry.nestedColumn.Collation = nestedEntry.nestedColumn.DestinationColumn.Collation;
                                if (Context.InputMappings.Any(mapping => mapping.DestinationColumn.IsSameNameAs(nestedEntry.nestedColumn.DestinationColumn)) == false)
                                {
                                    Context.Mappings.Add(nestedEntry.nestedColumn);
                                    Context.InputMappings.Add(nestedEntry.nestedColumn);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A bare throw rethrows the original exception with its stack trace, not a
                        // wrapped one.
                        throw;
                    }
                }
            }

            // Success is shown only by returning. Any accessor that cannot be mapped has already
            // thrown before this point.
            return true;
        }

        /// <summary>
        /// Same name resolution, nested expansion and rethrow rules as AddInputMappings2, but it
        /// creates Output mappings and checks for duplicates only against OutputMappings. A column
        /// can therefore appear once as input and once as output, and both entries go into
        /// Context.Mappings.
        /// </summary>
        private bool AddOutputMappings2(System.Collections.Generic.IEnumerable<MemberAccessor> accessors)
        {
            string memberName = default(string);
            System.Reflection.MemberInfo member = default(System.Reflection.MemberInfo);
            Column column = default(Column);

            foreach (var accessor in accessors)
            {
                memberName = accessor.ToString();
                member = accessor.Members.Last();
                string columnName = null;

                if (ColumnMap != null && ColumnMap.ContainsKey(memberName))
                {
                    columnName = ColumnMap[memberName];
                }
                else if (TryGetColumnAttributeName(member, out columnName) == false ||
                         TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                {
                    columnName = memberName;
                }

                try
                {
                    column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                    var entry = new
                                 {
                                     column7 =
                                         new ColumnMapping2
                                         {
                                             Accessor = Context.Iterator.AsAccessor(accessor),
                                             DestinationColumn = column,
                                             Direction = ColumnMappingDirectionType.Output,
                                             DestinationName = column.Name,
                                             DestinationEscapedName = column.EscapedName,
                                             StagingName = column.EscapedName,
                                             Collation = column.Collation
                                         }
                                 };
                    // Duplicates are checked against output mappings only, so an input mapping on
                    // the same column does not block this one.
                    if (Context.OutputMappings.Any(mapping => mapping.DestinationColumn.IsSameNameAs(entry.column7.DestinationColumn)) == false)
                    {
                        Context.Mappings.Add(entry.column7);
                        Context.OutputMappings.Add(entry.column7);
                    }
                }
                catch
                {
                    if (AllowNestedMapping &&
                        accessor.Members != null &&
                        accessor.Members.Length > 0 &&
                        accessor.Members.Last() is PropertyInfo &&
                        ((PropertyInfo)accessor.Members.Last()).PropertyType.IsClassCore() &&
                        ((PropertyInfo)accessor.Members.Last()).PropertyType != typeof(string))
                    {
                        foreach (PropertyInfo property in ((PropertyInfo)accessor.Members.Last()).PropertyType.GetProperties())
                        {
                            if (HasSingleMatchingAttribute(property) == false)
                            {
                                string nestedColumnName = "";
                                string nestedMemberName = accessor.ToString() + "." + property.Name;

                                if (ColumnMap != null && ColumnMap.ContainsKey(nestedMemberName))
                                {
                                    nestedColumnName = ColumnMap[nestedMemberName];
                                }
                                else if (TryGetColumnAttributeName(property, out nestedColumnName) == false ||
                                         TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                                {
                                    // The dotted path is the fallback. If it also fails to
                                    // resolve, the nested property is skipped rather than thrown.
                                    nestedColumnName = accessor.ToString() + "." + property.Name;
                                    if (TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                                    {
                                        continue;
                                    }
                                }

                                var nestedEntry =
                                    new
                                        {
                                            column8 =
                                                new ColumnMapping2
                                                {
                                                    Accessor = Context.Iterator.ForPath(nestedMemberName),
                                                    DestinationColumn = FindColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false),
                                                    Direction = ColumnMappingDirectionType.Output
                                                }
                                        };
                                nestedEntry.column8.DestinationName = nestedEntry.column8.DestinationColumn.Name;
                                nestedEntry.column8.DestinationEscapedName = nestedEntry.column8.DestinationColumn.EscapedName;
                                nestedEntry.column8.StagingName = nestedEntry.column8.DestinationEscapedName;
                                nestedEntry.column8.Collation = nestedEntry.column8.DestinationColumn.Collation;
                                // First mapping per destination column name wins, as for the
                                // top-level output mapping.
                                if (Context.OutputMappings.Any(mapping => mapping.DestinationColumn.IsSameNameAs(nestedEntry.column8.DestinationColumn)) == false)
                                {
                                    Context.Mappings.Add(nestedEntry.column8);
                                    Context.OutputMappings.Add(nestedEntry.column8);
                                }
                            }
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return true;
        }

        internal virtual bool HasValidColumnConfiguration()
        {
            // Because && binds tighter than ||, each name list is null-checked before its Count is
            // read. Any one non-empty source is enough to return true.
            return ColumnMappings.Count > 0 ||
                   ColumnInputExpression != null ||
                   ColumnInputNames != null && ColumnInputNames.Count > 0 ||
                   ColumnInputOutputExpression != null ||
                   ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
        }

        internal bool IsKeepIdentityEnabled(BulkOperationActionType actionType)
        {
            // Only Insert, Merge and Synchronize have their own keep-identity flag. Every other
            // action type returns false.
            if (actionType == BulkOperationActionType.Insert && InsertKeepIdentity ||
                actionType == BulkOperationActionType.Merge && MergeKeepIdentity ||
                actionType == BulkOperationActionType.Synchronize && SynchronizeKeepidentity)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether a cached schema table exists. It first tries SchemaCacheKey, then, if
        /// allowed, the provider's table name. A hit on the table name switches SchemaCacheKey to
        /// that name and leaves IsUsingTableName true, so a later read uses that entry. When the
        /// cache is disabled, it returns false without calling the provider.
        /// </summary>
        private bool ResolveCachedSchema()
        {
            var isCached = DisableInformationSchemaCache == false &&
                    InformationSchemaManager.TableCache.ContainsKey(Context.SchemaCacheKey);

            if (DisableInformationSchemaCache == false &&
                isCached == false &&
                Context.AllowTableNameLookup)
            {
                var failed = false;
                try
                {
                    // The flag is raised only for the GetTableName call, and the finally block
                    // lowers it again whether or not the call throws.
                    Context.IsUsingTableName = true;

                    Context.TableNameKey = ProviderOperationInstance.GetTableName();
                }
                catch (System.Exception)
                {
                    // A failure to get the table name is treated as a cache miss, not an error.
                    failed = true;
                }
                finally
                {
                    Context.IsUsingTableName = false;
                }

                if (failed == false)
                {
                    // TableNameKey stays set even on a miss, and LoadSchemaTable can later reuse
                    // it as the cache key.
                    isCached = InformationSchemaManager.TableCache.ContainsKey(Context.TableNameKey);
                    if (isCached)
                    {
                        Context.IsUsingTableName = true;
                        Context.SchemaCacheKey = Context.TableNameKey;
                    }
                }
            }

            return isCached;
        }

        /// <summary>
        /// Stores Context.Table under SchemaCacheKey unless caching is disabled, the table is null
        /// or it is a system table. Those cases end quietly. Any exception from the store is
        /// wrapped in a general Exception.
        /// </summary>
        private void CacheSchemaTable()
        {
            var succeeded = false;
            System.Exception error = null;
            try
            {
                if (DisableInformationSchemaCache == false &&
                    Context.Table != null && Context.Table.IsSystemTable == false)
                {
                    InformationSchemaManager.TableCache.GetOrAdd(Context.SchemaCacheKey, Context.Table);
                }
                succeeded = true;
            }
            catch (System.Exception ex)
            {
                error = ex;
            }
            if (succeeded == false)
            {
                throw new System.Exception(
                    "An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.",
                    error);
            }
        }

        /// <summary>
        /// Loads the schema table from the provider with the default naming first. If that fails
        /// and table-name lookup is allowed, it tries again with IsUsingTableName raised. When the
        /// retry succeeds, the method keeps table-name mode and sets SchemaCacheKey to match.
        /// </summary>
        private void LoadSchemaTable()
        {
            var succeeded = false;
            System.Exception error = null;
            try
            {
                Context.Table = ProviderOperationInstance.GetInformationTable();
                succeeded = true;
            }
            catch (System.Exception ex)
            {
                // Only the first attempt's exception is kept. If the retry also fails, the thrown
                // exception carries this first error as its inner exception.
                error = ex;
            }

            if (succeeded == false)
            {
                if (Context.AllowTableNameLookup)
                {
                    var failed = false;
                    try
                    {
                        Context.IsUsingTableName = true;

                        Context.Table = ProviderOperationInstance.GetInformationTable();
                    }
                    catch (System.Exception)
                    {
                        failed = true;
                    }
                    finally
                    {
                        Context.IsUsingTableName = false;
                    }

                    if (failed == false)
                    {
                        // The flag is raised again after the finally lowered it, so the operation
                        // continues in table-name mode once the retry has worked.
                        Context.IsUsingTableName = true;
                        // An existing TableNameKey becomes the cache key; otherwise the key is
                        // fetched from the provider, which can throw.
                        if (string.IsNullOrEmpty(Context.TableNameKey) == false)
                        {
                            Context.SchemaCacheKey = Context.TableNameKey;
                            return;
                        }
                        // When no table name is known yet, the key is fetched, and a failure there
                        // surfaces as InvalidOperationException from LoadSchemaTableKey.
                        LoadSchemaTableKey();
                        return;
                    }

                    throw new System.Exception(
                        "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.",
                        error);
                }
                // This branch is reached when table-name lookup is not allowed, so no retry is
                // attempted.
                throw new System.Exception(
                    "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.",
                    error);
            }
        }

        /// <summary>
        /// Reads the cached table at SchemaCacheKey, which ResolveCachedSchema may have switched to
        /// the table-name key. Any exception from the read is wrapped in InvalidOperationException.
        /// </summary>
        private void GetCachedSchemaTable()
        {
            var succeeded = false;
            System.Exception error = null;
            try
            {
                Context.Table = InformationSchemaManager.TableCache[Context.SchemaCacheKey];
                succeeded = true;
            }
            catch (System.Exception ex)
            {
                error = ex;
            }
            if (succeeded == false)
            {
                throw new System.InvalidOperationException(
                    "An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.",
                    error);
            }
        }

        /// <summary>
        /// Sets SchemaCacheKey from the provider's table name and wraps any provider failure in
        /// InvalidOperationException.
        /// </summary>
        private void LoadSchemaTableKey()
        {
            var succeeded = false;
            System.Exception error = null;
            try
            {
                Context.SchemaCacheKey = ProviderOperationInstance.GetTableName();
                succeeded = true;
            }
            catch (System.Exception ex)
            {
                error = ex;
            }
            if (succeeded == false)
            {
                throw new System.InvalidOperationException(
                    "An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.",
                    error);
            }
        }

        /// <summary>
        /// Replaces Context with a fresh MappingContext, so earlier mappings, table, cache keys and
        /// flags are dropped. Only the three naming settings carry over from the previous context,
        /// and only when one exists.
        /// </summary>
        private void InitializeMappingContext()
        {
            var previous = Context;
            Context = new MappingContext
            {
                ConnectionString = ConnectionString,
                DestinationTableName = DestinationTableName,
                Action = Action,
                UseAudit = IsValidationRequired
            };
            if (previous != null)
            {
                Context.NakedSchemaNaming = previous.NakedSchemaNaming;
                Context.DatabaseSchemaNaming = previous.DatabaseSchemaNaming;
                Context.ActionNaming = previous.ActionNaming;
            }
            // Sensitive makes both sides case-sensitive; DestinationInsensitive keeps only the
            // source sensitive and SourceInsensitive only the destination.
            Context.IsSourceCaseSensitive = CaseSensitive == CaseSensitiveType.Sensitive || CaseSensitive == CaseSensitiveType.DestinationInsensitive;
            // Any CaseSensitive value other than the three named ones leaves both flags false,
            // which makes both sides case-insensitive.
            Context.IsDestinationCaseSensitive = CaseSensitive == CaseSensitiveType.Sensitive || CaseSensitive == CaseSensitiveType.SourceInsensitive;
        }

        internal bool IsStopwatchRequired()
        {
            // The stopwatch is needed as soon as any log target or the SQL timing option is set.
            // With none of them, it returns false.
            return AttachedLog != null || UseLogDump || Log != null || UseStopwatchForSqlExecutingTime;
        }
    }
#pragma warning restore 1591
}
