/*
 * Builds the column lists that the later steps of a bulk operation read, all kept in the shared
 * Context. ResolveColumnMappings goes through every ColumnMapping once. It wraps each one in a
 * single BulkColumnInfo and sorts it into many Context lists by concurrency flag, source kind,
 * destination kind, audit mode, direction and case-sensitivity. The remaining methods derive
 * further lists from those, so their order matters: FillUpdateColumns fills Fallbacks before
 * ResolveMatchingColumns copies it, and the audit builders read ComputedColumns, ForeignKeys and
 * Filters from the mapping pass. Failures while resolving mappings or staging formulas are
 * rethrown wrapped, with the original kept as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        #region Private

        /// <summary>
        /// Stops default-value work early when the needed schema information is missing. When
        /// DefaultValueResolution is Null, both checks cover every ParentTables entry; otherwise
        /// they cover only entries with UseDefault set. The view-definition right is tested first,
        /// so a column lacking both reports the permission message.
        /// </summary>
        private void ValidateDefaultValueAccess()
        {
            if ((this.DefaultValueResolution == DefaultValueResolutionType.Null && this.Context.ParentTables.Any(c => !c.SchemaColumn.RightToViewDefinition))
                || this.Context.ParentTables.Any(c => c.UseDefault && !c.SchemaColumn.RightToViewDefinition))
            {
                throw new Exception("Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
            }
            // Even with the right granted, a column whose HasResultForDefaultValueOption is false
            // leaves it unknown whether a default exists.
            if ((this.DefaultValueResolution == DefaultValueResolutionType.Null && this.Context.ParentTables.Any(c => !c.SchemaColumn.HasResultForDefaultValueOption))
                || this.Context.ParentTables.Any(c => c.UseDefault && !c.SchemaColumn.HasResultForDefaultValueOption))
            {
                throw new Exception("Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
            }
        }

        /// <summary>
        /// Every ParentTables entry goes to SortKeys, but only non-identity, non-ignored entries go
        /// to ChildTables, so SortKeys can be longer. SchemaColumn is read without a null check, so
        /// each entry must already have one.
        /// </summary>
        private void CollectInputColumns()
        {
            foreach (var m in this.Context.ParentTables)
            {
                if (!m.SchemaColumn.IsIdentity)
                {
                    if (!m.IsIgnored)
                    {
                        this.Context.ChildTables.Add(m);
                    }
                }
                this.Context.SortKeys.Add(m);
            }
        }

        /// <summary>
        /// Each mapping yields one BulkColumnInfo object shared by reference by every list it
        /// joins, so later flag changes, such as IsVersion below or IsAutoNumber in
        /// ApplyAutoTruncate, show in all of those lists.
        /// </summary>
        private void ResolveColumnMappings()
        {
            // ok turns true only after the whole loop finishes, so any exception falls through to
            // the single wrapped rethrow at the end.
            var ok = false;
            Exception ex = null;
            try
            {
                foreach (var m in this.Context.ColumnMappings)
                {
                    // Chunks receives every mapping. IsComputed copies the mapping's IsPrimaryKey,
                    // UseDefault its IsOptional, and DataType its DefaultValueSql.
                    var info = new BulkColumnInfo { Mapping = m, Direction = m.Direction, IsComputed = m.IsPrimaryKey, UseDefault = m.IsOptional, DataType = m.DefaultValueSql };
                    this.Context.Chunks.Add(info);

                    // A concurrency mapping marks the table resolved and joins Partitions; if it
                    // is Input it also joins Dependencies, and joins Filters unless flagged. The
                    // direction branch below still runs, so an Input concurrency mapping also ends
                    // up in ParentTables.
                    if (m.isConcurrencyColumn)
                    {
                        this.Context.IsTableResolved = true;
                        this.Context.Partitions.Add(info);
                        if (m.direction == ColumnMappingDirectionType.Input)
                        {
                            this.Context.Dependencies.Add(info);
                            if (!m.IsFlagged)
                            {
                                this.Context.Filters.Add(info);
                            }
                        }
                    }

                    // The source kind is the first match in the order name, ordinal (-1 means
                    // unset), expression, constant value, value factory. A mapping with none of
                    // them joins none of these five lists.
                    if (!string.IsNullOrEmpty(m.sourceName))
                    {
                        this.Context.Transforms.Add(info);
                    }
                    else if (m.sourceOrdinal != -1)
                    {
                        this.Context.Validations.Add(info);
                    }
                    else if (m.sourceExpression != null)
                    {
                        this.Context.Conversions.Add(info);
                    }
                    else if (m.sourceValue != null)
                    {
                        this.Context.Exclusions.Add(info);
                    }
                    else if (m.sourceValueFactory != null)
                    {
                        this.Context.Inclusions.Add(info);
                    }

                    // The destination kind follows the same first-match rule over name, ordinal
                    // and expression.
                    if (!string.IsNullOrEmpty(m.destinationName))
                    {
                        this.Context.Triggers.Add(info);
                    }
                    else if (m.destinationOrdinal != -1)
                    {
                        this.Context.DefaultValues.Add(info);
                    }
                    else if (m.destinationExpression != null)
                    {
                        this.Context.Indexes.Add(info);
                    }

                    // Exclude puts the mapping in ComputedColumns, which the IncludeAll audit
                    // builders use to skip its column. Include puts it in ForeignKeys, the
                    // per-mapping audit list those builders read otherwise.
                    if (m.auditMode == ColumnMappingAuditModeType.Exclude)
                    {
                        this.Context.ComputedColumns.Add(info);
                    }
                    else if (m.auditMode == ColumnMappingAuditModeType.Include)
                    {
                        this.Context.ForeignKeys.Add(info);
                    }

                    // Input joins ParentTables; Output joins Filters; InputOutput joins both;
                    // Formula joins Dependencies; FormulaOutput joins Dependencies and Filters.
                    // Any other direction joins none of them here.
                    if (m.direction == ColumnMappingDirectionType.Input)
                    {
                        this.Context.ParentTables.Add(info);
                    }
                    else if (m.direction == ColumnMappingDirectionType.Output)
                    {
                        this.Context.Filters.Add(info);
                    }
                    else if (m.direction == ColumnMappingDirectionType.InputOutput)
                    {
                        this.Context.ParentTables.Add(info);
                        this.Context.Filters.Add(info);
                    }
                    else if (m.direction == ColumnMappingDirectionType.Formula)
                    {
                        this.Context.Dependencies.Add(info);
                    }
                    else if (m.direction == ColumnMappingDirectionType.FormulaOutput)
                    {
                        this.Context.Dependencies.Add(info);
                        this.Context.Filters.Add(info);
                    }

                    if (m.coalesceOnMergeUpdate)
                    {
                        info.IsVersion = true;
                    }
                    if (m.coalesceDestinationOnMergeUpdate)
                    {
                        info.IsNaturalKey = true;
                    }
                    // Primary-key mappings are gathered in Warnings, which FillMergeColumns and
                    // FillUpdateColumns both read.
                    if (m.isPrimaryKey)
                    {
                        this.Context.Warnings.Add(info);
                    }
                    // Identity mappings are flagged IsIgnored, so CollectInputColumns and
                    // CollectNonIdentityColumns leave them out of their lists.
                    if (m.isIdentity)
                    {
                        info.IsIgnored = true;
                    }

                    // Both flags start from the context-wide ForceReload and UseIdentity values
                    // and are replaced only when the mapping sets its own CaseSensitive value.
                    bool isCaseSensitive = this.Context.ForceReload;
                    bool isCaseSensitiveQuoteDest = this.Context.UseIdentity;

                    if (m.CaseSensitive != ColumnMappingCaseSensitiveType.Inherit)
                    {
                        // Sensitive sets both flags true. DestinationInsensitive sets only
                        // isCaseSensitive, and SourceInsensitive sets only
                        // isCaseSensitiveQuoteDest. Any other non-Inherit value sets both flags
                        // false.
                        isCaseSensitive = m.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || m.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
                        isCaseSensitiveQuoteDest = m.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || m.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
                    }
                    info.IsNullableOverride = isCaseSensitive;
                    info.IsPrimaryKey = isCaseSensitiveQuoteDest;

                    // Each mapping lands in exactly one of Rewrites or Aliases, and in exactly one
                    // of CheckConstraints or UniqueKeys.
                    if (isCaseSensitive)
                    {
                        this.Context.Rewrites.Add(info);
                    }
                    else
                    {
                        this.Context.Aliases.Add(info);
                    }

                    if (isCaseSensitiveQuoteDest)
                    {
                        this.Context.CheckConstraints.Add(info);
                    }
                    else
                    {
                        this.Context.UniqueKeys.Add(info);
                    }
                }
                ok = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }
            // One message covers any mapping failure, while the inner exception carries the actual
            // cause.
            if (!ok)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Fills PrimaryKeys with direction-None entries whose SourceName is the quoted column name
        /// plus _zzzdeleted; for example, column Price gives QuoteName("Price_zzzdeleted").
        /// </summary>
        private void BuildDeletedColumns()
        {
            // When audit is on and the mode is IncludeAll, every target table column is
            // audited except those in ComputedColumns, which hold mappings whose audit mode is
            // Exclude. The early return skips the per-mapping path below.
            if (this.AuditEnabled && this.AuditModeSetting == AuditModeType.IncludeAll)
            {
                foreach (var i in this.Context.TargetTable.Columns)
                {
                    var column = i;
                    if (this.Context.ComputedColumns.Exists(x => x.SchemaColumn == column) == false)
                    {
                        this.Context.PrimaryKeys.Add(new BulkColumnInfo { SchemaColumn = column, DefaultExpression = column.Name, Collation = column.EscapedName, Direction = ColumnMappingDirectionType.None, SourceName = this.Compiler.QuoteName(column.Name + "_zzzdeleted"), TargetName = column.clrTypeName });
                    }
                }
                return;
            }

            // This path runs whether or not audit is enabled and adds one entry per ForeignKeys
            // mapping, copying its name fields.
            foreach (var j in this.Context.ForeignKeys)
            {
                this.Context.PrimaryKeys.Add(new BulkColumnInfo { SchemaColumn = j.SchemaColumn, DefaultExpression = j.DefaultExpression, Collation = j.Collation, Direction = ColumnMappingDirectionType.None, SourceName = this.Compiler.QuoteName(j.SchemaColumn.Name + "_zzzdeleted"), TargetName = j.TargetName });
            }
        }

        /// <summary>
        /// Fills Identities with the matching _zzzinserted entries in three cases. Audit with
        /// IncludeAll takes every target column not excluded. Other audit modes take ForeignKeys
        /// together with Filters. With audit off, only Filters is used. IsEncrypted comes from the
        /// column's IsPrimaryKey in the first case and from the mapping's IsComputed in the third,
        /// and is left unset in the second.
        /// </summary>
        private void BuildInsertedColumns()
        {
            if (this.AuditEnabled && this.AuditModeSetting == AuditModeType.IncludeAll)
            {
                foreach (var i in this.Context.TargetTable.Columns)
                {
                    var column = i;
                    if (this.Context.ComputedColumns.Exists(x => x.SchemaColumn == column) == false)
                    {
                        this.Context.Identities.Add(new BulkColumnInfo { SchemaColumn = column, DefaultExpression = column.Name, Collation = column.EscapedName, Direction = ColumnMappingDirectionType.None, SourceName = this.Compiler.QuoteName(column.Name + "_zzzinserted"), IsEncrypted = column.IsPrimaryKey });
                    }
                }
                return;
            }

            if (this.AuditEnabled)
            {
                // Union drops repeated mappings, and the names are then made distinct, so two
                // mappings on one column yield one entry built from the first match. For example,
                // ForeignKeys [A] and Filters [A, B] give entries for A and B only.
                var matchedOutputColumnPropertyList = this.Context.ForeignKeys.Union(this.Context.Filters).Distinct().ToList();
                foreach (var m in matchedOutputColumnPropertyList.Select(x => x.SchemaColumn.Name).Distinct().ToList())
                {
                    var name = m;
                    this.Context.Identities.Add(new BulkColumnInfo { SchemaColumn = matchedOutputColumnPropertyList.First(x => x.SchemaColumn.Name == name).SchemaColumn, DefaultExpression = name, Collation = this.Compiler.QuoteName(name), Direction = ColumnMappingDirectionType.None, SourceName = this.Compiler.QuoteName(name + "_zzzinserted") });
                }
            }
            else
            {
                foreach (var nameAudit in this.Context.Filters)
                {
                    this.Context.Identities.Add(new BulkColumnInfo { SchemaColumn = nameAudit.SchemaColumn, DefaultExpression = nameAudit.SchemaColumn.Name, Collation = this.Compiler.QuoteName(nameAudit.SchemaColumn.Name), Direction = ColumnMappingDirectionType.None, SourceName = this.Compiler.QuoteName(nameAudit.SchemaColumn.Name + "_zzzinserted"), IsEncrypted = nameAudit.IsComputed });
                }
            }
        }

        /// <summary>
        /// Overrides gets every ParentTables entry, then the primary-key mappings not already
        /// present. Dependencies entries are added without a Contains check, so one that is also in
        /// ParentTables appears twice.
        /// </summary>
        private void FillMergeColumns()
        {
            foreach (var m in this.Context.ParentTables)
            {
                this.Context.Overrides.Add(m);
            }

            // add the primary key.
            foreach (var m in this.Context.Warnings)
            {
                if (this.Context.Overrides.Contains(m) == false)
                {
                    this.Context.Overrides.Add(m);
                }
            }

            // add formula
            foreach (var m in this.Context.Dependencies)
            {
                this.Context.Overrides.Add(m);
            }
        }

        /// <summary>
        /// Sequences starts as a copy of Fallbacks, so FillUpdateColumns must run first. If
        /// Parameters, Commands or Dependencies hold anything, their entries are appended in that
        /// order, skipping duplicates. Otherwise ParentTables entries are appended, but only when
        /// at least one delete formula is set; when none applies, Sequences is not assigned at all.
        /// </summary>
        private void ResolveMatchingColumns()
        {
            if (this.Context.Parameters.Count > 0 || this.Context.Commands.Count > 0 || this.Context.Dependencies.Count > 0)
            {
                this.Context.Sequences = new List<BulkColumnInfo>(this.Context.Fallbacks);

                foreach (var m in this.Context.Parameters)
                {
                    if (this.Context.Sequences.Contains(m) == false)
                    {
                        this.Context.Sequences.Add(m);
                    }
                }

                foreach (var m in this.Context.Commands)
                {
                    if (this.Context.Sequences.Contains(m) == false)
                    {
                        this.Context.Sequences.Add(m);
                    }
                }

                foreach (var m in this.Context.Dependencies)
                {
                    if (this.Context.Sequences.Contains(m) == false)
                    {
                        this.Context.Sequences.Add(m);
                    }
                }
                return;
            }

            // The early return is reached only when all three delete formula strings are null or
            // empty.
            if (string.IsNullOrEmpty(this.DeleteMatchedAndFormula))
            {
                if (string.IsNullOrEmpty(this.DeleteStagingTableFilterFormula) && string.IsNullOrEmpty(this.DeletePrimaryKeyAndFormula))
                {
                    return;
                }
            }

            this.Context.Sequences = new List<BulkColumnInfo>(this.Context.Fallbacks);

            foreach (var m in this.Context.ParentTables)
            {
                if (this.Context.Sequences.Contains(m) == false)
                {
                    this.Context.Sequences.Add(m);
                }
            }
        }

        /// <summary>
        /// Warnings (primary keys) and then Partitions (concurrency columns) are appended with no
        /// duplicate check, so a mapping in both appears twice in Fallbacks.
        /// </summary>
        private void FillUpdateColumns()
        {
            foreach (var m in this.Context.Warnings)
            {
                this.Context.Fallbacks.Add(m);
            }

            foreach (var m in this.Context.Partitions)
            {
                this.Context.Fallbacks.Add(m);
            }
        }

        /// <summary>
        /// Resolve the length equal -1 can be set to "max"
        /// </summary>
        private void ApplyAutoTruncate()
        {
            // With AutoTruncate on, every ParentTables entry is flagged IsAutoNumber. Only entries
            // that have both a Converter and a SchemaColumn, and whose type matches below, get
            // IsOptional set and a Precision equal to the column Size.
            if (this.AutoTruncate == true)
            {
                foreach (var m in this.Context.ParentTables)
                {
                    m.IsAutoNumber = true;

                    if (m.Converter != null)
                    {
                        if (m.SchemaColumn != null)
                        {
                            // For PostgreSQL, DbType is handled as an object because it may be
                            // null or not an int. Only an int value of 6 or 19 with a nonzero Size
                            // sets the converter.
                            if (this.Provider2 == ProviderType.PostgreSql)
                            {
                                object o = m.SchemaColumn.DbType;

                                // char
                                if (m.SchemaColumn.Size != 0)
                                {
                                    if (o is int)
                                    {
                                        if ((int)o == 6 || (int)o == 19)
                                        {
                                            m.Converter.IsOptional = true;
                                            m.Converter.Precision = m.SchemaColumn.Size;
                                        }
                                    }
                                }

                                // general
                                if (o == null && m.SchemaColumn.Size > 0 && !this.UnsafeMode)
                                {
                                    throw new Exception("Oops! The option 'AutoTruncate = true' has been enabled but a column with a size and no 'DbType' has been found. You can use the 'UnsafeMode = true' option to skip this error. " + ExceptionMessage.ContactUsForMoreInformation());
                                }
                            }
                            else
                            {
                                // Other providers cast DbType directly to SqlDbType, and only the
                                // four character types set the converter. For example, NVarChar
                                // with Size 50 gives Precision 50, while Int leaves the converter
                                // unchanged.
                                var t = (SqlDbType)m.SchemaColumn.DbType;

                                // General
                                switch (t)
                                {
                                    case SqlDbType.NChar:
                                    case SqlDbType.NVarChar:
                                        m.Converter.IsOptional = true;
                                        m.Converter.Precision = m.SchemaColumn.Size;
                                        break;
                                    case SqlDbType.VarChar:
                                    case SqlDbType.Char:
                                        m.Converter.IsOptional = true;
                                        m.Converter.Precision = m.SchemaColumn.Size;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// IsEnabled is true when defaultResolution is Null. Failing that, it is true when any
        /// mapping's DefaultValueSql equals the exact, case-sensitive string DEFAULT, so "default"
        /// does not count.
        /// </summary>
        private void ResolveNullDefaults()
        {
            var ret = this.defaultResolution == DefaultValueResolutionType.Null;
            if (!ret)
            {
                ret = this.ColumnMappings.Any(c => c.DefaultValueSql == "DEFAULT");
            }
            this.Context.IsEnabled = ret;
        }

        /// <summary>
        /// Batches gets ParentTables entries that are neither identity nor ignored. Entries with
        /// IsComputed set, which mapping-built entries copy from IsPrimaryKey, are skipped unless
        /// AllowUpdatePrimaryKeysSetting is on. For example, a primary-key Input mapping enters
        /// Batches only when that setting is true.
        /// </summary>
        private void CollectNonIdentityColumns()
        {
            foreach (var m in this.Context.ParentTables)
            {
                if (m.IsComputed)
                {
                    if (!this.AllowUpdatePrimaryKeysSetting) continue;
                }

                if (!m.SchemaColumn.IsIdentity)
                {
                    if (!m.IsIgnored)
                    {
                        this.Context.Batches.Add(m);
                    }
                }
            }
        }

        /// <summary>
        /// A null list and an empty list both count as absent, so callers need no separate null
        /// check; the helpers below follow the same rule.
        /// </summary>
        private bool HasCoalesceDestinationNames()
        {
            return this.CoalesceDestinationOnSynchronizeUpdateNames != null && this.CoalesceDestinationOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasCoalesceOnSynchronizeUpdateNames()
        {
            return this.CoalesceOnSynchronizeUpdateNames != null && this.CoalesceOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasIgnoreColumnOutputNames()
        {
            return this.IgnoreColumnOutputNames != null && this.IgnoreColumnOutputNames.Count > 0;
        }

        /// <summary>
        /// For each staging formula name, the matching Chunks entries are added to Dependencies.
        /// ColumnStagingTableFormulaNames is iterated without a null check, so a null list ends in
        /// the wrapped exception below; HasColumnStagingTableFormulaNames tests for this.
        /// </summary>
        private void ResolveStagingFormulas()
        {
            var ok = false;
            Exception ex = null;
            try
            {
                foreach (var name in this.ColumnStagingTableFormulaNames)
                {
                    var key = name;
                    // A name that matches no existing mapping is looked up as a table column,
                    // after being mapped through ColumnNameOverrides when there is an entry for
                    // it.
                    if (!this.Context.Chunks.Any(c => c.DefaultExpression == key))
                    {
                        var name2 = key;
                        if (this.ColumnNameOverrides != null)
                        {
                            if (this.ColumnNameOverrides.ContainsKey(name2))
                            {
                                name2 = this.ColumnNameOverrides[name2];
                            }
                        }
                        try
                        {
                            // Any failure in the lookup or in building the entry is rethrown, and
                            // then wrapped by the outer handler, unless ContinueOnError is set; in
                            // that case the name is skipped.
                            var column = this.FindColumn(name2, this.Context.UseIdentity, this.CaseSensitiveLookup, false);
                            // The accessor is created for the original name, key, while the column
                            // lookup used the possibly overridden name2.
                            var m = new BulkColumnInfo { Converter = this.Context.Options.CreateAccessor(key), SchemaColumn = column, Direction = ColumnMappingDirectionType.Input };
                            m.DefaultExpression = m.SchemaColumn.Name;
                            m.Collation = m.SchemaColumn.EscapedName;
                            m.SourceName = m.Collation;
                            m.TargetName = m.SchemaColumn.clrTypeName;
                            // If another Chunks entry already owns this column, the new entry is
                            // dropped and nothing joins Dependencies for that name.
                            if (!this.Context.Chunks.Any(c => c.SchemaColumn == m.SchemaColumn))
                            {
                                this.Context.Chunks.Add(m);
                                this.Context.Dependencies.Add(m);
                            }
                            continue;
                        }
                        catch
                        {
                            if (!this.ContinueOnError)
                            {
                                throw;
                            }
                            continue;
                        }
                    }
                    // Every Chunks entry with that DefaultExpression is added, so one name can add
                    // several entries, and a repeated name adds them again.
                    foreach (var v in this.Context.Chunks.Where(c => c.DefaultExpression == key))
                    {
                        this.Context.Dependencies.Add(v);
                    }
                }
                ok = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }
            if (!ok)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", ex);
            }
        }

        private bool HasColumnStagingTableFormulaNames()
        {
            return this.ColumnStagingTableFormulaNames != null && this.ColumnStagingTableFormulaNames.Count > 0;
        }

        private bool HasIgnoreOnDeleteMatchedAndConditionNames()
        {
            return this.IgnoreOnDeleteMatchedAndConditionNames != null && this.IgnoreOnDeleteMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnDeleteMatchedAndOneNotConditionNames()
        {
            return this.IgnoreOnDeleteMatchedAndOneNotConditionNames != null && this.IgnoreOnDeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        #endregion
    }
}
