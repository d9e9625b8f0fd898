/*
 * Builds the column lists that a bulk operation keeps on its shared Context. ResolveColumnMappings
 * gathers the user mappings into one list, and ClassifyColumnMappings wraps each one and sorts it
 * into independent lists by source, destination, direction, audit mode and case rule.
 * CollectIdentityColumns then derives the insert column sets from the input columns.
 * BuildDeleteColumns and BuildInsertColumns combine those sets into the audit output lists for
 * deleted and inserted values. Each step reads lists that an earlier step fills, so they run in
 * that order. AddIndexColumns adds one provider-specific extra column to the temporary table
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        #region ResolveColumnMapping
        /// <summary>
        /// Appends exactly one column to Context.TemporaryTableColumns, so each call adds another.
        /// The Oracle family gets an upper-case, double-quoted NUMBER(38) column. The SQL Server
        /// family gets a bracketed INT NOT NULL column, and every other provider gets a bracketed
        /// column declared as plain int.
        /// </summary>
        private void AddIndexColumns()
        {
            // Six Oracle-related provider values share this branch. Only OracleDevArt gets DbType
            // 19, and the other five get 107.
            if (Provider == ProviderType.Oracle
                || Provider == ProviderType.OracleManaged
                || Provider == ProviderType.OracleDevArt
                || Provider == ProviderType.HibernatingRhinosAppenderOracle
                || Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt
                || Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                )
            {
                // Only this branch sets PropertyName on the mapping and Name on the Column. The
                // other two branches leave both unset.
                ColumnMapping2 columnMappingInfoIndex = new ColumnMapping2
                {
                    Name = "ZZZ_INDEX",
                    StagingName = "ZZZ_INDEX",
                    EscapedName = "\"ZZZ_INDEX\"",
                    PropertyName = "ZZZ_INDEX",
                    Column = new Column
                    {
                        PropertyName = "ZZZ_INDEX",
                        Name = "ZZZ_INDEX",
                        TypeDeclaration = "NUMBER(38)",
                        DbType = Provider == ProviderType.OracleDevArt ? 19 : 107
                    },
                    IncludeInAll = true
                };
                Context.TemporaryTableColumns.Add(columnMappingInfoIndex);
            }
            else if (Provider is ProviderType.SqlServer or ProviderType.GlimpseSqlServer or ProviderType.HibernatingRhinosAppenderSqlServer or ProviderType.MiniProfilerSqlServer)
            {
                // DbType takes an object because across the branches it holds either a SqlDbType
                // value or a plain integer.
                object dataType = System.Data.SqlDbType.Int;

                ColumnMapping2 columnMappingInfoIndex = new ColumnMapping2
                {
                    Name = "ZZZ_Index",
                    StagingName = "ZZZ_Index",
                    EscapedName = "[ZZZ_Index]",
                    Column = new Column
                    {
                        PropertyName = "ZZZ_Index",
                        TypeDeclaration = "[INT] NOT NULL",
                        DbType = dataType
                    },
                    IncludeInAll = true
                };
                Context.TemporaryTableColumns.Add(columnMappingInfoIndex);
            }
            else
            {
                // Starts from SqlDbType.Int. Only PostgreSql and PostgreSqlDevArt replace it with
                // a plain integer, and any other provider keeps the enum value with square-bracket
                // escaping.
                object dataType = System.Data.SqlDbType.Int;

                if (Provider == ProviderType.PostgreSql)
                {
                    dataType = 9;
                }

                else if (Provider == ProviderType.PostgreSqlDevArt)
                {
                    dataType = 23;
                }

                ColumnMapping2 columnMappingInfoIndex = new ColumnMapping2
                {
                    Name = "ZZZ_Index",
                    StagingName = "ZZZ_Index",
                    EscapedName = "[ZZZ_Index]",
                    Column = new Column
                    {
                        PropertyName = "ZZZ_Index",
                        TypeDeclaration = "int",
                        DbType = dataType
                    },
                    IncludeInAll = true
                };

                // Only PostgreSql, and not PostgreSqlDevArt, also sets NpgsqlDbType, to the same
                // value used for DbType.
                if (Provider == ProviderType.PostgreSql)
                {
                    columnMappingInfoIndex.Column.NpgsqlDbType = 9;
                }

                Context.TemporaryTableColumns.Add(columnMappingInfoIndex);
            }
        }

        /// <summary>
        /// Create manual Column Mapping from user defined column mapping and properties
        /// </summary>
        private void ResolveColumnMappings()
        {
            // The flag-and-rethrow pattern wraps any failure in one generic exception that carries
            // the original as its inner exception. Mappings added before the failure stay in
            // ColumnMappingUserDefined.
            bool isSuccess = false;
            Exception innerException = null;

            try
            {
                // Sources are appended in a fixed order, and null sources are skipped. This order
                // becomes the order of AllColumns and of every list ClassifyColumnMappings fills.
                if (ColumnMappings != null) Context.ColumnMappingUserDefined.AddRange(ColumnMappings);
                // Cast throws an InvalidCastException if an element is not a ColumnMapping, and
                // the catch below wraps that exception.
                if (objectSources != null) Context.ColumnMappingUserDefined.AddRange(objectSources.Cast<ColumnMapping>());
                if (basicMappings != null) Context.ColumnMappingUserDefined.AddRange(basicMappings.Select(x => x.mapping));
                // Each source mapping is copied through the ColumnMapping constructor, and the
                // copy, not the original, is forced to be a primary key.
                if (sourceMappings != null) Context.ColumnMappingUserDefined.AddRange(sourceMappings.Select(x => new ColumnMapping(x) { IsPrimaryKey = true }));
                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", innerException);
        }

        /// <summary>
        /// Throws when an input column reports that its default value could not be read
        /// (DefaultValueError) or could not be determined (DefaultValueUnresolved). With the Null
        /// setting, any flagged input column fails. Otherwise only flagged columns that also carry
        /// DefaultValueSql fail. The error flag is checked before the unresolved flag, so a column
        /// with both flags gets the permission message. The check reads Column on every input
        /// column, so each one needs a Column by now.
        /// </summary>
        private void CheckDefaultValueResolution()
        {
            if (DefaultValueResolution == DefaultValueResolutionType.Null)
            {
                if (Context.InputColumns.Any(x => x.Column.DefaultValueError))
                {
                    throw new Exception("Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
                }
            }

            // This check runs whatever the setting is, but only for columns with DefaultValueSql.
            // Under the Null setting the check above has already covered these columns.
            if (Context.InputColumns.Any(x => x.Column.DefaultValueSql != null && x.Column.DefaultValueError) == true)
            {
                throw new Exception("Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
            }

            if (DefaultValueResolution == DefaultValueResolutionType.Null)
            {
                if (Context.InputColumns.Any(x => x.Column.DefaultValueUnresolved))
                {
                    throw new Exception("Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
                }
            }

            if (Context.InputColumns.Any(x => x.Column.DefaultValueSql != null && x.Column.DefaultValueUnresolved))
            {
                throw new Exception("Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
            }
        }

        /// <summary>
        /// Every input column goes into InsertColumnsWithIdentity, whatever its flags.
        /// InsertColumns gets only columns that are neither identity nor IgnoreOnInsert. Example:
        /// with inputs A (plain), B (identity) and C (IgnoreOnInsert), InsertColumns is {A} and
        /// InsertColumnsWithIdentity is {A, B, C}. It reads the IgnoreOnInsert value that
        /// ClassifyColumnMappings sets, so it runs after that method.
        /// </summary>
        private void CollectIdentityColumns()
        {
            foreach (var columnMappingInfo in Context.InputColumns)
            {
                if (!columnMappingInfo.Column.IsIdentity)
                {
                    if (!columnMappingInfo.IgnoreOnInsert)
                    {
                        Context.InsertColumns.Add(columnMappingInfo);
                    }
                }

                Context.InsertColumnsWithIdentity.Add(columnMappingInfo);
            }
        }

        /// <summary>
        /// Wraps each user mapping in a ColumnMapping2 that copies the direction, key, optional
        /// flag and default SQL, and adds it to AllColumns. The wrapper then goes into several
        /// lists that are chosen independently, so one wrapper can sit in many lists. These lists
        /// are not deduplicated here. The audit builders apply Distinct over Column when they
        /// combine them.
        /// </summary>
        private void ClassifyColumnMappings()
        {
            ColumnMapping2 columnMappingInfo = null;
            bool isSuccess = false;
            Exception innerException = null;

            try
            {
                foreach (var columnMapping in Context.ColumnMappingUserDefined)
                {
                    columnMappingInfo = new ColumnMapping2
                    {
                        Mapping = columnMapping,
                        Direction = columnMapping.Direction,
                        IsPrimaryKey = columnMapping.IsPrimaryKey,
                        IsOptional = columnMapping.IsOptional,
                        DefaultValueSql = columnMapping.DefaultValueSql,
                    };
                    Context.AllColumns.Add(columnMappingInfo);

                    // HasFormula raises the context flag for any direction. An Input-direction
                    // formula mapping also goes into OutputColumns unless it is ExcludeFromOutput.
                    if (columnMapping.HasFormula)
                    {
                        Context.HasFormulaColumns = true;
                        Context.FormulaColumns.Add(columnMappingInfo);
                        if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            Context.FormulaColumns.Add(columnMappingInfo);
                            if (!columnMapping.ExcludeFromOutput)
                            {
                                Context.OutputColumns.Add(columnMappingInfo);
                            }
                        }
                    }

                    // Only the first matching source kind is used: a member name wins over an
                    // ordinal (-1 means none), then an expression, then a constant value, then a
                    // value factory.
                    if (!string.IsNullOrEmpty(columnMapping.SourceName))
                    {
                        Context.SourceNameMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.SourceOrdinal != -1)
                    {
                        Context.SourceOrdinalMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.SourceExpression != null)
                    {
                        Context.SourceExpressionMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.Constant != null)
                    {
                        Context.ConstantValueMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.ValueFactory != null)
                    {
                        Context.ValueFactoryMappings.Add(columnMappingInfo);
                    }

                    // Same priority rule for the destination column, with -1 again meaning no
                    // ordinal.
                    if (!string.IsNullOrEmpty(columnMapping.DestinationName))
                    {
                        Context.DestinationNameMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.DestinationOrdinal != -1)
                    {
                        Context.DestinationOrdinalMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.DestinationExpression != null)
                    {
                        Context.DestinationExpressionMappings.Add(columnMappingInfo);
                    }

                    // Include and Exclude are exclusive for one mapping, and any other audit value
                    // puts the mapping in neither list. AuditExcludeMappings is later matched
                    // against columns by their Column, not by the mapping itself.
                    if (columnMapping.Audit == ColumnMappingAuditModeType.Exclude)
                    {
                        Context.AuditExcludeMappings.Add(columnMappingInfo);
                    }
                    else if (columnMapping.Audit == ColumnMappingAuditModeType.Include)
                    {
                        Context.AuditColumns.Add(columnMappingInfo);
                    }

                    // InputOutput feeds both the input and output lists, and FormulaOutput feeds
                    // both the formula and output lists. Any other direction, such as None, adds
                    // nothing here, so such a mapping is never checked for defaults and never
                    // inserted.
                    if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                    {
                        Context.InputColumns.Add(columnMappingInfo);
                    }
                    else if (columnMapping.Direction == ColumnMappingDirectionType.Output)
                    {
                        Context.OutputColumns.Add(columnMappingInfo);
                    }
                    else if (columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                    {
                        Context.InputColumns.Add(columnMappingInfo);
                        Context.OutputColumns.Add(columnMappingInfo);
                    }
                    else if (columnMapping.Direction == ColumnMappingDirectionType.Formula)
                    {
                        Context.FormulaColumns.Add(columnMappingInfo);
                    }
                    else if (columnMapping.Direction == ColumnMappingDirectionType.FormulaOutput)
                    {
                        Context.FormulaColumns.Add(columnMappingInfo);
                        Context.OutputColumns.Add(columnMappingInfo);
                    }

                    // IsOutput copies the flag and adds the wrapper to OutputColumns whatever its
                    // Direction is.
                    if (columnMapping.IsOutput)
                    {
                        columnMappingInfo.IsOutput = true;
                    }

                    if (columnMapping.IsIdentityColumn)
                    {
                        columnMappingInfo.IsIdentityColumn = true;
                    }

                    if (columnMapping.IsOutput)
                    {
                        Context.OutputColumns.Add(columnMappingInfo);
                    }

                    if (columnMapping.IgnoreOnInsert)
                    {
                        columnMappingInfo.IgnoreOnInsert = true;
                    }

                    // An explicit case setting overrides the context defaults. Sensitive makes
                    // both sides case-sensitive. DestinationInsensitive leaves the source
                    // sensitive and the destination insensitive, and SourceInsensitive is the reverse.
                    // Any other non-default value makes both sides insensitive.
                    bool caseSensitiveDestination = Context.IsDestinationCaseSensitive;
                    bool caseSensitiveSource = Context.IsSourceCaseSensitive;

                    // Example: with context destination true and source false, a Default mapping
                    // keeps true and false. A Sensitive mapping gets true and true instead.
                    if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.Default)
                    {
                        caseSensitiveDestination = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive
                                || columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
                        caseSensitiveSource = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive
                                || columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
                    }
                    columnMappingInfo.CaseSensitiveDestination = caseSensitiveDestination;
                    columnMappingInfo.CaseSensitiveSource = caseSensitiveSource;

                    // Each wrapper lands in exactly one destination case list and exactly one
                    // source case list.
                    if (caseSensitiveDestination)
                    {
                        Context.DestinationCaseSensitiveMappings.Add(columnMappingInfo);
                    }
                    else
                    {
                        Context.DestinationCaseInsensitiveMappings.Add(columnMappingInfo);
                    }

                    if (caseSensitiveSource)
                    {
                        Context.SourceCaseSensitiveMappings.Add(columnMappingInfo);
                    }
                    else
                    {
                        Context.SourceCaseInsensitiveMappings.Add(columnMappingInfo);
                    }
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", innerException);
        }

        /// <summary>
        /// The audit filters of BuildDeleteColumns and BuildInsertColumns: a column is audited
        /// unless its mapping excludes it, and an insert or update column only when the current
        /// action sends it.
        /// </summary>
        private bool IsDeleteAuditColumn(ColumnMapping2 column) => IsAudited(column);

        private bool IsDeleteAuditInsertColumn(ColumnMapping2 column) => IsAudited(column) && !IsIgnoredOnInsert(column);

        private bool IsDeleteAuditUpdateColumn(ColumnMapping2 column) => IsAudited(column) && !IsIgnoredOnUpdate(column);

        private bool IsInsertAuditColumn(ColumnMapping2 column) => IsAudited(column);

        private bool IsInsertAuditInsertColumn(ColumnMapping2 column) => IsAudited(column) && !IsIgnoredOnInsert(column);

        private bool IsInsertAuditUpdateColumn(ColumnMapping2 column) => IsAudited(column) && !IsIgnoredOnUpdate(column);

        /// <summary>
        /// A wrapper with no user mapping counts as audited, and so does any mapping whose audit
        /// mode is not Exclude.
        /// </summary>
        private static bool IsAudited(ColumnMapping2 column) => column.Mapping == null || column.Mapping.Audit != ColumnMappingAuditModeType.Exclude;

        /// <summary>
        /// Picks the ignore flag that fits the current action. Merge and Synchronize use their own
        /// flags, and every other action uses IgnoreOnInsert. Example: under Merge, a column with
        /// IgnoreOnInsert true but IgnoreOnMergeInsert false is not ignored.
        /// </summary>
        private bool IsIgnoredOnInsert(ColumnMapping2 column)
        {
            return ActionType == BulkOperationActionType.Merge ? column.IgnoreOnMergeInsert
                : ActionType == BulkOperationActionType.Synchronize ? column.IgnoreOnSynchronizeInsert
                : column.IgnoreOnInsert;
        }

        /// <summary>
        /// Uses the same action-based choice as IsIgnoredOnInsert, but with the update-side flags.
        /// </summary>
        private bool IsIgnoredOnUpdate(ColumnMapping2 column)
        {
            return ActionType == BulkOperationActionType.Merge ? column.IgnoreOnMergeUpdate
                : ActionType == BulkOperationActionType.Synchronize ? column.IgnoreOnSynchronizeUpdate
                : column.IgnoreOnUpdate;
        }

        /// <summary>
        /// Fills OutputDeletedColumns with one entry per chosen column, staged under the quoted
        /// column name plus "_zzzdeleted". IncludeAll takes every schema column, IncludeInputAndKey
        /// takes the columns the action sends plus the outputs, and any other case takes
        /// AuditColumns. That last branch also runs when UseAudit is false.
        /// </summary>
        private void BuildDeleteColumns()
        {
            if (UseAudit && AuditMode == AuditModeType.IncludeAll)
            {
                foreach (var columnInfo in Context.InformationSchemaTable.Columns)
                {
                    // A schema column is skipped when any excluded mapping's Column equals it.
                    if (Context.AuditExcludeMappings.Exists(x => x.Column == columnInfo))
                    {
                        continue;
                    }

                    Context.OutputDeletedColumns.Add(new ColumnMapping2
                    {
                        Column = columnInfo,
                        Name = columnInfo.Name,
                        EscapedName = columnInfo.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnInfo.Name + "_zzzdeleted"),
                        PropertyName = columnInfo.PropertyName
                    });
                }
            }
            else if (UseAudit && AuditMode == AuditModeType.IncludeInputAndKey)
            {
                List<ColumnMapping2> columnMappingInfos = new List<ColumnMapping2>();

                // With keep-identity on for the current action, every audited column in
                // InsertColumnsWithIdentity is used, and ignore-on-insert flags are not checked.
                // Example: Merge without keep identity takes InsertColumns minus excluded and
                // IgnoreOnMergeInsert columns, then adds UpdateColumns minus excluded and
                // IgnoreOnMergeUpdate columns, then the outputs. For Update alone the list starts
                // empty.
                if ((ActionType == BulkOperationActionType.Merge && MergeKeepIdentity)
                    || (ActionType == BulkOperationActionType.Synchronize && SynchronizeKeepIdentity)
                    || (ActionType == BulkOperationActionType.Insert && InsertKeepIdentity))
                {
                    columnMappingInfos = Context.InsertColumnsWithIdentity.Where(IsDeleteAuditColumn).ToList();
                }
                else if (ActionType == BulkOperationActionType.Insert || ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize)
                {
                    columnMappingInfos = Context.InsertColumns.Where(IsDeleteAuditInsertColumn).ToList();
                }

                if (ActionType == BulkOperationActionType.Update || ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize)
                {
                    columnMappingInfos.AddRange(Context.UpdateColumns.Where(IsDeleteAuditUpdateColumn).ToList());
                }

                // OutputColumns is added for every action, so an action outside the ones above,
                // such as a delete, audits only its output columns.
                columnMappingInfos.AddRange(Context.OutputColumns);

                // Distinct over Column gives one entry per column, even when that column appears
                // as an insert, update and output column. Name and the other fields come from the
                // Column, not from the mapping.
                foreach (var columnInfo in columnMappingInfos.Select(x => x.Column).Distinct())
                {
                    if (Context.AuditExcludeMappings.Exists(x => x.Column == columnInfo))
                    {
                        continue;
                    }

                    Context.OutputDeletedColumns.Add(new ColumnMapping2
                    {
                        Column = columnInfo,
                        Name = columnInfo.Name,
                        EscapedName = columnInfo.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnInfo.Name + "_zzzdeleted"),
                        PropertyName = columnInfo.PropertyName
                    });
                }
            }
            else
            {
                // This branch takes Name and EscapedName from the mapping but builds the staging
                // name from Column.Name. It skips the exclusion check and does not deduplicate, so
                // two Include mappings on one Column give two entries.
                foreach (var columnMappingInfo in Context.AuditColumns)
                {
                    Context.OutputDeletedColumns.Add(new ColumnMapping2
                    {
                        Column = columnMappingInfo.Column,
                        Name = columnMappingInfo.Name,
                        EscapedName = columnMappingInfo.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnMappingInfo.Column.Name + "_zzzdeleted"),
                        PropertyName = columnMappingInfo.PropertyName
                    });
                }
            }
        }

        /// <summary>
        /// Mirrors BuildDeleteColumns into OutputInsertedColumns with the "_zzzinserted" suffix. It
        /// copies IsPrimaryKey but not PropertyName. A UseAudit case with any other mode groups the
        /// audit and output columns by name. Without audit it mirrors only OutputColumns.
        /// </summary>
        private void BuildInsertColumns()
        {
            if (UseAudit && AuditMode == AuditModeType.IncludeAll)
            {
                foreach (var columnInfo in Context.InformationSchemaTable.Columns)
                {
                    if (Context.AuditExcludeMappings.Exists(x => x.Column == columnInfo))
                    {
                        continue;
                    }

                    Context.OutputInsertedColumns.Add(new ColumnMapping2
                    {
                        Column = columnInfo,
                        Name = columnInfo.Name,
                        EscapedName = columnInfo.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnInfo.Name + "_zzzinserted"),
                        IsPrimaryKey = columnInfo.IsPrimaryKey
                    });
                }
            }
            else if (UseAudit && AuditMode == AuditModeType.IncludeInputAndKey)
            {
                List<ColumnMapping2> columnMappingInfos = new List<ColumnMapping2>();

                if ((ActionType == BulkOperationActionType.Merge && MergeKeepIdentity)
                    || (ActionType == BulkOperationActionType.Synchronize && SynchronizeKeepIdentity)
                    || (ActionType == BulkOperationActionType.Insert && InsertKeepIdentity))
                {
                    // Uses the same keep-identity rule as the delete side, with this method's
                    // filters applied to the same lists.
                    columnMappingInfos = Context.InsertColumnsWithIdentity.Where(IsInsertAuditColumn).ToList();
                }
                else if (ActionType == BulkOperationActionType.Insert || ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize)
                {
                    columnMappingInfos = Context.InsertColumns.Where(IsInsertAuditInsertColumn).ToList();
                }

                if (ActionType == BulkOperationActionType.Update || ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize)
                {
                    columnMappingInfos.AddRange(Context.UpdateColumns.Where(IsInsertAuditUpdateColumn).ToList());
                }

                columnMappingInfos.AddRange(Context.OutputColumns);

                // Distinct over Column gives one inserted entry per column, taken from the schema
                // Column, including its IsPrimaryKey.
                foreach (var columnInfo in columnMappingInfos.Union(Context.OutputColumns).Select(x => x.Column).Distinct().ToList())
                {
                    if (Context.AuditExcludeMappings.Exists(x => x.Column == columnInfo))
                    {
                        continue;
                    }

                    Context.OutputInsertedColumns.Add(new ColumnMapping2
                    {
                        Column = columnInfo,
                        Name = columnInfo.Name,
                        EscapedName = columnInfo.EscapedName,
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnInfo.Name + "_zzzinserted"),
                        IsPrimaryKey = columnInfo.IsPrimaryKey
                    });
                }
            }
            else if (UseAudit)
            {
                // Union removes repeated wrapper objects, and the loop below then keeps one entry
                // per Column.Name. Example: if an audit mapping and an output mapping both point
                // to a column named Price, one entry is built from the first mapping's Column. Its
                // escaped name is rebuilt by quoting that name.
                List<ColumnMapping2> columnMappingInfos = Context.AuditColumns.Union(Context.OutputColumns).Distinct().ToList();

                foreach (var columnName in columnMappingInfos.Select(x => x.Column.Name).Distinct().ToList())
                {
                    Context.OutputInsertedColumns.Add(new ColumnMapping2
                    {
                        Column = columnMappingInfos.First(x => x.Column.Name == columnName).Column,
                        Name = columnName,
                        EscapedName = Mapper.QuoteIdentifier(columnName),
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnName + "_zzzinserted")
                    });
                }
            }
            else
            {
                // Without audit, each output wrapper is mirrored once, with no deduplication. Here
                // IsPrimaryKey comes from the wrapper, not from the Column.
                foreach (var columnMappingInfo in Context.OutputColumns)
                {
                    Context.OutputInsertedColumns.Add(new ColumnMapping2
                    {
                        Column = columnMappingInfo.Column,
                        Name = columnMappingInfo.Column.Name,
                        EscapedName = Mapper.QuoteIdentifier(columnMappingInfo.Column.Name),
                        Direction = ColumnMappingDirectionType.None,
                        StagingName = Mapper.QuoteIdentifier(columnMappingInfo.Column.Name + "_zzzinserted"),
                        IsPrimaryKey = columnMappingInfo.IsPrimaryKey
                    });
                }
            }
        }
        #endregion
    }
}
