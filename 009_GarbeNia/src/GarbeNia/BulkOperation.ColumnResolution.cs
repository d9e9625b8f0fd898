using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

#if DEBUG
#pragma warning disable IDE0051 // Remove unused private members
#endif
namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>Gets the column names of the data source.</summary>
        /// <returns>A list of columns names.</returns>
        private List<string> GetSourceColumnNames()
        {
            var columnNames = new List<string>();

            switch (Context.Options)
            {
                case DataTableReader tableReader:
                    DataTable table = tableReader.SourceTable;
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        columnNames.Add(table.Columns[i].ColumnName);
                    }
                    break;

                case DataRowListReader rowReader when rowReader.SourceRows.FirstOrDefault() is DataRow r:
                    var dataTable = r.Table;
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        columnNames.Add(dataTable.Columns[i].ColumnName);
                    }
                    break;

                case DataReaderWrapper readerWrapper:
                    IDataReader d = readerWrapper.Reader;
                    for (int i = 0; i < d.FieldCount; i++)
                    {
                        columnNames.Add(d.GetName(i));
                    }
                    break;
            }

            return columnNames;
        }

        /// <summary>Adds the first matching key column that is not already in the filters.</summary>
        private void AddFirstUnmappedKey()
        {
            foreach (BulkColumnInfo columnInfo in Context.Chunks.Where(x => x.IsComputed))
            {
                if (!columnInfo.IsIgnored)
                {
                    if (columnInfo.SchemaColumn == null || !columnInfo.SchemaColumn.IsIdentity)
                        continue;
                }

                if (Context.Filters.Contains(columnInfo))
                    continue;

                Context.Filters.Add(columnInfo);
                return;
            }
        }

        /// <summary>Gets the output column names.</summary>
        /// <returns>A list of output column names.</returns>
        private List<string> GetOutputColumnNames()
        {
            List<string> result = new List<string>();

            if (!string.IsNullOrEmpty(AutoMapIdentityNameSetting))
            {
                result = AutoMapIdentityNameSetting.Split(new [] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (AutoMapIdentityLambda != null)
            {
                result = LambdaMemberExtensions.GetAccessors(AutoMapIdentityLambda).Select(x => x.ToString()).ToList();
            }

            return result;
        }

        /// <summary>Resolves the column mappings by indexer name.</summary>
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ResolveByIndexerName()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                var columnNames = GetSourceColumnNames();
                var lookup = Context.TargetTable.GetColumnsByName(this);

                if (columnNames.Count > 0)
                {
                    foreach (var columnName in columnNames)
                    {
                        if (lookup.ContainsKey(columnName))
                        {
                            Column column = FindColumn(columnName, Context.UseIdentity, CaseSensitiveLookup, false);

                            BulkColumnInfo columnInfo = new BulkColumnInfo { Converter = Context.Options.CreateKeyAccessor(columnName), SchemaColumn = column, DefaultExpression = column.Name, Collation = column.EscapedName, SourceName = column.EscapedName, TargetName = column.clrTypeName };

                            Context.Chunks.Add(columnInfo);
                            Context.ParentTables.Add(columnInfo);
                        }
                    }

                    succeeded = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", exception);
            }
        }

        /// <summary>Gets the match column names.</summary>
        /// <returns>A list of match column names.</returns>
        private List<string> GetMatchColumnNames()
        {
            List<string> result = new List<string>();

            if (!string.IsNullOrEmpty(AutoMapKeyNameSetting))
            {
                result = AutoMapKeyNameSetting.Split(new [] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (AutoMapKeyLambda != null)
            {
                result = LambdaMemberExtensions.GetAccessors(AutoMapKeyLambda).Select(x => x.ToString()).ToList();
            }

            return result;
        }

        /// <summary>Applies the AutoMapColumnBuilder to a column and registers the column in the mapping state.</summary>
        /// <param name="dataColumnName">Name of the data column.</param>
        /// <param name="columnInfo">    The column information to register.</param>
        private void MapColumn(string dataColumnName, BulkColumnInfo columnInfo)
        {
            ColumnMapping columnMapping = new ColumnMapping(dataColumnName);

            columnInfo.Mapping = columnMapping;
            AutoMapColumnBuilder(dataColumnName, columnMapping);

            if (columnMapping.isConcurrencyColumn)
            {
                Context.IsTableResolved = true;
                Context.Partitions.Add(columnInfo);

                if (columnMapping.direction == ColumnMappingDirectionType.Input)
                {
                    Context.Dependencies.Add(columnInfo);

                    if (!columnMapping.IsFlagged)
                    {
                        if (!Context.Inclusions.Contains(columnInfo))
                        {
                            Context.Filters.Add(columnInfo);
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(columnMapping.sourceName))
            {
                Context.Transforms.Add(columnInfo);
            }
            else if (columnMapping.sourceOrdinal != -1)
            {
                Context.Validations.Add(columnInfo);
            }
            else if (columnMapping.sourceExpression != null)
            {
                Context.Conversions.Add(columnInfo);
            }
            else if (columnMapping.sourceValue != null)
            {
                Context.Exclusions.Add(columnInfo);
            }
            else if (columnMapping.sourceValueFactory != null)
            {
                if (!Context.Inclusions.Contains(columnInfo))
                {
                    Context.Inclusions.Add(columnInfo);
                }
            }

            if (!string.IsNullOrEmpty(columnMapping.destinationName))
            {
                Context.Triggers.Add(columnInfo);
            }
            else if (columnMapping.destinationOrdinal != -1)
            {
                Context.DefaultValues.Add(columnInfo);
            }
            else if (columnMapping.destinationExpression != null)
            {
                Context.Indexes.Add(columnInfo);
            }

            if (columnMapping.auditMode == ColumnMappingAuditModeType.Exclude)
            {
                Context.ComputedColumns.Add(columnInfo);
            }
            else if (columnMapping.auditMode == ColumnMappingAuditModeType.Include)
            {
                Context.ForeignKeys.Add(columnInfo);
            }

            if (columnMapping.direction != ColumnMappingDirectionType.Input)
            {
                if (columnMapping.direction == ColumnMappingDirectionType.Output)
                {
                    if (!Context.Filters.Contains(columnInfo))
                    {
                        Context.Filters.Add(columnInfo);
                    }
                }
                else if (columnMapping.direction == ColumnMappingDirectionType.InputOutput)
                {
                    if (!Context.Filters.Contains(columnInfo))
                    {
                        Context.Filters.Add(columnInfo);
                    }
                }
                else if (columnMapping.direction == ColumnMappingDirectionType.Formula)
                {
                    Context.Dependencies.Add(columnInfo);
                }
                else if (columnMapping.direction == ColumnMappingDirectionType.FormulaOutput)
                {
                    Context.Dependencies.Add(columnInfo);

                    if (!Context.Filters.Contains(columnInfo))
                    {
                        Context.Filters.Add(columnInfo);
                    }
                }
            }

            if (columnMapping.coalesceOnMergeUpdate)
                columnInfo.IsVersion = true;

            if (columnMapping.coalesceDestinationOnMergeUpdate)
                columnInfo.IsNaturalKey = true;

            if (columnMapping.isPrimaryKey)
                Context.Warnings.Add(columnInfo);

            if (columnMapping.isIdentity)
                columnInfo.IsIgnored = true;

            var isDestinationCaseSensitive = Context.ForceReload;
            var isSourceCaseSensitive = Context.UseIdentity;

            if (columnMapping.CaseSensitive != default(ColumnMappingCaseSensitiveType))
            {
                isDestinationCaseSensitive = (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive);
                isSourceCaseSensitive = (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive);
            }

            columnInfo.IsNullableOverride = isDestinationCaseSensitive;
            columnInfo.IsPrimaryKey = isSourceCaseSensitive;

            if (isDestinationCaseSensitive)
            {
                Context.Rewrites.Add(columnInfo);
            }
            else
            {
                Context.Aliases.Add(columnInfo);
            }

            if (isSourceCaseSensitive)
            {
                Context.CheckConstraints.Add(columnInfo);
            }
            else
            {
                Context.UniqueKeys.Add(columnInfo);
            }
        }

        /// <summary>Resolves the column mappings by name.</summary>
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ResolveByName()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                var columnNames = GetMemberNames();
                var keysPropertyNamesToMatch = GetMatchColumnNames();
                var outputColumnNames = GetOutputColumnNames();

                if (columnNames.Count > 0)
                {
                    var lookup = Context.TargetTable.GetColumnsByName(this);

                    foreach (var columnName in columnNames)
                    {
                        if (!lookup.ContainsKey(columnName))
                            continue;

                        Column column = FindColumn(columnName, Context.UseIdentity, CaseSensitiveLookup, false);

                        BulkColumnInfo columnInfo = new BulkColumnInfo { Converter = Context.Options.CreateAccessor(columnName), SchemaColumn = column, DefaultExpression = column.Name, Collation = column.EscapedName, SourceName = column.EscapedName, TargetName = column.clrTypeName, IsAutoMapped = true };

                        if (AutoMapValueFactorySetting != null)
                        {
                            columnInfo.Converter = new DelegateAccessor(columnName, AutoMapValueFactorySetting, columnInfo.Converter);
                            Context.Inclusions.Add(columnInfo);
                        }

                        if (keysPropertyNamesToMatch.Count > 0)
                        {
                            if (keysPropertyNamesToMatch.Contains(columnName) || (!string.IsNullOrEmpty(AutoMapKeyNameSetting) && (keysPropertyNamesToMatch.Contains(column.Name) || AutoMapKeyNameSetting == column.Name)))
                            {
                                columnInfo.IsComputed = true;
                            }
                        }

                        if (outputColumnNames.Count > 0)
                        {
                            if (outputColumnNames.Contains(columnName) || (!string.IsNullOrEmpty(AutoMapIdentityNameSetting) && (outputColumnNames.Contains(column.Name) || AutoMapIdentityNameSetting == column.Name)))
                            {
                                columnInfo.IsIgnored = true;
                            }
                        }

                        if (columnInfo.IsComputed)
                        {
                            Context.Warnings.Add(columnInfo);
                        }

                        Context.Chunks.Add(columnInfo);

                        if (AutoMapColumnBuilder != null)
                        {
                            MapColumn(columnName, columnInfo);
                        }

                        if (column.DbType != null)
                        {
                            if (column.DbType.ToString() == "Timestamp")
                            {
                                if ((Provider2 == ProviderType.GlimpseSqlServer || Provider2 == ProviderType.MiniProfilerSqlServer || Provider2 == ProviderType.HibernatingRhinosAppenderSqlServer || Provider2 == ProviderType.SqlServer))
                                {
                                    continue;
                                }
                            }
                        }

                        if ((columnInfo.Direction != ColumnMappingDirectionType.Output) && (columnInfo.Direction != ColumnMappingDirectionType.Formula))
                        {
                            Context.ParentTables.Add(columnInfo);
                        }
                    }

                    succeeded = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", exception);
            }
        }

        /// <summary>Resolves the column mappings by ordinal.</summary>
        /// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
        private void ResolveByOrdinal()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                var sources = Context.Options;

                int fieldCount = sources is DataTableReader sourceTable1 ? sourceTable1.SourceTable.Columns.Count
                    : sources is DataReaderWrapper sourceWrapper ? sourceWrapper.Reader.FieldCount
                    : sources is DataRowListReader sourceTable2 ? sourceTable2.SourceRows.First().Table.Columns.Count
                    : sources is IDataReader sourceReader ? sourceReader.FieldCount : -1;

                if (fieldCount != -1)
                {
                    int j = 0;

                    // Matching columns by index
                    for (int i = 0; i < Context.TargetTable.Columns.Count; i++)
                    {
                        if (j == fieldCount)
                        {
                            break;
                        }

                        Column column = Context.TargetTable.Columns[i];

                        if (ActionType != BulkOperationActionType.Insert || !column.IsIdentity)
                        {
                            BulkColumnInfo columnInfo = new BulkColumnInfo { Converter = sources.CreateIndexAccessor(j), SchemaColumn = column, DefaultExpression = column.Name, Collation = column.EscapedName, SourceName = column.EscapedName, TargetName = column.clrTypeName, IsAutoMapped = true };

                            Context.ParentTables.Add(columnInfo);
                            Context.Chunks.Add(columnInfo);
                            j++;
                        }
                    }

                    succeeded = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", exception);
            }
        }

        /// <summary>Validates the BatchDelayInterval value.</summary>
        private void ValidateBatchDelayInterval()
        {
            if (BatchDelayIntervalValue < 0)
            {
                throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>Validates the BatchSize value.</summary>
        private void ValidateBatchSize()
        {
            if (!(BatchSize2 >= 0 && BatchSize2 <= 1000000))
            {
                throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
            }
        }

        /// <summary>Validates the BatchTimeout value.</summary>
        private void ValidateBatchTimeout()
        {
            if (BatchTimeoutValue < 0)
            {
                throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
            }
        }

        private bool HasFilterExpression() => IgnoreColumnOutputLambda != null;

    }
}
#if DEBUG
#pragma warning restore IDE0051 // Remove unused private members
#endif
