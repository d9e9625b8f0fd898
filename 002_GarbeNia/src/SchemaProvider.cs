/*
 * Reads destination table schemas by sending one zero-row SELECT per quoted table name and turning
 * each result set's key-info schema into Table and Column objects, cached per data source,
 * database and table unless caching is disabled. Key, auto-increment, size, provider type and
 * nullability come from the schema rows, and a lone INTEGER primary key is promoted to identity
 * when no auto-increment column is reported. Prepare caps the batch row count by the column count,
 * PlanActions hands the operation to the runner, and RunActions passes the planned contexts to the
 * writer, which also serves as Executor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SchemaProvider : BulkTableProvider
{
    /// <summary>
    /// Wraps ExecuteReader with executing and executed log entries, both written only when the
    /// operation asks for stopwatch timing.
    /// </summary>
    public DbDataReader ExecuteReaderTracked(DbCommand cmd, CommandBehavior commandBehavior, BulkOperation bulk, int id = 0)
    {

        if (bulk.ShouldUseStopwatchTiming())
            bulk.Log_AddLogExecutingSqlCommand(cmd);

        var result = cmd.ExecuteReader(commandBehavior);

        if (bulk.ShouldUseStopwatchTiming())
            bulk.Log_AddLogExecutedSqlCommand(cmd, "SqlDataReader");

        return result;
    }

    internal override string QualifyName(string value)
    {
        return "\"" + value + "\"";
    }

    internal override string NormalizeName(string value)
    {
        // Names already starting with a double quote, backtick or bracket are returned unchanged,
        // so a caller's own quoting is kept.
        if (value.StartsWith_InvariantCulture_Core("\"") ||
            value.StartsWith_InvariantCulture_Core("`") ||
            value.StartsWith_InvariantCulture_Core("["))
            return value;

        // Unless the dot check is disabled, only the second dot-separated part is kept:
        // main.Orders becomes "Orders" after quoting, and a.b.c keeps b.
        if (value.Contains(".") && !Operation.DisableDotCheckForEscapeTableName)
        {
            value = value.Split('.')[1];
        }

        return "\"" + value + "\"";
    }


    /// <summary>
    /// Returns the Table of the first dictionary entry, or null when no names remain; every table
    /// read is also indexed by column name and cached unless caching is disabled.
    /// </summary>
    internal Table ReadTableSchema(bool discoverIdentity, params string[] tableNames)
    {
        tableNames = tableNames.Select(NormalizeName).ToArray();

        // Remove cached table from tableNames list
        if (discoverIdentity)
            tableNames = tableNames.Where(x => !InformationSchemaManager.Current.ContainsKey(BuildCacheKey(x))).ToArray();

        // Reached with an empty array when no names were passed or, with discoverIdentity, when
        // every table is already cached.
        if (tableNames.Length == 0)
            return null;

        var tablesByName = new Dictionary<string, Table>();
        var schemaTableInfo = "";
        using (var connectionHolder = new ConnectionHolder(Operation))
        using (var cmd = connectionHolder.Connection.CreateCommand())
        {
            cmd.Transaction = Operation.Transaction;
            // One statement per table makes the reader yield one result set per table, in the
            // order of tableNames.
            cmd.CommandText = BuildSchemaQuery(tableNames);

            // KeyInfo is requested so the schema rows carry IsKey and IsAutoIncrement.
            using (var schemaReader = ExecuteReaderTracked(cmd, CommandBehavior.KeyInfo, Operation))
            {
                var tableOrder = 0;

                // 
                // table[0]     || table[1]     || ...  || tables[n]
                // schemaTable  || schemaTable  || ...  || schemaTable       
                // 
                do
                {
                    var schemaTable = schemaReader.GetSchemaTable_Core();

                    // Create new table representative  
                    var table = new Table();
                    // tableOrder pairs the n-th result set with the n-th name; a repeated
                    // normalized name makes Add throw.
                    tablesByName.Add(tableNames[tableOrder], table);
                    table.Name = tableNames[tableOrder];


                    // 
                    // column1      || column2      || ...  || columnn       
                    // --------     || --------     || ...  || --------
                    // ColumnName   || ColumnName   || ...  || ColumnName
                    // ColumnOrder  || ColumnOrder  || ...  || ColumnOrder
                    // 
                    foreach (DataRow rowColumn in schemaTable.Rows)
                    {
                        var columnName = rowColumn["ColumnName"].ToString();

                        var column = new Column
                        {
                            Name = columnName,
                            EscapedName = "\"" + columnName + "\"",
                            IsPrimaryKey = rowColumn["IsKey"].ToString() == "True",
                            IsIdentity = rowColumn["IsAutoIncrement"].ToString() == "True",
                            Size = Convert.ToInt32(rowColumn["ColumnSize"]),
                            DbType = (DbType)rowColumn["ProviderType"],
                            IsNullable = rowColumn["AllowDBNull"].ToString() == "True"
                        };

                        table.Columns.Add(column);

                        if (column.IsIdentity)
                        {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            // Holds the type name of the last key column seen; the INTEGER check
                            // below reads it.
                            schemaTableInfo = rowColumn["DataTypeName"].ToString();
                            table.PrimaryKeys.Add(column);
                        }
                    }


                    // 
                    // A single INTEGER primary key column is treated as the identity
                    // 
                    if (table.IdentityColumn == null
                        && table.PrimaryKeys.Count == 1
                        && schemaTableInfo.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                    {
                        // Applies only when no auto-increment column was reported; the key column
                        // itself is flagged so IdentityColumn and the column's IsIdentity agree.
                        table.PrimaryKeys[0].IsIdentity = true;
                        table.IdentityColumn = table.PrimaryKeys[0];
                    }


                    tableOrder++;
                } while (schemaReader.NextResult());
            }
        }

        // Fewer result sets than names leaves some tables undescribed; the message lists each name
        // with no entry.
        if (tablesByName.Count != tableNames.Length)
        {
            string aggregateTableNames = string.Join(", ", tableNames.Where(x => !tablesByName.ContainsKey(x)));
            throw new Exception($"One or more table could not be found in the database: {aggregateTableNames}");
        }

        foreach (KeyValuePair<string, Table> table in tablesByName)
        {
            foreach (var column in table.Value.Columns)
            {
                table.Value.ColumnsByName.Add(column.Name, column);

                // A name already in the ignore-case map is recorded as a duplicate and the first
                // column keeps the mapping; ColumnsByName.Add throws on an exact repeat.
                if (table.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    table.Value.DuplicateColumnNames.Add(column.Name);
                else
                    table.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                var cacheKey = BuildCacheKey(table.Value.Name);
                // AddOrUpdate replaces any entry under the same key with the freshly read table.
                InformationSchemaManager.Current.AddOrUpdate(cacheKey, table.Value, (key, value) => table.Value);
            }
        }

        var item = tablesByName.First();
        return item.Value;
    }

    internal string BuildSchemaQuery(params string[] tableNames)
    {
        // LIMIT 0 returns no rows, so only the column schema comes back; for two names the text is
        // two such statements joined by a newline.
        var schemaTableCommandText = "SELECT  * FROM  @(Model.Destination) LIMIT 0;";
        var schemaTableCommands = new List<string>();
        for (var i = 0; i < tableNames.Length; i++)
        {
            var tableName = tableNames[i];
            schemaTableCommands.Add(schemaTableCommandText.Replace("@(Model.Destination)", tableName));
        }
        return string.Join(Environment.NewLine, schemaTableCommands);
    }


    internal override Table GetInformationSchemaTable()
    {
        return ReadTableSchema(false, Operation.context.DestinationTableName);
    }

    internal override void Prepare()
    {
        // Example: an insert mapping 10 columns gives 998 / 10 = 99 rows, so TempMinRecord drops
        // to 99 if it was larger; deletes count only primary key columns, and a zero count throws
        // DivideByZeroException.
        const int maxCount = 998;
        var columnCount = Operation.ActionType == BulkOperationActionType.Delete ? Operation.context.PrimaryKeyColumns.Count : Operation.context.InputMappings.Count;
        var rowPerBatchBySql = maxCount / columnCount;
        Operation.TempMinRecord = Math.Min(Operation.TempMinRecord, rowPerBatchBySql);
    }

    internal override BulkOperationExecutor2 Executor
    {
        get { return Writer; }
    }

    internal override List<OperationContext> PlanActions()
    {
        // Runner is by default an OperationRunner, which plans through a BatchPlanner with all its
        // flags false.
        return Runner.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        Writer.Execute(actions);
    }

    internal override string GetSchemaCacheKey()
    {
        return BuildCacheKey(Operation.context.DestinationTableName);
    }


    /// <summary>
    /// Opens a connection holder only to read DataSource and Database; for type X, source s,
    /// database d and table Orders the key is X;s.d."Orders".
    /// </summary>
    internal string BuildCacheKey(string tableName)
    {
        using (var connectionHolder = new ConnectionHolder(Operation))
        {
            var connection = connectionHolder.Connection;
            var strings = new string[]
            {
                GetType().FullName,
                ";",
                connection.DataSource,
                ".",
                connection.Database,
                ".",
                NormalizeName(tableName)
            };

            var cacheKey = string.Concat(strings);
            return cacheKey;
        }
    }

    internal override string BuildSubsetName(string tableName, string subsetName)
    {
        // Trimming comes first so padded names are quoted cleanly: "  Orders " with subset Id
        // gives "Orders".Id, and an already quoted name is not quoted twice.
        tableName = tableName.Trim();
        return (tableName.StartsWith_InvariantCulture_Core("\"") ? tableName : "\"" + tableName + "\"") + "." + subsetName;
    }

    /// <summary>
    /// Writer both serves as Executor and runs the planned actions.
    /// </summary>
    internal SynchronizeProvider Writer = new SynchronizeProvider();
    internal OperationRunner Runner = new OperationRunner();
}
