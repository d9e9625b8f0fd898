using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// A class that can load a table information from a target database.
/// </summary>
internal class SqlServerMetadataProvider : SubsetOperationBase
{
    /// <summary>
    /// Gets the single instance of <see cref="BulkCommandExecutor3"/>.
    /// </summary>
    internal override BulkExecutor TargetContext
    {
        get { return BulkWriter; }
    }

    readonly BulkCommandExecutor3 BulkWriter = new BulkCommandExecutor3();

    /// <summary>
    /// Method to return table columns using <see cref="BulkOperationExecutor4"/>.
    /// </summary>
    /// <returns>Returns a list of <see cref="BulkContext"/>.</returns>
    internal override List<BulkContext> GetSubsetColumns()
    {
        // Columns are read through a run with parallelism and the resolution check off.
        return BulkReader.Execute(CurrentOperation);
    }

    /// <summary>
    /// Method to set table columns.
    /// </summary>
    /// <param name="tableColumns">The table columns to set.</param>
    internal override void SetSubsetColumns(List<BulkContext> tableColumns)
    {
        BulkWriter.Execute(tableColumns);
    }

    readonly BulkOperationExecutor4 BulkReader = new BulkOperationExecutor4();

    /// <summary>
    /// Method placeholder.
    /// </summary>
    internal override void Run()
    {
    }

    #region InformationSchema_NEW
    /// <summary>
    /// Method to get Table information.
    /// </summary>
    /// <returns>Returns a <see cref="Table"/>.</returns>
    internal override Table GetSubsetTable()
    {
        var table = new Table() { Name = CurrentOperation.Context.TargetName };

        using (TimedConnectionOpener openConnection = new TimedConnectionOpener(CurrentOperation))
        {
            using (var cmd = openConnection.Connection.CreateCommand())
            {
                // The command joins the operation's transaction so it can see uncommitted tables
                // in that transaction.
                cmd.Transaction = CurrentOperation.Transaction;

                // TOP 0 returns no rows, only the result shape; KeyInfo makes the schema table
                // fill IsKey and IsIdentity.
                cmd.CommandText = "SELECT TOP 0 * FROM " + QuoteQualifiedName(CurrentOperation.Context.TargetName) + ";";

                using (var reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dr in reader.GetSchemaTable_Core().Rows)
                    {
                        Column column = new Column
                        {
                            EscapedName = "[" + dr["ColumnName"] + "]",
                            Name = dr["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(dr["ColumnOrdinal"]),
                            Size = Convert.ToInt32(dr["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(dr["IsKey"]),
                            IsIdentity = Convert.ToBoolean(dr["IsIdentity"]),
                            DbType = dr["ProviderType"]
                        };

                        if (column.IsIdentity)
                        {
                            // Only one identity column is kept; if several were reported, the last
                            // one read wins.
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);
                    }
                }

                string sql = @"
                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
                    FROM INFORMATION_SCHEMA.INDEXES AS A
                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME 
                    WHERE A.TABLE_NAME = @DestinationTableName
                    ORDER BY INDEX_NAME, ORDINAL_POSITION
                    ";

                cmd.CommandText = sql;

                var tableNameParameter = cmd.CreateParameter();
                tableNameParameter.ParameterName = "@DestinationTableName";
                // The raw target name is passed, so a bracketed or schema-qualified name matches
                // no TABLE_NAME and yields no indexes.
                tableNameParameter.Value = (object)CurrentOperation.Context.TargetName ?? DBNull.Value;
                cmd.Parameters.Add(tableNameParameter);

                using (var reader = cmd.ExecuteReader())
                {
                    // Indexes is set to an empty list before reading, so it is never null even
                    // when the query returns no rows.
                    table.Indexes = new List<LoadOptions>();
                    LoadOptions index = null;
                    while (reader.Read())
                    {
                        var indexName = reader.GetString(reader.GetOrdinal("INDEX_NAME"));
                        var columnName = reader.GetString(reader.GetOrdinal("COLUMN_NAME"));
                        var isPrimaryKey = reader.GetBoolean(reader.GetOrdinal("IsPrimaryKey"));
                        var isUnique = reader.GetBoolean(reader.GetOrdinal("IsUnique"));

                        // Rows come ordered by index name, so a new index starts whenever the name
                        // changes; an index's columns stay together in ordinal order.
                        if (index == null || index.Prefix != indexName)
                        {
                            index = new LoadOptions()
                            {
                                Prefix = indexName,
                                IncludeNulls = isPrimaryKey,
                                CaseSensitive = isUnique,
                                Names = new List<string>()
                            };

                            table.Indexes.Add(index);

                            // The primary-key flag sits in IncludeNulls, so the last primary-key
                            // index read becomes PrimaryKeyIndex.
                            if (index.IncludeNulls)
                            {
                                table.PrimaryKeyIndex = index;
                            }
                        }

                        index.Names.Add(columnName);
                    }
                }
            }

            // Exact-case names must be unique, because a repeated name makes the ColumnsDic Add
            // throw; names that differ only by case keep the first column in the insensitive map
            // and are listed as duplicated.
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);

                if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                {
                    table.DuplicateNames.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameInsensitive.Add(column.Name, column);
                }
            }
        }

        return table;
    }
    #endregion

