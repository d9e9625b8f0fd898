/*
 * Sorts a bulk operation's column mappings into the many column lists held on Context, then
 * derives further lists from them. ResolveColumnMappings wraps each mapping in a ColumnMapping2
 * and files it by concurrency, source kind, destination kind, audit mode, direction, primary key
 * and case sensitivity. Most other methods read those lists (Procedures, Grants, Fields, Triggers,
 * Parameters, Views, Indexes), so they need ResolveColumnMappings to have run first, and
 * ResolveTargetColumns needs CollectStagingColumns to have filled Tables. Only Entries is ever
 * replaced; every other list is only appended to, so a second call of any method adds its entries
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Methods
        /// <summary>
        /// Runs predicates over the input-direction columns in Context.Procedures and throws when
        /// default values cannot be read. A denied or unknown default fails only when
        /// DefaultValueResolution is Null, while an "always" denied or unknown default fails in any
        /// mode. The permission check runs before the unknown check, so a column that matches both
        /// reports the permission message.
        /// </summary>
        private void ValidateDefaultValueResolution()
        {
            // By && and || precedence, the Null-mode test wraps only IsDefaultValueDenied.
            // IsDefaultValueAlwaysDenied stands alone.
            if ((DefaultValueResolution == DefaultValueResolutionType.Null && Context.Procedures.Any(BulkPredicates.MappingPredicateSource.IsDefaultValueDenied)) || Context.Procedures.Any(BulkPredicates.MappingPredicateSource.IsDefaultValueAlwaysDenied))
                throw new Exception("Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");

            if ((DefaultValueResolution == DefaultValueResolutionType.Null && Context.Procedures.Any(BulkPredicates.MappingPredicateSource.IsDefaultValueUnknown)) || Context.Procedures.Any(BulkPredicates.MappingPredicateSource.IsDefaultValueAlwaysUnknown))
                throw new Exception("Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
        }

        /// <summary>
        /// Copies every column in Context.Procedures into Synonyms and only the non-identity ones
        /// into Functions. Each column must have a non-null InputColumn, because its IsIdentity is
        /// read.
        /// </summary>
        private void ClassifyInputColumns()
        {
            foreach (var column in Context.Procedures)
            {
                // A column is skipped from Functions when either the database column or the
                // mapping is marked identity.
                if (column.InputColumn.IsIdentity == false && column.IsIdentity == false)
                    Context.Functions.Add(column);

                Context.Synonyms.Add(column);
            }
        }

        /// <summary>
        /// Builds one ColumnMapping2 per entry in Context.ColumnMappings and adds it to Cells and
        /// to the lists that match its settings. The same object is shared by every list it lands
        /// in, so a later change to a flag is seen through all of them. Any failure is rethrown
        /// with a fixed message and the original as inner exception.
        /// </summary>
        private void ResolveColumnMappings()
        {
            try
            {
                foreach (var columnMapping in Context.ColumnMappings)
                {
                    var column = new ColumnMapping2()
                        {
                            ColumnMapping = columnMapping,
                            InputDirection = columnMapping.Direction,
                            IsPrimaryKey = columnMapping.IsPrimaryKey,
                            IsNullable = columnMapping.IsOptional,
                            DefaultValueSql = columnMapping.DefaultValueSql,
                        };

                    // ColumnMappings
                    Context.Cells.Add(column);

                    // Concurrency
                    if (columnMapping.IsConcurrencyColumnValue)
                    {
                        // Any concurrency column turns KeepIdentity on for the whole operation,
                        // whatever its direction.
                        Context.KeepIdentity = true;
                        Context.Fields.Add(column);
                        // An input concurrency column goes to Views and, unless locked, to
                        // Parameters. The Direction step below also adds it to Procedures.
                        if (columnMapping.DirectionValue == ColumnMappingDirectionType.Input)
                        {
                            // Views.Add below.
                            Context.Views.Add(column);
                            if (!columnMapping.IsLocked)
                                Context.Parameters.Add(column);
                        }
                    }

                    // Source
                    if (!string.IsNullOrEmpty(columnMapping.SourceNameValue))
                        Context.Catalogs.Add(column);
                    else if (columnMapping.SourceOrdinalValue != -1)
                        Context.Databases.Add(column);
                    else if (columnMapping.SourceExpressionValue != null)
                        Context.Schemas.Add(column);
                    else if (columnMapping.SourceValueValue != null)
                        Context.Servers.Add(column);
                    else if (columnMapping.SourceFuncValue != null)
                        Context.Ports.Add(column);

                    // Destination
                    if (!string.IsNullOrEmpty(columnMapping.DestinationNameValue))
                        Context.UniqueKeys.Add(column);
                    else if (columnMapping.DestinationOrdinalValue != -1)
                        Context.Sequences.Add(column);
                    else if (columnMapping.DestinationExpressionValue != null)
                        Context.Defaults.Add(column);

                    // Audit
                    if (columnMapping.AuditModeValue == ColumnMappingAuditModeType.Exclude)
                    {
                        Context.Indexes.Add(column);
                    }
                    else if (columnMapping.AuditModeValue == ColumnMappingAuditModeType.Include)
                    {
                        Context.Triggers.Add(column);
                    }

                    // Direction
                    if (columnMapping.DirectionValue == ColumnMappingDirectionType.Input)
                        Context.Procedures.Add(column);
                    else if (columnMapping.DirectionValue == ColumnMappingDirectionType.Output)
                        Context.Parameters.Add(column);
                    else if (columnMapping.DirectionValue == ColumnMappingDirectionType.InputOutput)
                    {
                        Context.Procedures.Add(column);
                        Context.Parameters.Add(column);
                    }
                    else if (columnMapping.DirectionValue == ColumnMappingDirectionType.Formula)
                        Context.Views.Add(column);
                    else if (columnMapping.DirectionValue == ColumnMappingDirectionType.FormulaOutput)
                    {
                        Context.Views.Add(column);
                        Context.Parameters.Add(column);
                    }

                    if (columnMapping.CoalesceOnMergeUpdateValue)
                        column.IsCoalesceOnMergeUpdate = true;

                    if (columnMapping.CoalesceDestinationOnMergeUpdateValue)
                        column.IsCoalesceDestinationOnMergeUpdate = true;

                    // Primary key mappings go to Grants. CollectStagingColumns,
                    // CollectMergedColumns and ResolveTargetColumns read this list.
                    if (columnMapping.IsPrimaryKeyValue)
                        Context.Grants.Add(column);

                    if (columnMapping.IsIdentityValue)
                        column.IsIdentity = true;

                    // CaseSensitive
                    var isDestinationCaseSensitive = Context.IsLoaded;
                    var isSourceCaseSensitive = Context.IsTransactional;
                    // An explicit setting replaces both flags. Sensitive sets both true.
                    // DestinationInsensitive sets destination true and source false, and
                    // SourceInsensitive sets source true and destination false. Any other value
                    // sets both false.
                    if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.NoValue)
                    {
                        isDestinationCaseSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                                     columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
                        isSourceCaseSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                                     columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
                    }

                    column.IsDestinationCaseSensitive = isDestinationCaseSensitive;
                    column.IsSourceCaseSensitive = isSourceCaseSensitive;

                    // Each mapping ends up in exactly one of Logins or Users and exactly one of
                    // Checks or Constraints.
                    if (isDestinationCaseSensitive)
                        Context.Logins.Add(column);
                    else
                        Context.Users.Add(column);

                    if (isSourceCaseSensitive)
                        Context.Checks.Add(column);
                    else
                        Context.Constraints.Add(column);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Builds Tables from Grants followed by Fields, with no duplicate check. A column that is
        /// both a primary key and a concurrency column is therefore added twice.
        /// </summary>
        private void CollectStagingColumns()
        {
            foreach (var column in Context.Grants)
                Context.Tables.Add(column);
            foreach (var column in Context.Fields)
                Context.Tables.Add(column);
        }

        /// <summary>
        /// Fills PrimaryKeys with one output column per deleted value. The name of each is built by
        /// Escaper.BuildSubsetTableName from the column name plus "_zzzdeleted", so a column
        /// "Price" is named from "Price_zzzdeleted". Every entry has direction None.
        /// </summary>
        private void BuildDeleteOutputColumns()
        {
            // With audit disabled and IncludeAll, every table column is taken unless a mapping in
            // Indexes (the Exclude audit list) matches its name. Otherwise only the Include audit
            // mappings in Triggers are used.
            if (AuditDisabled && AuditMode2 == AuditModeType.IncludeAll)
            {
                foreach (var column in Context.Table.Columns)
                {
                    var filter = new ColumnNameFilter();
                    filter.TargetColumn = column;
                    if (!Context.Indexes.Exists(filter.MatchesColumnName))
                    {
                        Context.PrimaryKeys.Add(new ColumnMapping2()
                        {
                            InputColumn = column,
                            InputName = column.Name,
                            InputEscapedName = column.EscapedName,
                            InputDirection = ColumnMappingDirectionType.None,
                            OutputName = Escaper.BuildSubsetTableName(column.Name + "_zzzdeleted"),
                            ProviderTypeName = column.ProviderTypeName,
                        });
                    }
                }
            }
            else
            {
                foreach (var columnMapping in Context.Triggers)
                {
                    Context.PrimaryKeys.Add(new ColumnMapping2()
                    {
                        InputColumn = columnMapping.InputColumn,
                        InputName = columnMapping.InputName,
                        InputEscapedName = columnMapping.InputEscapedName,
                        InputDirection = ColumnMappingDirectionType.None,
                        OutputName = Escaper.BuildSubsetTableName(columnMapping.InputColumn.Name + "_zzzdeleted"),
                        ProviderTypeName = columnMapping.ProviderTypeName,
                    });
                }
            }
        }

        /// <summary>
        /// Builds Hosts from Procedures, then primary keys from Grants that are not already in it,
        /// then Views.
        /// </summary>
        private void CollectMergedColumns()
        {
            foreach (var column in Context.Procedures)
                Context.Hosts.Add(column);
            foreach (var column in Context.Grants)
            {
                // Only the Grants step checks Contains. A primary key that is also an input column
                // would otherwise appear twice. The Procedures and Views steps add without a
                // check.
                if (!Context.Hosts.Contains(column))
                    Context.Hosts.Add(column);
            }
            foreach (var column in Context.Views)
                Context.Hosts.Add(column);
        }

        /// <summary>
        /// Fills ForeignKeys with one output column per inserted value, named from the column name
        /// plus "_zzzinserted". It uses one of three sources, chosen by AuditDisabled and
        /// AuditMode2.
        /// </summary>
        private void BuildInsertColumns()
        {
            // Takes every table column not matched in Indexes by ColumnDirectionFilter. It also
            // keeps the table column's primary key flag as IsOutputPrimaryKey.
            if (AuditDisabled && AuditMode2 == AuditModeType.IncludeAll)
            {
                foreach (var column in Context.Table.Columns)
                {
                    var filter = new ColumnDirectionFilter();
                    filter.TargetColumn = column;
                    if (!Context.Indexes.Exists(filter.MatchesColumnDirection))
                    {
                        Context.ForeignKeys.Add(new ColumnMapping2()
                        {
                            InputColumn = column,
                            InputName = column.Name,
                            InputEscapedName = column.EscapedName,
                            InputDirection = ColumnMappingDirectionType.None,
                            OutputName = Escaper.BuildSubsetTableName(column.Name + "_zzzinserted"),
                            IsOutputPrimaryKey = column.IsPrimaryKey,
                        });
                    }
                }
            }
            else if (AuditDisabled)
            {
                // Merges the Include audit mappings with Parameters and reduces them to distinct
                // output names. One entry is then built per name, so two mappings sharing an
                // output name give a single inserted column.
                var allInputOutputAndFormulaUnion = Context.Triggers.Union(Context.Parameters).Distinct().ToList();
                var allInputOutputAndFormulaColumnNames = allInputOutputAndFormulaUnion.Select<ColumnMapping2, string>(BulkPredicates.MappingPredicateSource.GetOutputName).Distinct().ToList();
                foreach (var outputName in allInputOutputAndFormulaColumnNames)
                {
                    var filter = new TableNameFilter();
                    filter.TableName = outputName;
                    // InputColumn is taken from the first merged mapping that TableNameFilter
                    // matches to the name. First throws InvalidOperationException when none
                    // matches. This branch sets no IsOutputPrimaryKey.
                    Context.ForeignKeys.Add(new ColumnMapping2()
                    {
                        InputColumn = allInputOutputAndFormulaUnion.First(filter.MatchesTableName).InputColumn,
                        InputName = outputName,
                        InputEscapedName = Escaper.BuildSubsetTableName(outputName),
                        InputDirection = ColumnMappingDirectionType.None,
                        OutputName = Escaper.BuildSubsetTableName(outputName + "_zzzinserted"),
                    });
                }
            }
            else
            {
                // With auditing on, one entry is built per Parameters mapping. The name comes from
                // the mapping's database column, not its output name.
                foreach (var columnMapping in Context.Parameters)
                {
                    Context.ForeignKeys.Add(new ColumnMapping2()
                    {
                        InputColumn = columnMapping.InputColumn,
                        InputName = columnMapping.InputColumn.Name,
                        InputEscapedName = Escaper.BuildSubsetTableName(columnMapping.InputColumn.Name),
                        InputDirection = ColumnMappingDirectionType.None,
                        OutputName = Escaper.BuildSubsetTableName(columnMapping.InputColumn.Name + "_zzzinserted"),
                        IsOutputPrimaryKey = columnMapping.IsPrimaryKey,
                    });
                }
            }
        }

        /// <summary>
        /// Replaces Entries only when one of two conditions holds. In the first, Aggregates,
        /// Partitions or Views is non-empty. In the second, none is and a delete formula is set. If
        /// neither holds, Entries keeps its previous value.
        /// </summary>
        private void ResolveTargetColumns()
        {
            if (Context.Aggregates.Count > 0 || Context.Partitions.Count > 0 || Context.Views.Count > 0)
            {
                // The copy of Tables is taken as is, so a duplicate already in Tables stays. The
                // Contains checks only keep each added list from bringing a column in twice.
                Context.Entries = new List<ColumnMapping2>(Context.Tables);
                foreach (var column in Context.Aggregates)
                {
                    if (!Context.Entries.Contains(column))
                        Context.Entries.Add(column);
                }
                foreach (var column in Context.Partitions)
                {
                    if (!Context.Entries.Contains(column))
                        Context.Entries.Add(column);
                }
                foreach (var column in Context.Views)
                {
                    if (!Context.Entries.Contains(column))
                        Context.Entries.Add(column);
                }
            }
            else if (!string.IsNullOrEmpty(DeleteMatchedAndFormula) || !string.IsNullOrEmpty(DeleteStagingTableFilterFormula) || !string.IsNullOrEmpty(DeletePrimaryKeyAndFormula))
            {
                // Any of the three delete formula strings, if non-empty, brings in Tables plus
                // every input column from Procedures.
                Context.Entries = new List<ColumnMapping2>(Context.Tables);
                foreach (var column in Context.Procedures)
                {
                    if (!Context.Entries.Contains(column))
                        Context.Entries.Add(column);
                }
            }
        }

        /// <summary>
        /// For each name in ColumnStagingTableFormulaNames, either adds the existing Cells that
        /// match it to Views or creates a new input mapping for it. A null name list makes the
        /// foreach throw, and the outer catch wraps that.
        /// </summary>
        private void ResolveColumnInputExpressions()
        {
            try
            {
                foreach (var formulaName in ColumnStagingTableFormulaNames)
                {
                    var keyFilter = new KeyStringFilter();
                    keyFilter.Key = formulaName;

                    // No Cells entry matches the name by MatchesKeyFirst, so a new input mapping
                    // is built from the database column. The name is first translated through
                    // ColumnRenameMapping when that map has it.
                    if (!Context.Cells.Any(keyFilter.MatchesKeyFirst))
                    {
                        var value = keyFilter.Key;
                        if (ColumnRenameMapping != null && ColumnRenameMapping.ContainsKey(value))
                            value = ColumnRenameMapping[value];

                        try
                        {
                            // The lookup uses Context.IsTransactional and MatchCase. Its error, if
                            // any, is swallowed only when ContinueOnError is true.
                            var inputColumn = GetColumn(value, Context.IsTransactional, MatchCase, false);
                            var columnInputFormula = new ColumnMapping2()
                            {
                                TypeMapping = Context.Provider.GetTypeMapping(keyFilter.Key),
                                InputColumn = inputColumn,
                                InputDirection = ColumnMappingDirectionType.Input
                            };
                            columnInputFormula.InputName = columnInputFormula.InputColumn.Name;
                            columnInputFormula.InputEscapedName = columnInputFormula.InputColumn.EscapedName;
                            // OutputName is set to the escaped name, not the raw name.
                            columnInputFormula.OutputName = columnInputFormula.InputEscapedName;
                            columnInputFormula.ProviderTypeName = columnInputFormula.InputColumn.ProviderTypeName;

                            var rowFilter = new RowIdentityFilter();
                            rowFilter.Row = columnInputFormula;
                            // The new mapping is added to Cells and Views only when no existing
                            // cell matches it by RowIdentityFilter.
                            if (!Context.Cells.Any(rowFilter.MatchesRowIdentity))
                            {
                                Context.Cells.Add(columnInputFormula);
                                Context.Views.Add(columnInputFormula);
                            }
                        }
                        catch
                        {
                            // The bare throw rethrows the lookup error to the outer catch, which
                            // wraps it with the ColumnInput message.
                            if (!ContinueOnError)
                                throw;
                        }

                        // continue skips the matching step below, which only applies to names that
                        // already have a cell.
                        continue;
                    }

                    // Each cell matching by MatchesKeySecond is added to Views. Views has no
                    // duplicate check, so a cell already there from its Formula direction is added
                    // again.
                    foreach (var column in Context.Cells.Where(keyFilter.MatchesKeySecond))
                        Context.Views.Add(column);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Copies into Rows the input columns from Procedures that pass two tests. Neither the
        /// mapping nor the database column may be identity. A primary key passes only when
        /// ExcludePrimaryKeys is true, and a non-key always passes.
        /// </summary>
        private void CollectIdentityColumns()
        {
            foreach (var column in Context.Procedures)
            {
                if (ExcludePrimaryKeys || !column.IsPrimaryKey)
                {
                    if (column.InputColumn.IsIdentity == false && column.IsIdentity == false)
                    {
                        Context.Rows.Add(column);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when AutoTruncate is set and true. Every input mapping gets
        /// IsSqlDataTypeSizeSetEnable, even one with no TypeMapping or InputColumn. The database
        /// column's size is copied onto the type mapping for selected types only.
        /// </summary>
        private void ApplyAutoTruncate()
        {
            if (AutoTruncate.HasValue && AutoTruncate.Value)
            {
                foreach (var columnMapping in Context.Procedures)
                {
                    columnMapping.IsSqlDataTypeSizeSetEnable = true;

                    if (columnMapping.TypeMapping != null && columnMapping.InputColumn != null)
                    {
                        // For PostgreSql, DbType is compared as a boxed int, and only the native
                        // codes 6 and 19 with a non-zero size get their size copied.
                        if (DatabaseProvider == ProviderType.PostgreSql)
                        {
                            var dbType = columnMapping.InputColumn.DbType;

                            if (columnMapping.InputColumn.Size != 0)
                            {
                                if (dbType is int)
                                {
                                    var nativeType = (int)dbType;
                                    if (nativeType == 6 || nativeType == 19)
                                    {
                                        columnMapping.TypeMapping.IsSqlDataTypeSizeSet = true;
                                        columnMapping.TypeMapping.SqlDataTypeSize = columnMapping.InputColumn.Size;
                                    }
                                }
                            }

                            // A sized column with no DbType fails here unless UnsafeMode is on.
                            // With UnsafeMode on, it keeps no size.
                            if (dbType == null && columnMapping.InputColumn.Size > 0)
                            {
                                if (UnsafeMode == false)
                                    throw new Exception("Oops! The option 'AutoTruncate = true' has been enabled but a column with a size and no 'DbType' has been found. You can use the 'UnsafeMode = true' option to skip this error. " + ExceptionMessage.ContactUsForMoreInformation());
                            }
                        }
                        else
                        {
                            // Every other provider reads DbType as a SqlDbType. For example, an
                            // NVarChar column of size 50 gets SqlDataTypeSize 50. Types other than
                            // Char, NChar, NVarChar and VarChar keep their mapping unchanged.
                            var nativeType = (System.Data.SqlDbType)columnMapping.InputColumn.DbType;

                            if (nativeType == System.Data.SqlDbType.Char)
                            {
                                columnMapping.TypeMapping.IsSqlDataTypeSizeSet = true;
                                columnMapping.TypeMapping.SqlDataTypeSize = columnMapping.InputColumn.Size;
                            }
                            else if (nativeType == System.Data.SqlDbType.NChar)
                            {
                                columnMapping.TypeMapping.IsSqlDataTypeSizeSet = true;
                                columnMapping.TypeMapping.SqlDataTypeSize = columnMapping.InputColumn.Size;
                            }
                            else if ((int)nativeType > 10)
                            {
                                if (nativeType == System.Data.SqlDbType.NVarChar)
                                {
                                    columnMapping.TypeMapping.IsSqlDataTypeSizeSet = true;
                                    columnMapping.TypeMapping.SqlDataTypeSize = columnMapping.InputColumn.Size;
                                }
                                else if (nativeType == System.Data.SqlDbType.VarChar)
                                {
                                    columnMapping.TypeMapping.IsSqlDataTypeSizeSet = true;
                                    columnMapping.TypeMapping.SqlDataTypeSize = columnMapping.InputColumn.Size;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets Context.IsReady when resolvedDefaultValueMode is Null or when any mapping in
        /// ColumnMappings has a default value by the HasDefaultValue predicate.
        /// </summary>
        private void DetermineDefaultValueUsage()
        {
            var hasSameDatabaseDefaultValue = resolvedDefaultValueMode == DefaultValueResolutionType.Null || ColumnMappings.Any(BulkPredicates.MappingPredicateSource.HasDefaultValue);

            Context.IsReady = hasSameDatabaseDefaultValue;
        }

        /// <summary>
        /// This and the three helpers below return true only when their name list is non-null and
        /// has at least one entry, so null and empty are treated alike.
        /// </summary>
        private bool HasCoalesceDestinationNames()
        {
            return CoalesceDestinationOnSynchronizeUpdateNames != null && CoalesceDestinationOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasCoalesceNames()
        {
            return CoalesceOnSynchronizeUpdateNames != null && CoalesceOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasIgnoreColumnOutputNames()
        {
            return IgnoreColumnOutputNames != null && IgnoreColumnOutputNames.Count > 0;
        }

        private bool HasColumnStagingTableFormulaNames()
        {
            return ColumnStagingTableFormulaNames != null && ColumnStagingTableFormulaNames.Count > 0;
        }
        #endregion

    }
}
