/*
 * Builds the column mappings of a bulk operation from its data source and destination table, and
 * checks its batch settings. Three resolvers map columns by source column name through an indexer,
 * by source property name, or by position, and each appends ColumnMapping2 entries to collections
 * on the shared Context. Any failure inside a resolver is caught and rethrown as one Exception
 * whose inner exception holds the cause. ResolveByName also applies the include and exclude lists
 * and, when AutoMapColumnBuilder is set, passes each mapping to ApplyColumnMapping, which sorts it
 * into further Context collections from the options the builder sets. The Validate methods and
 * HasPredicate are independent checks on settings.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Internal.InformationSchema;

    /// <summary>
    /// Resolves the column mappings and validates the settings of a bulk operation.
    /// </summary>
    public partial class BulkOperation
    {
        #region Methods

        /// <summary>
        /// Gets the column names of the source.
        /// </summary>
        /// <returns>
        /// The column names of the source.
        /// </returns>
        private List<string> GetSourceColumnNames()
        {
            // Shared by the first two branches only; the reader branch uses its own loop variable.
            int index = 0;

            var list = new List<string>();

            // The provider's concrete type decides where names come from, and branch order
            // matters: a provider matching none of the three types yields an empty list, which the
            // resolvers that call this method treat as a failure.
            BulkDataReaderFactory source = this.Context.Provider;
            if (source is global::DataTableReader)
            {
                DataTable dataTable = ((global::DataTableReader)source).table;

                for (index = 0; index < dataTable.Columns.Count; index++)
                {
                    list.Add(dataTable.Columns[index].ColumnName);
                }
            }
            else if (source is DataRowReader)
            {
                var sourceDr = (DataRowReader)source;
                // Names come from the Table of the first row, so a DataRowReader with no rows
                // yields an empty list rather than throwing.
                DataRow dataRow = sourceDr.rows.FirstOrDefault();

                if (dataRow != null)
                {
                    DataTable dataTable = dataRow.Table;
                    for (index = 0; index < dataTable.Columns.Count; index++)
                    {
                        list.Add(dataTable.Columns[index].ColumnName);
                    }
                }
            }
            else if (source is DataReaderAdapter)
            {
                // Names are read from the adapted reader's current schema by ordinal, so the list
                // keeps the reader's field order, duplicates included.
                IDataReader reader = ((DataReaderAdapter)source).reader;

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    list.Add(reader.GetName(i));
                }
            }

            return list;
        }

        /// <summary>
        /// Adds the first identity column to the output columns.
        /// </summary>
        private void AddFirstWritableColumn()
        {
            // Only cells passing IsCandidateCell are scanned, in Context.Cells order, and at most
            // one cell is ever added to Parameters.
            foreach (ColumnMapping2 column in this.Context.Cells.Where(BulkPredicates.MappingPredicateSource.IsCandidateCell))
            {
                // A cell qualifies when it is marked IsIdentity itself or, failing that, when its
                // destination column is an identity column; cells with neither, or with no
                // destination column, are skipped.
                if (!column.IsIdentity)
                {
                    if (column.DestinationColumn == null)
                    {
                        continue;
                    }

                    if (!column.DestinationColumn.IsIdentity)
                    {
                        continue;
                    }
                }

                // The first qualifying cell ends the search either way: if it is already in
                // Parameters nothing is added and later cells are not looked at.
                if (this.Context.Parameters.Contains(column))
                {
                    break;
                }

                this.Context.Parameters.Add(column);
                return;
            }
        }

        /// <summary>
        /// Gets the names of the excluded columns.
        /// </summary>
        /// <returns>
        /// The names of the excluded columns.
        /// </returns>
        private List<string> GetExcludeNames()
        {
            var propertyNames = new List<string>();

            // A non-empty ExcludeColumnNames string wins over ExcludeColumnSelector; when neither
            // is set the result is an empty list.
            if (!string.IsNullOrEmpty(this.ExcludeColumnNames))
            {
                // Entries are split on semicolons with empty entries dropped but not trimmed, so
                // "Id;;Name" gives ["Id", "Name"] while "Id; Name" gives ["Id", " Name"].
                propertyNames = this.ExcludeColumnNames.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (this.ExcludeColumnSelector != null)
            {
                // The selector lambda is turned into member chains and each chain is reduced to
                // one name, so the list follows the members in the selector.
                IEnumerable<MemberAccessor> list = LambdaMemberExtensions.ToMemberChains(this.ExcludeColumnSelector);
                propertyNames = list.Select(BulkPredicates.MappingPredicateSource.GetExcludeName).ToList();
            }

            return propertyNames;
        }

        /// <summary>
        /// Resolves the column mappings with the source indexer.
        /// </summary>
        private void ResolveByIndexer()
        {
            // Declared outside the try so every failure, including one from GetSourceColumnNames,
            // reaches the single wrapping throw below.
            Dictionary<string, Column> matchingColumns = null;

            bool success = false;
            Exception exception = null;

            try
            {
                // Names are taken from the provider's own schema, not from property names, which
                // is what separates this path from ResolveByName.
                List<string> columns = this.GetSourceColumnNames();

                matchingColumns = this.Context.Table.GetMatchingColumns(this);

                // With no source names success stays false, so an empty source ends in the wrapper
                // exception with a null inner exception.
                if (columns.Count > 0)
                {
                    foreach (string propertyName in columns)
                    {
                        // Source names with no entry in the destination's matching columns are
                        // skipped silently instead of failing.
                        if (!matchingColumns.ContainsKey(propertyName))
                        {
                            continue;
                        }

                        // The column is looked up again by name using the transactional flag and
                        // MatchCase, so its Name may differ in case from propertyName.
                        Column columnDb = this.GetColumn(propertyName, this.Context.IsTransactional, this.MatchCase, false);

                        var columnMapping = new ColumnMapping2
                        {
                            SourceAccessor = this.Context.Provider.ForIndex(propertyName),
                            DestinationColumn = columnDb,
                            DestinationName = columnDb.Name,
                            EscapedDestinationName = columnDb.EscapedName,
                            QuotedDestinationName = columnDb.EscapedName,
                            ProviderTypeName = columnDb.ProviderTypeName
                        };

                        this.Context.Cells.Add(columnMapping);
                        this.Context.Procedures.Add(columnMapping);
                    }

                    // Set only after every name is processed; an exception part way through leaves
                    // earlier mappings already added to Cells and Procedures.
                    success = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // Without this flag a caught exception would be swallowed; both the empty case and the
            // exception case end here.
            if (!success)
            {
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Gets the names of the included columns.
        /// </summary>
        /// <returns>
        /// The names of the included columns.
        /// </returns>
        private List<string> GetIncludeNames()
        {
            var propertyNames = new List<string>();

            if (!string.IsNullOrEmpty(this.IncludeColumnNames))
            {
                // Same precedence and splitting as GetExcludeNames: the string list wins over
                // IncludeColumnSelector, and entries are not trimmed.
                propertyNames = this.IncludeColumnNames.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (this.IncludeColumnSelector != null)
            {
                IEnumerable<MemberAccessor> list = LambdaMemberExtensions.ToMemberChains(this.IncludeColumnSelector);
                propertyNames = list.Select(BulkPredicates.MappingPredicateSource.GetIncludeName).ToList();
            }

            return propertyNames;
        }

        /// <summary>
        /// Applies the options of the column builder to a column mapping.
        /// </summary>
        /// <param name="propertyName">
        /// Name of the property.
        /// </param>
        /// <param name="columnMapping">
        /// The column mapping.
        /// </param>
        private void ApplyColumnMapping(string propertyName, ColumnMapping2 columnMapping)
        {
            // A fresh ColumnMapping is built per property and filled by the AutoMapColumnBuilder
            // delegate; only the values the builder sets are read below.
            var mapping = new ColumnMapping(propertyName);

            // AutoMapColumnBuilder
            this.AutoMapColumnBuilder(propertyName, mapping);

            columnMapping.Mapping = mapping;

            // A concurrency column turns on Context.KeepIdentity for the whole operation, not just
            // for this mapping.
            if (mapping.IsConcurrencyColumnValue)
            {
                this.Context.KeepIdentity = true;
                this.Context.Fields.Add(columnMapping);

                if (mapping.DirectionValue == ColumnMappingDirectionType.Input)
                {
                    this.Context.Views.Add(columnMapping);

                    // The Ports check runs before the value-factory branch below can add this
                    // mapping to Ports, so within this call it only sees entries added earlier,
                    // such as ResolveByName's ValueConverter step.
                    if (!mapping.IsLocked)
                    {
                        if (!this.Context.Ports.Contains(columnMapping))
                        {
                            this.Context.Parameters.Add(columnMapping);
                        }
                    }
                }
            }

            // Only the first source option set counts, in the order name, ordinal, expression,
            // value, value factory; an ordinal of -1 means unset, so a mapping with both a name
            // and an ordinal lands only in Catalogs.
            if (!string.IsNullOrEmpty(mapping.SourceNameValue))
            {
                this.Context.Catalogs.Add(columnMapping);
            }
            else if (mapping.SourceOrdinalValue != -1)
            {
                this.Context.Databases.Add(columnMapping);
            }
            else if (mapping.SourceExpressionValue != null)
            {
                this.Context.Schemas.Add(columnMapping);
            }
            else if (mapping.SourceValueValue != null)
            {
                this.Context.Servers.Add(columnMapping);
            }
            else if (mapping.SourceValueFactoryValue != null)
            {
                if (!this.Context.Ports.Contains(columnMapping))
                {
                    this.Context.Ports.Add(columnMapping);
                }
            }

            // Destination options use the same first-wins order: name, then ordinal other than -1,
            // then expression.
            if (!string.IsNullOrEmpty(mapping.DestinationNameValue))
            {
                this.Context.UniqueKeys.Add(columnMapping);
            }
            else if (mapping.DestinationOrdinalValue != -1)
            {
                this.Context.Sequences.Add(columnMapping);
            }
            else if (mapping.DestinationExpressionValue != null)
            {
                this.Context.Defaults.Add(columnMapping);
            }

            // Exclude Audit is Priority
            if (mapping.AuditModeValue == ColumnMappingAuditModeType.Exclude)
            {
                this.Context.Indexes.Add(columnMapping);
            }
            else if (mapping.AuditModeValue == ColumnMappingAuditModeType.Include)
            {
                this.Context.Triggers.Add(columnMapping);
            }

            // Output, InputOutput and FormulaOutput add the mapping to Parameters at most once;
            // Formula and FormulaOutput also add it to Views. Input adds nothing here.
            if (mapping.DirectionValue != ColumnMappingDirectionType.Input)
            {
                if (mapping.DirectionValue == ColumnMappingDirectionType.Output)
                {
                    if (!this.Context.Parameters.Contains(columnMapping))
                    {
                        this.Context.Parameters.Add(columnMapping);
                    }
                }
                else if (mapping.DirectionValue == ColumnMappingDirectionType.InputOutput)
                {
                    if (!this.Context.Parameters.Contains(columnMapping))
                    {
                        this.Context.Parameters.Add(columnMapping);
                    }
                }
                else if (mapping.DirectionValue == ColumnMappingDirectionType.Formula)
                {
                    this.Context.Views.Add(columnMapping);
                }
                else if (mapping.DirectionValue == ColumnMappingDirectionType.FormulaOutput)
                {
                    this.Context.Views.Add(columnMapping);
                    if (!this.Context.Parameters.Contains(columnMapping))
                    {
                        this.Context.Parameters.Add(columnMapping);
                    }
                }
            }

            // These flags are only ever set to true, so a builder leaving them false keeps
            // whatever the mapping already held.
            if (mapping.CoalesceOnMergeUpdateValue)
            {
                columnMapping.CoalesceOnMergeUpdate = true;
            }

            if (mapping.CoalesceDestinationOnMergeUpdateValue)
            {
                columnMapping.CoalesceDestinationOnMergeUpdate = true;
            }

            // Grants may already hold this mapping from ResolveByName's include step.
            if (mapping.IsPrimaryKeyValue)
            {
                this.Context.Grants.Add(columnMapping);
            }

            if (mapping.IsIdentityValue)
            {
                columnMapping.IsIdentity = true;
            }

            // CaseSensitive is Priority.
            bool isDestinationCaseSensitive = this.Context.IsLoaded;
            // Defaults come from the context, destination from IsLoaded and source from
            // IsTransactional, and apply only while CaseSensitive is Default.
            bool isSourceCaseSensitive = this.Context.IsTransactional;

            // Any non-Default value replaces both flags: Sensitive sets both true,
            // DestinationInsensitive sets only the destination flag, SourceInsensitive sets only
            // the source flag, and any other value clears both.
            if (mapping.CaseSensitive != ColumnMappingCaseSensitiveType.Default)
            {
                isDestinationCaseSensitive = mapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || mapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
                isSourceCaseSensitive = mapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || mapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
            }

            columnMapping.IsDestinationCaseSensitive = isDestinationCaseSensitive;
            columnMapping.IsSourceCaseSensitive = isSourceCaseSensitive;

            // Each mapping goes into exactly one of Logins or Users, and into exactly one of
            // Checks or Constraints.
            if (isDestinationCaseSensitive)
            {
                this.Context.Logins.Add(columnMapping);
            }
            else
            {
                this.Context.Users.Add(columnMapping);
            }

            if (isSourceCaseSensitive)
            {
                this.Context.Checks.Add(columnMapping);
            }
            else
            {
                this.Context.Constraints.Add(columnMapping);
            }
        }

        /// <summary>
        /// Resolves the column mappings with the source name.
        /// </summary>
        private void ResolveByName()
        {
            List<string> includeList = null;
            List<string> excludeList = null;
            Dictionary<string, Column> matchingColumns = null;

            bool success = false;
            Exception exception = null;

            try
            {
                // Source names here are property names of the source, unlike ResolveByIndexer,
                // which reads the provider's column names.
                List<string> columns = this.GetSourcePropertyNames();

                includeList = this.GetIncludeNames();
                excludeList = this.GetExcludeNames();
                matchingColumns = this.Context.Table.GetMatchingColumns(this);

                if (columns.Count > 0)
                {
                    foreach (string propertyName in columns)
                    {
                        if (!matchingColumns.ContainsKey(propertyName))
                        {
                            continue;
                        }

                        Column columnDb = this.GetColumn(propertyName, this.Context.IsTransactional, this.MatchCase, false);

                        var columnMapping = new ColumnMapping2
                        {
                            SourceAccessor = this.Context.Provider.ForName(propertyName),
                            DestinationColumn = columnDb,
                            DestinationName = columnDb.Name,
                            EscapedDestinationName = columnDb.EscapedName,
                            QuotedDestinationName = columnDb.EscapedName,
                            ProviderTypeName = columnDb.ProviderTypeName,
                            IsAutoMapped = true
                        };

                        // The converter wraps the original accessor rather than replacing it, so
                        // values are read by name first and then passed through ValueConverter;
                        // the mapping is also put in Ports, which ApplyColumnMapping later checks.
                        if (this.ValueConverter != null)
                        {
                            columnMapping.SourceAccessor = new DelegateAccessor(propertyName, this.ValueConverter, columnMapping.SourceAccessor);
                            this.Context.Ports.Add(columnMapping);
                        }

                        // A property matches by its own name, or, only when the names came from
                        // IncludeColumnNames, by the destination column name. Example: with
                        // "Id;Code", property "code" mapping to column "Code" matches through
                        // columnDb.Name.
                        if (includeList.Count > 0)
                        {
                            // Comparing the whole IncludeColumnNames string to the column name
                            // covers a single-name string with no semicolon.
                            if (includeList.Contains(propertyName)
                                || (!string.IsNullOrEmpty(this.IncludeColumnNames)
                                    && (includeList.Contains(columnDb.Name) || this.IncludeColumnNames == columnDb.Name)))
                            {
                                columnMapping.IsPrimaryKey = true;
                            }
                        }

                        // Exclusion uses the same matching rules as inclusion but sets IsIdentity
                        // on the mapping.
                        if (excludeList.Count > 0)
                        {
                            if (excludeList.Contains(propertyName)
                                || (!string.IsNullOrEmpty(this.ExcludeColumnNames)
                                    && (excludeList.Contains(columnDb.Name) || this.ExcludeColumnNames == columnDb.Name)))
                            {
                                columnMapping.IsIdentity = true;
                            }
                        }

                        // Grants receives the mapping here only from the include step; builder
                        // options may add it again in ApplyColumnMapping.
                        if (columnMapping.IsPrimaryKey)
                        {
                            this.Context.Grants.Add(columnMapping);
                        }

                        this.Context.Cells.Add(columnMapping);

                        // The mapping is already in Cells, so builder options can change it after
                        // it is listed there.
                        if (this.AutoMapColumnBuilder != null)
                        {
                            this.ApplyColumnMapping(propertyName, columnMapping);
                        }

                        // The type is compared by its string form, so only a DbType whose ToString
                        // is exactly "Timestamp" is skipped, and only for the four listed SQL
                        // Server provider types.
                        if (columnDb.DbType != null)
                        {
                            // Skip rowversion when source type is not byte[]
                            if (columnDb.DbType.ToString() == "Timestamp" &&
                                (this.DatabaseProvider == ProviderType.GlimpseSqlServer ||
                                 this.DatabaseProvider == ProviderType.MiniProfilerSqlServer ||
                                 this.DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer ||
                                 this.DatabaseProvider == ProviderType.SqlServer))
                            {
                                continue;
                            }
                        }

                        // Output and Formula mappings stay out of Procedures; a skipped Timestamp
                        // column also never reaches this line but remains in Cells and any lists
                        // ApplyColumnMapping filled.
                        if (columnMapping.Direction != ColumnMappingDirectionType.Output && columnMapping.Direction != ColumnMappingDirectionType.Formula)
                        {
                            this.Context.Procedures.Add(columnMapping);
                        }
                    }

                    // As with ResolveByIndexer, success requires at least one source name, not at
                    // least one mapping, so a source whose names all miss the destination still
                    // succeeds with nothing mapped.
                    success = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // Exceptions from GetIncludeNames, GetExcludeNames, GetColumn or the builder all
            // surface here wrapped.
            if (!success)
            {
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Resolves the column mappings with the source ordinal.
        /// </summary>
        private void ResolveByOrdinal()
        {
            bool success = false;
            Exception exception = null;

            try
            {
                BulkDataReaderFactory source = this.Context.Provider;
                // The concrete adapters are checked before the plain IDataReader case; -1 marks a
                // provider with no known field count. An empty DataRowReader makes First throw,
                // which is caught and wrapped below.
                int sourceCount = source is global::DataTableReader
                    ? ((global::DataTableReader)source).table.Columns.Count
                    : source is DataReaderAdapter
                    ? ((DataReaderAdapter)source).reader.FieldCount
                    : source is DataRowReader
                    ? ((DataRowReader)source).rows.First().Table.Columns.Count
                    : source is IDataReader
                    ? ((IDataReader)source).FieldCount
                    : -1;

                // A source count of 0 still succeeds, with no mappings added.
                if (sourceCount != -1)
                {
                    // Two counters: columnOrdinal walks every destination column, while
                    // sourceOrdinal advances only when a mapping is made, so skipped columns do
                    // not use up a source field.
                    for (int sourceOrdinal = 0, columnOrdinal = 0; columnOrdinal < this.Context.Table.Columns.Count; columnOrdinal++)
                    {
                        if (sourceOrdinal == sourceCount)
                        {
                            break;
                        }

                        Column column = this.Context.Table.Columns[columnOrdinal];

                        // For a BulkInsert into [Id identity, Name, Price] with 2 source fields,
                        // Id is skipped, Name takes field 0 and Price field 1; other actions map
                        // identity columns too.
                        if (this.ActionType == BulkOperationActionType.BulkInsert && column.IsIdentity)
                        {
                            continue;
                        }

                        var columnMapping = new ColumnMapping2
                            {
                                SourceAccessor = source.ForIndex(sourceOrdinal),
                                DestinationColumn = column,
                                DestinationName = column.Name,
                                EscapedDestinationName = column.EscapedName,
                                QuotedDestinationName = column.EscapedName,
                                ProviderTypeName = column.ProviderTypeName,
                                IsAutoMapped = true
                            };

                        this.Context.Cells.Add(columnMapping);
                        this.Context.Procedures.Add(columnMapping);

                        // The loop ends when the source fields or the destination columns run out,
                        // so extra source fields or extra destination columns are left unmapped
                        // without error.
                        sourceOrdinal++;
                    }

                    success = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!success)
            {
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Checks the batch delay interval value.
        /// </summary>
        private void ValidateBatchDelayInterval()
        {
            // Zero is allowed; only negative delays throw.
            if (this.BatchDelayValue < 0)
            {
                throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Checks the batch size value.
        /// </summary>
        private void ValidateBatchSize()
        {
            // The accepted range is 0 to 1000000 inclusive, so 1000000 passes and 1000001 or -1
            // throws.
            if (!(this.BatchSize2 >= 0 && !(this.BatchSize2 > 1000000)))
            {
                throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
            }
        }

        /// <summary>
        /// Checks the batch timeout value.
        /// </summary>
        private void ValidateBatchTimeout()
        {
            // A timeout of zero is accepted; only negative values throw.
            if (this.CommandTimeout < 0)
            {
                throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Checks whether a predicate expression is set.
        /// </summary>
        /// <returns>
        /// True when a predicate expression is set.
        /// </returns>
        private bool HasPredicate()
        {
            // Only the presence of ExpressionMap06 is tested; its content is not inspected.
            return this.ExpressionMap06 != null;
        }

        #endregion
    }
}
