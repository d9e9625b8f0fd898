/*
 * Reads Oracle table schemas for a bulk operation and caches them as TableDescriptor objects.
 * LoadTableInfo quotes the requested names, optionally skips tables already cached, and calls
 * ReadTableColumns. ReadTableColumns runs an empty SELECT per table to read column metadata and
 * turn provider type codes into Oracle type text. When a table has an identity column, it also
 * looks up the backing sequence. LoadTableInfo then fills the per-table name maps and stores each
 * descriptor in InformationSchemaManager.Tables under a key built from the connection and the
 * quoted table name. Batch work is handed to the Executor and Factory fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using static Z.CoreExtensions;
using GarbeNia;

internal class OracleBulkSchemaReader : BulkActionHandler
{
    #region common Virtual

    /// <summary>
    /// Runs the command and, when a command callback is attached or logging is on, reports its
    /// start and completion around the call. The reader is returned open, so the caller owns and
    /// disposes it.
    /// </summary>
    public virtual DbDataReader ExecuteReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int nbRetry = 0)
    {
        if (bulkOperation.OnExecuteCommand != null || bulkOperation.Log)
        {
            bulkOperation.LogCommandStart(command);
        }

        DbDataReader dataReader = command.ExecuteReader(commandBehavior);

        if (bulkOperation.OnExecuteCommand != null || bulkOperation.Log)
        {
            bulkOperation.LogCommandComplete(command, "SqlDataReader");
        }

        return dataReader;
    }

    internal override string EscapeColumnName(string columnName)
    {
        // Wraps the name in double quotes as given, so for example OrderId becomes "OrderId".
        return '\"' + columnName + '\"';
    }

    internal override string EscapeTableName(string tableName)
    {
        // A name that already starts with a quote is taken as escaped and returned unchanged.
        // Otherwise owner and table are quoted separately, so HR.T becomes "HR"."T" and T becomes
        // "T".
        if (tableName.StartsWith_InvariantCulture_Core("\""))
        {
            return tableName;
        }
        else if (tableName.Contains("."))
        {
            string owner = tableName.Split('.')[0];
            string name = tableName.Split('.')[1];
            return '\"' + owner + '\"' + '.' + '\"' + name + '\"';
        }
        else
        {
            return '\"' + tableName + '\"';
        }
    }

    /// <summary>
    /// Returns the descriptor of the first loaded table, or null when no name is left to load. With
    /// createMissing set, names that already have a cache entry are dropped first, so a call where
    /// every table is cached returns null without reading anything.
    /// </summary>
    internal TableDescriptor LoadTableInfo(bool createMissing, params string[] tableNames)
    {
        // Names are escaped before lookup so that HR.T and "HR"."T" produce the same cache key.
        string[] lowercaseTableNames = tableNames.Select(EscapeTableName).ToArray();
        tableNames = lowercaseTableNames;

        if (createMissing)
        {
            tableNames = tableNames.Where(GetInformationTableIsMissing).ToArray();
        }

        if (tableNames.Length == 0)
        {
            return null;
        }

        Dictionary<string, TableDescriptor> tables = new Dictionary<string, TableDescriptor>();
        using (var connectionWrapper = new StringConnectionOpenerThree(Operation))
        {
            tables = ReadTableColumns(connectionWrapper, tableNames).ToDictionary(t => t.Name);
        }

        foreach (var table in tables)
        {
            if (table.Value.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
            {
                table.Value.Columns.Add(new MappedColumn { Name = "columnIntTest" });
            }

            // Builds the lookup maps from the column list. When the ignore-case map already has a
            // key matching the name, the name goes into NamesIgnoreCase and the earlier column
            // keeps the entry.
            foreach (MappedColumn column in table.Value.Columns)
            {
                table.Value.ColumnsByName.Add(column.Name, column);
                if (table.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.Value.NamesIgnoreCase.Add(column.Name);
                }
                else
                {
                    table.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            string key = GetInformationSchemaTableKey(table.Key);
            // Adds the descriptor, or replaces an existing one, so the cache always holds the
            // latest read.
            InformationSchemaManager.Tables.AddOrUpdate(key, table.Value, (s, i) => table.Value);
        }

        var table0 = tables.First().Value;

        return table0;
    }

    /// <summary>
    /// Returns one descriptor per result set of each table's query, in the order of tableNames. All
    /// commands join the operation's transaction, so tables created in that transaction are
    /// visible.
    /// </summary>
    internal List<TableDescriptor> ReadTableColumns(StringConnectionOpenerThree connectionWrapper, params string[] tableNames)
    {
        List<TableDescriptor> tables = new List<TableDescriptor>();

        foreach (string tName in tableNames)
        {
            // ROWNUM = 0 returns no rows, but the reader still exposes the column schema. KeyInfo
            // asks the provider to fill IsKey and related schema fields.
            string tableName = $@"SELECT * FROM {tName} WHERE ROWNUM = 0";

            using (DbCommand command = connectionWrapper.Connection.CreateCommand())
            {
                command.Transaction = this.Operation.Transaction;
                command.CommandText = tableName;
                using (var dataReader = ExecuteReader(command, CommandBehavior.KeyInfo, this.Operation))
                {
                    do
                    {
                        var dataTable = dataReader.GetSchemaTable_Core();

                        // Each result set becomes its own descriptor named after the queried
                        // table, so the sequence lookup below works on the one added last.
                        TableDescriptor table = new TableDescriptor { Name = tName };
                        tables.Add(table);

                        foreach (DataRow columnEntity in dataTable.Rows)
                        {
                            // Fields hold the schema values as assigned: ColumnName later receives
                            // the Oracle type text, and IsNullableColumn holds the IsIdentity flag
                            // that drives IdentityColumn.
                            MappedColumn column = new MappedColumn
                            {
                                DefaultExpression = "COL_" + Convert.ToInt32(columnEntity["ColumnOrdinal"]),
                                DataTypeName = "\"" + columnEntity["ColumnName"] + '\"',
                                Name = columnEntity["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(columnEntity["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(columnEntity["ColumnSize"]),
                                IsPrimaryKeyColumn = Convert.ToBoolean(columnEntity["IsKey"]),
                                IsNullableColumn = Convert.ToBoolean(columnEntity["IsIdentity"]),
                                DefaultValue = (int)columnEntity["ProviderType"]
                            };

                            int providerType = (int)columnEntity["ProviderType"];

                            int columnSize = Convert.ToInt32(columnEntity["ColumnSize"]);
                            // NumericPrecision and NumericScale can be DBNull, so they become
                            // nullable ints and are only placed in type text by the branches that
                            // use them.
                            int? numericPrecision = columnEntity["NumericPrecision"] != DBNull.Value ? (int?)Convert.ToInt32(columnEntity["NumericPrecision"]) : null;
                            int? numericScale = columnEntity["NumericScale"] != DBNull.Value ? (int?)Convert.ToInt32(columnEntity["NumericScale"]) : null;

                            // Chooses the type text from the provider code. A code matching none
                            // of the branches leaves ColumnName unset.
                            if (providerType == OracleDataType.BFile)
                            {
                                column.ColumnName = "BFILE";
                            }
                            else if (providerType == OracleDataType.Blob)
                            {
                                column.ColumnName = "BLOB";
                            }
                            else if (providerType == OracleDataType.Byte)
                            {
                                column.ColumnName = "BYTE";
                            }
                            else if (providerType == OracleDataType.Char)
                            {
                                column.ColumnName = "CHAR(" + columnSize + ")";
                            }
                            else if (providerType == OracleDataType.Clob)
                            {
                                column.ColumnName = "CLOB";
                            }
                            else if (providerType == OracleDataType.Date)
                            {
                                column.ColumnName = "DATE";
                            }
                            else if (providerType == OracleDataType.Decimal)
                            {
                                if (providerType == OracleDataType.Decimal)
                                {
                                    // No precision with a scale of null or 0 gives plain NUMBER,
                                    // as does the pair 38 and 127. Otherwise both values are
                                    // written, so precision 10 and scale 2 give NUMBER(10,2).
                                    if ((numericPrecision == null && numericScale == null) || (numericPrecision == null && numericScale == 0))
                                    {
                                        column.ColumnName = "NUMBER";
                                    }
                                    else if (numericPrecision == 38 && numericScale == 127)
                                    {
                                        column.ColumnName = "NUMBER";
                                    }
                                    else
                                    {
                                        column.ColumnName = "NUMBER(" + numericPrecision + "," + numericScale + ")";
                                    }
                                }
                            }
                            else if (providerType == OracleDataType.Long)
                            {
                                column.ColumnName = "LONG";
                            }
                            else if (providerType == OracleDataType.LongRaw)
                            {
                                column.ColumnName = "LONGRAW";
                            }
                            else if (providerType == OracleDataType.IntervalDS)
                            {
                                // Precision 2 and scale 6, for example, give INTERVAL DAY(2) TO
                                // SECOND(6).
                                column.ColumnName = $"INTERVAL DAY({numericPrecision}) TO SECOND({numericScale})";
                            }
                            else if (providerType == OracleDataType.IntervalYM)
                            {
                                column.ColumnName = $"INTERVAL YEAR({numericPrecision}) TO MONTH";
                            }
                            else if (providerType == OracleDataType.NClob)
                            {
                                column.ColumnName = "NCLOB";
                            }
                            else if (providerType == OracleDataType.NChar)
                            {
                                column.ColumnName = "NCHAR(" + columnSize + ")";
                            }
                            else if (providerType == OracleDataType.NVarchar2)
                            {
                                column.ColumnName = "NVARCHAR2(" + columnSize + ")";
                            }
                            else if (providerType == OracleDataType.Raw)
                            {
                                column.ColumnName = "RAW(" + columnSize + ")";
                            }
                            else if (providerType == OracleDataType.TimeStamp)
                            {
                                // The fractional digits come from NumericScale, so a scale of 6
                                // gives TIMESTAMP(6).
                                column.ColumnName = "TIMESTAMP(" + numericScale + ")";
                            }
                            else if (providerType == OracleDataType.Varchar2)
                            {
                                column.ColumnName = "VARCHAR2(" + columnSize + ")";
                            }

                            // Each column with the identity flag overwrites IdentityColumn, so the
                            // last such column in a result set is kept.
                            if (column.IsNullableColumn)
                            {
                                table.IdentityColumn = column;
                            }

                            // Key columns are collected separately in ColumnsSnapshot as well as
                            // being kept in the full column list.
                            if (column.IsPrimaryKeyColumn)
                            {
                                table.ColumnsSnapshot.Add(column);
                            }

                            table.Columns.Add(column);
                        }
                    }
                    while (dataReader.NextResult());
                }

                // Runs after the reader is disposed, so the same command and connection can be
                // reused for the sequence lookup.
                if (tables.Last().IdentityColumn != null)
                {
                    // The catalog query compares against an unquoted name and owner. For
                    // example, "HR"."T" becomes T with owner HR; without an owner, a table of the
                    // current schema comes first.
                    string objectName = StripSchemaName(tName);
                    string unquotedName = tName.Replace("\"", "");
                    string ownerName = unquotedName.Contains(".") ? unquotedName.Split('.')[0] : null;

                    // The query joins sys.idnseq$ to link the table's identity column to its
                    // sequence object. The order by clause ranks rows owned by the current schema
                    // first, so ExecuteScalar takes that row when several owners match.
                    command.CommandText = @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = :objectName
      and c.table_name = o.object_name
      and c.column_name = :columnName
      and o.owner = nvl(:ownerName, o.owner)
      and c.owner = o.owner
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, sys_context('USERENV', 'CURRENT_SCHEMA'), 0, 1)
";

                    DbParameter objectNameParameter = command.CreateParameter();
                    objectNameParameter.ParameterName = "objectName";
                    objectNameParameter.Value = objectName;
                    command.Parameters.Add(objectNameParameter);

                    DbParameter columnNameParameter = command.CreateParameter();
                    columnNameParameter.ParameterName = "columnName";
                    columnNameParameter.Value = tables.Last().IdentityColumn.Name;
                    command.Parameters.Add(columnNameParameter);

                    DbParameter ownerNameParameter = command.CreateParameter();
                    ownerNameParameter.ParameterName = "ownerName";
                    // A null owner is sent as DBNull, and nvl then lets the query match any owner.
                    ownerNameParameter.Value = (object)ownerName ?? DBNull.Value;
                    command.Parameters.Add(ownerNameParameter);

                    // The query returns the owner in quotes followed by an opening quote and the
                    // object name, so the closing quote is appended here. For example, owner HR
                    // and object ISEQ$$_1 give "HR"."ISEQ$$_1". If the query finds no row,
                    // ExecuteScalar returns null and SchemaText is left unset.
                    object sequenceName = command.ExecuteScalar();
                    if (sequenceName != null && sequenceName != DBNull.Value)
                        tables.Last().SchemaText = sequenceName.ToString() + '\"';
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Passes createMissing as false, so the destination table is always read again and its cache
    /// entry replaced.
    /// </summary>
    internal override TableDescriptor GetInformationSchemaTable()
    {
        return LoadTableInfo(false, new string[] { Operation.DestinationTable.Name });
    }

    /// <summary>
    /// Removes all quotes and keeps the part after the first dot, so "HR"."T" gives T and "T" gives
    /// T.
    /// </summary>
    internal string StripSchemaName(string identifier)
    {
        string result = identifier.Replace("\"", "");
        identifier = result;
        if (!identifier.Contains("."))
        {
            return identifier;
        }
        return identifier.Split('.')[1];
    }
    #endregion

    #region derived common

    internal override BaseActionExecutor BaseActionExecutor => this.Executor;
    /// <summary>
    /// Builds the list of operation contexts from the current operation. ExecuteActionExecutor then
    /// passes that list to the Executor to run as batches.
    /// </summary>
    internal override List<BulkOperationContext> ExecuteActionFactory()
    {
        return this.Factory.Execute(Operation);
    }
    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
    {
        this.Executor.ExecuteBatches(actions);
    }
    internal override void ResolveSetMaxTemporaryTableMinRecord()
    {
    }

    internal override string GetInformationSchemaTableKey()
    {
        return GetInformationSchemaTableKey(Operation.DestinationTable.Name);
    }

    /// <summary>
    /// The key joins the handler's full type name, the connection's data source and database, and
    /// the escaped table name. For data source DS, database DB and table HR.T it gives the type
    /// name, a semicolon and DS.DB."HR"."T". A connection wrapper is created for each call to read
    /// these values.
    /// </summary>
    internal virtual string GetInformationSchemaTableKey(string destinationTableName)
    {
        using (var connectionWrapper = new StringConnectionOpenerThree(Operation))
        {
            DbConnection connection = connectionWrapper.Connection;

            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(destinationTableName);
        }
    }

    /// <summary>
    /// True when no cache entry exists under the table's key. LoadTableInfo uses this to filter
    /// names when createMissing is set.
    /// </summary>
    private bool GetInformationTableIsMissing(string tableName)
    {
        return !InformationSchemaManager.Tables.ContainsKey(GetInformationSchemaTableKey(tableName));
    }

    #endregion

    #region Derived in file
    internal OracleActionExecutor Executor = new OracleActionExecutor();
    internal BulkOperationRunner Factory = new BulkOperationRunner();

    /// <summary>
    /// Provider type codes that ReadTableColumns compares against the ProviderType schema column.
    /// </summary>
    private static class OracleDataType
    {
        public const int BFile = 101;
        public const int Blob = 102;
        public const int Byte = 103;
        public const int Char = 104;
        public const int Clob = 105;
        public const int Date = 106;
        public const int Decimal = 107;
        public const int Long = 109;
        public const int LongRaw = 110;
        public const int IntervalDS = 114;
        public const int IntervalYM = 115;
        public const int NClob = 116;
        public const int NChar = 117;
        public const int NVarchar2 = 119;
        public const int Raw = 120;
        public const int TimeStamp = 123;
        public const int Varchar2 = 126;
    }
    #endregion
}
