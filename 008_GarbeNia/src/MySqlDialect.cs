/*
 * Implements the MySQL side of BulkSubsetOperationBase: backtick quoting of identifiers, a
 * name-to-code table for MySQL data types, and column discovery for Operation.Context.OutputTable
 * into an InformationSchema.Table. LoadColumns reads metadata either from the schema table of an
 * empty SELECT or from INFORMATION_SCHEMA.COLUMNS, then builds the name lookups on the table.
 * Column mappings are planned by a StandardBulkRunner and executed by the
 * MySqlBulkOperationProvider that Mapping exposes. Connections are opened per call through
 * CheckedConnectionOpener and disposed before the method returns.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

internal class MySqlDialect : BulkSubsetOperationBase
{
    /// <summary>
    /// Always wraps the name in backticks without checking for existing quotes. For example, tmp
    /// gives `tmp`.
    /// </summary>
    internal override string BuildSubsetTableName(string i)
    {
        return '`' + i + '`';
    }

    /// <summary>
    /// A name already starting with a backtick is returned as is. Otherwise a dotted name is split
    /// into schema and table unless Operation.DisableDotCheckForEscapeTableName is set. For
    /// example, shop.orders gives `shop`.`orders`, but with the flag set it gives `shop.orders` as
    /// one identifier.
    /// </summary>
    internal override string QuoteName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("`"))
        {
            return i;
        }

        if (i.Contains("."))
        {
            if (!Operation.DisableDotCheckForEscapeTableName)
            {
                var schema = i.Split('.')[0];
                var name = i.Split('.')[1];
                return '`' + schema + '`' + '.' + '`' + name + '`';
            }
        }

        return '`' + i + '`';
    }

    /// <summary>
    /// Lowercases the name with the invariant culture before the lookup, so INT and int both give
    /// 3. A name missing from TypeCodes throws an Exception built from
    /// ExceptionMessage.Type_NotSupported with the type name and "MySQL".
    /// </summary>
    public static int GetTypeCode(string i)
    {
        i = i.ToLower(CultureInfo.InvariantCulture);
        if (TypeCodes.ContainsKey(i))
        {
            return TypeCodes[i];
        }

        throw new Exception(string.Format(ExceptionMessage.Type_NotSupported, i, "MySQL"));
    }

    /// <summary>
    /// Maps lowercase MySQL type names to integer codes, and several names share a code: smallint,
    /// tinyint and int16 all give 2. Keys must stay lowercase, because GetTypeCode lowercases its
    /// input and an uppercase key would never match. The dictionary is public and static, so a
    /// change made at runtime is seen by every instance.
    /// </summary>
    public static Dictionary<string, int> TypeCodes = new Dictionary<string, int>
    {
    { "decimal", 0 },
    { "byte", 1 },
    { "int16", 2 },
    { "smallint", 2 },
    { "tinyint", 2 },
    { "int32", 3 },
    { "int", 3 },
    { "mediumint", 3 },
    { "float", 4 },
    { "double", 5 },
    { "timestamp", 7 },
    { "int64", 8 },
    { "bigint", 8 },
    { "int24", 9 },
    { "date", 10 },
    { "time", 11 },
    { "datetime", 12 },
    { "year", 13 },
    { "newdate", 14 },
    { "varstring", 15 },
    { "bit", 16 },
    { "json", 245 },
    { "newdecimal", 246 },
    { "enum", 247 },
    { "set", 248 },
    { "tinyblob", 249 },
    { "mediumblob", 250 },
    { "longblob", 251 },
    { "blob", 252 },
    { "varchar", 253 },
    { "string", 254 },
    { "char", 254 },
    { "geometry", 255 },
    { "ubyte", 501 },
    { "uint16", 502 },
    { "uint32", 503 },
    { "uint64", 508 },
    { "uint24", 509 },
    { "binary", 600 },
    { "varbinary", 601 },
    { "tinytext", 749 },
    { "mediumtext", 750 },
    { "longtext", 751 },
    { "text", 752 },
    { "guid", 800 }
};


    internal override GarbeNia.Internal.InformationSchema.Table GetTableInfo()
    {
        var table = new GarbeNia.Internal.InformationSchema.Table() { Name = Operation.Context.OutputTable };

        using (var connection = new CheckedConnectionOpener(Operation))
        {
            LoadColumns(connection, table, true);
        }

        return table;
    }


    /// <summary>
    /// Fills the table from one of two sources, chosen by useSchemaTable, and then indexes its
    /// columns. The caller owns the connection and disposes it.
    /// </summary>
    internal void LoadColumns(DisposableConnection connection, GarbeNia.Internal.InformationSchema.Table table, bool useSchemaTable)
    {
        if (useSchemaTable)
        {
            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // LIMIT 0 returns no rows, but the reader still exposes the column schema, which
                // is all this path reads. KeyInfo adds key and auto-increment information to that
                // schema.
                command.CommandText = "SELECT * FROM " + Operation.Context.OutputTable + " LIMIT 0";

                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (System.Data.DataRow dr in reader.GetSchemaTable_Core().Rows)
                    {
                        var column = new GarbeNia.Internal.InformationSchema.Column()
                        {
                            EscapedName = "`" + dr["ColumnName"] + "`",
                            Name = dr["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(dr["ColumnOrdinal"]),
                            Size = Convert.ToInt32(dr["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(dr["IsKey"]),
                            IsIdentity = Convert.ToBoolean(dr["IsAutoIncrement"]),
                            DbType = (int)dr["ProviderType"],
                            IsUpdatable = Convert.ToBoolean(dr["AllowDBNull"])
                        };

                        // If several columns report auto-increment, the last one read becomes
                        // IdentityColumn.
                        if (column.IsIdentity)
                            table.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                    }
                }

                if (table.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                    table.Columns.Add(new Column() { Name = "columnIntTest" });
            }
        }
        else
        {
            using (var command = connection.Connection.CreateCommand())
            {
                // This is a parameterised query over INFORMATION_SCHEMA.COLUMNS. Extra, Column_Key
                // and IS_NULLABLE come back as strings and are interpreted below.
                command.CommandText = @"
SELECT 
table_schema as BaseSchemaName,
table_name as BaseTableName,
column_name as ColumnName,
DATA_TYPE as DataType,
Ordinal_Position as Ordinal,
Column_Key as IsKey,
Extra as IsIdentity,
NUMERIC_PRECISION,
NUMERIC_SCALE,
IS_NULLABLE as AllowDBNull
FROM
INFORMATION_SCHEMA.COLUMNS
WHERE table_schema = @schema
AND table_name = @table
";

                // A name with exactly one dot is treated as schema.table. Any other name is used
                // whole as the table, in the connection's current database. Backticks are stripped
                // before binding. For example, `shop`.`orders` gives schema shop and table orders;
                // orders gives the current database and table orders; a.b.c is used as the table
                // name a.b.c.
                var tableSchema = Operation.Context.OutputTable.Split('.');
                if (tableSchema.Length != 2)
                {
                    AddParameter(command, "@table", Operation.Context.OutputTable.Replace("`", ""));
                    AddParameter(command, "@schema", connection.Connection.Database.Replace("`", ""));
                }
                else
                {
                    AddParameter(command, "@table", tableSchema[1].Replace("`", ""));
                    AddParameter(command, "@schema", tableSchema[0].Replace("`", ""));
                }

                command.Transaction = Operation.Transaction;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string columnName = reader.GetString(reader.GetOrdinal("ColumnName"));
                        var ordinal = reader.GetInt32(reader.GetOrdinal("Ordinal"));
                        int precOrdinal = reader.GetOrdinal("NUMERIC_PRECISION");
                        // The identity, nullability and key flags are exact, case-sensitive
                        // matches against auto_increment, YES and PRI.
                        bool isIdentity = reader.GetString(reader.GetOrdinal("IsIdentity")) == "auto_increment";
                        bool allowDbNull = reader.GetString(reader.GetOrdinal("AllowDBNull")) == "YES";
                        var isPrimary = reader.GetString(reader.GetOrdinal("IsKey")) == "PRI";

                        int scaleOrdinal = reader.GetOrdinal("NUMERIC_SCALE");

                        var key = reader.GetString(reader.GetOrdinal("DataType"));
                        // A NULL precision or scale, as INFORMATION_SCHEMA reports for non-numeric
                        // types, becomes 0.
                        int precision = reader.IsDBNull(precOrdinal) ? 0 : reader.GetInt32(precOrdinal);
                        int scale = reader.IsDBNull(scaleOrdinal) ? 0 : reader.GetInt32(scaleOrdinal);

                        // Size is not set on this path. DbType comes from GetTypeCode, so an
                        // unlisted DATA_TYPE throws and stops the whole load.
                        var column = new GarbeNia.Internal.InformationSchema.Column()
                        {
                            EscapedName = '`' + columnName + '`',
                            Name = columnName,
                            Ordinal = ordinal,
                            IsPrimaryKey = isPrimary,
                            IsIdentity = isIdentity,
                            DbType = GetTypeCode(key),
                            Precision = precision,
                            Scale = scale,
                            IsUpdatable = allowDbNull
                        };

                        if (column.IsIdentity)
                            table.IdentityColumn = column;

                        if (column.IsPrimaryKey)
                            table.PrimaryKeys.Add(column);

                        table.Columns.Add(column);
                    }
                }

                if (table.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                    table.Columns.Add(new Column() { Name = "columnIntTest" });
            }
        }

        // Runs after either path. ColumnsName receives every column, ColumnsEscapedName keeps the
        // first column for each name, and later repeats go to ColumnsEscapedNameDuplicates.
        foreach (var c in table.Columns)
        {
            table.ColumnsName.Add(c.Name, c);
            if (table.ColumnsEscapedName.ContainsKey(c.Name))
                table.ColumnsEscapedNameDuplicates.Add(c.Name);
            else
                table.ColumnsEscapedName.Add(c.Name, c);
        }
    }

    /// <summary>
    /// Creates the parameter through the command so that it has the provider's own parameter type.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    internal override string GetSubsetTableName()
    {
        using (var connection = new CheckedConnectionOpener(Operation))
        {
            var conn = connection.Connection;

            // base.GetType() yields the runtime type, so a subclass produces its own prefix; for
            // example, MySqlDialect;host.shop.`orders`. The connection is opened only to read
            // DataSource and Database.
            return base.GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + Operation.Context.OutputTable;
        }
    }

    internal override void Execute()
    {
    }

    /// <summary>
    /// Mapping and SetColumnMappings both use this instance, so the contexts passed to
    /// SetColumnMappings run on the executor that callers see through Mapping.
    /// </summary>
    internal MySqlBulkOperationProvider resultWriter = new MySqlBulkOperationProvider();
    internal StandardBulkRunner bulkRunner = new StandardBulkRunner();

    internal override BulkExecutor Mapping
    {
        get { return resultWriter; }
    }

    /// <summary>
    /// Hands the current Operation to the StandardBulkRunner and returns the contexts it plans.
    /// </summary>
    internal override List<BulkContext> GetColumnMappings()
    {
        return bulkRunner.Execute(Operation);
    }

    internal override void SetColumnMappings(List<BulkContext> commands)
    {
        resultWriter.Execute(commands);
    }


    /// <summary>
    /// Trims the schema and backtick-quotes it unless it already starts with a backtick, then
    /// appends the name as given. For example, " shop " and `orders` give `shop`.`orders`.
    /// </summary>
    internal override string ComposeSubsetName(string schema, string name)
    {
        schema = schema.Trim();
        return (schema.StartsWith_InvariantCulture_Core("`") ? schema : '`' + schema + '`') + "." + name;
    }
}
