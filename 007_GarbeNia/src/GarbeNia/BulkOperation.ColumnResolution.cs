/*
 * Builds column mapping states for a bulk operation under AutoMap. It matches source columns from
 * a data table, data rows or a data reader to the destination schema's columns in one of three
 * ways: by indexer name, by name or by ordinal. Each resolver creates ColumnMappingState objects,
 * adds them to Context.SizedColumns and usually to Context.ReadOnlyColumns, and wraps any failure,
 * or a source it cannot read, in an Exception with a fixed message. ResolveByName also applies key
 * and update names, and when AutoMapColumnBuilder is set it passes each state to
 * ApplyColumnMapping, which sorts the state into further Context lists. Range checks for batch
 * settings and a small helper complete the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// A class reprensating a bulk operation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Private

        #region AutoMap

        /// <summary>
        /// Collects source column names according to the type of Context.Metadata: a table's
        /// columns, the columns of the first source row's table, or a reader's field names in
        /// ordinal order. An empty DataRowCursor or any other source type gives an empty list, and
        /// ResolveByIndexerName then fails.
        /// </summary>
        private List<string> ReadSourceColumnNames()
        {
            var columnNames = new List<string>();
            var source = Context.Metadata;

            if (source is DataTableCursor)
                foreach (DataColumn item in ((DataTableCursor) source).Table.Columns)
                    columnNames.Add(item.ColumnName);
            else if (source is DataRowCursor)
            {
                // Only the first row is read, so the names come from that row's table alone.
                var dataRow = ((DataRowCursor) source).SourceRows.FirstOrDefault();
                if (dataRow != null)
                {
                    var dataTable = dataRow.Table;

                    for (var i = 0; i < dataTable.Columns.Count; i++)
                        columnNames.Add(dataTable.Columns[i].ColumnName);
                }
            }
            else if (source is DataReaderCursor)
            {
                // No row is read here; the names come from FieldCount and GetName.
                var dbDataReader = ((DataReaderCursor) source).Reader;
                for (var i = 0; i < dbDataReader.FieldCount; i++)
                    columnNames.Add(dbDataReader.GetName(i));
            }

            return columnNames;
        }

        /// <summary>
        /// Walks pending states in SizedColumns order and skips each one that is neither computed
        /// nor backed by an identity schema column. The first state that qualifies is added to
        /// DefaultColumns unless it is already there, in which case the loop stops without adding
        /// anything, so at most one state is added per call.
        /// </summary>
        private void MarkFirstPendingMapping()
        {
            foreach (var mappingState in Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsPendingMapping))
            {
                if (!mappingState.IsComputed)
                    if ((mappingState.SchemaColumn == null) || !mappingState.SchemaColumn.IsIdentity)
                        continue;

                if (Context.DefaultColumns.Contains(mappingState))
                    break;

                Context.DefaultColumns.Add(mappingState);
                return;
            }
        }

        private List<string> ResolveUpdateColumnNames()
        {
            var updateNames = new List<string>();
            // A non-empty AutoMapIdentityNameValue is split on ';' with empty entries dropped, and
            // it takes precedence over the expression. The expression's member paths are turned
            // into column names only when no string is set, and with neither setting the list
            // stays empty, so ResolveByName marks no state as updated.
            if (!string.IsNullOrEmpty(AutoMapIdentityNameValue))
                updateNames =
                    AutoMapIdentityNameValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            else if (AutoMapIdentityExpressionValue != null)
                updateNames = LambdaExpressionExtensions.GetMemberPaths(AutoMapIdentityExpressionValue)
                    .Select(ColumnMatchCache.AttributePredicates.GetUpdateColumnName).ToList();

            return updateNames;
        }

        /// <summary>
        /// Maps each source name that is among the destination's available columns and reads its
        /// values through an accessor keyed by that name. Names that are not available are skipped
        /// silently. Unlike ResolveByName, no key, update, value getter or builder settings are
        /// applied, and every matched state goes to both SizedColumns and ReadOnlyColumns.
        /// </summary>
        private void ResolveByIndexerName()
        {
            var succeed = false;
            Exception ex = null;
            try
            {
                var columnNames = ReadSourceColumnNames();
                var availableColumns = Context.SchemaTable.GetAvailableColumns(this);

                if (columnNames.Count > 0)
                {
                    foreach (var columnName in columnNames)
                        if (availableColumns.ContainsKey(columnName))
                        {
                            var column = FindColumn(columnName, Context.IsTempTable, CaseSensitive2, false);
                            var mappingState =
                                new ColumnMappingState
                                {
                                    Reference = Context.Metadata.CreateIndexAccessor(columnName),
                                    SchemaColumn = column,
                                    CollationName = column.Name,
                                    DbTypeName = column.EscapedName,
                                    ColumnName = column.EscapedName,
                                    DataTypeName = column.Alias
                                };

                            Context.SizedColumns.Add(mappingState);
                            Context.ReadOnlyColumns.Add(mappingState);
                        }

                    // Set even when no name matched, so a source with columns but no matches
                    // succeeds with zero mappings. A source with no column names leaves this false
                    // and throws with a null inner exception.
                    succeed = true;
                }
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!succeed)
                throw new Exception(
                    "An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.",
                    ex);
        }

        private List<string> ResolveKeyColumnNames()
        {
            var keyNames = new List<string>();
            // The same rule applies to keys: "Id;;Code;" gives Id and Code, and the string wins
            // over AutoMapKeyExpressionValue.
            if (!string.IsNullOrEmpty(AutoMapKeyNameValue))
                keyNames =
                    AutoMapKeyNameValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            else if (AutoMapKeyExpressionValue != null)
                keyNames = LambdaExpressionExtensions.GetMemberPaths(AutoMapKeyExpressionValue)
                    .Select(ColumnMatchCache.AttributePredicates.GetKeyColumnName).ToList();

            return keyNames;
        }

        /// <summary>
        /// Lets AutoMapColumnBuilder configure a ColumnMapping for the source name, attaches it to
        /// the state, and then files the state into Context lists by each of the mapping's
        /// settings. The categories are independent, so one state can sit in several lists, and
        /// within a category only the first matching branch applies.
        /// </summary>
        private void ApplyColumnMapping(string sourceName, ColumnMappingState mappingState)
        {
            var columnMapping = new ColumnMapping(sourceName);
            AutoMapColumnBuilder(sourceName, columnMapping);
            mappingState.Mapping = columnMapping;

            // An identity mapping makes the operation transactional. For Input direction it is
            // also added to DefaultColumns unless output is ignored or the state is already in
            // ValueFactoryMappings.
            // A concurrency column makes the operation compare and read back its value.
            if (columnMapping.IsConcurrencyColumn)
            {
                Context.IsTransactional = true;
                Context.ConcurrencyColumns.Add(mappingState);

                // For example, an Input concurrency column with IgnoreOutput false ends up in
                // ConcurrencyColumns, ForeignKeyColumns and DefaultColumns. With IgnoreOutput
                // true, or when the state is already in ValueFactoryMappings, it ends up in only
                // the first two.
                if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                {
                    Context.ForeignKeyColumns.Add(mappingState);
                    if (!columnMapping.IgnoreOutput && !Context.ValueFactoryMappings.Contains(mappingState))
                        Context.DefaultColumns.Add(mappingState);
                }
            }

            // Source of the value
            if (!string.IsNullOrEmpty(columnMapping.SourceName))
                Context.SourceNameMappings.Add(mappingState);
            else if (columnMapping.SourceOrdinal != -1)
                Context.SourceOrdinalMappings.Add(mappingState);
            else if (columnMapping.SourceExpression != null)
                Context.SourceExpressionMappings.Add(mappingState);
            else if (columnMapping.ConstantValue != null)
                Context.ConstantValueMappings.Add(mappingState);
            else if (columnMapping.SourceValueFactory != null)
            {
                // Only one source list is chosen, in this order: a non-empty name, an ordinal
                // other than -1, an expression, a non-null constant, a factory. The Contains check
                // keeps a state that ResolveByName already placed in ValueFactoryMappings from
                // being listed twice.
                if (!Context.ValueFactoryMappings.Contains(mappingState))
                    Context.ValueFactoryMappings.Add(mappingState);
            }

            // Destination column
            if (!string.IsNullOrEmpty(columnMapping.DestinationName))
                Context.DestinationNameMappings.Add(mappingState);
            else if (columnMapping.DestinationOrdinal != -1)
                Context.DestinationOrdinalMappings.Add(mappingState);
            else if (columnMapping.DestinationExpression != null)
                Context.DestinationExpressionMappings.Add(mappingState);

            // AUDIT
            if (columnMapping.AuditMode == ColumnMappingAuditModeType.Exclude)
                Context.FormulaColumns.Add(mappingState);
            else if (columnMapping.AuditMode == ColumnMappingAuditModeType.Include)
                Context.PrimaryKeys.Add(mappingState);

            // DIRECTION
            if ((columnMapping.Direction == ColumnMappingDirectionType.Output) ||
                (columnMapping.Direction == ColumnMappingDirectionType.InputOutput))
            {
                // Output and InputOutput states go to DefaultColumns once. Formula states go only
                // to ForeignKeyColumns, FormulaOutput states go to both, and Input states get
                // nothing from this step.
                if (!Context.DefaultColumns.Contains(mappingState))
                    Context.DefaultColumns.Add(mappingState);
            }
            else if (columnMapping.Direction == ColumnMappingDirectionType.Formula)
                Context.ForeignKeyColumns.Add(mappingState);
            else if (columnMapping.Direction == ColumnMappingDirectionType.FormulaOutput)
            {
                Context.ForeignKeyColumns.Add(mappingState);
                if (!Context.DefaultColumns.Contains(mappingState))
                    Context.DefaultColumns.Add(mappingState);
            }

            // These two flags only mark the state for coalescing during a merge update; no list is
            // changed.
            if (columnMapping.IsRowVersion)
                mappingState.CoalesceOnMergeUpdate = true;

            if (columnMapping.HasCustomSource)
                mappingState.CoalesceDestinationOnMergeUpdate = true;

            if (columnMapping.IsPrimaryKey)
                Context.ConvertedColumns.Add(mappingState);

            // Identity and computed columns are neither inserted nor updated; the database
            // produces their value.
            if (columnMapping.IsIdentity || columnMapping.IsComputed)
                mappingState.IsComputed = true;

            // CASE SENSITIVE
            var sourceCaseSensitive = Context.IsIdentityInsert;
            // These defaults apply when CaseSensitive is Inherit: the source flag follows
            // Context.IsIdentityInsert and the destination flag follows Context.IsTempTable.
            var destinationCaseSensitive = Context.IsTempTable;
            if (columnMapping.CaseSensitive != ColumnMappingCaseSensitiveType.Inherit)
            {
                // Sensitive sets both flags. DestinationInsensitive sets only the source flag,
                // SourceInsensitive sets only the destination flag, and any other non-Inherit
                // value clears both.
                sourceCaseSensitive = (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive) ||
                                      (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive);
                destinationCaseSensitive = (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive) ||
                                           (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive);
            }

            // The two flags are stored in the state's IsIdentity and IsNullable properties. Each
            // flag also selects exactly one list below, so every state ends up in one of
            // SourceColumns or UnmatchedColumns and in one of CaseSensitiveMappings or
            // CaseInsensitiveMappings.
            mappingState.IsIdentity = sourceCaseSensitive;
            mappingState.IsNullable = destinationCaseSensitive;

            if (sourceCaseSensitive)
                Context.SourceColumns.Add(mappingState);
            else
                Context.UnmatchedColumns.Add(mappingState);

            if (destinationCaseSensitive)
                Context.CaseSensitiveMappings.Add(mappingState);
            else
                Context.CaseInsensitiveMappings.Add(mappingState);
        }

        /// <summary>
        /// Maps source names to available destination columns and reads values through a name
        /// accessor, with each state marked as mapped. Key and update names are resolved once
        /// before the loop and tested against every column. At least one source name is needed to
        /// succeed, and any exception is wrapped with a fixed message.
        /// </summary>
        private void ResolveByName()
        {
            var succeed = false;
            Exception ex = null;
            try
            {
                var sourceNames = GetColumnNames();

                // KEY
                var keyNames = ResolveKeyColumnNames();

                // UPDATE
                var updateNames = ResolveUpdateColumnNames();

                // RESOLVE
                var availableColumns = Context.SchemaTable.GetAvailableColumns(this);

                if (sourceNames.Count > 0)
                {
                    foreach (var sourceName in sourceNames)
                    {
                        if (!availableColumns.ContainsKey(sourceName))
                            continue;

                        var column = FindColumn(sourceName, Context.IsTempTable, CaseSensitive2, false);
                        var mappingState =
                            new ColumnMappingState
                            {
                                Reference = Context.Metadata.CreateAccessor(sourceName),
                                SchemaColumn = column,
                                CollationName = column.Name,
                                DbTypeName = column.EscapedName,
                                ColumnName = column.EscapedName,
                                DataTypeName = column.Alias,
                                IsMapped = true
                            };

                        if (ColumnValueGetter != null)
                        {
                            // The getter wraps the original accessor, which is passed in as the
                            // fallback. The state is also recorded in ValueFactoryMappings.
                            mappingState.Reference = new ComputedAccessor(sourceName, ColumnValueGetter, mappingState.Reference);
                            Context.ValueFactoryMappings.Add(mappingState);
                        }

                        // SOURCE - Key
                        if (keyNames.Count > 0)
                            if (keyNames.Contains(sourceName) ||
                                (!string.IsNullOrEmpty(AutoMapKeyNameValue) &&
                                 (keyNames.Contains(column.Name) || (AutoMapKeyNameValue == column.Name))))
                                mappingState.IsPrimaryKey = true;

                        // SOURCE - Update
                        if (updateNames.Count > 0)
                            if (updateNames.Contains(sourceName) ||
                                (!string.IsNullOrEmpty(AutoMapIdentityNameValue) &&
                                 (updateNames.Contains(column.Name) || (AutoMapIdentityNameValue == column.Name))))
                                mappingState.IsComputed = true;

                        // In the tests above, a state is a key when its source name is in
                        // keyNames. When the keys come from the string, it is also a key when the
                        // destination column's name is in the list or equals the whole string. For
                        // example, the key string "CUST_ID" marks source "CustomerId" if
                        // FindColumn resolved that source to a column named CUST_ID. The
                        // expression form matches by source name only, and the update test follows
                        // the same rules to set IsComputed.
                        if (mappingState.IsPrimaryKey)
                            Context.ConvertedColumns.Add(mappingState);

                        // Every matched state goes to SizedColumns, whatever happens below.
                        Context.SizedColumns.Add(mappingState);

                        if (AutoMapColumnBuilder != null)
                            ApplyColumnMapping(sourceName, mappingState);

                        // With the SQL Server provider types listed, a column whose DbType reads
                        // "Timestamp" stays in every list filled so far but is never added to
                        // ReadOnlyColumns.
                        if (column.DbType != null)
                            if (column.DbType.ToString() == "Timestamp")
                                if ((Provider == ProviderType.GlimpseSqlServer) ||
                                    (Provider == ProviderType.MiniProfilerSqlServer) ||
                                    (Provider == ProviderType.HibernatingRhinosAppenderSqlServer) ||
                                    (Provider == ProviderType.SqlServer))
                                    continue;

                        // States whose Direction is Output or Formula are also left out of
                        // ReadOnlyColumns; all others are added.
                        if ((mappingState.Direction != ColumnMappingDirectionType.Output) &&
                            (mappingState.Direction != ColumnMappingDirectionType.Formula))
                            Context.ReadOnlyColumns.Add(mappingState);
                    }

                    // Reached even when no source name matched, so a run with zero mappings still
                    // succeeds.
                    succeed = true;
                }
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!succeed)
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.",
                    ex);
        }

        /// <summary>
        /// Pairs source fields with destination schema columns in schema order. The field count
        /// comes from the cursor type, or from an IDataReader source; any other source leaves the
        /// count at -1 and throws with a null inner exception. An empty DataRowCursor throws from
        /// First, and that exception is wrapped like any other failure.
        /// </summary>
        private void ResolveByOrdinal()
        {
            var succeed = false;
            Exception ex = null;
            try
            {
                var source = Context.Metadata;
                var count = -1;
                if (source is DataTableCursor)
                    count = ((DataTableCursor)source).Table.Columns.Count;
                else if (source is DataReaderCursor)
                    count = ((DataReaderCursor)source).Reader.FieldCount;
                else if (source is DataRowCursor)
                    count = ((DataRowCursor)source).SourceRows.First().Table.Columns.Count;
                else if (source is IDataReader)
                    count = ((IDataReader)source).FieldCount;

                if (count != -1)
                {
                    var sourceOrdinal = 0;
                    for (var i = 0; i < Context.SchemaTable.Columns.Count; i++)
                    {
                        // Stops once every source field has a column, so any remaining destination
                        // columns stay unmapped. With more fields than columns, the extra fields
                        // are simply never used. A count of 0 ends the loop at once and succeeds
                        // with no mappings.
                        if (sourceOrdinal == count)
                            break;

                        var column = Context.SchemaTable.Columns[i];
                        // With Insert, identity columns are skipped without advancing
                        // sourceOrdinal. For example, with 3 source fields and destination columns
                        // Id (identity), A, B, C, D, the fields map to A, B and C, and Id is never
                        // mapped.
                        if ((ActionType != BulkOperationActionType.Insert) || !column.IsIdentity)
                        {
                            var mappingState =
                                new ColumnMappingState
                                {
                                    Reference = source.CreateIndexAccessor(sourceOrdinal),
                                    SchemaColumn = column,
                                    CollationName = column.Name,
                                    DbTypeName = column.EscapedName,
                                    ColumnName = column.EscapedName,
                                    DataTypeName = column.Alias,
                                    IsMapped = true
                                };

                            Context.SizedColumns.Add(mappingState);
                            Context.ReadOnlyColumns.Add(mappingState);
                            // Advanced only when a column is mapped, so it counts consumed source
                            // fields, not schema positions.
                            sourceOrdinal++;
                        }
                    }

                    succeed = true;
                }
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!succeed)
                throw new Exception(
                    "An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", ex);
        }
        #endregion

        #region Checks
        /// <summary>
        /// Zero passes; only a negative interval throws.
        /// </summary>
        private void ValidateBatchDelayInterval()
        {
            if (DelayIntervalValue < 0)
                throw
                    new Exception(
                        "Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
        }

        private void ValidateBatchSize()
        {
            // Both bounds are inclusive: 0 and 1000000 pass, while -1 and 1000001 throw.
            if ((BatchSize2 < 0) || (BatchSize2 > 1000000))
                throw
                    new Exception(
                        "Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
        }

        private void ValidateBatchTimeout()
        {
            // Zero passes; only a negative timeout throws.
            if (BatchTimeoutValue < 0)
                throw
                    new Exception(
                        "Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
        }
        #endregion

        #region Helpers
        /// <summary>
        /// True whenever an expression is set, whatever members it selects.
        /// </summary>
        private bool HasIgnoreColumnOutputExpression()
        {
            return IgnoreColumnOutputExpressionValue != null;
        }
        #endregion

        #endregion
    }
}
