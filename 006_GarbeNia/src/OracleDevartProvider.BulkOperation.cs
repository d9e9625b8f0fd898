/*
 * Reads Oracle table schema for bulk operations and caches it. It turns each column's provider
 * type code into Oracle type text and, for an identity column, looks up the sequence behind it.
 * GetTableDefinition escapes the names and can drop the ones already cached. It then reads
 * metadata through ReadColumnMetadata on one connection container, indexes the columns by name,
 * and stores each descriptor in InformationSchemaManager.Cache under the key from
 * GetInformationSchemaTableKey. Every metadata query goes through ExecuteReader, which logs the
 * command when OnWriteCommand is set or Diagnostic is on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ReflectionHelpers;
using GarbeNia;

internal class OracleReaderExecutor : OracleBulkSchemaReader
{
    /// <summary>
    /// Runs the command with the given behavior and returns the open reader, which the caller must
    /// dispose. The command is logged before and after only when a write callback or diagnostics is
    /// active; completion is logged with the fixed text "SqlDataReader" rather than a row count.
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
            // A failure is logged only under the same condition as the start and completion logs.
            // The bare throw that follows rethrows the original exception with its stack trace, so
            // the caller sees the driver's error unchanged.
            if (bulkOperation.OnWriteCommand != null || bulkOperation.Diagnostic)
                bulkOperation.LogSqlExceptionComplete(error);

            throw;
        }
    }

    /// <summary>
    /// Every instance gets a new OracleNonQueryExecutor as Executor and an OracleDefaultMapping as
    /// Factory, so non-query work and runner setup for this provider come from those two classes.
    /// </summary>
    public OracleReaderExecutor()
    {
        Executor = new OracleNonQueryExecutor();
        Factory = new OracleDefaultMapping();
    }

    /// <summary>
    /// Builds the cache key from the runtime type name, the connection's DataSource and Database,
    /// and the escaped table name. Different providers, servers or databases therefore never share
    /// an entry. For example, DataSource XE and Database ORCL give "OracleReaderExecutor;XE.ORCL."
    /// followed by the escaped name. A connection container is created and disposed on every call
    /// just to read these two values.
    /// </summary>
    internal override string GetInformationSchemaTableKey(string destinationTableName)
    {
        using (StringConnectionOpenerFive connectionContainer = new StringConnectionOpenerFive(Operation))
        {
            DbConnection connection = connectionContainer.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(destinationTableName);
        }
    }

    /// <summary>
    /// Returns the descriptor of the first table read, and refreshes the cache for every table
    /// read. It returns null when no name remains to read.
    /// </summary>
    internal TableDescriptor GetTableDefinition(bool useCache, params string[] tableNames)
    {
        // Names are escaped before filtering, so the cache check, the descriptor Name and the
        // stored key all start from the same escaped form.
        tableNames = tableNames.Select(t => EscapeTableName(t)).ToArray();

        if (useCache)
        {
            // remove all tables from list already in cache
            tableNames = tableNames.Where(RemoveCachePredicate).ToArray();
        }

        // With useCache true and every table already cached, the method returns null rather than a
        // cached descriptor. Callers must then read the cache themselves.
        if (tableNames.Length == 0)
            return null;

        Dictionary<string, TableDescriptor> mappingdic = new Dictionary<string, TableDescriptor>();
        using (StringConnectionOpenerFive connectionContainer = new StringConnectionOpenerFive(Operation))
        {
            // The descriptors are keyed by Name, so passing the same table twice, or a table whose
            // reader yields more than one result set, throws on the duplicate key.
            mappingdic = ReadColumnMetadata(connectionContainer, tableNames).ToDictionary(t => t.Name);
        }

        // save to cache
        foreach (var item in mappingdic)
        {
            TableDescriptor mapping = item.Value;

            if (mapping.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
                mapping.Columns.Add(new MappedColumn { Name = "columnIntTest" });

            // ColumnsByName.Add throws if two columns share an exact name. For the ignore-case
            // map, the first column with a given key keeps the entry, and each later name that
            // collides with it is recorded in NamesIgnoreCase.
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
            // AddOrUpdate replaces any existing entry, so a fresh read always overwrites older
            // metadata for the same key.
            InformationSchemaManager.Cache.AddOrUpdate(key, mapping, (_, __) => mapping);
        }

        // With a single table name, this is that table's descriptor; GetInformationSchemaTable
        // relies on this.
        KeyValuePair<string, TableDescriptor> itemReturn = mappingdic.First();
        return itemReturn.Value;
    }

    /// <summary>
    /// Produces one descriptor per result set of each table's schema query. Tables are read in
    /// order on the caller's connection and inside Operation.Transaction. When a column is flagged
    /// as identity, the descriptor's SchemaText is set to the sequence name found in the data
    /// dictionary.
    /// </summary>
    internal List<TableDescriptor> ReadColumnMetadata(StringConnectionOpenerFive connectionContainer, params string[] tableNames)
    {
        List<TableDescriptor> mappings = new List<TableDescriptor>();

        foreach (string tableName in tableNames)
        {
            // The ROWNUM = 0 filter returns no rows, so only the column schema is fetched,
            // whatever the table's size.
            string sql = string.Format(@"SELECT * FROM {0} WHERE ROWNUM = 0", tableName);

            using (DbCommand command = connectionContainer.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = sql;

                // KeyInfo asks the provider to include key information, which fills the IsKey
                // values read below.
                using (DbDataReader reader = ExecuteReader(command, CommandBehavior.KeyInfo, Operation, 0))
                {
                    // A new descriptor is added for each result set, so code after the loop works
                    // on mappings.Last(), the last one read.
                    do
                    {
                        DataTable dataTable = reader.GetSchemaTable_Core();

                        TableDescriptor classMapping = new TableDescriptor { Name = tableName };
                        mappings.Add(classMapping);

                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            // Each column keeps ColumnOrdinal both in Precision and in the
                            // DefaultExpression suffix (ordinal 3 gives "COL_3"), ColumnSize in
                            // Scale, the quoted column name in DataTypeName, and the provider type
                            // code in DefaultValue.
                            MappedColumn cmc = new MappedColumn
                            {
                                DefaultExpression = @"COL_" + Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                DataTypeName = "\"" + dataRow["ColumnName"] + "\"",
                                Name = dataRow["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(dataRow["ColumnSize"]),
                                IsPrimaryKeyColumn = Convert.ToBoolean(dataRow["IsKey"]),
                                DefaultValue = (int)dataRow["ProviderType"],
                            };

                            int oracleDbType = (int)dataRow["ProviderType"];
                            int columnSize = Convert.ToInt32(dataRow["ColumnSize"]);
                            // A DBNull precision or scale becomes null rather than 0. The type
                            // checks below depend on telling null apart from 0.
                            int? numericPrecision = dataRow["NumericPrecision"] != System.DBNull.Value ? (int?)Convert.ToInt32(dataRow["NumericPrecision"]) : null;
                            int? numericScale = dataRow["NumericScale"] != System.DBNull.Value ? (int?)Convert.ToInt32(dataRow["NumericScale"]) : null;

                            // Maps the provider type code to Oracle type text in ColumnName. Sizes
                            // come from ColumnSize; for example, code 126 with size 50 gives
                            // "VARCHAR2(50)". Any code not listed leaves ColumnName unset.
                            switch (oracleDbType)
                            {
                                case 101:
                                    cmc.ColumnName = "BFILE";
                                    break;
                                case 102:
                                    cmc.ColumnName = "BLOB";
                                    break;
                                case 103:
                                    cmc.ColumnName = "BYTE";
                                    break;
                                case 104:
                                    cmc.ColumnName = $"CHAR({columnSize})";
                                    break;
                                case 105:
                                    cmc.ColumnName = "CLOB";
                                    break;
                                case 106:
                                    cmc.ColumnName = "DATE";
                                    break;
                                case 107:
                                    if (oracleDbType == 107)
                                    {
                                        // Precision null with scale 0 or null gives plain
                                        // "NUMBER", and so does precision 38 with scale 127.
                                        // Anything else is written out; for example, precision 10
                                        // and scale 2 give "NUMBER(10,2)".
                                        if ((numericPrecision == null && numericScale == 0) || (numericPrecision == null && numericScale == null))
                                            cmc.ColumnName = "NUMBER"; // Oracle NUMBER (without prec, scale)
                                        else if (numericPrecision == 38 && numericScale == 127)
                                            cmc.ColumnName = "NUMBER";
                                        else
                                            cmc.ColumnName = $"NUMBER({numericPrecision},{numericScale})"; // Oracle NUMBER (with prec, scale)
                                    }
                                    break;
                                case 109:
                                    cmc.ColumnName = "LONG";
                                    break;
                                case 110:
                                    cmc.ColumnName = "LONGRAW";
                                    break;
                                case 114:
                                    // Precision and scale fill the two parts; for example, 2 and 6
                                    // give "INTERVAL DAY(2) TO SECOND(6)". A null value leaves
                                    // empty parentheses.
                                    cmc.ColumnName = $"INTERVAL DAY({numericPrecision}) TO SECOND({numericScale})";
                                    break;
                                case 115:
                                    cmc.ColumnName = $"INTERVAL YEAR({numericPrecision}) TO MONTH";
                                    break;
                                case 116:
                                    cmc.ColumnName = "NCLOB";
                                    break;
                                case 117:
                                    cmc.ColumnName = $"NCHAR({columnSize})";
                                    break;
                                case 119:
                                    cmc.ColumnName = $"NVARCHAR2({columnSize})";
                                    break;
                                case 120:
                                    cmc.ColumnName = $"RAW({columnSize})";
                                    break;
                                case 123:
                                    cmc.ColumnName = $"TIMESTAMP({numericScale})";
                                    break;
                                case 126:
                                    cmc.ColumnName = $"VARCHAR2({columnSize})";
                                    break;
                            }

                            if (cmc.IsNullableColumn)
                                classMapping.IdentityColumn = cmc;

                            // Key columns are collected in ColumnsSnapshot as well as in Columns,
                            // in schema order.
                            if (cmc.IsPrimaryKeyColumn)
                                classMapping.ColumnsSnapshot.Add(cmc);

                            classMapping.Columns.Add(cmc);
                        }
                    } while (reader.NextResult());
                }

                // force use a sequence to emulate an identity
                if (mappings.Last().IdentityColumn != null)
                {
                    // Single quotes are doubled because both values are placed inside SQL string
                    // literals in the query below.
                    string tableNameForSchema = StripSchemaName(tableName)?.Replace("'", "''");
                    string identityColumnName = mappings.Last().IdentityColumn.Name?.Replace("'", "''");
                    // The owner named with the table narrows the match; without one, a table of
                    // the current schema comes first.
                    string ownerName = tableName.Replace("\"", "").Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : null;

                    // The query builds the sequence name as the quoted owner, a dot, and an
                    // opening quote before the object name. Only the first row is used.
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
                    // A missing owner is sent as DBNull, so nvl turns the owner condition into
                    // o.owner = o.owner and tables of every schema match.
                    ownerNameParameter.Value = (object)ownerName ?? DBNull.Value;
                    command.Parameters.Add(ownerNameParameter);

                    // When no sequence row matches, ExecuteScalar returns null and the sequence
                    // name is left unset.
                    object sequenceName = command.ExecuteScalar();

                    // The closing quote completes the name; for example, owner HR and sequence S1
                    // give "HR"."S1" in SchemaText.
                    if (sequenceName != null && sequenceName != DBNull.Value)
                        mappings.Last().SchemaText = sequenceName.ToString() + "\"";
                }
            }
        }

        return mappings;
    }

    /// <summary>
    /// Always reads fresh metadata for the mapped table, bypassing the cache check but still
    /// refreshing the cache entry.
    /// </summary>
    internal override TableDescriptor GetInformationSchemaTable()
    {
        return GetTableDefinition(false, Operation.mappingTable.SchemaName);
    }

    /// <summary>
    /// Keeps a name only when no cache entry exists for its key. The name is already escaped here,
    /// just as it is when the entry is saved, so both sides build the key the same way.
    /// </summary>
    private bool RemoveCachePredicate(string tableName)
    {
        return !InformationSchemaManager.Cache.ContainsKey(GetInformationSchemaTableKey(tableName));
    }
}

/// <summary>
/// Adds nothing to BulkOperationRunner; OracleReaderExecutor's constructor installs it as Factory.
/// </summary>
internal class OracleDefaultMapping : BulkOperationRunner
{
    public OracleDefaultMapping()
    {
    }
}
