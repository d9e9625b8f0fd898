/*
 * Sorts the configured column mappings of a bulk operation into the many lists held on the shared
 * context, then derives the column sets for staging, insert, update, delete keys and audit output
 * from those lists. ResolveColumnMappings fills the base lists from context.Mappings.
 * ResolveColumnInputExpressions adds to ColumnMappings and FormulaMappings. The other methods only
 * read lists that earlier steps filled. For example, BuildColumnSelection copies
 * PrimaryKeyColumns, which BuildStagingColumns fills, and most methods read InputMappings, so the
 * result depends on the order of calls. None of these methods clears a list before adding, so each
 * one appends again if it is called twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia;

public partial class BulkOperation
{
    /// <summary>
    /// Stops the operation before any data moves when the database default values needed for
    /// resolution could not be read for some input mapping; both checks read only InputMappings.
    /// </summary>
    private void ValidateDefaultValueAccess()
    {
        // Because && binds tighter than ||, this throws when resolution is Null and some input has
        // the error flag, or when any input has the null-error flag whatever
        // DefaultValueResolution is set to.
        if (DefaultValueResolution == DefaultValueResolutionType.Null && context.InputMappings.Any(AttributeFilters2.Instance.HasErrorDefaultValue) ||
            context.InputMappings.Any(AttributeFilters2.Instance.HasNullErrorDefaultValue))
        {
            // security access to view database value.
            throw new Exception(
                "Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
        }

        // Same grouping as the first check, applied to the flags that mark a default value as
        // unknown rather than unreadable.
        if (DefaultValueResolution == DefaultValueResolutionType.Null && context.InputMappings.Any(AttributeFilters2.Instance.HasUnknownDefaultValue) ||
            context.InputMappings.Any(AttributeFilters2.Instance.HasNullUnknownDefaultValue))
        {
            // security access to view database value.
            throw new Exception(
                "Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
        }
    }

    /// <summary>
    /// Produces two insert lists from InputMappings in the same order. Reading
    /// DestinationColumn.IsIdentity requires every input mapping to have a resolved
    /// DestinationColumn.
    /// </summary>
    private void ClassifyInputColumns()
    {
        foreach (var columnMapping in context.InputMappings)
        {
            // Identity columns and IsIdentity mappings are kept out of InsertColumns but still go into InsertColumnsWithIdentity.
            if (!columnMapping.DestinationColumn.IsIdentity && !columnMapping.IsIdentity)
            {
                context.InsertColumns.Add(columnMapping);
            }

            context.InsertColumnsWithIdentity.Add(columnMapping);
        }
    }

    /// <summary>
    /// Wraps each configured mapping in one new ColumnMapping2 and files that same instance into
    /// several index lists. A flag set later on the instance, such as IgnoreOnInsert, is therefore
    /// seen through every list that holds it.
    /// </summary>
    private void ResolveColumnMappings()
    {
        try
        {
            foreach (var columnMapping in context.Mappings)
            {
                // Only these five values are copied up front; IgnoreOnInsert, IgnoreOnUpdate,
                // IsIdentity and the case flags are set further down.
                var mapping = new ColumnMapping2
                {
                    ColumnMapping = columnMapping,
                    Direction = columnMapping.Direction,
                    IsPrimaryKey = columnMapping.IsPrimaryKey,
                    IsOptional = columnMapping.IsOptional,
                    DefaultValueSql = columnMapping.DefaultValueSql
                };

                context.ColumnMappings.Add(mapping);

                // A mapping with IsKey and Input direction also reaches InputMappings in the direction switch
                // below, so it ends up in KeyMappings, InputMappings and FormulaMappings, and in OutputMappings unless SkipOutput is set.
                if (columnMapping.IsKey)
                {
                    // HasCustomKey is only ever set to true here, so one key mapping is enough to
                    // mark the whole operation.
                    context.HasCustomKey = true;
                    context.KeyMappings.Add(mapping);
                    if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                    {
                        context.FormulaMappings.Add(mapping);

                        if (!columnMapping.SkipOutput)
                        {
                            context.OutputMappings.Add(mapping);
                        }
                    }
                }

                // Source kinds are tried in a fixed priority and only the first match counts. A
                // mapping with SourceName "Id" and SourceOrdinal 2 lands only in NameMappings, and
                // one with none of the five kinds lands in no source list.
                if (!string.IsNullOrEmpty(columnMapping.SourceName))
                {
                    context.NameMappings.Add(mapping);
                }
                else if (columnMapping.SourceOrdinal != -1)
                {
                    context.OrdinalMappings.Add(mapping);
                }
                else if (columnMapping.SourceExpression is not null)
                {
                    context.ExpressionMappings.Add(mapping);
                }
                else if (columnMapping.SourceConstant is not null)
                {
                    context.ConstantMappings.Add(mapping);
                }
                else if (columnMapping.SourceFactory is not null)
                {
                    context.FactoryMappings.Add(mapping);
                }

                // Destination kinds follow the same first-match rule, with -1 meaning that no
                // ordinal is set. A mapping with no destination kind is added to none of the three
                // lists.
                if (!string.IsNullOrEmpty(columnMapping.DestinationName))
                {
                    context.DestinationNameMappings.Add(mapping);
                }
                else if (columnMapping.DestinationOrdinal != -1)
                {
                    context.DestinationOrdinalMappings.Add(mapping);
                }
                else if (columnMapping.DestinationExpression is not null)
                {
                    context.DestinationMappings.Add(mapping);
                }

                // Any AuditMode other than Exclude or Include adds the mapping to neither audit
                // list.
                if (columnMapping.AuditMode == ColumnMappingAuditModeType.Exclude)
                {
                    context.AuditExcludedMappings.Add(mapping);
                }
                else if (columnMapping.AuditMode == ColumnMappingAuditModeType.Include)
                {
                    context.AuditIncludedMappings.Add(mapping);
                }

                // Any direction outside these five values, such as None, puts the mapping in no
                // direction list, although it stays in ColumnMappings and the other indexes.
                if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                {
                    // support input
                    context.InputMappings.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.Output)
                {
                    // support output
                    context.OutputMappings.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    // support input output
                    context.InputMappings.Add(mapping);
                    context.OutputMappings.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.Formula)
                {
                    // support formula
                    context.FormulaMappings.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.FormulaOutput)
                {
                    // support formula output
                    context.FormulaMappings.Add(mapping);
                    context.OutputMappings.Add(mapping);
                }

                // These flags are only raised, never cleared, so a mapping keeps whatever default
                // ColumnMapping2 gives it unless the configured mapping sets the flag.
                if (columnMapping.IgnoreOnInsert)
                {
                    mapping.IgnoreOnInsert = true;
                }

                if (columnMapping.IgnoreOnUpdate)
                {
                    mapping.IgnoreOnUpdate = true;
                }

                if (columnMapping.IsPrimaryKey)
                {
                    context.PrimaryKeyMappings.Add(mapping);
                }

                if (columnMapping.IsIdentity)
                {
                    mapping.IsIdentity = true;
                }

                // isSensitive drives the source side and isSourceSensitive drives the destination
                // side. Both start from the context defaults, and a non-Default per-mapping value
                // replaces both defaults together.
                bool isSensitive = context.SourceCaseSensitive;
                bool isSourceSensitive = context.DestinationCaseSensitive;
                if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.Default)
                {
                    // Sensitive gives true on both sides, DestinationInsensitive gives source true
                    // and destination false, SourceInsensitive gives source false and destination
                    // true, and any other non-Default value gives false on both sides.
                    isSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive
                                  || columnMapping.CaseSensitive ==
                                  ColumnMappingCaseSensitiveType.DestinationInsensitive;

                    isSourceSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive
                                        || columnMapping.CaseSensitive ==
                                        ColumnMappingCaseSensitiveType.SourceInsensitive;
                }

                mapping.CaseSensitiveSource = isSensitive;
                mapping.CaseSensitiveDestination = isSourceSensitive;

                // Each mapping ends up in exactly one list of the source pair and exactly one list
                // of the destination pair.
                if (isSensitive)
                {
                    context.SourceSensitiveMappings.Add(mapping);
                }
                else
                {
                    context.SourceInsensitiveMappings.Add(mapping);
                }

                if (isSourceSensitive)
                {
                    context.DestinationSensitiveMappings.Add(mapping);
                }
                else
                {
                    context.DestinationInsensitiveMappings.Add(mapping);
                }
            }
        }
        catch (Exception exc)
        {
            // Callers receive a plain Exception with the original as InnerException. Mappings
            // filed before the failing one stay in the context lists.
            throw new Exception("An error occured while resolving column mapping. See the inner exception for details.",
                exc);
        }
    }

    /// <summary>
    /// Builds DeletedOutputColumns, the audit columns for deleted rows. Each entry's StagingName is
    /// the column name with "_zzzdeleted" appended and then qualified, so column Price gets
    /// QualifyName("Price_zzzdeleted").
    /// </summary>
    private void BuildDeleteColumns()
    {
        // Under AuditEnabled with Include mode, every table column is taken except those named in
        // AuditExcludedMappings, matched by name. Otherwise only the AuditIncludedMappings mappings are used.
        if (AuditEnabled && auditMode == AuditModeType.Include)
        {
            foreach (var columnMapping in context.DestinationTable.Columns)
            {
                // The match uses exact string equality on Name, so an excluded mapping whose name
                // differs only in case does not exclude the column. Every excluded mapping also
                // needs a non-null DestinationColumn.
                if (!context.AuditExcludedMappings.Exists(p => p.DestinationColumn.Name == columnMapping.Name))
                {
                    context.DeletedOutputColumns.Add(new ColumnMapping2
                    {
                        DestinationColumn = columnMapping,
                        Name = columnMapping.Name,
                        DestinationName = columnMapping.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = BulkWriter.QualifyName($"{columnMapping.Name}_zzzdeleted"),
                        ColumnNameSource = columnMapping.hnx
                    });
                }
            }
        }
        else
        {
            // This branch also runs when AuditEnabled is false, so any AuditIncludedMappings
            // entries still produce deleted-output columns.
            foreach (var columnMapping in context.AuditIncludedMappings)
            {
                context.DeletedOutputColumns.Add(new ColumnMapping2
                {
                    DestinationColumn = columnMapping.DestinationColumn,
                    Name = columnMapping.Name, //Name
                    DestinationName = columnMapping.DestinationName,
                    Direction = ColumnMappingDirectionType.None,
                    StagingName = BulkWriter.QualifyName(columnMapping.DestinationColumn.Name + "_zzzdeleted"),
                    ColumnNameSource = columnMapping.ColumnNameSource
                });
            }
        }
    }

    /// <summary>
    /// Builds InsertedOutputColumns in one of three ways: every table column for Include-mode
    /// audit, audited plus output mappings for any other audit mode, or only OutputMappings when
    /// audit is off. Each StagingName gets the "_zzzinserted" suffix.
    /// </summary>
    private void BuildInsertColumns()
    {
        if (AuditEnabled && auditMode == AuditModeType.Include)
        {
            foreach (var columnMapping in context.DestinationTable.Columns)
            {
                if (!context.AuditExcludedMappings.Exists(p => p.DestinationColumn.Name == columnMapping.Name))
                {
                    context.InsertedOutputColumns.Add(new ColumnMapping2
                    {
                        DestinationColumn = columnMapping,
                        Name = columnMapping.Name,
                        DestinationName = columnMapping.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = BulkWriter.QualifyName($"{columnMapping.Name}_zzzinserted"),
                        IsPrimaryKey = columnMapping.IsPrimaryKey
                    });
                }
            }
        }
        else if (AuditEnabled)
        {
            // Union returns distinct references, but two mappings can still share one Name. The
            // second pass keeps one entry per name, and its DestinationColumn comes from the first mapping with
            // that name.
            var auditColumns = context.AuditIncludedMappings.Union(context.OutputMappings).ToList().Distinct().ToList();
            // If an audited mapping and an output mapping are both named "Total", a single entry
            // is produced. Its DestinationName is QualifyName("Total"), built from Name rather
            // than from an escaped column name.
            foreach (var columnMapping in auditColumns.Select(p => p.Name).ToList().Distinct().ToList())
            {
                context.InsertedOutputColumns.Add(new ColumnMapping2
                {
                    DestinationColumn = auditColumns.First(p => p.Name == columnMapping).DestinationColumn,
                    Name = columnMapping,
                    DestinationName = BulkWriter.QualifyName(columnMapping),
                    Direction = ColumnMappingDirectionType.None,
                    StagingName = BulkWriter.QualifyName(columnMapping + "_zzzinserted")
                });
            }
        }
        else
        {
            // Without audit there is one entry per OutputMappings item, keyed by the destination
            // column name, so each output mapping must have a DestinationColumn.
            foreach (var columnMapping in context.OutputMappings)
            {
                context.InsertedOutputColumns.Add(new ColumnMapping2
                {
                    DestinationColumn = columnMapping.DestinationColumn,
                    Name = columnMapping.DestinationColumn.Name,
                    DestinationName = BulkWriter.QualifyName(columnMapping.DestinationColumn.Name),
                    Direction = ColumnMappingDirectionType.None,
                    StagingName = BulkWriter.QualifyName(columnMapping.DestinationColumn.Name + "_zzzinserted"),
                    IsPrimaryKey = columnMapping.IsPrimaryKey
                });
            }
        }
    }

    /// <summary>
    /// Builds StagingColumns in a fixed order: inputs, then primary keys, then delete-key
    /// expression columns, then formula mappings. Because ResolveColumnMappings puts an Input key
    /// mapping into both InputMappings and FormulaMappings, that mapping is appended here twice.
    /// </summary>
    private void BuildMergeColumnList()
    {
        foreach (var columnMapping in context.InputMappings)
        {
            context.StagingColumns.Add(columnMapping);
        }

        foreach (var columnMapping in context.PrimaryKeyMappings)
        {
            // PrimaryKeyMappings entries are skipped only when the same reference is already present.
            if (!context.StagingColumns.Contains(columnMapping))
            {
                context.StagingColumns.Add(columnMapping);
            }
        }

        // Reading DestinationColumn.Name on each candidate and on each existing entry requires all
        // of them to have a DestinationColumn.
        foreach (var columnMapping in context.SynchronizeDeleteKeyExpressionColumns)
        {
            if (!context.StagingColumns.Contains(columnMapping))
            {
                // SynchronizeDeleteKeyExpressionColumns entries are also skipped when any column with the same DestinationColumn.Name is already
                // present, so a second mapping of one column is dropped.
                if (!context.StagingColumns.Any(p => p.DestinationColumn.Name == columnMapping.DestinationColumn.Name))
                {
                    context.StagingColumns.Add(columnMapping);
                }
            }
        }

        // FormulaMappings entries are appended without a duplicate check.
        foreach (var columnMapping in context.FormulaMappings)
        {
            context.StagingColumns.Add(columnMapping);
        }
    }

    /// <summary>
    /// Fills DeleteKeyColumns from PrimaryKeyColumns plus extra columns, so BuildStagingColumns has
    /// to run first for the keys to be included. When neither branch applies, DeleteKeyColumns is
    /// left as it was.
    /// </summary>
    private void BuildColumnSelection()
    {
        if (context.DeleteMatchedAndConditionExpressionColumns.Count > 0 || context.DeleteMatchedAndOneNotConditionExpressionColumns.Count > 0 || context.FormulaMappings.Count > 0)
        {
            // DeleteKeyColumns starts as a copy of PrimaryKeyColumns at call time, so columns added to PrimaryKeyColumns afterwards do not
            // appear in DeleteKeyColumns.
            context.DeleteKeyColumns = new List<ColumnMapping2>(context.PrimaryKeyColumns);

            // Reference checks keep each mapping once even if it is in several of the three source
            // lists. For example, a formula key mapping already copied from PrimaryKeyColumns is
            // not added again.
            foreach (var columnMapping in context.DeleteMatchedAndConditionExpressionColumns)
            {
                if (!context.DeleteKeyColumns.Contains(columnMapping))
                {
                    context.DeleteKeyColumns.Add(columnMapping);
                }
            }

            foreach (var columnMapping in context.DeleteMatchedAndOneNotConditionExpressionColumns)
            {
                if (!context.DeleteKeyColumns.Contains(columnMapping))
                {
                    context.DeleteKeyColumns.Add(columnMapping);
                }
            }

            foreach (var columnMapping in context.FormulaMappings)
            {
                if (!context.DeleteKeyColumns.Contains(columnMapping))
                {
                    context.DeleteKeyColumns.Add(columnMapping);
                }
            }
        }
        else if (!string.IsNullOrEmpty(DeleteMatchedAndFormula) ||
                 !string.IsNullOrEmpty(DeleteStagingTableFilterFormula) ||
                 !string.IsNullOrEmpty(DeletePrimaryKeyAndFormula))
        {
            context.DeleteKeyColumns = new List<ColumnMapping2>(context.PrimaryKeyColumns);
            foreach (var columnMapping in context.InputMappings)
            {
                if (!context.DeleteKeyColumns.Contains(columnMapping))
                {
                    context.DeleteKeyColumns.Add(columnMapping);
                }
            }
        }
    }

    /// <summary>
    /// Fills PrimaryKeyColumns with declared primary keys first, then custom keys from KeyMappings,
    /// keeping that order.
    /// </summary>
    private void BuildStagingColumns()
    {
        foreach (var columnMapping in context.PrimaryKeyMappings)
        {
            context.PrimaryKeyColumns.Add(columnMapping);
        }

        // A declared primary key that the key resolution also found is listed once.
        foreach (var columnMapping in context.KeyMappings)
        {
            if (!context.PrimaryKeyColumns.Contains(columnMapping))
                context.PrimaryKeyColumns.Add(columnMapping);
        }
    }

    /// <summary>
    /// Does nothing unless AutoTruncate is explicitly true; null and false both leave the mappings
    /// untouched. A mapping without an Accessor or a DestinationColumn gets only the HasMaxLength
    /// flag.
    /// </summary>
    private void ApplyAutoTruncate()
    {
        if (AutoTruncate.HasValue)
        {
            if (AutoTruncate.Value)
            {
                foreach (var columnMapping1 in context.InputMappings)
                {
                    // HasMaxLength is set on every InputMappings mapping, even one whose type gets no truncation
                    // length below.
                    columnMapping1.HasMaxLength = true;
                    if (columnMapping1.Accessor != null && columnMapping1.DestinationColumn != null)
                    {
                        // On PostgreSql, DbType is an object. A length is copied only when Size is
                        // non-zero and DbType is a boxed int equal to one of the two values
                        // tested.
                        if (Provider == ProviderType.PostgreSql)
                        {
                            var dbType = columnMapping1.DestinationColumn.DbType;
                            if (columnMapping1.DestinationColumn.Size != 0)
                            {
                                if (dbType is int i && (i == 6 || i == 19))
                                {
                                    columnMapping1.Accessor.HasLength = true;
                                    columnMapping1.Accessor.MaxLength = columnMapping1.DestinationColumn.Size;
                                }
                            }

                            // A sized column whose DbType is null would otherwise go untruncated
                            // without notice, so this throws unless UnsafeMode is set.
                            if (dbType == null && columnMapping1.DestinationColumn.Size > 0 && !UnsafeMode)
                            {
                                // not supported
                                throw new Exception("Oops! The option 'AutoTruncate = true' has been enabled but " +
                                                    "a column with a size and no 'DbType' has been found. " +
                                                    "You can use the 'UnsafeMode = true' option to skip this error. " +
                                                    ExceptionMessage.ContactUsForMoreInformation());
                            }
                        }
                        else
                        {
                            // On other providers, only NChar, Char, NVarChar and VarChar columns
                            // fall through to the length assignment; the nested checks reach
                            // continue for every other type. For example, an NVarChar column of
                            // Size 50 gets MaxLength 50.
                            var sd = (System.Data.SqlDbType)columnMapping1.DestinationColumn.DbType;
                            if (sd != System.Data.SqlDbType.NChar)
                            {
                                if (sd != System.Data.SqlDbType.Char)
                                {
                                    if (sd != System.Data.SqlDbType.NVarChar)
                                    {
                                        if (sd != System.Data.SqlDbType.VarChar)
                                        {
                                            continue;
                                        }
                                    }
                                }
                            }

                            columnMapping1.Accessor.HasLength = true;
                            columnMapping1.Accessor.MaxLength = columnMapping1.DestinationColumn.Size;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns on null default-value resolution when it is set for the whole operation or for any
    /// single mapping. This reads the operation's own ColumnMappings rather than
    /// context.ColumnMappings, so that list must not be null when the operation-level setting is
    /// not Null.
    /// </summary>
    private void ResolveDefaultValueFlag()
    {
        bool isNullResolution = DefaultValueResolution == DefaultValueResolutionType.Null;
        if (!isNullResolution)
        {
            isNullResolution = ColumnMappings!.Any(p => p.DefaultValueResolution == DefaultValueResolutionType.Null);
        }

        context.UseNullDefaultValueResolution = isNullResolution;
    }

    /// <summary>
    /// Fills UpdateColumns from InputMappings in order. For example, a non-identity primary key is
    /// included only when AllowUpdatePrimaryKeys is true.
    /// </summary>
    private void CollectIdentityInsertColumns()
    {
        foreach (var columnMapping in context.InputMappings)
        {
            // Primary keys are left out unless AllowUpdatePrimaryKeys is set. Identity columns and IsIdentity mappings
            // are always left out.
            if (columnMapping.IsPrimaryKey && !AllowUpdatePrimaryKeys)
            {
                continue;
            }

            if (!columnMapping.DestinationColumn.IsIdentity && !columnMapping.IsIdentity)
            {
                context.UpdateColumns.Add(columnMapping);
            }
        }
    }

    /// <summary>
    /// Null and empty lists both count as absent, so callers can test one condition instead of two.
    /// </summary>
    private bool HasCoalesceDestinationNames()
    {
        return CoalesceDestinationOnSynchronizeUpdateNames != null &&
               CoalesceDestinationOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasCoalesceNames()
    {
        return CoalesceOnSynchronizeUpdateNames != null && CoalesceOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasIgnoreColumnOutputNames()
    {
        return IgnoreColumnOutputNames != null && IgnoreColumnOutputNames.Count > 0;
    }

    /// <summary>
    /// For each staging-table formula name, either reuses the existing mappings whose escaped
    /// destination name matches or creates an Input mapping from the matching destination column.
    /// New mappings are added to ColumnMappings and FormulaMappings but not to InputMappings.
    /// HasColumnStagingTableFormulaNames tests this same list for null or empty.
    /// </summary>
    private void ResolveColumnInputExpressions()
    {
        try
        {
            foreach (string str in ColumnStagingTableFormulaNames!)
            {
                // Names are compared with DestinationName, the escaped name, not with the plain column name.
                if (!context.ColumnMappings.Any(p => p.DestinationName == str))
                {
                    string strname = str;
                    // The PropertyToColumnNames lookup changes only the name used to find the column. Accessor is still
                    // built from the original str.
                    if (PropertyToColumnNames is not null)
                    {
                        if (PropertyToColumnNames.ContainsKey(strname))
                        {
                            strname = PropertyToColumnNames[strname];
                        }
                    }

                    try
                    {
                        // The lookup uses the destination case-sensitivity setting and may retry
                        // ignoring case when AllowIgnoreCaseFallback permits.
                        var column = FindColumn(strname, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
                        var mapping = new ColumnMapping2
                        {
                            Accessor = context.Source.CreateAccessor(str),
                            DestinationColumn = column,
                            Direction = ColumnMappingDirectionType.Input
                        };

                        // All names come from the found column, and StagingName equals the escaped
                        // DestinationName.
                        mapping.Name = mapping.DestinationColumn.Name;
                        mapping.DestinationName = mapping.DestinationColumn.EscapedName;
                        mapping.StagingName = mapping.DestinationName;
                        mapping.ColumnNameSource = mapping.DestinationColumn.hnx;

                        // After a PropertyToColumnNames rename, the found column may already be
                        // mapped under another string. Then nothing is added, not even to
                        // FormulaMappings.
                        if (!context.ColumnMappings.Any(p => p.DestinationName == mapping.DestinationName))
                        {
                            context.ColumnMappings.Add(mapping);
                            context.FormulaMappings.Add(mapping);
                        }
                    }
                    catch
                    {
                        // When ThrowOnError is true the failing name is skipped. Otherwise the
                        // error is rethrown, and the outer catch wraps it.
                        if (ThrowOnError)
                        {
                            continue;
                        }

                        throw;
                    }
                }
                else
                {
                    // Every existing mapping with that escaped name is added to FormulaMappings, not just the
                    // first one.
                    foreach (var columnMapping in context.ColumnMappings.Where(p => p.DestinationName == str))
                    {
                        context.FormulaMappings.Add(columnMapping);
                    }
                }
            }
        }
        catch (Exception exc)
        {
            // Any failure, including a rethrown lookup error, reaches callers as a plain Exception
            // with the original as InnerException. Mappings added for earlier names stay in place.
            throw new Exception("An error occured while resolving ColumnInput expression or name. " +
                                "See the inner exception for details.", exc);
        }
    }

    private bool HasColumnStagingTableFormulaNames()
    {
        return ColumnStagingTableFormulaNames != null && ColumnStagingTableFormulaNames.Count > 0;
    }
}
