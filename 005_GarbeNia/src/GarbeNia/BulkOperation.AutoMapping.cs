/*
 * Builds the column mappings of a bulk operation automatically, by source name, by indexer name or
 * by ordinal position, and files each mapping into the shared lists on Context that later stages
 * read (Mappings, InputMappings, OutputMappings, key, comparison, audit and case-sensitivity
 * lists). Source column names come from whichever cursor or reader Context.Iterator holds, and
 * destination columns from Context.Table. In the by-name mode, mappings can be flagged as key or
 * identity from semicolon lists or member-path lambdas, and passed through AutoMapColumnBuilder,
 * whose resulting ColumnMapping decides which lists they join. Each mapping routine wraps any
 * failure, or an empty source, in one exception naming the mode. Small validators check the batch
 * settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        /// <summary>
        /// Reads the column names from the iterator's underlying data. For a DataRowCursor the
        /// names come from the table of the first row, so an empty row sequence yields an empty
        /// list. Any other iterator type also yields an empty list, which the callers treat as a
        /// failure.
        /// </summary>
        private List<string> GetSourceColumnNames()
        {
            var i = default(int);
            var returnValues = new List<string>();
            var s = Context.Iterator;
            if (s is DataTableCursor)
            {
                var dataTable = ((DataTableCursor) s).Table;
                for (i = 0; i < dataTable.Columns.Count; i++)
                    returnValues.Add(dataTable.Columns[i].ColumnName);
            }
            else if (s is DataRowCursor)
            {
                var dataRow = ((DataRowCursor) s).RowEnumerable.FirstOrDefault();
                if (dataRow != null)
                {
                    var dataTable = dataRow.Table;
                    for (i = 0; i < dataTable.Columns.Count; i++)
                        returnValues.Add(dataTable.Columns[i].ColumnName);
                }
            }
            else if (s is DataReaderWrapper)
            {
                var dataReader = ((DataReaderWrapper) s).DataReader;
                for (i = 0; i < dataReader.FieldCount; i++)
                    returnValues.Add(dataReader.GetName(i));
            }
            return returnValues;
        }

        /// <summary>
        /// Walks the mappings that have a destination column, in list order. A mapping is a
        /// candidate when it is flagged IsIdentity or its destination column is an identity column;
        /// others are skipped. The first candidate is added to OutputMappings and the method
        /// returns; if that candidate is already there, the walk stops without adding. At most one
        /// mapping is added per call.
        /// </summary>
        private void MarkFirstWritableMapping()
        {
            foreach (var mapping in Context.Mappings.Where(x => x.DestinationColumn != null))
            {
                if (!mapping.IsIdentity)
                {
                    if (mapping.DestinationColumn == null)
                        continue;

                    if (!mapping.DestinationColumn.IsIdentity)
                        continue;
                }

                if (Context.OutputMappings.Contains(mapping))
                    break;

                Context.OutputMappings.Add(mapping);
                return;
            }
        }

        /// <summary>
        /// Parses the identity column list used by MapColumnsByName to set IsIdentity. The
        /// semicolon string wins over the lambda when both are set. Empty entries are dropped but
        /// names are not trimmed: "Id;;Name;" gives ["Id","Name"], while "Id; Name" gives ["Id","
        /// Name"].
        /// </summary>
        private List<string> GetKeyColumnNames()
        {
            var columnsToMap = new List<string>();
            if (!string.IsNullOrEmpty(AutoMapIdentityName))
                columnsToMap = AutoMapIdentityName.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries).ToList();
            else if (LambdaAutoMapIdentityExpression != null)
                columnsToMap = MemberPathExtensions.ToMemberPaths(LambdaAutoMapIdentityExpression).Select(x => x.ToString()).ToList();
            return columnsToMap;
        }

        /// <summary>
        /// Maps each source column that has a same-named destination column, reading values through
        /// an indexer accessor. Unlike MapColumnsByName, it sets no key, identity or auto-mapped
        /// flags and does not check direction, so every match joins both Mappings and
        /// InputMappings.
        /// </summary>
        private void MapColumnsByIndexerName()
        {
            var internalException = default(Exception);
            var internalSuccess = false;
            try
            {
                var sourceColumnList = GetSourceColumnNames();
                // An empty source leaves internalSuccess false, so the method throws below with a
                // null inner exception.
                if (sourceColumnList.Count > 0)
                {
                    var destinationRecords = Context.Table.GetColumns(this);
                    foreach (var sourceColumn in sourceColumnList)
                    {
                        if (!destinationRecords.ContainsKey(sourceColumn)) continue;
                        // The dictionary lookup only filters; FindColumn resolves the column under
                        // the context's case sensitivity and fallback setting.
                        var columnInformation = FindColumn(sourceColumn, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                        var information = new ColumnMapping2
                        {
                            Accessor = Context.Iterator.IndexedPath(sourceColumn),
                            DestinationColumn = columnInformation,
                            DestinationName = columnInformation.Name,
                            DestinationEscapedName = columnInformation.EscapedName,
                            StagingName = columnInformation.EscapedName,
                            Collation = columnInformation.Collation
                        };
                        Context.Mappings.Add(information);
                        Context.InputMappings.Add(information);
                    }

                    internalSuccess = true;
                }
            }
            catch (Exception exception)
            {
                internalException = exception;
            }

            // Any exception from the resolution is caught and rethrown here as the inner exception
            // of one general error naming the mode.
            if (!internalSuccess)
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", internalException);
        }

        /// <summary>
        /// Same parsing as GetKeyColumnNames, but over the key settings; the result drives
        /// IsPrimaryKey in MapColumnsByName.
        /// </summary>
        private List<string> GetMatchColumnNames()
        {
            var columnsToMap = new List<string>();
            if (!string.IsNullOrEmpty(AutoMapKeyName))
                columnsToMap = AutoMapKeyName.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries).ToList();
            else if (LambdaAutoMapKeyExpression != null)
                columnsToMap = MemberPathExtensions.ToMemberPaths(LambdaAutoMapKeyExpression).Select(x => x.ToString()).ToList();
            return columnsToMap;
        }

        /// <summary>
        /// The new ColumnMapping is attached before AutoMapColumnBuilder runs, so the builder
        /// configures the very object that FileColumnMapping then reads to file the mapping.
        /// </summary>
        private void RegisterColumnMapping(string columnToMap, ColumnMapping2 information)
        {
            var columnMapping = new ColumnMapping(columnToMap);
            information.Mapping = columnMapping;
            AutoMapColumnBuilder(columnToMap, columnMapping);
            FileColumnMapping(information);
        }

        /// <summary>
        /// Files a mapping into the context lists its ColumnMapping selects: concurrency, source
        /// and destination kind, audit mode, direction, coalesce, key, identity and case
        /// sensitivity.
        /// </summary>
        private void FileColumnMapping(ColumnMapping2 information)
        {
            var columnMapping = information.Mapping;

            // A concurrency column that is input-only also joins the comparison list. It is added
            // to OutputMappings too unless it is locked or already a computed-value mapping.
            if (columnMapping.isConcurrencyColumn)
            {
                Context.HasConcurrencyColumn = true;
                Context.ConcurrencyMappings.Add(information);
                if (columnMapping.direction == ColumnMappingDirectionType.Input)
                {
                    Context.ComparisonMappings.Add(information);
                    if (!columnMapping.IsLocked)
                        if (!Context.ComputedValueMappings.Contains(information))
                            Context.OutputMappings.Add(information);
                }
            }

            // Source kinds are exclusive and checked in priority order: name, then ordinal (-1
            // means unset), expression, value, value factory. A mapping with both a name and
            // ordinal 3 joins only SourceNameMappings.
            if (!string.IsNullOrEmpty(columnMapping.sourceName))
                Context.SourceNameMappings.Add(information);
            else if (columnMapping.sourceOrdinal != -1)
                Context.SourceOrdinalMappings.Add(information);
            else if (columnMapping.sourceExpression != null)
                Context.SourceExpressionMappings.Add(information);
            else if (columnMapping.sourceValue != null)
                Context.SourceValueMappings.Add(information);
            else if (columnMapping.sourceValueFactory != null)
            {
                if (!Context.ComputedValueMappings.Contains(information))
                    Context.ComputedValueMappings.Add(information);
            }

            // Destination kinds follow the same priority: name, then ordinal, then expression. A
            // mapping with none joins no destination list.
            if (!string.IsNullOrEmpty(columnMapping.destinationName))
                Context.DestinationNameMappings.Add(information);
            else if (columnMapping.destinationOrdinal != -1)
                Context.DestinationOrdinalMappings.Add(information);
            else if (columnMapping.destinationExpression != null)
                Context.DestinationExpressionMappings.Add(information);

            if (columnMapping.auditMode == ColumnMappingAuditModeType.Exclude)
                Context.AuditExcludedMappings.Add(information);
            else if (columnMapping.auditMode == ColumnMappingAuditModeType.Include)
                Context.AuditIncludedMappings.Add(information);

            // Input mappings join no list here. Output and InputOutput join OutputMappings once,
            // Formula joins only ComparisonMappings, and FormulaOutput joins both.
            if (columnMapping.direction != ColumnMappingDirectionType.Input)
            {
                if (columnMapping.direction == ColumnMappingDirectionType.Output && !Context.OutputMappings.Contains(information))
                    Context.OutputMappings.Add(information);
                else if (columnMapping.direction == ColumnMappingDirectionType.InputOutput && !Context.OutputMappings.Contains(information))
                    Context.OutputMappings.Add(information);
                else if (columnMapping.direction == ColumnMappingDirectionType.Formula)
                    Context.ComparisonMappings.Add(information);
                else if (columnMapping.direction == ColumnMappingDirectionType.FormulaOutput)
                {
                    Context.ComparisonMappings.Add(information);
                    if (!Context.OutputMappings.Contains(information))
                        Context.OutputMappings.Add(information);
                }
            }

            // Both coalesce flags are only ever set to true here, never cleared, so a value
            // already true on the mapping stays true.
            if (columnMapping.coalesceOnMergeUpdate)
                information.CoalesceOnMergeUpdate = true;
            if (columnMapping.coalesceDestinationOnMergeUpdate)
                information.CoalesceDestinationOnMergeUpdate = true;
            if (columnMapping.isPrimaryKey)
                Context.PrimaryKeyMappings.Add(information);
            if (columnMapping.isIdentity)
                information.IsIdentity = true;
            var isSourceCaseSensitive = Context.IsSourceCaseSensitive;
            var isDestinationCaseSensitive = Context.IsDestinationCaseSensitive;
            // Inherit keeps the context defaults. Sensitive makes both sides sensitive.
            // DestinationInsensitive makes only the source sensitive, and SourceInsensitive makes
            // only the destination sensitive.
            if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.Inherit)
            {
                isSourceCaseSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;

                isDestinationCaseSensitive = columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
            }

            information.IsSourceCaseSensitive = isSourceCaseSensitive;
            information.IsDestinationCaseSensitive = isDestinationCaseSensitive;

            // Each mapping joins exactly one source-side list and exactly one destination-side
            // list, based on the resolved sensitivity.
            if (isSourceCaseSensitive)
                Context.SourceCaseSensitiveMappings.Add(information);
            else
                Context.SourceCaseInsensitiveMappings.Add(information);

            if (isDestinationCaseSensitive)
                Context.DestinationCaseSensitiveMappings.Add(information);
            else
                Context.DestinationCaseInsensitiveMappings.Add(information);
        }

        /// <summary>
        /// Maps source fields to same-named destination columns through path accessors and marks
        /// each mapping as auto-mapped. Each match may be flagged as key or identity, wrapped by
        /// the value factory, configured by the column builder, and then joins InputMappings unless
        /// its column is a Timestamp type on a listed SQL Server provider or its direction is
        /// output-only or formula.
        /// </summary>
        private void MapColumnsByName()
        {
            var internalException = default(Exception);
            var internalSuccess = false;
            try
            {
                // As in MapColumnsByIndexerName, no source fields means no success flag and a
                // thrown exception.
                var sourceColumnList = GetRowFieldNames();
                if (sourceColumnList.Count > 0)
                {
                    var destinationRecords = Context.Table.GetColumns(this);
                    var matchColumns = GetMatchColumnNames();
                    var keyColumns = GetKeyColumnNames();
                    foreach (var sourceColumn in sourceColumnList)
                    {
                        if (!destinationRecords.ContainsKey(sourceColumn)) continue;
                        var columnInformation = FindColumn(sourceColumn, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                        var information = new ColumnMapping2
                        {
                            Accessor = Context.Iterator.ForPath(sourceColumn),
                            DestinationColumn = columnInformation,
                            DestinationName = columnInformation.Name,
                            DestinationEscapedName = columnInformation.EscapedName,
                            StagingName = columnInformation.EscapedName,
                            Collation = columnInformation.Collation,
                            IsAutoMapped = true
                        };

                        if (AutoMapValueFactory != null)
                        {
                            // Wraps the accessor so every read goes through AutoMapValueFactory.
                            // The mapping is then treated as a computed value.
                            information.Accessor = new FuncValueAccessor(sourceColumn, AutoMapValueFactory, information.Accessor);
                            Context.ComputedValueMappings.Add(information);
                        }

                        // A key match is by source name. When the key string is set, the
                        // destination name is also tried, so the source field "ID" resolving to
                        // destination "Id" matches "Id;Code". With only the lambda, just the
                        // source name is compared.
                        if (matchColumns.Count > 0)
                        {
                            if (matchColumns.Contains(sourceColumn)
                                || !string.IsNullOrEmpty(AutoMapKeyName) && (matchColumns.Contains(columnInformation.Name) || AutoMapKeyName == columnInformation.Name))
                                information.IsPrimaryKey = true;
                        }

                        // Identity matching follows the same rules as key matching, using the
                        // identity string and lambda.
                        if (keyColumns.Count > 0)
                        {
                            if (keyColumns.Contains(sourceColumn)
                                || !string.IsNullOrEmpty(AutoMapIdentityName) && (keyColumns.Contains(columnInformation.Name) || AutoMapIdentityName == columnInformation.Name))
                                information.IsIdentity = true;
                        }

                        // The key flag is applied before the builder runs; the builder's own key
                        // setting is filed separately by FileColumnMapping.
                        if (information.IsPrimaryKey)
                            Context.PrimaryKeyMappings.Add(information);
                        Context.Mappings.Add(information);

                        if (AutoMapColumnBuilder != null)
                        {
                            // Runs only when a column builder is supplied, and runs before the
                            // Timestamp and direction checks below.
                            RegisterColumnMapping(sourceColumn, information);
                        }

                        // Timestamp columns on these providers are still kept in Mappings and,
                        // through the builder, in other lists. The continue only keeps them out of
                        // InputMappings.
                        if (columnInformation.DbType != null)
                            if (columnInformation.DbType.ToString() == "Timestamp")
                                if (Provider == ProviderType.GlimpseSqlServer ||
                                    Provider == ProviderType.MiniProfilerSqlServer ||
                                    Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
                                    Provider == ProviderType.SqlServer)
                                    continue;

                        // Output and Formula mappings take no source value, so they are left out
                        // of the input list; every other direction is added.
                        if (information.Direction != ColumnMappingDirectionType.Output && information.Direction != ColumnMappingDirectionType.Formula)
                            Context.InputMappings.Add(information);
                    }

                    internalSuccess = true;
                }
            }
            catch (Exception exception)
            {
                internalException = exception;
            }

            if (!internalSuccess)
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", internalException);
        }

        /// <summary>
        /// Pairs the k-th source column with the k-th eligible destination column in table order.
        /// </summary>
        private void MapColumnsByOrdinal()
        {
            var internalException = default(Exception);
            var internalSuccess = false;
            try
            {
                var sourceColumnList = Context.Iterator;
                // Gets the source column count from the iterator's type; -1 marks an unrecognised
                // type, which is reported as a failure with a null inner exception. For a
                // DataRowCursor the count comes from the first row's table.
                var sourceColumnListCount = sourceColumnList is DataTableCursor
                    ? ((DataTableCursor) sourceColumnList).Table.Columns.Count
                    : sourceColumnList is DataReaderWrapper ? ((DataReaderWrapper) sourceColumnList).DataReader.FieldCount : sourceColumnList is DataRowCursor
                        ? ((DataRowCursor) sourceColumnList).RowEnumerable.First().Table.Columns.Count
                        : sourceColumnList is IDataReader ? (sourceColumnList as IDataReader).FieldCount : -1;
                if (sourceColumnListCount != -1)
                {
                    var currentSourceColumnListCount = 0;
                    for (var destinationColumnIndex = 0; destinationColumnIndex < Context.Table.Columns.Count; destinationColumnIndex++)
                    {
                        // Stops once every source column is mapped. Source columns beyond the
                        // destination column count are left unmapped.
                        if (currentSourceColumnListCount == sourceColumnListCount)
                            break;

                        var destinationColumn = Context.Table.Columns[destinationColumnIndex];
                        // On Insert, identity columns are skipped without consuming a source
                        // index. For destination [Id(identity), Name, Age] and two source columns,
                        // source 0 maps to Name and 1 to Age; under any other action, source 0
                        // maps to Id.
                        if (Action == BulkOperationActionType.Insert && destinationColumn.IsIdentity)
                            continue;

                        var information = new ColumnMapping2
                        {
                            Accessor = sourceColumnList.IndexedPath(currentSourceColumnListCount),
                            DestinationColumn = destinationColumn,
                            DestinationName = destinationColumn.Name,
                            DestinationEscapedName = destinationColumn.EscapedName,
                            StagingName = destinationColumn.EscapedName,
                            Collation = destinationColumn.Collation,
                            IsAutoMapped = true
                        };
                        Context.InputMappings.Add(information);

                        Context.Mappings.Add(information);
                        currentSourceColumnListCount++;
                    }

                    internalSuccess = true;
                }
            }
            catch (Exception exception)
            {
                internalException = exception;
            }

            if (!internalSuccess)
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", internalException);
        }

        private void ValidateBatchDelayInterval()
        {
            // Zero is accepted; only negative delays are rejected.
            if (BatchDelayInterval < 0)
                throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
        }

        private void ValidateBatchSize()
        {
            // The accepted range is 0 to 1,000,000 inclusive, so a BatchSize of exactly one
            // million passes.
            if (BatchSize < 0 || BatchSize > 1000000)
                throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
        }

        private void ValidateBatchTimeout()
        {
            // Zero is accepted; only negative timeouts are rejected.
            if (BatchTimeout < 0)
                throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
        }

        /// <summary>
        /// Reports only whether the lambda form is set; it does not look at any string-based
        /// setting.
        /// </summary>
        private bool HasIgnoreOnUpdateExpression()
        {
            return LambdaIgnoreOnUpdateExpression != null;
        }

        #endregion
    }
}
