/*
 * Builds the column mappings of a bulk operation and checks its batch settings. Three auto map
 * strategies (by indexer name, by name and by ordinal) read the source's column names or column
 * count and match them against the destination schema columns. For each match they create a
 * ColumnMapping2 and add it to lists on the shared Context, such as AllColumns, InputColumns and
 * OutputColumns. Name mapping also uses explicit or expression-derived input and output name
 * lists, and when a column builder is set, ApplyColumnMapping sorts each mapping into further
 * Context lists. Each strategy needs Context.DataSource and Context.InformationSchemaTable to be
 * set. On any failure, or when it resolves nothing, it throws an Exception with a message for that
 * strategy and the cause, if any, as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>A bulk operation.</summary>
    /// <seealso cref="T:System.IDisposable"/>
    public partial class BulkOperation : IDisposable
    {
        #region Method

        /// <summary>Gets the column names of the source data.</summary>
        /// <returns>A List&lt;string&gt;</returns>
        private List<string> GetSourceColumnNames()
        {
            List<string> columnsDataObject = new List<string>();

            // Names come from the source's column metadata, not from its values, so a
            // DataTableSource with columns Id and Name gives ["Id", "Name"]. A source of any other
            // type matches no case and returns an empty list.
            switch (Context.DataSource)
            {
                case DataTableSource dataTableSource:
                    DataTable dataTable = dataTableSource.Table;
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        columnsDataObject.Add(dataTable.Columns[i].ColumnName);
                    }
                    break;
                case DataRowSource dataRowSource:
                    // Column names are read from the table that owns the first row. An empty row
                    // sequence gives no names, which makes ApplyIndexerAutoMap throw.
                    DataRow rowCollection = dataRowSource.Rows.FirstOrDefault();

                    if (rowCollection != null)
                    {
                        DataTable rowTable = rowCollection.Table;
                        for (int i = 0; i < rowTable.Columns.Count; i++)
                        {
                            columnsDataObject.Add(rowTable.Columns[i].ColumnName);
                        }
                    }
                    break;
                case DataReaderSource dataReaderSource:
                    // FieldCount and GetName read the reader's schema, so this works before any
                    // row has been read.
                    IDataReader dataReader = dataReaderSource.Reader;
                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        columnsDataObject.Add(dataReader.GetName(i));
                    }
                    break;
            }

            return columnsDataObject;
        }

        /// <summary>Adds the first output or identity mapping to the output mappings.</summary>
        private void MarkFirstIdentityMapping()
        {
            // Mappings are checked in AllColumns order after the assembly filter. Only the first
            // mapping that is marked as output or whose destination column is an identity is
            // added, so at most one mapping joins OutputColumns here.
            foreach (ColumnMapping2 mapping in Context.AllColumns.Where(AssemblyFilters.AssemblyPredicates.FilterMapping))
            {
                // A mapping with no Column counts as non-identity, so it is picked only when
                // IsOutput is set.
                if (!mapping.IsOutput && (mapping.Column == null || !mapping.Column.IsIdentity))
                {
                    continue;
                }

                // The check keeps OutputColumns free of duplicates when the column was already
                // added as a key or by its direction.
                if (!Context.OutputColumns.Contains(mapping))
                {
                    Context.OutputColumns.Add(mapping);
                }

                // The method returns even when the mapping was already present, so later output or
                // identity mappings are never considered.
                return;
            }
        }

        /// <summary>Gets the output column names.</summary>
        /// <returns>A List&lt;string&gt;</returns>
        private List<string> GetOutputColumnNames()
        {
            List<string> columnNames = new List<string>();

            // With neither OutputColumnNames nor AutoMapIdentityExpressionValue set, the list
            // stays empty and ApplyNameAutoMap flags no column as output.
            if (!string.IsNullOrEmpty(OutputColumnNames))
            {
                // Names are separated by ";" and empty entries are dropped, so "A;;B;" gives ["A",
                // "B"]. An explicit name list takes precedence over AutoMapIdentityExpressionValue.
                columnNames = OutputColumnNames.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (AutoMapIdentityExpressionValue != null)
            {
                // Each member path of the expression becomes one name through SelectOutputName.
                columnNames = ExpressionExtensions2.ToMemberPaths(AutoMapIdentityExpressionValue).Select(AssemblyFilters.AssemblyPredicates.SelectOutputName).ToList();
            }

            return columnNames;
        }

        /// <summary>Execute auto map by indexer name.</summary>
        private void ApplyIndexerAutoMap()
        {
            // The locals are declared outside the try, so the single throw at the end can report
            // the captured exception.
            Dictionary<string, Column> columnsInfo = null;
            ColumnMapping2 columnOrigin = null;
            bool status = false;
            Exception exception = null;
            try
            {
                List<string> columnsDataObject = GetSourceColumnNames();

                // The schema dictionary is used only as a quick membership test. The column itself
                // is resolved through FindColumn.
                columnsInfo = Context.InformationSchemaTable.GetSchemaColumnInsensitiveDictionary(this);

                if (columnsDataObject.Count > 0)
                {
                    // Fast Check Match
                    foreach (string columnName in columnsDataObject)
                    {
                        // Source names with no destination column are skipped without error.
                        // Matches are resolved with the source case-sensitivity setting and
                        // FallbackToCaseInsensitive.
                        if (columnsInfo.ContainsKey(columnName))
                        {
                            Column column = FindColumn(columnName, Context.IsSourceCaseSensitive, FallbackToCaseInsensitive, false);

                            columnOrigin = new ColumnMapping2
                            {
                                Binding = Context.DataSource.CreateBinding(columnName),
                                Column = column,
                                Name = column.Name,
                                EscapedName = column.EscapedName,
                                StagingName = column.EscapedName,
                            };

                            // Every match becomes an input column. This strategy runs no column
                            // builder and does no output handling.
                            Context.AllColumns.Add(columnOrigin);
                            Context.InputColumns.Add(columnOrigin);
                        }
                    }

                    // Status is set only when the source exposed at least one column. An empty
                    // source leaves it false, and the exception thrown below then has a null inner
                    // exception.
                    status = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is kept instead of rethrown, so both failure paths share one
                // wrapped throw.
                exception = ex;
            }

            if (!status)
            {
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", exception);
            }
        }

        /// <summary>Gets the input column names.</summary>
        /// <returns>A List&lt;string&gt;</returns>
        private List<string> GetInputColumnNames()
        {
            List<string> columnNames = new List<string>();

            if (!string.IsNullOrEmpty(InputColumnNames))
            {
                // The same ";" splitting rules as for output names apply. An explicit name list
                // takes precedence over AutoMapKeyExpressionValue.
                columnNames = InputColumnNames.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else if (AutoMapKeyExpressionValue != null)
            {
                // Each key member path becomes one name through SelectInputName. Without
                // InputColumnNames or a key expression, the list is empty.
                columnNames = ExpressionExtensions2.ToMemberPaths(AutoMapKeyExpressionValue).Select(AssemblyFilters.AssemblyPredicates.SelectInputName).ToList();
            }

            return columnNames;
        }

        /// <summary>Applies the column builder options to an auto mapped column.</summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="mapping">The mapping.</param>
        private void ApplyColumnMapping(string columnName, ColumnMapping2 mapping)
        {
            // A new ColumnMapping is created for each column and passed to AutoMapColumnBuilder to
            // fill in. The filled mapping is then attached, and its settings decide which Context
            // lists receive the ColumnMapping2.
            ColumnMapping columnMapping = new ColumnMapping(columnName);
            AutoMapColumnBuilder(columnName, columnMapping);
            mapping.Mapping = columnMapping;

            // Key
            if (columnMapping.IsPrimaryKey)
            {
                Context.HasPrimaryKey = true;
                Context.PrimaryKeyColumns.Add(mapping);
                // With the direction left at its default, a key column is also queued as output,
                // unless it is excluded from output or its value already comes from a value
                // factory.
                if (columnMapping.Direction == default(ColumnMappingDirectionType))
                {
                    Context.PrimaryKeyColumns.Add(mapping);
                    if (!columnMapping.ExcludeFromOutput && !Context.ValueFactoryMappings.Contains(mapping))
                    {
                        Context.OutputColumns.Add(mapping);
                    }
                }
            }

            // Value
            if (!string.IsNullOrEmpty(columnMapping.ValueName))
            {
                Context.ValueNameMappings.Add(mapping);
            }
            else if (columnMapping.ValueOrdinal != -1)
            {
                Context.ValueOrdinalMappings.Add(mapping);
            }
            else if (columnMapping.ValueExpression != null)
            {
                Context.ValueExpressionMappings.Add(mapping);
            }
            else if (columnMapping.ValueFormatter != null)
            {
                Context.ValueFormatterMappings.Add(mapping);
            }
            else if (columnMapping.ValueFactory != null && !Context.ValueFactoryMappings.Contains(mapping))
            {
                Context.ValueFactoryMappings.Add(mapping);
            }

            // Source
            if (!string.IsNullOrEmpty(columnMapping.SourceName))
            {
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

            // Audit modes other than Exclude and Include add the mapping to neither audit list.
            if (columnMapping.Audit == ColumnMappingAuditModeType.Exclude)
            {
                Context.AuditExcludeMappings.Add(mapping);
            }
            else if (columnMapping.Audit == ColumnMappingAuditModeType.Include)
            {
                Context.AuditIncludeMappings.Add(mapping);
            }

            // Input adds nothing here. Output and InputOutput join OutputColumns once. Formula
            // joins PrimaryKeyColumns. FormulaOutput joins both lists.
            if (columnMapping.Direction != ColumnMappingDirectionType.Input)
            {
                if ((columnMapping.Direction == ColumnMappingDirectionType.Output || columnMapping.Direction == ColumnMappingDirectionType.InputOutput) && !Context.OutputColumns.Contains(mapping))
                {
                    Context.OutputColumns.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.Formula)
                {
                    Context.PrimaryKeyColumns.Add(mapping);
                }
                else if (columnMapping.Direction == ColumnMappingDirectionType.FormulaOutput)
                {
                    Context.PrimaryKeyColumns.Add(mapping);
                    if (!Context.OutputColumns.Contains(mapping))
                    {
                        Context.OutputColumns.Add(mapping);
                    }
                }
            }

            if (columnMapping.IsAllNulls)
            {
                mapping.IsColumnNull = true;
            }
            if (columnMapping.IsAllDefaults)
            {
                mapping.IsColumnDefault = true;
            }

            // IsInputColumn adds the mapping to InputColumns directly, while IsOutputColumn only
            // sets the flag, which MarkFirstIdentityMapping later checks.
            if (columnMapping.IsInputColumn)
            {
                Context.InputColumns.Add(mapping);
            }
            if (columnMapping.IsOutputColumn)
            {
                mapping.IsOutput = true;
            }

            // Matching
            bool isDestinationCaseSensitive = Context.IsDestinationCaseSensitive;
            bool isSourceCaseSensitive = Context.IsSourceCaseSensitive;

            // A non-default per-column setting replaces both context defaults. Sensitive makes
            // both sides true, SourceInsensitive gives a sensitive destination and an insensitive
            // source, DestinationInsensitive gives the reverse, and any other non-default value
            // makes both false.
            if (columnMapping.CaseSensitive != default(ColumnMappingCaseSensitiveType))
            {
                isDestinationCaseSensitive = (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                              columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive);

                isSourceCaseSensitive = (columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive ||
                                         columnMapping.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive);
            }

            mapping.CaseSensitiveDestination = isDestinationCaseSensitive;
            mapping.CaseSensitiveSource = isSourceCaseSensitive;

            // Sensitive
            if (isDestinationCaseSensitive)
            {
                Context.DestinationCaseSensitiveMappings.Add(mapping);
            }
            else
            {
                Context.DestinationCaseInsensitiveMappings.Add(mapping);
            }

            if (isSourceCaseSensitive)
            {
                Context.SourceCaseSensitiveMappings.Add(mapping);
            }
            else
            {
                Context.SourceCaseInsensitiveMappings.Add(mapping);
            }
        }

        /// <summary>Execute auto map by name.</summary>
        private void ApplyNameAutoMap()
        {
            List<string> inputColumnNames = null;
            List<string> outputColumnNames = null;
            Dictionary<string, Column> columnsInfo = null;
            bool status = false;
            Exception exception = null;
            try
            {
                // Unlike the indexer strategy, this one takes its candidate names from
                // GetMemberNames instead of the source's column metadata.
                List<string> columnsDataObject = GetMemberNames();

                inputColumnNames = GetInputColumnNames();

                outputColumnNames = GetOutputColumnNames();

                columnsInfo = Context.InformationSchemaTable.GetSchemaColumnInsensitiveDictionary(this);

                if (columnsDataObject.Count > 0)
                {
                    // Fast Check Match - Destination Column Information
                    foreach (string columnName in columnsDataObject)
                    {
                        // As in ApplyIndexerAutoMap, names missing from the destination schema are
                        // dropped without error. Matched mappings here are marked IsAutoMap.
                        if (columnsInfo.ContainsKey(columnName))
                        {
                            Column column = FindColumn(columnName, Context.IsSourceCaseSensitive, FallbackToCaseInsensitive, false);
                            ColumnMapping2 columnOrigin = new ColumnMapping2
                            {
                                Binding = Context.DataSource.CreateBinding(columnName),
                                Column = column,
                                Name = column.Name,
                                EscapedName = column.EscapedName,
                                StagingName = column.EscapedName,
                                IsAutoMap = true
                            };

                            // The wrapper gets the column name, the function and the original
                            // binding, so the function can work with the value the original
                            // binding provides. The mapping is recorded as a value factory
                            // mapping, which ApplyColumnMapping checks before adding it again.
                            if (ColumnValueFunction != null)
                            {
                                columnOrigin.Binding = new ColumnValueWrapper(columnName, ColumnValueFunction, columnOrigin.Binding);
                                Context.ValueFactoryMappings.Add(columnOrigin);
                            }

                            #region Input and Output Columns

                            // A column is flagged as input when its source name is in the list,
                            // or, with an explicit InputColumnNames, when its destination name is
                            // in the list or equals the whole string. List.Contains compares with
                            // case, so "id;name" does not flag a source column named "ID".
                            if (inputColumnNames.Count > 0 &&
                                (inputColumnNames.Contains(columnName) ||
                                 (!string.IsNullOrEmpty(InputColumnNames) && (inputColumnNames.Contains(column.Name) || InputColumnNames == column.Name))))
                            {
                                columnOrigin.IsInputColumn = true;
                            }

                            // Output flags follow the same rule, using the output name list and
                            // OutputColumnNames.
                            if (outputColumnNames.Count > 0 &&
                                (outputColumnNames.Contains(columnName) ||
                                 (!string.IsNullOrEmpty(OutputColumnNames) && (outputColumnNames.Contains(column.Name) || OutputColumnNames == column.Name))))
                            {
                                columnOrigin.IsOutput = true;
                            }

                            #endregion

                            if (columnOrigin.IsInputColumn)
                            {
                                Context.InputColumns.Add(columnOrigin);
                            }

                            // The mapping is added to AllColumns before any filtering. A column
                            // skipped below therefore still counts for output and identity
                            // handling.
                            Context.AllColumns.Add(columnOrigin);

                            // The builder runs after the input and output flags are set, so its
                            // settings are added on top of them.
                            if (AutoMapColumnBuilder != null)
                            {
                                ApplyColumnMapping(columnName, columnOrigin);
                            }

                            // Columns whose DbType text is "Timestamp" are skipped for the listed
                            // SQL Server provider types, so they are never added to InputColumns
                            // below but stay in AllColumns.
                            if (column.DbType != null && column.DbType.ToString() == "Timestamp" && (Provider == ProviderType.GlimpseSqlServer || Provider == ProviderType.MiniProfilerSqlServer || Provider == ProviderType.HibernatingRhinosAppenderSqlServer || Provider == ProviderType.SqlServer))
                            {
                                continue;
                            }

                            // Columns with an Output or Formula direction are not sent as input.
                            if (columnOrigin.Direction != ColumnMappingDirectionType.Output && columnOrigin.Direction != ColumnMappingDirectionType.Formula)
                            {
                                Context.InputColumns.Add(columnOrigin);
                            }
                        }
                    }

                    // As in the indexer strategy, a source with no member names leaves status
                    // false and leads to the throw below.
                    status = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!status)
            {
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", exception);
            }
        }

        /// <summary>Execute auto map by ordinal.</summary>
        private void ApplyOrdinalAutoMap()
        {
            bool status = false;
            Exception exception = null;
            try
            {
                ColumnSource source = Context.DataSource;
                // The field count depends on the kind of source. An unrecognised source gives -1,
                // which leaves status false and throws. A DataRowSource with no rows makes First()
                // throw, which is caught and wrapped.
                int count = source is DataTableSource ? ((DataTableSource)source).Table.Columns.Count :
                            source is DataReaderSource ? ((DataReaderSource)source).Reader.FieldCount :
                            source is DataRowSource ? ((DataRowSource)source).Rows.First().Table.Columns.Count :
                            source is IDataReader ? ((IDataReader)source).FieldCount : -1;

                if (count != -1)
                {
                    int ordinalCount = 0;

                    // Schema columns are walked in order and bound to source ordinals 0, 1, 2 and
                    // so on, stopping once count ordinals are used or the schema ends. With schema
                    // [Id (identity), Name, Age], two source fields and the default action type,
                    // Id is skipped, Name gets 0 and Age gets 1.
                    for (int i = 0; i < Context.InformationSchemaTable.Columns.Count && ordinalCount != count; i++)
                    {
                        Column column = Context.InformationSchemaTable.Columns[i];

                        // Identity columns are mapped only when ActionType is not the default. In
                        // that case the schema above maps Id to 0 and Name to 1, then stops.
                        if (ActionType != default(BulkOperationActionType) || !column.IsIdentity)
                        {
                            ColumnMapping2 columnMappingOrigin = new ColumnMapping2
                            {
                                Binding = source.CreateBinding(ordinalCount),
                                Column = column,
                                Name = column.Name,
                                EscapedName = column.EscapedName,
                                StagingName = column.EscapedName,
                                IsAutoMap = true
                            };

                            Context.AllColumns.Add(columnMappingOrigin);
                            Context.InputColumns.Add(columnMappingOrigin);

                            // The ordinal grows only for mapped columns, so skipped identity
                            // columns do not leave gaps in the source ordinals.
                            ordinalCount++;
                        }
                    }

                    status = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!status)
            {
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", exception);
            }
        }

        /// <summary>Executes the batch delay interval operation.</summary>
        /// <exception cref="System.Exception">Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.</exception>
        private void ValidateBatchDelayInterval()
        {
            // Zero is accepted, and any negative interval is rejected.
            if (BatchDelayInterval < 0)
            {
                throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>Executes the batch size operation.</summary>
        /// <exception cref="System.Exception">Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.</exception>
        private void ValidateBatchSize()
        {
            // The accepted range is 0 to 1,000,000 inclusive, so 1,000,000 passes and 1,000,001
            // throws.
            if (BatchSize < 0 || BatchSize > 1000000)
            {
                throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
            }
        }

        /// <summary>Executes the batch timeout operation.</summary>
        /// <exception cref="System.Exception">Invalid BatchTimeout value. The value must be greater than or equal to Zero.</exception>
        private void ValidateBatchTimeout()
        {
            // Zero is accepted, and any negative timeout is rejected.
            if (BatchTimeout < 0)
            {
                throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>Query if this object has a key expression.</summary>
        /// <returns>true if a key expression is set, false if not.</returns>
        private bool HasIgnoreColumnOutputExpression()
        {
            return IgnoreColumnOutputExpressionValue != null;
        }

        /// <summary>Query if the first column list has items.</summary>
        /// <returns>true if the list has items, false if not.</returns>
        private bool HasFirstColumnList()
        {
            // A null list and an empty list both count as absent, and the two checks below work
            // the same way.
            return FirstColumnList != null && FirstColumnList.Count > 0;
        }

        /// <summary>Query if the second column list has items.</summary>
        /// <returns>true if the list has items, false if not.</returns>
        private bool HasSecondColumnList()
        {
            return SecondColumnList != null && SecondColumnList.Count > 0;
        }

        /// <summary>Query if the third column list has items.</summary>
        /// <returns>true if the list has items, false if not.</returns>
        private bool HasThirdColumnList()
        {
            return ThirdColumnList != null && ThirdColumnList.Count > 0;
        }

        /// <summary>Query if this object has a predicate expression.</summary>
        /// <returns>true if a predicate expression is set, false if not.</returns>
        internal bool HasQueryFilterPrimaryKeyExpression()
        {
            return QueryFilterPrimaryKeyExpressionValue != null;
        }
        #endregion
    }
}
