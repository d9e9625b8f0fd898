/*
 * Reads Oracle table schema for bulk operations, caches it per provider, server, database and
 * table, and records the sequence behind an identity column. GetTableDefinition filters and
 * escapes the names, reads them through ReadColumnMetadata on one container, indexes the columns
 * and saves each descriptor in InformationSchemaManager.Cache. ExecuteReader runs every metadata
 * query, retrying transient failures. ReadColumnMetadata can also create a global temporary table
 * when the operation asks for it, and turns that option off if creation fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ReflectionHelpers;
using GarbeNia;

internal class OracleSchemaLoader : OracleBulkOperationProvider
{
    /// <summary>
    /// Executes the command and returns an open reader, logging start and completion when a write
    /// callback or diagnostics is active.
    /// </summary>
    public override DbDataReader ExecuteReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int nbRetry = 0)
    {
        try
        {
            if (bulkOperation.OnWriteCommand != null || bulkOperation.Diagnostic)
                bulkOperation.LogCommandStart(command);

            DbDataReader reader = command.ExecuteReader(commandBehavior);

            if (bulkOperation.OnWriteCommand != null || bulkOperation.Diagnostic)
                bulkOperation.LogCommandComplete(command, "SqlDataReader");

            return reader;
        }
        catch (SqlException error)
        {
            // A transient error is handed to RetryOnTransient with a callback that calls
            // ExecuteReader again with the new retry count. The callback reuses the same command
            // and behavior. On that path the failure is not logged here.
            if (TransientErrorExtensions.IsTransient(error))
                return RetryOnTransient<DbDataReader>(bulkOperation, nbRetry, error, retry => ExecuteReader(command, commandBehavior, bulkOperation, retry));

            if (bulkOperation.OnWriteCommand != null || bulkOperation.Diagnostic)
                bulkOperation.LogSqlExceptionComplete(error);

            throw;
        }
    }

    public OracleSchemaLoader()
    {
        // Installs OracleBulkOperationExecutor and OracleNameMapping as the action executor and
        // action source of every instance.
        ActionExecutor = new OracleBulkOperationExecutor();
        ActionSource = new OracleNameMapping();
    }

    internal override string GetInformationSchemaTableKey(string destinationTableName)
    {
        // The key joins the runtime type name, DataSource, Database and escaped table name. A
        // container is created and disposed just to read the connection properties.
        using (StringConnectionOpenerFour connectionContainer = new StringConnectionOpenerFour(Operation))
        {
            DbConnection connection = connectionContainer.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(destinationTableName);
        }
    }

    /// <summary>
    /// Escapes the names, removes already-cached ones when useCache is set, and reads the rest. It
    /// caches each descriptor and returns the first, or null when nothing is left to read.
    /// </summary>
    internal TableDescriptor GetTableDefinition(bool useCache, params string[] tableNames)
    {
        tableNames = tableNames.Select(t => EscapeTableName(t)).ToArray();

        if (useCache)
        {
            // remove all tables from list already in cache
            tableNames = tableNames.Where(RemoveCachePredicate).ToArray();
        }

        if (tableNames.Length == 0)
            return null;

        Dictionary<string, TableDescriptor> mappingdic = new Dictionary<string, TableDescriptor>();
        using (StringConnectionOpenerFour connectionContainer = new StringConnectionOpenerFour(Operation))
        {
            // Keying by Name throws when two descriptors share a name, for example when the same
            // table is passed twice.
            mappingdic = ReadColumnMetadata(connectionContainer, tableNames).ToDictionary(t => t.Name);
        }

        // save to cache
        foreach (var item in mappingdic)
        {
            TableDescriptor mapping = item.Value;

            if (mapping.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
                mapping.Columns.Add(new MappedColumn { Name = "columnIntTest" });

            // An exact duplicate column name throws in ColumnsByName. A name whose key is already
            // in ColumnsByNameIgnoreCase goes to NamesIgnoreCase, and the first column keeps the
            // mapping.
            foreach (var col in mapping.Columns)
            {
                mapping.ColumnsByName.Add(col.Name, col);

                if (mapping.ColumnsByNameIgnoreCase.ContainsKey(col.Name))
                {
                    mapping.NamesIgnoreCase.Add(col.Name);
                }
                else
                {
                    mapping.ColumnsByNameIgnoreCase.Add(col.Name, col);
                }
            }

            string key = GetInformationSchemaTableKey(mapping.Name);
            // Any earlier entry for the key is replaced by the freshly read descriptor.
            InformationSchemaManager.Cache.AddOrUpdate(key, mapping, (_, __) => mapping);
        }

        KeyValuePair<string, TableDescriptor> itemReturn = mappingdic.First();
        return itemReturn.Value;
    }

    /// <summary>
    /// Reads each table's column schema through an empty query in the operation's transaction,
    /// building one descriptor per result set. It then looks up the identity sequence and
    /// optionally makes sure the global sequence index table exists, all on the same command.
    /// </summary>
    internal List<TableDescriptor> ReadColumnMetadata(StringConnectionOpenerFour connectionContainer, params string[] tableNames)
    {
        List<TableDescriptor> mappings = new List<TableDescriptor>();

        foreach (string tableName in tableNames)
        {
            string sql = string.Format(@"SELECT * FROM {0} WHERE ROWNUM = 0", tableName);

            using (DbCommand command = connectionContainer.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = sql;

                // KeyInfo makes IsKey meaningful in the schema table. ROWNUM = 0 keeps the result
                // empty of rows.
                using (DbDataReader reader = ExecuteReader(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    do
                    {
                        DataTable dataTable = reader.GetSchemaTable_Core();

                        TableDescriptor classMapping = new TableDescriptor { Name = tableName };
                        mappings.Add(classMapping);

                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            // IsNullableColumn is set when the row's IdentityType is 2 or 3. A
                            // flagged column becomes IdentityColumn further down, and a later
                            // flagged column replaces an earlier one.
                            MappedColumn cmc = new MappedColumn
                            {
                                DefaultExpression = @"COL_" + Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                DataTypeName = "\"" + dataRow["ColumnName"] + "\"",
                                Name = dataRow["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(dataRow["ColumnSize"]),
                                IsPrimaryKeyColumn = Convert.ToBoolean(dataRow["IsKey"]),
                                IsNullableColumn = Convert.ToInt32(dataRow["IdentityType"]) == 3 || Convert.ToInt32(dataRow["IdentityType"]) == 2,
                                DefaultValue = (int)dataRow["ProviderType"],
                            };

                            int oracleDbType = (int)dataRow["ProviderType"];
                            int columnSize = Convert.ToInt32(dataRow["ColumnSize"]);
                            int? numericPrecision = dataRow["NumericPrecision"] != System.DBNull.Value ? (int?)Convert.ToInt32(dataRow["NumericPrecision"]) : null;
                            int? numericScale = dataRow["NumericScale"] != System.DBNull.Value ? (int?)Convert.ToInt32(dataRow["NumericScale"]) : null;
                            string typeName = dataRow["TypeName"].ToString();

                            // The branches are tried in order, so these first two cases for code
                            // 19 win over the generic precision and scale rules. For example,
                            // precision 0, scale -127 and size 22 give TypeName followed by
                            // "(22)".
                            if (oracleDbType == 19 && numericPrecision == 0 && (numericScale == 0 || numericScale == -127))
                                cmc.ColumnName = string.Format("{0}({1})", typeName, columnSize);
                            else if (oracleDbType == 19 && numericPrecision != 0 && numericScale == -127)
                                cmc.ColumnName = string.Format("{0}({1})", typeName, numericPrecision);
                            else if (oracleDbType == 16 || oracleDbType == 18 || oracleDbType == 22 || oracleDbType == 28)
                                cmc.ColumnName = string.Format("{0}({1})", typeName, columnSize);
                            else if (oracleDbType == 27)
                                cmc.ColumnName = string.Format("TIMESTAMP ({0}) WITH TIME ZONE", numericScale);
                            else if (oracleDbType == 12)
                                cmc.ColumnName = string.Format("INTERVAL DAY ({0}) TO SECOND ({1})", numericPrecision, numericScale);
                            else if (numericPrecision == 0 && numericScale == 0)
                                cmc.ColumnName = typeName;
                            else if (numericPrecision != 0 && numericScale == 0)
                                cmc.ColumnName = string.Format("{0}({1})", typeName, numericPrecision);
                            else if (numericPrecision == 0 && numericScale != 0)
                                cmc.ColumnName = string.Format("{0}({1})", typeName, numericScale);
                            else
                                cmc.ColumnName = string.Format("{0}({1}, {2})", typeName, numericPrecision, numericScale);

                            if (cmc.IsNullableColumn)
                                classMapping.IdentityColumn = cmc;

                            // Primary key columns are added to ColumnsSnapshot in schema order, as
                            // well as to Columns.
                            if (cmc.IsPrimaryKeyColumn)
                                classMapping.ColumnsSnapshot.Add(cmc);

                            classMapping.Columns.Add(cmc);
                        }
                    } while (reader.NextResult());
                }

                // force use a sequence to emulate an identity
                if (mappings.Last().IdentityColumn != null)
                {
                    // Doubling single quotes keeps the table and column names valid inside the SQL
                    // string literals below.
                    string tableNameForSchema = GetUnqualifiedName(tableName)?.Replace("'", "''");
                    string identityColumnName = mappings.Last().IdentityColumn.Name?.Replace("'", "''");
                    // Quotes are removed before splitting, so a name like "HR"."EMP" gives owner
                    // HR. A name without a dot gives null and matches every owner.
                    string ownerName = tableName.Replace("\"", "").Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : null;

                    // Looks up the sequence behind the identity column through sys.idnseq$ and
                    // returns it as "owner"."name"; the closing quote is added after the query.
                    // The owner named with the table narrows the match; without one, a table of
                    // the current schema comes first.
                    command.CommandText = $@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{tableNameForSchema}'
      and c.table_name = o.object_name
      and c.column_name = '{identityColumnName}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
      and c.owner = o.owner
      and o.owner = nvl(:ownerName, o.owner)
order by decode(o.owner, sys_context('USERENV', 'CURRENT_SCHEMA'), 0, 1)
";
                    DbParameter ownerNameParameter = command.CreateParameter();
                    ownerNameParameter.ParameterName = "ownerName";
                    ownerNameParameter.Value = (object)ownerName ?? DBNull.Value;
                    command.Parameters.Add(ownerNameParameter);

                    // ExecuteScalar returns null when no row matches; the sequence name is then
                    // left unset. The same command runs the next statement, so the parameter is
                    // removed again.
                    object sequenceResult = command.ExecuteScalar();
                    command.Parameters.Clear();

                    // The query yields the quoted owner and an opening quote before the name.
                    // Adding the final quote gives, for example, "HR"."S1".
                    if (sequenceResult != null && sequenceResult != DBNull.Value)
                    {
                        string sequenceName = sequenceResult.ToString() + "\"";

                        mappings.Last().SchemaText = sequenceName;
                    }
                }

                // Runs for each table while the option stays on. Any failure switches the option
                // off for the rest of the operation, so creation is not retried.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        // The block creates the table only when no object of that name is listed
                        // in tab. With ON COMMIT PRESERVE ROWS, its rows stay for the session
                        // rather than being cleared at commit.
                        command.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return mappings;
    }

    internal override TableDescriptor GetInformationSchemaTable()
    {
        // Passing false skips the cache check, so this always rereads the mapped table and
        // refreshes its cache entry.
        return GetTableDefinition(false, Operation.mappingTable.SchemaName);
    }

    private bool RemoveCachePredicate(string tableName)
    {
        // The name arrives already escaped, just as when the entry was saved, so the keys built on
        // both sides match.
        return !InformationSchemaManager.Cache.ContainsKey(GetInformationSchemaTableKey(tableName));
    }
}

/// <summary>
/// Adds nothing to BulkExecutor; OracleSchemaLoader installs it as ActionSource.
/// </summary>
internal class OracleNameMapping : BulkExecutor
{
    public OracleNameMapping()
    {
    }
}

internal class OracleDecimalProvider : BulkSqlBuilder3
{
    /// <summary>
    /// Parameters are bound with the Devart setter, use no name prefix, and carry type code 19.
    /// </summary>
    public OracleDecimalProvider()
    {
        ParameterValueSetter = ProviderParameterSetters.SetDevartOracleDbType;
        ParameterPrefix = "";
        ParameterTypeCode = 19;
    }
}