    #region Other
    /// <summary>
    /// Method to escape SqlServer object name.
    /// </summary>
    /// <param name="objectName">Object name.</param>
    /// <returns>Returns the value as <see cref="String"/>.</returns>
    internal override string FormatSubsetValue(string objectName)
    {
        // The name is wrapped as is; a closing bracket inside it is not escaped.
        return "[" + objectName + "]";
    }

    internal override string UnwrapSubsetName(string propertyName)
    {
        return propertyName;
    }

    /// <summary>
    /// Method to escape a SqlServer object name that may hold a schema part.
    /// </summary>
    /// <param name="objectName">Object name.</param>
    /// <returns>Returns the value as <see cref="String"/>.</returns>
    internal static string QuoteQualifiedName(string objectName)
    {
        // A name already starting with a bracket is returned unchanged, so the caller must quote
        // it fully.
        if (objectName.StartsWith_InvariantCulture_Core("["))
        {
            return objectName;
        }

        // Only the first two dot-separated parts are used, so "a.b.c" becomes "[a].[b]" and the
        // rest is dropped.
        if (objectName.Contains("."))
        {
            var schemaName = objectName.Split('.', StringSplitOptions.None)[0];
            var tableName = objectName.Split('.', StringSplitOptions.None)[1];

            return "[" + schemaName + "]" + "." + "[" + tableName + "]";
        }

        return "[" + objectName + "]";
    }

    /// <summary>
    /// Method to get a name made of the type, the data source and the target table.
    /// </summary>
    /// <returns>Returns the value as <see cref="String"/>.</returns>
    internal override string GetSubsetName()
    {
        // A connection is opened only to read DataSource for the key.
        using (TimedConnectionOpener openConnection = new TimedConnectionOpener(CurrentOperation))
        {
            var connection = openConnection.Connection;

            // The key joins the provider type, the server data source and the target name, e.g.
            // "Ns.SqlServerMetadataProvider;srv01.dbo.Orders", so the same table on another server
            // gets another key.
            return GetType().FullName + ";" + connection.DataSource + "." + CurrentOperation.Context.TargetName;
        }
    }

    /// <summary>
    /// Method to join an escaped schema name with an object name.
    /// </summary>
    /// <param name="schemaName">Schema name.</param>
    /// <param name="objectName">Object name.</param>
    /// <returns>Returns the value as <see cref="String"/>.</returns>
    internal override string ComposeSubsetName(string schemaName, string objectName)
    {
        // Whitespace is trimmed first, so " [dbo]" is seen as already quoted; objectName is
        // appended as given, without quoting.
        schemaName = schemaName.Trim();

        return (schemaName.StartsWith_InvariantCulture_Core("[") ? schemaName : "[" + schemaName + "]") + "." + objectName;
    }

    #endregion
}
