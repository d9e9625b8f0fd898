/*
 * Reads Oracle table metadata for bulk operations and wires up the command execution and parameter
 * binding objects used with it. BulkSchemaReader runs a zero-row SELECT per table with key info,
 * turns each schema row into an InformationSchema column with an Oracle type name, indexes the
 * columns by name and stores each table in the shared InformationSchemaManager cache under a key
 * built from the connection's data source, database and table name. Its ActionExecutor,
 * BulkCommandExecutor2, runs commands with an optional array bind count and opens connections
 * through FactoryConnectionOpener. The two parameter-setter classes only set a binding delegate, a
 * prefix and a type code on their base builders.
 */
using InformationSchema = GarbeNia.Internal.InformationSchema;
using System;
using GarbeNia.Internal;
using System.Data.Common;
using System.Data;
using System.Collections.Generic;
using GarbeNia;
using System.Linq;

/// <summary>
/// Configures the base BulkCommandBuilder with the SetDevartOracleDbType binding delegate, an empty
/// parameter prefix and type code 19; it has no behaviour of its own.
/// </summary>
internal class ProviderParameterSetter : BulkCommandBuilder {
    public ProviderParameterSetter () {
        ParameterValueSetter = ProviderParameterSetters.SetDevartOracleDbType;
        ParameterPrefix = "";
        ParameterTypeCode = 19;
    }
}
/// <summary>
/// Runs bulk commands, optionally as one array-bound round trip, and supplies the connection
/// wrapper and SQL builder for the operation.
/// </summary>
internal class BulkCommandExecutor2 : OracleBulkOperationProvider2 {
    /// <summary>
    /// Sets the array bind count before executing so one command sends ArrayBindCount rows at once; when ArrayBindCount
    /// is zero the command runs with whatever count it already has.
    /// </summary>
    public override int ExecuteWithArrayBind(DbCommand command, BulkOperation operation, int level = 0) {
        // Only assigned in the branch that needs the provider command; otherwise it stays null.
        DbCommand innerCommand = default;
        if (operation.context.ArrayBindCount != 0) {
            // A custom provider's SetArrayBindCount delegate takes precedence over the built-in
            // provider checks.
            if (operation.CustomProvider != null && operation.CustomProvider.SetArrayBindCount != null) {
                operation.CustomProvider.SetArrayBindCount(command, operation.context.ArrayBindCount);
            }
            else if (operation.Provider == ProviderType.HibernatingRhinosAppenderOracle || operation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged || operation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt) {
                // For these provider types the count is set on the command returned by CommandFactory.GetProviderCommand rather
                // than on the command passed in.
                innerCommand = CommandFactory.GetProviderCommand(command);
                innerCommand.GetType().GetPropertyCore("ArrayBindCount").SetValue(innerCommand, operation.context.ArrayBindCount, null);
            }
            else {
                // For any other provider the ArrayBindCount property is set by reflection on the
                // command's own runtime type.
                command.GetType().GetPropertyCore("ArrayBindCount").SetValue(command, operation.context.ArrayBindCount, null);
            }
        }
        // Logging happens only when ShouldUseStopwatchTiming is true, and the check is repeated
        // after execution.
        if (operation.ShouldUseStopwatchTiming()) {
            operation.Log_AddLogExecutingSqlCommand(command);
        }
        int rowsAffected = command.ExecuteNonQuery();
        if (operation.ShouldUseStopwatchTiming()) {
            operation.Log_AddLogExecutedSqlCommand(command, rowsAffected.ToString());
        }
        // Returns the ExecuteNonQuery result unchanged; if ExecuteNonQuery throws, nothing is
        // logged here and the exception propagates.
        return rowsAffected;
    }
    public BulkCommandExecutor2 () {
        // Every executor builds its SQL with OracleParameterSetter, so parameters use the ":"
        // prefix.
        SqlBuilder = new OracleParameterSetter();
    }
    public override DisposableConnectionBase CreateSessionContext(OperationContext context) {
        // Each call wraps a new FactoryConnectionOpener around the context's BulkOperation.
        return new FactoryConnectionOpener(context.BulkOperation);
    }
}
/// <summary>
/// Loads column metadata for destination tables and keeps it in the shared information schema
/// cache.
/// </summary>
internal class BulkSchemaReader : OracleSchemaProvider {
    public override DbDataReader ExecuteDataReader(DbCommand command, CommandBehavior behavior, BulkOperation operation, int level = 0) {
        try {
            if (operation.ShouldUseStopwatchTiming()) {
                operation.Log_AddLogExecutingSqlCommand(command);
            }
            var reader = command.ExecuteReader(behavior);
            if (operation.ShouldUseStopwatchTiming()) {
                operation.Log_AddLogExecutedSqlCommand(command, "SqlDataReader");
            }
            return reader;
        } catch (DbException ex) {
            if (operation.ShouldUseStopwatchTiming()) {
                operation.Log_AddLogExecutedSqlCommandException(ex);
            }
            throw;
        }
    }
    public BulkSchemaReader () {
        // Pairs the schema reader with BulkCommandExecutor2 for execution and
        // DefaultSchemaProvider as the planner.
        ActionExecutor = new BulkCommandExecutor2();
        ActionPlanner = new DefaultSchemaProvider();
    }
    internal override string BuildTableCacheKey(string tableName) {
        // Opens its own connection on every call, so each cache lookup or store costs a connection
        // open.
        using (var connection = new FactoryConnectionOpener(Operation)) {
            var dbConnection = connection.Connection;
            // The key joins the reader's full type name, ";", DataSource, ".", Database, "." and
            // the normalized table name, so the same table reached through another data source or
            // database gets a separate entry.
            var currentKey = string.Concat(this.GetType().FullName, ";", dbConnection.DataSource, ".", dbConnection.Database, ".", NormalizeName(tableName));
            return currentKey;
        }
    }
    internal InformationSchema.Table GetTable(bool excludeCached, params string[] tableNames) {
        // Names are normalized first so that cache keys and the query text use the same form.
        tableNames = tableNames.Select(NormalizeName).ToArray();
        if (excludeCached) {
            tableNames = tableNames.Where(IsNotCached).ToArray();
        }
        if (tableNames.Length == 0) {
            // Returns null for an empty name list, and also when excludeCached drops every name
            // because all of them are already cached; the cached table is not returned in that
            // case.
            return null;
        }
        var tables = new Dictionary<string, InformationSchema.Table>();
        using (var connection = new FactoryConnectionOpener(Operation)) {
            // ToDictionary keys on table name, so two result tables with the same normalized name
            // make it throw.
            tables = ReadTableSchemas(connection, tableNames).ToDictionary(x => x.Name);
        }
        foreach (var kvp in tables) {
            var table = kvp.Value;
            foreach (var column in table.Columns) {
                // Adding to ColumnsByName throws on a repeated column name; ColumnsByNameIgnoreCase keeps the first column seen
                // under a name and later repeats are collected in DuplicateColumnNames.
                table.ColumnsByName.Add(column.Name, column);
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name)) {
                    table.DuplicateColumnNames.Add(column.Name);
                } else {
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }
            if (!Operation.DisableInformationSchemaCache) {
                var cacheKey = BuildTableCacheKey(table.Name);
                // The update delegate ignores the old value, so a fresh read always replaces an
                // existing cache entry.
                GarbeNia.InformationSchemaManager.Current.AddOrUpdate(cacheKey, table, (key, value) => table);
            }
        }
        // Only one table is returned, the first dictionary entry, even when several names were
        // read and cached.
        var first = tables.First();
        return first.Value;
    }
    /// <summary>
    /// Reads each table's columns with one query per name; every result set the reader returns
    /// becomes its own Table carrying that same name.
    /// </summary>
    internal List<InformationSchema.Table> ReadTableSchemas(FactoryConnectionOpener connection, params string[] tableNames) {
        var tables = new List<InformationSchema.Table>();
        for (var index = 0; index < tableNames.Length; index++) {
            var tableName = tableNames[index];
            // WHERE 1 = 0 returns no rows but still exposes the column schema, and the leading
            // comment holds a new GUID, so no two schema queries share the same text.
            string sqlCommand = string.Format("-- {Guid.NewGuid}\r\nSELECT * FROM {0} WHERE 1 = 0".Replace("{Guid.NewGuid}", Guid.NewGuid().ToString()), tableName);
            using (var command = connection.Connection.CreateCommand()) {
                // The query runs inside the operation's transaction, if any, on the connection
                // supplied by the caller.
                command.Transaction = Operation.Transaction;
                command.CommandText = sqlCommand;
                // KeyInfo asks the provider for key information, which fills the IsKey value read
                // into IsPrimaryKey.
                using (var reader = ExecuteDataReader(command, CommandBehavior.KeyInfo, Operation)) {
                    DataTable schemaTable;
                    InformationSchema.Table table;
                    do {
                        schemaTable = reader.GetSchemaTable_Core();
                        table = new InformationSchema.Table { Name = tableName };
                        tables.Add(table);
                        foreach (DataRow row in schemaTable.Rows) {
                            // hnx is "COL_" plus the ordinal, so ordinal 3 gives "COL_3";
                            // EscapedName wraps the name in double quotes; IsNullable is false
                            // only when AllowDBNull prints as "False".
                            var column = new GarbeNia.Internal.InformationSchema.Column {
                                hnx = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString(),
                                EscapedName = "\"" + row["ColumnName"] + "\"",
                                Name = row["ColumnName"].ToString (),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                DbType = (int)row["ProviderType"],
                                IsNullable = row["AllowDBNull"].ToString () != "False"
                            };
                            var providerType = (int)row["ProviderType"];
                            var columnSize = Convert.ToInt32(row["ColumnSize"]);
                            // Precision and scale become null when the schema reports DBNull, and
                            // the NUMBER and INTERVAL names below rely on that.
                            var precisionValue = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : (int?)null;
                            var scaleValue = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : (int?)null;

                            if (providerType == 101) {
                                column.DataTypeName = "BFILE";
                            } else if (providerType == 102) {
                                column.DataTypeName = "BLOB";
                            } else if (providerType == 103) {
                                column.DataTypeName = "BYTE";
                            } else if (providerType == 104) {
                                column.DataTypeName = "CHAR(" + columnSize + ")";
                            } else if (providerType == 105) {
                                column.DataTypeName = "CLOB";
                            } else if (providerType == 106) {
                                column.DataTypeName = "DATE";
                            } else if (providerType == 107 || providerType == 108 || providerType == 111 || providerType == 112 || providerType == 113) {
                                // A null precision with scale 0 or null, or precision 38 with
                                // scale 127, gives plain NUMBER; precision 10 with scale 2 gives
                                // "NUMBER(10,2)".
                                if (precisionValue == null && scaleValue == 0) {
                                    column.DataTypeName = "NUMBER";
                                } else if (precisionValue == null && scaleValue == null) {
                                    column.DataTypeName = "NUMBER";
                                } else if (precisionValue == 38 && scaleValue == 127) {
                                    column.DataTypeName = "NUMBER";
                                } else {
                                    column.DataTypeName = "NUMBER(" + precisionValue + "," + scaleValue + ")";
                                }
                            } else if (providerType == 109) {
                                column.DataTypeName = "LONG";
                            } else if (providerType == 110) {
                                column.DataTypeName = "LONGRAW";
                            } else if (providerType == 114) {
                                // With precision 2 and scale 6 this gives "INTERVAL DAY(2) TO
                                // SECOND(6)".
                                column.DataTypeName = "INTERVAL DAY(" + precisionValue + ") TO SECOND(" + scaleValue + ")";
                            } else if (providerType == 115) {
                                column.DataTypeName = $"INTERVAL YEAR({precisionValue}) TO MONTH";
                            } else if (providerType == 116) {
                                column.DataTypeName = "NCLOB";
                            } else if (providerType == 117) {
                                column.DataTypeName = "NCHAR(" + columnSize + ")";
                            } else if (providerType == 119) {
                                column.DataTypeName = "NVARCHAR2(" + columnSize + ")";
                            } else if (providerType == 120) {
                                column.DataTypeName = "RAW(" + columnSize + ")";
                            } else if (providerType == 121 || providerType == 122) {
                                // nothing
                            } else if (providerType == 123) {
                                column.DataTypeName = "TIMESTAMP(" + scaleValue + ")";
                            } else if (providerType == 124) {
                                // nothing
                            } else if (providerType == 125) {
                                column.DataTypeName = "TIMESTAMP(" + scaleValue + ") with time zone";
                            } else if (providerType == 126) {
                                column.DataTypeName = "VARCHAR2(" + columnSize + ")";
                            } else if (providerType == 127 || providerType == 128 || providerType == 129 || providerType == 130) {
                                // nothing
                            } else if (providerType == 132) {
                                column.DataTypeName = "BINARY_DOUBLE";
                            } else if (providerType == 133) {
                                column.DataTypeName = "BINARY_FLOAT";
                            }

                            if (column.IsIdentity) {
                                // A later identity column in the same result set replaces an
                                // earlier one.
                                table.IdentityColumn = column;
                            }
                            if (column.IsPrimaryKey) {
                                table.PrimaryKeys.Add(column);
                            }
                            table.Columns.Add(column);
                        }
                        // Runs once per result set, after all its columns have been added.
                        AddRowScnColumn(table);
                    } while (reader.NextResult());
                }
            }
        }
        return tables;
    }
    internal override InformationSchema.Table GetInformationSchemaTable() {
        // Passes false, so the cache is not checked first; the table is always read again and the
        // cache entry is refreshed unless DisableInformationSchemaCache is set.
        return GetTable(false, new string[] { Operation.context.DestinationTableName });
    }
    private bool IsNotCached(string tableName) {
        // Looks up the key built by BuildTableCacheKey, so each check opens a connection.
        return !GarbeNia.InformationSchemaManager.Current.ContainsKey(BuildTableCacheKey(tableName));
    }
}
/// <summary>
/// Adds nothing to BulkOperationExecutor4; BulkSchemaReader uses it as its ActionPlanner.
/// </summary>
internal class DefaultSchemaProvider : BulkOperationExecutor4 {
    public DefaultSchemaProvider () {
    }
}
/// <summary>
/// Gives the Oracle SQL builder the SetOracleManagedDbType binding delegate, the ":" parameter
/// prefix and 112 as its default output type code.
/// </summary>
internal class OracleParameterSetter : OracleBulkSqlBuilder {
    public OracleParameterSetter () {
        BindValueAction = ProviderParameterSetters.SetOracleManagedDbType;
        ParameterPrefix = ":";
        DefaultOutputDbType = 112;
    }
}
