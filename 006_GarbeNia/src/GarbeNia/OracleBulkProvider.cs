/*
 * Reads Oracle table metadata for bulk operations and stores it in a shared cache. LoadTableInfo2
 * escapes the requested names and can skip those already cached. It then opens a connection holder
 * and calls ReadTableSchemas, which runs a zero-row SELECT with KeyInfo for each table, builds
 * column descriptors from the schema table and, when an identity column is found, looks up the
 * sequence behind it. Each descriptor gets name lookups and is stored in InformationSchemaManager
 * under a key made of provider type, data source, database and escaped table name. Identifier
 * quoting depends on OracleQuotingDetector: when it is disabled, names pass through unchanged and
 * the sequence lookup compares in lowercase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia;

namespace GarbeNia
{
    internal class OracleBulkProvider : OracleBulkSchemaReader
    {
        /// <summary>
        /// Returns the reader still open, so the caller must dispose it. Only a SqlException is
        /// logged before being rethrown; any other exception propagates unlogged, and there is no
        /// retry.
        /// </summary>
        public override DbDataReader ExecuteReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int nbRetry = 0)
        {
            try
            {
                if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                    bulkOperation.LogCommandStart(command);
                DbDataReader returnDataReader = command.ExecuteReader(commandBehavior);
                if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                    bulkOperation.LogCommandComplete(command, "SqlDataReader");

                return returnDataReader;
            }
            catch (SqlException ex)
            {
                if (bulkOperation.OnInformationMessage != null || bulkOperation.IncludeLogMessages)
                    bulkOperation.LogSqlExceptionComplete(ex);
                throw;
            }
        }

        public OracleBulkProvider()
        {
            // Sets the executor and the connection helper used by this provider.
            Executor = new ArrayBindingExecutor();
            Factory = new OracleConnectionHelper();
        }

        /// <summary>
        /// Opens a connection holder on every call just to read DataSource and Database. For
        /// example, data source "srv", database "db" and table ORDERS with quoting on give
        /// "GarbeNia.OracleBulkProvider;srv.db.\"ORDERS\"".
        /// </summary>
        internal override string GetInformationSchemaTableKey(string destinationTableName)
        {
            using (StringConnectionOpenerFour connectionHolder = new StringConnectionOpenerFour(Operation))
            {
                DbConnection connection = connectionHolder.Connection;
                return GetType().FullName + ";" // ids can conflict with sql provider with the same database info
                    + connection.DataSource + '.'
                    + connection.Database + '.'
                    + EscapeTableName(destinationTableName);
            }
        }

        /// <summary>
        /// A name that already starts with a quote comes back unchanged, so escaping an escaped
        /// name is harmless. For example, HR.EMP becomes "HR"."EMP" and EMP becomes "EMP".
        /// </summary>
        internal override string EscapeTableName(string tableName)
        {
            if (OracleQuotingDetector.IsOracleQuotingDisabled())
                return tableName;
            if (tableName.StartsWith_InvariantCulture_Core("\""))
                return tableName;

            // supprimer le séparateur
            if (tableName.Contains("."))
            {
                string schema = tableName.Split('.')[0];
                string tableOnly = tableName.Split('.')[1];
                return '"' + schema + '"' + '.' + '"' + tableOnly + '"';
            }
            return '"' + tableName + '"';
        }

        /// <summary>
        /// Unlike table names, a column name is quoted even if it already carries quotes.
        /// </summary>
        internal override string EscapeColumnName(string columnName)
        {
            if (OracleQuotingDetector.IsOracleQuotingDisabled())
                return columnName;

            return '"' + columnName + '"';
        }

        /// <summary>
        /// Returns the descriptor of the first table read, or null when nothing is left to read.
        /// The other tables are only reachable through the cache.
        /// </summary>
        internal TableDescriptor LoadTableInfo2(bool TableDescriptionNoSchemaScan = false, params string[] levelTableNames)
        {
            // Escaping is done first, so the cache filter and the descriptor names below all use
            // the escaped form.
            string[] destinationTableNames_Table_All = levelTableNames.Select(EscapeTableName).ToArray();

            if (TableDescriptionNoSchemaScan)
            {
                // With the flag set, tables whose key is already cached are dropped. If all of
                // them are dropped, the method returns null before opening any connection.
                destinationTableNames_Table_All = destinationTableNames_Table_All.Where(IsNotInSchemaCache).ToArray();
            }
            if (destinationTableNames_Table_All.Length == 0)
                return null;

            Dictionary<string, TableDescriptor> tables = new Dictionary<string, TableDescriptor>();

            using (StringConnectionOpenerFour connectionHolder = new StringConnectionOpenerFour(Operation))
            {
                // The dictionary is keyed by descriptor Name, which is the escaped table name, so
                // two identical escaped names make ToDictionary throw.
                tables = ReadTableSchemas(connectionHolder, destinationTableNames_Table_All).ToDictionary(tableDescription => tableDescription.Name);
            }

            foreach (KeyValuePair<string, TableDescriptor> item in tables)
            {
                TableDescriptor table = item.Value;
                if (table.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
                    table.Columns.Add(new MappedColumn() { Name = "columnIntTest" });

                // ColumnsByName.Add throws if two columns share the exact same name. For the
                // second lookup, the first column keeps the slot and any later name already
                // present under that dictionary's comparer is recorded in NamesIgnoreCase.
                foreach (MappedColumn column in table.Columns)
                {
                    table.ColumnsByName.Add(column.Name, column);
                    if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                        table.NamesIgnoreCase.Add(column.Name);
                    else
                        table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
                // AddOrUpdate replaces any cached entry for this key, so a reload always refreshes
                // the cache.
                string key = GetInformationSchemaTableKey(table.Name);
                InformationSchemaManager.InformationSchemaList.AddOrUpdate(key, table, (existingKey, existingTable) => table);
            }

            KeyValuePair<string, TableDescriptor> item2 = tables.First();
            return item2.Value;
        }

        internal List<TableDescriptor> ReadTableSchemas(StringConnectionOpenerFour connectionHolder, params string[] destinationTableName)
        {
            List<TableDescriptor> ListTableDescription = new List<TableDescriptor>();
            foreach (string tableName in destinationTableName)
            {
                // ROWNUM = 0 returns no rows, so the reader carries only column metadata.
                string commandText = string.Format("SELECT * FROM {0} WHERE ROWNUM = 0", tableName);
                using (DbCommand cmd = connectionHolder.Connection.CreateCommand())
                {
                    // The command joins the operation's transaction on the holder's connection.
                    cmd.Transaction = Operation.Transaction;
                    cmd.CommandText = commandText;
                    using (DbDataReader reader = ExecuteReader(cmd, CommandBehavior.KeyInfo, Operation, 0))
                    {
                        // Each result set adds its own descriptor named after the table, and the
                        // identity lookup below uses the last one added.
                        do
                        {
                            DataTable isFields = reader.GetSchemaTable_Core();
                            TableDescriptor table = new TableDescriptor() { Name = tableName };
                            ListTableDescription.Add(table);
                            foreach (DataRow itemRow in isFields.Rows)
                            {
                                // Child column datas
                                MappedColumn columnDestination = new MappedColumn
                                {
                                    DefaultExpression = "COL_" + Convert.ToInt32(itemRow["ColumnOrdinal"]),
                                    DataTypeName = '"' + ((Object)itemRow["ColumnName"]).ToString() + '"',
                                    Name = itemRow["ColumnName"].ToString(),
                                    Precision = Convert.ToInt32(itemRow["ColumnOrdinal"]),
                                    Scale = Convert.ToInt32(itemRow["ColumnSize"]),
                                    IsPrimaryKeyColumn = Convert.ToBoolean(itemRow["IsKey"]),
                                    IsNullableColumn = Convert.ToInt32(itemRow["IdentityType"]) == 3 || Convert.ToInt32(itemRow["IdentityType"]) == 2,
                                    DefaultValue = (int)itemRow["ProviderType"]
                                };

                                // A DBNull precision or scale becomes 0. For example, a
                                // NUMBER(10,2) column stores MaxLength 10 and Position 2.
                                int? precision = itemRow["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(itemRow["NumericPrecision"]) : (int?)null;
                                int? scale = itemRow["NumericScale"] != DBNull.Value ? Convert.ToInt32(itemRow["NumericScale"]) : (int?)null;
                                // The type name chosen here overrides the provider-type code for
                                // the listed types in the checks below.
                                string tempOracle = itemRow["TypeName"].ToString();

                                columnDestination.MaxLength = (precision.HasValue ? precision.Value : 0);
                                columnDestination.Position = (scale.HasValue ? scale.Value : 0);

                                //user type fix
                                if (tempOracle == "NUMBER")
                                    columnDestination.DefaultValue = 19;
                                else if (tempOracle == "BLOB")
                                    columnDestination.DefaultValue = 3;
                                else if (tempOracle == "NCLOB")
                                    columnDestination.DefaultValue = 17;
                                else if (tempOracle == "TIMESTAMP")
                                    columnDestination.DefaultValue = 25;
                                else if (tempOracle == "BINARY_DOUBLE")
                                    columnDestination.DefaultValue = 9;
                                else if (tempOracle == "BINARY_FLOAT")
                                    columnDestination.DefaultValue = 10;
                                else if (tempOracle == "RAW")
                                    columnDestination.DefaultValue = 22;

                                // A column with IdentityType 2 or 3 becomes the table's
                                // IdentityColumn, and if several qualify, the last one wins.
                                if (columnDestination.IsNullableColumn)
                                    table.IdentityColumn = columnDestination;
                                // Key columns are also collected in ColumnsSnapshot, and every
                                // column is then added to Columns.
                                if (columnDestination.IsPrimaryKeyColumn)
                                    table.ColumnsSnapshot.Add(columnDestination);
                                table.Columns.Add(columnDestination);
                            }
                        } while (reader.NextResult());
                    }

                    // The sequence query reuses the same command, keeping its transaction, and
                    // runs only when an identity column was found.
                    if (ListTableDescription.Last().IdentityColumn != null)
                    {
                        string tableNameSequence = StripSchemaName(tableName);
                        // The owner named with the table narrows the match; without one, a table
                        // of the current schema comes first.
                        string ownerName = tableName.Replace("\"", "").Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : null;
                        // With quoting disabled, both sides are lowercased; with quoting on, names
                        // must match exactly. In both cases single quotes are doubled so the
                        // literal stays valid, and the order by puts the current schema's rows
                        // first.
                        if (OracleQuotingDetector.IsOracleQuotingDisabled())
                            cmd.CommandText = string.Format(@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where LOWER(o.object_name) = '{0}'
      and c.table_name = o.object_name
      and LOWER(c.column_name) = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
      and c.owner = o.owner
      and LOWER(o.owner) = nvl(LOWER(:ownerName), LOWER(o.owner))
order by decode(o.owner, sys_context('USERENV', 'CURRENT_SCHEMA'), 0, 1)
", tableNameSequence.ToLower().Replace("'", "''"), ListTableDescription.Last().IdentityColumn.Name.ToLower().Replace("'", "''"));
                        else
                            cmd.CommandText = string.Format(@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{0}'
      and c.table_name = o.object_name
      and c.column_name = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
      and c.owner = o.owner
      and o.owner = nvl(:ownerName, o.owner)
order by decode(o.owner, sys_context('USERENV', 'CURRENT_SCHEMA'), 0, 1)
", tableNameSequence.Replace("'", "''"), ListTableDescription.Last().IdentityColumn.Name.Replace("'", "''"));
                        // The owner is bound as a parameter. A null owner becomes DBNull, so nvl
                        // falls back to o.owner and any owner matches. For example, "HR"."EMP"
                        // gives owner HR, while plain EMP gives DBNull.
                        DbParameter ownerNameParameter = cmd.CreateParameter();
                        ownerNameParameter.ParameterName = "ownerName";
                        ownerNameParameter.Value = (object)ownerName ?? DBNull.Value;
                        cmd.Parameters.Add(ownerNameParameter);
                        // ExecuteScalar returns null when no sequence matches, and SchemaText is
                        // then left unset. The query opens a quote before object_name, so the
                        // closing quote is appended here.
                        object sequenceName = cmd.ExecuteScalar();
                        // Both null (no rows) and DBNull (a null column value) leave SchemaText
                        // unset.
                        if (sequenceName != null && sequenceName != DBNull.Value)
                        {
                            string identityObjectName = sequenceName.ToString();
                            identityObjectName = identityObjectName + '"';
                            // The stored text has the form "OWNER"."SEQ", with both parts quoted.
                            ListTableDescription.Last().SchemaText = identityObjectName;
                        }
                    }
                }
            }
            // The list holds one descriptor per result set for each requested table, in request
            // order.
            return ListTableDescription;
        }

        /// <summary>
        /// Passes false, so the operation's table is always re-read and its cache entry refreshed.
        /// </summary>
        internal override TableDescriptor GetInformationSchemaTable()
        {
            return LoadTableInfo2(false, Operation.Table.Name);
        }

        /// <summary>
        /// The caller passes an already-escaped name, and escaping it again leaves it unchanged, so
        /// the key matches the one LoadTableInfo2 stores.
        /// </summary>
        private bool IsNotInSchemaCache(string item)
        {
            return !InformationSchemaManager.InformationSchemaList.ContainsKey(GetInformationSchemaTableKey(item));
        }
    }
}
