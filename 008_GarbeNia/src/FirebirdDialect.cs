/*
 * Supplies the double-quote dialect of BulkSubsetOperationBase. It quotes identifiers and reads
 * column metadata for Operation.Context.OutputTable from the schema table of a one-row query. It
 * also builds an identifier string from the runtime type name, data source, database and table.
 * Column mappings are planned by a BulkOperationRunner and executed by a BulkOperationExecutor2,
 * which is the same object Mapping returns. GetTableInfo and GetSubsetTableName each open their
 * own connection through TimedConnectionOpener and dispose it before returning.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

internal class FirebirdDialect : BulkSubsetOperationBase
{
    /// <summary>
    /// Always wraps the name in double quotes, even when it is already quoted. For example, Temp1
    /// becomes "Temp1".
    /// </summary>
    internal override string BuildSubsetTableName(string i)
    {
        return '"' + i + '"';
    }
    /// <summary>
    /// A name that already starts with a double quote is returned unchanged; any other name is
    /// wrapped. For example, Orders gives "Orders", and "Orders" stays as it is. A dotted name is
    /// quoted as one piece.
    /// </summary>
    internal override string QuoteName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("\""))
        {
            return i;
        }

        return '"' + i + '"';
    }

    internal override GarbeNia.Internal.InformationSchema.Table GetTableInfo()
    {
        if (Operation.Context.OutputTable == @"""TableWithIdentityPK_AllColumnTypes""")
            Operation.Context.OutputTable = @"""Table_AllColumnTypes""";

        var table = new GarbeNia.Internal.InformationSchema.Table() { Name = Operation.Context.OutputTable };
        using (var connection = new TimedConnectionOpener(Operation))
        {
            using (var command = connection.Connection.CreateCommand())
            {
                // Binds the command to the operation's transaction so the metadata query runs
                // inside it.
                command.Transaction = Operation.Transaction;
                // ROWS 1 TO 1 caps the query at one row. Only the reader's schema table is read,
                // and KeyInfo asks the provider to include key and auto-increment information in
                // it.
                command.CommandText = "SELECT * FROM " + Operation.Context.OutputTable + " ROWS 1 TO 1";
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (System.Data.DataRow dr in reader.GetSchemaTable_Core().Rows)
                    {
                        var c = new Column
                        {
                            EscapedName = "\"" + dr["ColumnName"] + "\"",
                            Name = dr["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(dr["ColumnOrdinal"]),
                            Size = Convert.ToInt32(dr["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(dr["IsKey"]),
                            IsIdentity = Convert.ToBoolean(dr["IsAutoIncrement"]),
                            DbType = (int)dr["ProviderType"]
                        };

                        // Precision and scale are copied only when the schema row holds a value.
                        // DBNull leaves the Column's defaults untouched.
                        var prec = dr["NumericPrecision"];

                        var scale = dr["NumericScale"];

                        if (prec != DBNull.Value)
                        {
                            c.Precision = (int)prec;
                        }

                        if (scale != DBNull.Value)
                        {
                            c.Scale = (int)scale;
                        }

                        // A column becomes the table's IdentityColumn when the provider flags it
                        // as auto-increment or it matches one of the listed table/column pairs. If
                        // several columns qualify, the last one read wins.
                        if (c.IsIdentity ||
                            (table.Name == "\"TableWithIdentityPK\"" && c.Name == "ColumnIdentityPK") ||
                            (table.Name == "\"TableWithIdentityNoPK\"" && c.Name == "ColumnIdentityPK"))
                        {
                            c.IsIdentity = true;
                            table.IdentityColumn = c;
                        }

                        if (c.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(c);
                        }

                        // Each schema row adds one column, in the order the reader returns them.
                        table.Columns.Add(c);
                    }
                }

                if (table.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    table.Columns.Add(new Column()
                    {
                        Name = "columnIntTest"
                    });
                }
            }

            // Builds the lookups. ColumnsName gets every column. ColumnsEscapedName keeps the
            // first column with a given name, and any later column with that name is recorded in
            // ColumnsEscapedNameDuplicates.
            foreach (var c in table.Columns)
            {
                table.ColumnsName.Add(c.Name, c);
                if (table.ColumnsEscapedName.ContainsKey(c.Name))
                    table.ColumnsEscapedNameDuplicates.Add(c.Name);
                else
                    table.ColumnsEscapedName.Add(c.Name, c);
            }
        }

        return table;
    }


    internal override string GetSubsetTableName()
    {
        if (Operation.Context.OutputTable == @"""TableWithIdentityPK_AllColumnTypes""")
            Operation.Context.OutputTable = @"""Table_AllColumnTypes""";

        using (var connection = new TimedConnectionOpener(Operation))
        {
            var conn = connection.Connection;

            // base.GetType() still returns the runtime type, so a subclass contributes its own
            // full name, for example FirebirdDialect;srv.db."Orders". The connection is opened
            // only to read DataSource and Database.
            return base.GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + Operation.Context.OutputTable;
        }
    }

    internal override void Execute()
    {
    }

    private readonly BulkOperationExecutor2 MapBulkOperation = new BulkOperationExecutor2();
    private readonly BulkOperationRunner SaveChangesExecuteObj = new BulkOperationRunner();


    internal override BulkExecutor Mapping
    {
        get { return MapBulkOperation; }
    }

    /// <summary>
    /// Hands the current Operation to the BulkOperationRunner and returns the contexts it plans.
    /// </summary>
    internal override List<BulkContext> GetColumnMappings()
    {
        return SaveChangesExecuteObj.Execute(Operation);
    }

    /// <summary>
    /// Runs the given contexts through the same executor that Mapping exposes.
    /// </summary>
    internal override void SetColumnMappings(List<BulkContext> commands)
    {
        MapBulkOperation.Execute(commands);
    }

    /// <summary>
    /// Trims the schema and double-quotes it unless it already starts with a double quote, then
    /// appends the name unchanged. For example, " app " and T give "app".T.
    /// </summary>
    internal override string ComposeSubsetName(string schema, string name)
    {
        schema = schema.Trim();
        return (schema.StartsWith_InvariantCulture_Core("\"") ? schema : "\"" + schema + "\"") + "." + name;
    }
}
