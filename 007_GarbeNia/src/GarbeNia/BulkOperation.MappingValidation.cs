/*
 * Checks and resolves a bulk operation's column mappings, linking each mapping to a destination
 * schema column and to a source value reader stored in its Reference. Mappings are first merged
 * into Context.ColumnMappingList; each kind (destination ordinal, source expression, name,
 * ordinal, constant, value factory) then gets its Reference or schema data filled in from the
 * Context lists and Context.Metadata. Validation methods then read that shared state, for example
 * rejecting a non-formula column with no SchemaColumn or a column left with no Reference.
 * AddIndexColumnMapping appends a synthetic provider-specific index column to the added and
 * reordered column lists. Most methods record a failure in a flag and captured exception, then
 * throw a wrapping exception after the try block so the original error stays as the inner
 * exception.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using GarbeNia.Internal;
    using GarbeNia.Internal.InformationSchema;

    public partial class BulkOperation : IDisposable
    {
        #region ResolveMappingByOrdinal

        /// <summary>
        /// Fills each destination-ordinal mapping from the schema column at that ordinal, so
        /// Context.SchemaTable must already be loaded. An out-of-range ordinal fails inside the
        /// loop and surfaces as the wrapped InvalidOperationException; ValidateDestinationOrdinals
        /// checks the range up front.
        /// </summary>
        private void ResolveMappingByOrdinal()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                foreach (ColumnMappingState item in Context.DestinationOrdinalMappings)
                {
                    item.SchemaColumn = Context.SchemaTable.Columns[item.Mapping.DestinationOrdinal];
                    item.CollationName = item.SchemaColumn.Name;
                    item.DbTypeName = item.SchemaColumn.EscapedName;
                    // An explicit DestinationName wins; a null or empty one falls back to the
                    // escaped schema name assigned just above.
                    item.ColumnName = !string.IsNullOrEmpty(item.Mapping.DestinationName) ? item.Mapping.DestinationName : item.DbTypeName;
                    item.DataTypeName = item.SchemaColumn.Alias;
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            // The throw sits outside the try so the wrapping exception is not itself caught and
            // re-wrapped by the catch.
            if (isSuccess == false)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region ValidateUniqueDestinations

        /// <summary>
        /// Rejects two columns that write to the same destination, keyed on CollationName with the
        /// default case-sensitive comparer, so "Id" and "ID" count as different. Only Formula,
        /// Input and InputOutput columns take part; every other direction is skipped before the set
        /// is consulted.
        /// </summary>
        private void ValidateUniqueDestinations()
        {
            bool isSuccess = false;
            bool hasMapping = false;
            Exception exception = null;

            try
            {
                HashSet<string> destinationNames = new HashSet<string>();

                foreach (ColumnMappingState item in Context.SizedColumns)
                {
                    // Reassigned on every iteration, so once the loop stops it holds the value for
                    // the last column visited.
                    hasMapping = item.Mapping != null && item.Mapping.IsAutoMapped;

                    if (item.Direction != ColumnMappingDirectionType.Formula &&
                        item.Direction != ColumnMappingDirectionType.Input &&
                        item.Direction != ColumnMappingDirectionType.InputOutput)
                    {
                        continue;
                    }

                    if (destinationNames.Contains(item.CollationName))
                    {
                        // Thrown inside the try so the catch captures it and the message naming
                        // the column becomes the innermost exception.
                        throw new Exception(string.Format("The following destination column is mapped more than once: '{0}'.", item.CollationName));
                    }

                    destinationNames.Add(item.CollationName);
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                Exception baseEx = new Exception("One of your column have a destination mapped more than once. See the inner exception for details." + (hasMapping ? "; Mapping=" : ""), exception);

                // When _isDapperPlus is true, the base exception is wrapped once more in a message
                // that explains a common cause of repeated mappings.
                if (_isDapperPlus)
                {
                    throw new Exception("Oops! A destination column has been mapped more than once; see the inner exception for more details. A common error with Dapper Plus is using `Global Context Mapping` inside a method (which adds the same mapping over and over every time the method is called). Use an `Instance Context Mapping` instead to solve it: https://docs.example/getting-started-mapping#instance-context-mapping.", baseEx);
                }

                throw baseEx;
            }
        }

        #endregion

        #region ValidateDestinationColumns

        /// <summary>
        /// Fails when any non-formula column in Context.SizedColumns has no SchemaColumn; formula
        /// columns are exempt. The loop stops at the first failure, and the message does not name
        /// the column.
        /// </summary>
        private void ValidateDestinationColumns()
        {
            bool isValid = true;

            foreach (ColumnMappingState item in Context.SizedColumns)
            {
                if (item.Direction != ColumnMappingDirectionType.Formula && item.SchemaColumn == null)
                {
                    isValid = false;
                    break;
                }
            }

            if (isValid == false)
            {
                throw new Exception("An error occured while resolving the destination column mapping.");
            }
        }

        #endregion

        #region ValidateDestinationOrdinals

        /// <summary>
        /// Checks every destination ordinal against the schema table's column count before it is
        /// used as an index. With 5 schema columns the valid range is 0 to 4, so ordinal 5 or -1
        /// throws and is wrapped.
        /// </summary>
        private void ValidateDestinationOrdinals()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                int tableColumnCount = Context.SchemaTable.Columns.Count;

                foreach (ColumnMappingState item in Context.DestinationOrdinalMappings)
                {
                    if (item.Mapping.DestinationOrdinal < 0 || item.Mapping.DestinationOrdinal >= tableColumnCount)
                    {
                        throw new Exception($"The destination ordinal: '{item.Mapping.DestinationOrdinal}' is out of range. The ordinal value must be between 0 and '{tableColumnCount - 1}.");
                    }
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region HasMappings

        /// <summary>
        /// Each helper only tests whether the matching Context list is non-empty; none of them
        /// check what the mappings contain.
        /// </summary>
        private bool HasExpressionMappings()
        {
            return Context.SourceExpressionMappings.Count > 0;
        }

        private bool HasNameMappings()
        {
            return Context.SourceNameMappings.Count > 0;
        }

        private bool HasSourceOrdinalMappings()
        {
            return Context.SourceOrdinalMappings.Count > 0;
        }

        private bool HasConstantMappings()
        {
            return Context.ConstantValueMappings.Count > 0;
        }

        private bool HasValueFactoryMappings()
        {
            return Context.ValueFactoryMappings.Count > 0;
        }

        /// <summary>
        /// Reads the merged list that MergeColumnMappings fills, so it returns false until that
        /// method has run.
        /// </summary>
        private bool HasAnyColumnMappings()
        {
            return Context.ColumnMappingList.Count > 0;
        }

        #endregion

        #region IsSourceNameValidationNeeded

        /// <summary>
        /// Source names can be checked when the metadata wraps a DataTable or data reader. A row
        /// cursor qualifies only when Metadata.HasElement is true; any other metadata type returns
        /// false.
        /// </summary>
        private bool IsSourceNameValidationNeeded()
        {
            object metadata = Context.Metadata;

            if (metadata is DataTableCursor || metadata is DataReaderCursor)
            {
                return true;
            }

            return metadata is DataRowCursor && Context.Metadata.HasElement;
        }

        #endregion

        #region GetSourceColumnNames

        /// <summary>
        /// Collects source column names in column order, keeping duplicates so ResolveColumnNames
        /// can detect them. A row cursor reads the names from the first row's parent table. An
        /// empty row set, or metadata that is not one of the three cursor types, yields an empty
        /// list.
        /// </summary>
        private List<string> GetSourceColumnNames()
        {
            List<string> listString = new List<string>();
            object source = Context.Metadata;

            if (source is DataTableCursor dataTableCursor)
            {
                DataTable dataTable = dataTableCursor.Table;
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    listString.Add(dataTable.Columns[i].ColumnName);
                }
            }
            else if (source is DataRowCursor dataRowCursor)
            {
                DataRow first = dataRowCursor.SourceRows.FirstOrDefault();
                if (first != null)
                {
                    DataTable dataTable = first.Table;
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        listString.Add(dataTable.Columns[i].ColumnName);
                    }
                }
            }
            else if (source is DataReaderCursor dataReaderCursor)
            {
                IDataReader dataReader = dataReaderCursor.Reader;
                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    listString.Add(dataReader.GetName(i));
                }
            }

            return listString;
        }

        #endregion

        #region ResolveColumnExpressions

        /// <summary>
        /// Turns each source lambda into a member path and asks the metadata to build an accessor
        /// for it. An expression that is not a member path, or one the metadata cannot resolve,
        /// ends up as the inner exception.
        /// </summary>
        private void ResolveColumnExpressions()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                foreach (ColumnMappingState item in Context.SourceExpressionMappings)
                {
                    MemberAccessor memberPath = LambdaExpressionExtensions.GetMemberPath(item.Mapping.SourceExpression);
                    item.Reference = Context.Metadata.CreateAccessor(memberPath);
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region ResolveColumnNames

        /// <summary>
        /// Resolves name-based source mappings against the source column names, using
        /// case-sensitive lookups for identity columns and case-insensitive lookups for all others.
        /// </summary>
        private void ResolveColumnNames()
        {
            bool isSuccess = false;
            Exception exception = null;
            // Holds the name being resolved when a failure occurs so the error message can report
            // it next to the list of valid names.
            string sourceColumnNameValue = null;

            // Called outside the try, so a failure while reading column names propagates
            // unwrapped.
            List<string> sourceColumnName = GetSourceColumnNames();
            Dictionary<string, string> sourceDictionaryColumnNameEqualityComparer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> ambigousColumnNameHashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> sourceDictionaryColumnName = new Dictionary<string, string>();
            HashSet<string> ambigousColumnNameCaseSensitiveHashSet = new HashSet<string>();

            try
            {
                // Builds two indexes at once. For sources "Id", "ID" and "Name", the
                // case-insensitive map keeps "Id" and marks "ID" ambiguous, while the
                // case-sensitive map holds all three and marks nothing.
                foreach (string item in sourceColumnName)
                {
                    if (sourceDictionaryColumnNameEqualityComparer.ContainsKey(item))
                    {
                        ambigousColumnNameHashSet.Add(item);
                    }
                    else
                    {
                        // The first spelling seen becomes the stored value, so a later lookup of
                        // "id" returns "Id".
                        sourceDictionaryColumnNameEqualityComparer.Add(item, item);
                    }

                    if (sourceDictionaryColumnName.ContainsKey(item))
                    {
                        ambigousColumnNameCaseSensitiveHashSet.Add(item);
                    }
                    else
                    {
                        sourceDictionaryColumnName.Add(item, item);
                    }
                }

                foreach (ColumnMappingState item in Context.SourceNameMappings)
                {
                    string sourceName = item.Mapping.SourceName;
                    sourceColumnNameValue = sourceName;

                    // Names starting with "(?" skip column lookup and become a MemberAccessor
                    // built directly from the raw string; the "(??" test is covered by the first
                    // one.
                    if (CoreExtensions.StartsWith_InvariantCulture_Core(item.Mapping.SourceName, "(?") ||
                        CoreExtensions.StartsWith_InvariantCulture_Core(item.Mapping.SourceName, "(??"))
                    {
                        item.Reference = new MemberAccessor(item.Mapping.SourceName);
                        continue;
                    }

                    // With no known source names nothing can be checked, so the accessor is built
                    // directly: identity columns use the name as given, others get the "(?i:)"
                    // prefix.
                    if (sourceColumnName.Count == 0)
                    {
                        if (item.IsIdentity)
                        {
                            item.Reference = Context.Metadata.CreateAccessor(sourceName);
                        }
                        else
                        {
                            item.Reference = Context.Metadata.CreateAccessor("(?i:)" + sourceName);
                        }
                    }
                    else if (item.IsIdentity)
                    {
                        if (!sourceDictionaryColumnName.ContainsKey(sourceName))
                        {
                            throw new Exception("Column not found");
                        }

                        if (ambigousColumnNameCaseSensitiveHashSet.Contains(sourceName))
                        {
                            throw new Exception("Duplicate Name");
                        }

                        item.Reference = Context.Metadata.CreateAccessor(sourceName);
                    }
                    else
                    {
                        if (!sourceDictionaryColumnNameEqualityComparer.ContainsKey(sourceName))
                        {
                            throw new Exception("Column not found.");
                        }

                        if (ambigousColumnNameHashSet.Contains(sourceName))
                        {
                            throw new Exception("Duplicate Name");
                        }

                        item.Reference = Context.Metadata.CreateAccessor(sourceDictionaryColumnNameEqualityComparer[sourceName]);
                    }
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                // The error lists every source column name, comma-separated, alongside the name
                // that failed, giving two levels of inner exceptions.
                string joinString = string.Join(",", sourceColumnName);
                Exception innerBaseEx = new Exception(string.Format("Column Name: '{0}', Valid Value: \"{1}\"", sourceColumnNameValue, joinString), exception);
                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", innerBaseEx);
            }
        }

        #endregion

        #region ResolveSourceOrdinals

        /// <summary>
        /// Builds an index-based accessor for each source ordinal mapping. Ordinal range is checked
        /// separately by ValidateSourceOrdinals.
        /// </summary>
        private void ResolveSourceOrdinals()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                foreach (ColumnMappingState item in Context.SourceOrdinalMappings)
                {
                    item.Reference = Context.Metadata.CreateIndexAccessor(item.Mapping.SourceOrdinal);
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region ResolveConstantValues

        /// <summary>
        /// Wraps each mapping's ConstantValue in an accessor that needs no source data, so these
        /// columns resolve even when the source has no columns.
        /// </summary>
        private void ResolveConstantValues()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                foreach (ColumnMappingState item in Context.ConstantValueMappings)
                {
                    item.Reference = new ConstantAccessor(item.Mapping.ConstantValue);
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region ResolveValueFactories

        /// <summary>
        /// Wraps each SourceValueFactory in a ComputedAccessor, whose value comes from the factory
        /// rather than from a source column.
        /// </summary>
        private void ResolveValueFactories()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                foreach (ColumnMappingState item in Context.ValueFactoryMappings)
                {
                    item.Reference = new ComputedAccessor(item.Mapping.SourceValueFactory);
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region ValidateSourceNameMappings

        /// <summary>
        /// Runs over Context.ReadOnlyColumns and fails on the first column that has no Reference
        /// and no constant, value factory or FormulaInsert. It only gives a correct answer after
        /// the resolve methods have set Reference.
        /// </summary>
        private void ValidateSourceNameMappings()
        {
            bool isValid = true;

            foreach (ColumnMappingState item in Context.ReadOnlyColumns)
            {
                if (item.Reference == null &&
                    item.Mapping.ConstantValue == null &&
                    item.Mapping.SourceValueFactory == null &&
                    item.Mapping.FormulaInsert == null)
                {
                    isValid = false;
                    break;
                }
            }

            if (isValid == false)
            {
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        #endregion

        #region ValidateSourceOrdinals

        /// <summary>
        /// Checks every source ordinal against the number of source columns.
        /// </summary>
        private void ValidateSourceOrdinals()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                object metadata = Context.Metadata;
                // For metadata other than the three cursor types the count is -1, so every
                // ordinal, including 0, is rejected. With 3 source columns the valid range is 0 to
                // 2.
                int dataRecordCount = metadata is DataTableCursor dataTableCursor ? dataTableCursor.Table.Columns.Count
                    : metadata is DataReaderCursor dataReaderCursor ? dataReaderCursor.Reader.FieldCount
                    : metadata is DataRowCursor dataRowCursor ? dataRowCursor.List[0].Table.Columns.Count
                    : -1;

                foreach (ColumnMappingState item in Context.SourceOrdinalMappings)
                {
                    if (item.Mapping.SourceOrdinal < 0 || item.Mapping.SourceOrdinal >= dataRecordCount)
                    {
                        throw new Exception($"The source ordinal: '{item.Mapping.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{dataRecordCount - 1}.");
                    }
                }

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", exception);
            }
        }

        #endregion

        #region AddIndexColumnMapping

        /// <summary>
        /// Appends one synthetic unique index column, whose value comes from a RootAccessor, to
        /// both Context.AddedColumns and Context.ReorderedColumns. Each provider branch returns
        /// early, so a single call adds exactly one column, and calling it again adds another.
        /// </summary>
        private void AddIndexColumnMapping()
        {
            // Oracle-family providers get an upper-case, double-quoted name and a NUMBER(38) type.
            // The numeric DbType depends on whether the provider is OracleDevArt.
            if (Provider == ProviderType.Oracle ||
                Provider == ProviderType.OracleManaged ||
                Provider == ProviderType.OracleDevArt ||
                Provider == ProviderType.HibernatingRhinosAppenderOracle ||
                Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt ||
                Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                ColumnMappingState columnMapping = new ColumnMappingState()
                {
                    Reference = new RootAccessor(),
                    CollationName = "ZZZ_INDEX",
                    ColumnName = "ZZZ_INDEX",
                    DbTypeName = "\"ZZZ_INDEX\"",
                    DataTypeName = "ZZZ_INDEX",
                    SchemaColumn = new Column()
                    {
                        Alias = "ZZZ_INDEX",
                        Name = "ZZZ_INDEX",
                        TypeDefinition = "NUMBER(38)",
                        DbType = Provider == ProviderType.OracleDevArt ? 19 : 107
                    },
                    IsUnique = true
                };
                Context.AddedColumns.Add(columnMapping);
                Context.ReorderedColumns.Add(columnMapping);
                return;
            }

            // SQL Server providers use a bracket-quoted name, a non-nullable INT definition and
            // SqlDbType.Int.
            if (Provider == ProviderType.SqlServer ||
                Provider == ProviderType.GlimpseSqlServer ||
                Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
                Provider == ProviderType.MiniProfilerSqlServer)
            {
                object targetDbTypeSqlServer = SqlDbType.Int;

                ColumnMappingState columnMapping = new ColumnMappingState()
                {
                    Reference = new RootAccessor(),
                    CollationName = "ZZZ_Index",
                    ColumnName = "ZZZ_Index",
                    DbTypeName = "[ZZZ_Index]",
                    SchemaColumn = new Column()
                    {
                        Name = "ZZZ_Index",
                        TypeDefinition = "[INT] NOT NULL",
                        DbType = targetDbTypeSqlServer
                    },
                    IsUnique = true
                };
                Context.AddedColumns.Add(columnMapping);
                Context.ReorderedColumns.Add(columnMapping);
                return;
            }

            // Any other provider starts from SqlDbType.Int; the two PostgreSQL providers replace
            // it with their own numeric codes. Name, bracketed DbTypeName and "int" definition
            // stay the same for all of them.
            object targetDbType = SqlDbType.Int;
            if (Provider == ProviderType.PostgreSql)
            {
                targetDbType = 9;
            }
            else if (Provider == ProviderType.PostgreSqlDevArt)
            {
                targetDbType = 23;
            }

            ColumnMappingState defaultColumnMapping = new ColumnMappingState()
            {
                Reference = new RootAccessor(),
                CollationName = "ZZZ_Index",
                ColumnName = "ZZZ_Index",
                DbTypeName = "[ZZZ_Index]",
                SchemaColumn = new Column()
                {
                    Name = "ZZZ_Index",
                    TypeDefinition = "int",
                    DbType = targetDbType
                },
                IsUnique = true
            };
            Context.AddedColumns.Add(defaultColumnMapping);
            Context.ReorderedColumns.Add(defaultColumnMapping);
        }

        #endregion

        #region MergeColumnMappings

        /// <summary>
        /// Appends mappings to Context.ColumnMappingList in a fixed order: ColumnMappings2, then
        /// ObjectMappings, BasicColumnMappings and ColumnSourceEntries. The last three are skipped
        /// when null; ColumnMappings2 has no null check, so an error there ends up as the inner
        /// exception.
        /// </summary>
        private void MergeColumnMappings()
        {
            bool isSuccess = false;
            Exception exception = null;

            try
            {
                Context.ColumnMappingList.AddRange(ColumnMappings2.Select(x => x));

                // Cast requires every entry to be a ColumnMapping; an incompatible element throws
                // during AddRange and is wrapped below.
                if (ObjectMappings != null)
                    Context.ColumnMappingList.AddRange(ObjectMappings.Cast<ColumnMapping>());

                if (BasicColumnMappings != null)
                    Context.ColumnMappingList.AddRange(BasicColumnMappings.Select(x => x));

                if (ColumnSourceEntries != null)
                    Context.ColumnMappingList.AddRange(ColumnSourceEntries.Select(x => x));

                isSuccess = true;
            }
            catch (Exception exc) { exception = exc; }

            if (isSuccess == false)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", exception);
            }
        }

        #endregion
    }
}
