/*
 * Sorts a bulk operation's column mappings into the many lists held on Context, which decide which
 * columns are read, written, compared, audited or returned. ResolveColumnMappings is the entry
 * point for user mappings: it wraps each ColumnMapping from Context.ColumnMappingList in a
 * ColumnMappingState and files that one object into several lists by source, destination, audit
 * mode, direction and case sensitivity. The other Build and Collect methods read those lists
 * (ReadOnlyColumns, ConvertedColumns, ForeignKeyColumns, PrimaryKeys, DefaultColumns,
 * ReorderedColumns) and fill further ones, so each sees only what earlier calls have already
 * added. Lists are shared by reference, so a flag set on a state object is visible in every list
 * that holds it. Failures while resolving mappings or staging inputs are rethrown as a general
 * Exception with the original as inner exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
    /// <summary>
    /// Throws when default value details are missing for the mappings in ReadOnlyColumns; with an
    /// empty list both tests pass. The permission test runs first, so a column that fails both
    /// tests reports the permission message.
    /// </summary>
    private void ValidateDefaultValueResolution()
    {
        var destinationDefaultValues = Context.ReadOnlyColumns;

        // Check if there are any permissions
        if ((DefaultValueResolution == DefaultValueResolutionType.Null && destinationDefaultValues.Any(x => !x.IsPrimaryKey && x.DefaultValue == null && x.IsDefaultSet))
            || destinationDefaultValues.Any(x => x.IsDefaultSet && x.SchemaColumn != null && x.SchemaColumn.DefaultValueSql == null && x.DefaultValue == null))
        {
            // Example: in Null mode, a non-key column with IsDefaultSet true and DefaultValue null
            // throws here even when its SchemaColumn carries DefaultValueSql; in other modes the
            // first clause is skipped and only the second one applies.
            throw new Exception(
                "Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
        }

        // Verify if there are missing table definition
        if ((DefaultValueResolution == DefaultValueResolutionType.Null && destinationDefaultValues.Any(x => !x.IsPrimaryKey && x.SchemaColumn == null))
            || destinationDefaultValues.Any(x => x.IsDefaultSet && x.SchemaColumn == null))
        {
            // Reached only when the permission test passed; a mapping with no SchemaColumn fails
            // here if it is not a key in Null mode, or if it has IsDefaultSet in any mode.
            throw new Exception(
                "Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
        }
    }

    /// <summary>
    /// Every read-only mapping goes into ExpressionColumns; only those whose schema column is not
    /// identity and that are not computed also go into SkippedColumns. SchemaColumn is read without
    /// a null check, so each mapping needs one.
    /// </summary>
    private void CollectMappedColumns()
    {
        foreach (var columnMapping in Context.ReadOnlyColumns)
        {
            if (columnMapping.SchemaColumn.IsIdentity == false)
            {
                if (columnMapping.IsComputed == false)
                {
                    Context.SkippedColumns.Add(columnMapping);
                }
            }

            Context.ExpressionColumns.Add(columnMapping);
        }
    }

    /// <summary>
    /// One ColumnMappingState per ColumnMapping is created and the same object is added to several
    /// Context lists, so later changes to it show in all of them.
    /// </summary>
    private void ResolveColumnMappings()
    {
        ColumnMappingState mapping = null;
        bool isComplete = false;
        Exception exception = null;

        // Any exception stops the loop; lists keep the entries added before the failure, and the
        // error is rethrown wrapped after the catch.
        try
        {
            foreach (ColumnMapping columnMapping in Context.ColumnMappingList)
            {
                // IsDefaultSet is taken from IsOptional and DefaultValue from DefaultValueSql.
                mapping = new ColumnMappingState
                {
                    Mapping = columnMapping,
                    Direction = columnMapping.Direction,
                    IsPrimaryKey = columnMapping.IsPrimaryKey,
                    IsDefaultSet = columnMapping.IsOptional,
                    DefaultValue = columnMapping.DefaultValueSql
                };

                // Every mapping enters SizedColumns before any branch; ResolveStagingColumnInputs
                // later matches staging names against this list.
                Context.SizedColumns.Add(mapping);

                // A property mapping with ResolvedDirection None can reach DefaultColumns here,
                // and a later branch can add other mappings there too. DefaultColumns is a list,
                // so the same mapping may appear more than once across these steps.
                // A concurrency column makes the operation compare and read back its value.
                if (columnMapping.IsConcurrencyColumn)
                {
                    // Set as soon as any concurrency column is seen; nothing here resets it to
                    // false.
                    Context.IsTransactional = true;
                    Context.ConcurrencyColumns.Add(mapping);

                    if (columnMapping.Direction == ColumnMappingDirectionType.None)
                    {
                        // Only a concurrency column with Direction None reaches ForeignKeyColumns
                        // this way; other directions are filed by the direction branches below.
                        Context.ForeignKeyColumns.Add(mapping);

                        if (columnMapping.IgnoreOutput == false)
                        {
                            Context.DefaultColumns.Add(mapping);
                        }
                    }
                }

                // Source mapping: where the value of the column is read
                if (string.IsNullOrEmpty(columnMapping.SourceName) == false)
                {
                    // The checks run in order, so a mapping with both a name and an ordinal is
                    // read by name only; -1 marks an unset ordinal, and a mapping with no source
                    // at all joins none of the five lists.
                    Context.SourceNameMappings.Add(mapping);
                }
                else if (columnMapping.SourceOrdinal != -1)
                {
                    Context.SourceOrdinalMappings.Add(mapping);
                }
                else if (columnMapping.SourceExpression != null)
                {
                    Context.SourceExpressionMappings.Add(mapping);
                }
                else if (columnMapping.ConstantValue != null)
                {
                    Context.ConstantValueMappings.Add(mapping);
                }
                else if (columnMapping.SourceValueFactory != null)
                {
                    Context.ValueFactoryMappings.Add(mapping);
                }

                // Destination mapping: which column of the table receives it
                if (string.IsNullOrEmpty(columnMapping.DestinationName) == false)
                {
                    // Same precedence as the source side: name, then ordinal, then expression; a
                    // mapping with none of these joins no destination list.
                    Context.DestinationNameMappings.Add(mapping);
                }
                else if (columnMapping.DestinationOrdinal != -1)
                {
                    Context.DestinationOrdinalMappings.Add(mapping);
                }
                else if (columnMapping.DestinationExpression != null)
                {
                    Context.DestinationExpressionMappings.Add(mapping);
                }

                // Compare mapping
                if (columnMapping.AuditMode == ColumnMappingAuditModeType.Exclude)
                {
                    // FormulaColumns is what the audit builders use to skip schema columns, and
                    // PrimaryKeys is what the non-IncludeAll audit builders copy; other audit
                    // modes join neither list.
                    Context.FormulaColumns.Add(mapping);
                }
                else if (columnMapping.AuditMode == ColumnMappingAuditModeType.Include)
                {
                    Context.PrimaryKeys.Add(mapping);
                }

                // Specific mapping
                if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                {
                    // Input goes to ReadOnlyColumns, Output to DefaultColumns, InputOutput to
                    // both, Formula to ForeignKeyColumns and FormulaOutput to ForeignKeyColumns
                    // and DefaultColumns; Direction None joins none of them here.
                    Context.ReadOnlyColumns.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.Output)
                {
                    Context.DefaultColumns.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    Context.ReadOnlyColumns.Add(mapping);
                    Context.DefaultColumns.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.Formula)
                {
                    Context.ForeignKeyColumns.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.FormulaOutput)
                {
                    Context.ForeignKeyColumns.Add(mapping);
                    Context.DefaultColumns.Add(mapping);
                }

                // Row version and custom source flags are copied onto the state for merge updates.
                if (columnMapping.IsRowVersion)
                    mapping.CoalesceOnMergeUpdate = true;

                if (columnMapping.HasCustomSource)
                    mapping.CoalesceDestinationOnMergeUpdate = true;

                // Primary keys go to ConvertedColumns, which BuildUpdateColumnSet copies into
                // ReorderedColumns and BuildOutputColumnSet merges into AddedColumns.
                if (columnMapping.IsPrimaryKey)
                    Context.ConvertedColumns.Add(mapping);

                // Identity and computed columns are neither inserted nor updated; the database
                // produces their value.
                if (columnMapping.IsIdentity || columnMapping.IsComputed)
                    mapping.IsComputed = true;

                // Defaults come from the context flags IsIdentityInsert and IsTempTable; any
                // CaseSensitive value other than Inherit replaces both.
                bool isCaseSensitive = Context.IsIdentityInsert;
                bool isDestinationCaseSensitive = Context.IsTempTable;

                if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.Inherit)
                {
                    // Sensitive gives true and true, DestinationInsensitive gives true and false,
                    // SourceInsensitive gives false and true; a value that is none of these three
                    // gives false for both.
                    isCaseSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                      columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
                    isDestinationCaseSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                                 columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
                }

                // The two flags are kept on the state in IsIdentity and IsNullable, besides
                // choosing the list pairs below.
                mapping.IsIdentity = isCaseSensitive;
                mapping.IsNullable = isDestinationCaseSensitive;

                // Each mapping goes into exactly one of SourceColumns or UnmatchedColumns, and
                // into exactly one of CaseSensitiveMappings or CaseInsensitiveMappings.
                if (isCaseSensitive)
                {
                    Context.SourceColumns.Add(mapping);
                }
                else
                {
                    Context.UnmatchedColumns.Add(mapping);
                }

                if (isDestinationCaseSensitive)
                {
                    Context.CaseSensitiveMappings.Add(mapping);
                }
                else
                {
                    Context.CaseInsensitiveMappings.Add(mapping);
                }
            }
            isComplete = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        if (isComplete == false)
            throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", exception);
    }

    /// <summary>
    /// With audit on and IncludeAll, one output state is made for each schema table column not
    /// excluded through FormulaColumns; otherwise one per PrimaryKeys entry. Column names are the
    /// schema name plus a fixed suffix, passed through Executor.FormatSubsetValue.
    /// </summary>
    private void BuildDeletedColumnMappings()
    {
        if (IsAuditEnabled && auditMode == AuditModeType.IncludeAll)
            foreach (var destinationColumn in Context.SchemaTable.Columns)
            {
                // Exclusion compares SchemaColumn objects with ==, so only an excluded mapping
                // holding this same column object hides it.
                if (Context.FormulaColumns.Exists(x => x.SchemaColumn == destinationColumn))
                    continue;

                Context.OutputColumns.Add(new ColumnMappingState
                {
                    SchemaColumn = destinationColumn,
                    CollationName = destinationColumn.Name,
                    DbTypeName = destinationColumn.EscapedName,
                    Direction = ColumnMappingDirectionType.None,
                    ColumnName = Executor.FormatSubsetValue(destinationColumn.Name + "_zzzdeleted"),
                    DataTypeName = destinationColumn.Alias
                });
            }
        else
        {
            // Reached when audit is off as well as when the mode is not IncludeAll; each
            // PrimaryKeys entry needs a SchemaColumn, since its Name is read for the output column
            // name.
            foreach (var ColumnMappingAuditInclude in Context.PrimaryKeys)
            {
                Context.OutputColumns.Add(new ColumnMappingState
                {
                    SchemaColumn = ColumnMappingAuditInclude.SchemaColumn,
                    CollationName = ColumnMappingAuditInclude.CollationName,
                    DbTypeName = ColumnMappingAuditInclude.DbTypeName,
                    Direction = ColumnMappingDirectionType.None,
                    ColumnName = Executor.FormatSubsetValue(ColumnMappingAuditInclude.SchemaColumn.Name + "_zzzdeleted"),
                    DataTypeName = ColumnMappingAuditInclude.DataTypeName
                });
            }
        }
    }

    /// <summary>
    /// Builds InputColumns in one of three ways: all schema columns not excluded for IncludeAll, a
    /// merged key and output set when audit is on otherwise, or one entry per DefaultColumns
    /// mapping when audit is off.
    /// </summary>
    private void BuildInsertedColumnMappings()
    {
        if (IsAuditEnabled && auditMode == AuditModeType.IncludeAll)
            foreach (var destinationColumn in Context.SchemaTable.Columns)
            {
                if (Context.FormulaColumns.Exists(x => x.SchemaColumn == destinationColumn))
                    continue;

                // IsTimestamp is taken from the schema column's IsPrimaryKey flag.
                Context.InputColumns.Add(new ColumnMappingState
                {
                    SchemaColumn = destinationColumn,
                    CollationName = destinationColumn.Name,
                    DbTypeName = destinationColumn.EscapedName,
                    Direction = ColumnMappingDirectionType.None,
                    ColumnName = Executor.FormatSubsetValue(destinationColumn.Name + "_zzzinserted"),
                    IsTimestamp = destinationColumn.IsPrimaryKey
                });
            }
        else if (IsAuditEnabled)
        {
            // Add the input column to lookup
            var colList = Context.PrimaryKeys.Union(Context.DefaultColumns).Distinct().ToList();

            // Names are merged case-insensitively and stored lowercased; example: "Price" in
            // PrimaryKeys and "price" in DefaultColumns give one entry named "price" whose
            // SchemaColumn comes from the PrimaryKeys mapping.
            foreach (var columnName in colList.Select(x => x.CollationName.ToLower()).Distinct().ToList())
                Context.InputColumns.Add(new ColumnMappingState
                {
                    SchemaColumn = colList.First(x => x.CollationName.ToLower() == columnName.ToLower()).SchemaColumn,
                    CollationName = columnName,
                    DbTypeName = Executor.FormatSubsetValue(columnName),
                    Direction = ColumnMappingDirectionType.None,
                    ColumnName = Executor.FormatSubsetValue(columnName + "_zzzinserted")
                });
        }
        else
        {
            // No merging here, so a mapping listed twice in DefaultColumns yields two input
            // entries.
            foreach (var ColumnMappingAuditOutput in Context.DefaultColumns)
            {
                Context.InputColumns.Add(new ColumnMappingState
                {
                    SchemaColumn = ColumnMappingAuditOutput.SchemaColumn,
                    CollationName = ColumnMappingAuditOutput.SchemaColumn.Name,
                    DbTypeName = Executor.FormatSubsetValue(ColumnMappingAuditOutput.SchemaColumn.Name),
                    Direction = ColumnMappingDirectionType.None,
                    ColumnName = Executor.FormatSubsetValue(ColumnMappingAuditOutput.SchemaColumn.Name + "_zzzinserted"),
                    IsTimestamp = ColumnMappingAuditOutput.IsPrimaryKey
                });
            }
        }
    }

    /// <summary>
    /// AddedColumns gets all ReadOnlyColumns, then ConvertedColumns not already present, then all
    /// ForeignKeyColumns with no presence check, so a mapping already in the list and also in
    /// ForeignKeyColumns appears twice.
    /// </summary>
    private void BuildOutputColumnSet()
    {
        foreach (var columnMapping in Context.ReadOnlyColumns)
            Context.AddedColumns.Add(columnMapping);

        foreach (var columnMapping in Context.ConvertedColumns)
            if (Context.AddedColumns.Contains(columnMapping) == false)
                Context.AddedColumns.Add(columnMapping);

        foreach (var columnMapping in Context.ForeignKeyColumns)
            Context.AddedColumns.Add(columnMapping);
    }

    /// <summary>This method will resolved column usage to know wich columns needs to be part of which operation</summary>
    private void BuildDeleteComparisonColumns()
    {
        // AliasedColumns is replaced only on one of these two paths; when neither applies it keeps
        // its previous value.
        if (Context.DeleteMatchedAndConditionColumns.Count > 0 ||
            Context.DeleteMatchedAndOneNotConditionColumns.Count > 0 ||
            Context.ForeignKeyColumns.Count > 0)
        {
            // Starts from a copy of ReorderedColumns, so key and concurrency columns are included
            // only if BuildUpdateColumnSet has already run; later entries are appended in list
            // order and skipped when already present.
            Context.AliasedColumns = new List<ColumnMappingState>(Context.ReorderedColumns);

            foreach (var columnMapping in Context.DeleteMatchedAndConditionColumns)
            {
                if (Context.AliasedColumns.Contains(columnMapping) == false)
                {
                    Context.AliasedColumns.Add(columnMapping);
                }
            }

            foreach (var columnMapping in Context.DeleteMatchedAndOneNotConditionColumns)
            {
                if (Context.AliasedColumns.Contains(columnMapping) == false)
                {
                    Context.AliasedColumns.Add(columnMapping);
                }
            }

            foreach (var columnMapping in Context.ForeignKeyColumns)
            {
                if (Context.AliasedColumns.Contains(columnMapping) == false)
                    Context.AliasedColumns.Add(columnMapping);
            }
        }
        else if (string.IsNullOrEmpty(DeleteMatchedAndFormula) == false ||
                 string.IsNullOrEmpty(DeleteStagingTableFilterFormula) == false ||
                 string.IsNullOrEmpty(DeletePrimaryKeyAndFormula) == false)
        {
            // A non-empty delete formula uses ReorderedColumns plus every read-only mapping
            // instead of the condition lists.
            Context.AliasedColumns = new List<ColumnMappingState>(Context.ReorderedColumns);
            foreach (var columnMapping in Context.ReadOnlyColumns)
            {
                if (Context.AliasedColumns.Contains(columnMapping) == false)
                    Context.AliasedColumns.Add(columnMapping);
            }
        }
    }

    /// <summary>
    /// Appends primary keys, then concurrency columns, with no duplicate check; a key that is also
    /// a concurrency column appears twice, and a second call appends everything again.
    /// </summary>
    private void BuildUpdateColumnSet()
    {
        foreach (var columnMapping in Context.ConvertedColumns)
        {
            Context.ReorderedColumns.Add(columnMapping);
        }

        foreach (var columnMapping in Context.ConcurrencyColumns)
        {
            Context.ReorderedColumns.Add(columnMapping);
        }
    }

    private void ApplyAutoTruncate()
    {
        // A null or false AutoTruncate leaves all mappings unchanged.
        if (AutoTruncate.HasValue && AutoTruncate.Value)
        {
            foreach (var columnMapping in Context.ReadOnlyColumns)
            {
                // Set before the null checks below, so even skipped mappings get IsFormula.
                columnMapping.IsFormula = true;

                if (columnMapping.Reference == null || columnMapping.SchemaColumn == null)
                    continue;

                // PostgreSql handles its own type codes and always continues, so the SqlDbType
                // switch below is never used for it.
                if (Provider == ProviderType.PostgreSql)
                {
                    object dataType = columnMapping.SchemaColumn.DbType;
                    if (columnMapping.SchemaColumn.Size != 0 && dataType is int)
                    {
                        var numericDbType = (int)dataType;
                        // Only these two integer codes with a non-zero size mark the reference for
                        // truncation.
                        if (numericDbType == 6 || numericDbType == 19)
                        {
                            columnMapping.Reference.IsKey = true;
                            columnMapping.Reference.Size = columnMapping.SchemaColumn.Size;
                        }
                    }

                    // A sized column without a DbType throws unless UnsafeMode is on.
                    if (dataType == null && columnMapping.SchemaColumn.Size > 0 && UnsafeMode == false)
                    {
                        throw new Exception("Oops! The option 'AutoTruncate = true' has been enabled but a column with a size and no 'DbType' has been found. You can use the 'UnsafeMode = true' option to skip this error. " + ExceptionMessage.ContactUsForMoreInformation());
                    }

                    continue;
                }

                // Fixed and variable character types, single-byte and Unicode alike, copy the
                // schema size onto the reference; other types are left unchanged.
                var sqlDbType = (SqlDbType)columnMapping.SchemaColumn.DbType;
                switch (sqlDbType)
                {
                    case SqlDbType.Char:
                    case SqlDbType.VarChar:
                        columnMapping.Reference.IsKey = true;
                        columnMapping.Reference.Size = columnMapping.SchemaColumn.Size;
                        break;

                    case SqlDbType.NChar:
                    case SqlDbType.NVarChar:
                        columnMapping.Reference.IsKey = true;
                        columnMapping.Reference.Size = columnMapping.SchemaColumn.Size;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Context.IsCompleted is true when the mode is Null or when any entry of ColumnMappings sets
    /// CaseSensitive to something other than Inherit; the second test is skipped when the first
    /// already holds.
    /// </summary>
    private void DetermineDefaultValueUsage()
    {
        bool isCompleted = defaultValueMode == DefaultValueResolutionType.Null;

        if (isCompleted == false)
        {
            isCompleted = ColumnMappings.Any(x => x.CaseSensitive != ColumnMappingCaseSensitiveType.Inherit);
        }

        Context.IsCompleted = isCompleted;
    }

    /// <summary>
    /// TypedColumns gets read-only mappings that are neither identity in the schema nor computed;
    /// example: a non-identity primary key is still left out unless AllowUpdatePrimaryKeys is true.
    /// </summary>
    private void CollectWritableColumns()
    {
        foreach (var columnMapping in Context.ReadOnlyColumns)
        {
            if (columnMapping.IsPrimaryKey && AllowUpdatePrimaryKeys == false)
                continue;

            if (columnMapping.SchemaColumn.IsIdentity == false && columnMapping.IsComputed == false)
                Context.TypedColumns.Add(columnMapping);
        }
    }

    /// <summary>
    /// A null collection and an empty one both count as none; the helpers below follow the same
    /// rule.
    /// </summary>
    private bool HasCoalesceDestinationOnSynchronizeUpdate()
    {
        return CoalesceDestinationOnSynchronizeUpdateNames != null && CoalesceDestinationOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasCoalesceOnSynchronizeUpdate()
    {
        return CoalesceOnSynchronizeUpdateNames != null && CoalesceOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasIgnoreColumnOutputNames()
    {
        return IgnoreColumnOutputNames != null && IgnoreColumnOutputNames.Count > 0;
    }

    /// <summary>
    /// For each staging name, existing mappings with that exact CollationName are reused; otherwise
    /// a new Input mapping is built from the schema column found for the name, after
    /// ColumnNameOverrides is applied.
    /// </summary>
    private void ResolveStagingColumnInputs()
    {
        Column destinationColumn = null;
        bool isComplete = false;
        Exception exception = null;

        try
        {
            foreach (var columnStagingTableFormulaName in ColumnStagingTableFormulaNames)
            {
                // The match uses ==, so it is case-sensitive and compares the name before any
                // override is applied.
                if (Context.SizedColumns.Any(x => x.CollationName == columnStagingTableFormulaName))
                {
                    foreach (var existingMapping in Context.SizedColumns.Where(x => x.CollationName == columnStagingTableFormulaName))
                        Context.ForeignKeyColumns.Add(existingMapping);

                    continue;
                }

                var name = columnStagingTableFormulaName;
                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(name))
                    name = ColumnNameOverrides[name];
                try
                {
                    // The found column becomes SchemaColumn, and its Name, EscapedName and Alias
                    // are read right after, so a null result throws into the catch below.
                    destinationColumn = FindColumn(name, Context.IsTempTable, CaseSensitive2, false);

                    // The accessor is created from the staging name, not the overridden name used
                    // for the schema lookup.
                    ColumnMappingState mapping = new ColumnMappingState
                                            {
                                                Reference = Context.Metadata.CreateAccessor(columnStagingTableFormulaName),
                                                SchemaColumn = destinationColumn,
                                                Direction = ColumnMappingDirectionType.Input
                                            };
                    mapping.CollationName = mapping.SchemaColumn.Name;
                    mapping.DbTypeName = mapping.SchemaColumn.EscapedName;
                    mapping.ColumnName = mapping.DbTypeName;
                    mapping.DataTypeName = mapping.SchemaColumn.Alias;

                    // Example: "Total" overridden to "Amount" when a mapping named "Amount"
                    // already exists creates no new entry, since only the pre-override name was
                    // checked at the top.
                    if (Context.SizedColumns.Any(x => x.CollationName == mapping.CollationName) == false)
                    {
                        Context.SizedColumns.Add(mapping);
                        Context.ForeignKeyColumns.Add(mapping);
                    }
                }
                catch (Exception)
                {
                    // The error is rethrown to the outer handler only when ThrowOnError is false;
                    // when it is true the failing name is skipped and the loop goes on.
                    if (ThrowOnError == false)
                        throw;
                }
            }
            isComplete = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        if (isComplete == false)
            throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
    }

    // Check if the column mapping has column staging mapping
    private bool HasColumnStagingFormulas()
    {
        // ResolveStagingColumnInputs enumerates ColumnStagingTableFormulaNames with no null check
        // of its own.
        return ColumnStagingTableFormulaNames != null && ColumnStagingTableFormulaNames.Count > 0;
    }

    /// <summary>Check if the column mapping has delete matched list to ignore</summary>
    private bool HasIgnoreOnDeleteMatchedAndCondition()
    {
        // Null and empty both count as no names to ignore.
        return IgnoreOnDeleteMatchedAndConditionNames != null && IgnoreOnDeleteMatchedAndConditionNames.Count > 0;
    }
}
