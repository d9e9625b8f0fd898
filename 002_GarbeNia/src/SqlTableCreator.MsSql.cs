/*
 * Builds and runs a SQL Server CREATE TABLE script from the public instance properties of T, then
 * optionally bulk inserts entities into the new table. CreateTableAndInsert first settles the
 * table name from the caller's value, the type's table and schema attributes, or a generated name
 * with a temporary-table prefix. It then calls CreateTable, which reflects each property's
 * attributes into a column definition and collects key columns. CreateTable returns a
 * property-to-column map of columns the bulk insert should fill, and CreateTableAndInsert hands
 * that map to BulkOperation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GarbeNia;
using SelnoRen.Plus;

internal class SqlTableCreator
{
    /// <summary>
    /// Script templates with {TableName}, {Columns} and other placeholders filled by string
    /// Replace; if the table already exists, a severity 16 RAISERROR fails the command instead of
    /// creating anything.
    /// </summary>
    internal static string CreateTableScript;
    internal static string CreateTableWithKeyScript;
    internal static List<string> LobTypeNames;
    internal static List<string> VariableLengthTypeNames;

    static SqlTableCreator()
    {
        CreateTableScript = @"
 If OBJECT_ID('{TableName}', 'U') IS  NULL 
BEGIN
	CREATE TABLE {TableName} 
	(
		{Columns} 
	);
END
ELSE
BEGIN
	RAISERROR ('Oops! The ''{TableName}'' already exists', 16, 1)
END";

        // Used only when at least one key column was found; TEXTIMAGE_ON is filled only for tables
        // with large-value columns, since SQL Server rejects that option on a table without them.
        CreateTableWithKeyScript = @"
 If OBJECT_ID('{TableName}', 'U') IS  NULL 
BEGIN
	CREATE TABLE {TableName} 
	(
		{Columns},
        CONSTRAINT [PK_{TableNoSpecialCaracteName}]
        PRIMARY KEY CLUSTERED ({ListKey})
        WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON,
              ALLOW_PAGE_LOCKS = ON
             ) ON [PRIMARY]
    ) ON [PRIMARY] {TextImage};
END
ELSE
BEGIN
	RAISERROR ('Oops! The ''{TableName}'' already exists', 16, 1)
END";

        // Type names that mark a table as holding large-value data, which turns on TEXTIMAGE_ON in
        // the keyed script.
        LobTypeNames = new List<string>()
                  {
                      "text",
                      "ntext",
                      "image",
                      "xml"
                  };

        VariableLengthTypeNames =
            new List<string>()
                {
                    "varchar",
                    "nvarchar",
                    "varbinary"
                };
    }

    /// <summary>
    /// Returns a map from property name to column name that keeps only the columns the bulk insert
    /// should fill: unmapped, untyped and defaulted columns are removed, and so are columns whose
    /// type is in UnsizedSqlTypes.
    /// </summary>
    internal static Dictionary<string, string> CreateTable<T>(IDbConnection connection, string tableName,
                                                              IDbTransaction transaction, CreateTableType createTableNameType) where T : class
    {
        bool hasTextImage = false;
        bool hasPrimaryKey = false;
        bool hasKeyAttribute = false;
        var dicTableColumnInputName = new Dictionary<string, string>();
        var keyColumns = new List<string>();

        var properties =
          typeof (T).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
          .Select(
                  i =>
                  {
                      string columnInputSqlDbType = null;
                      bool isIdentity = false;
                      bool isKey = false;
                      bool hasDefaultValue = false;
                      string columnInputName = i.Name;
                      int columnInputLength = -1;
                      string nameAttribute = null;
                      object defaultValue = null;
                      string databaseGeneratedOption = null;

                      // A DatabaseGenerated option of "identity", in any case, later adds
                      // IDENTITY(1,1), but only for permanent tables.
                      if (BulkOperation.TryGetDatabaseGeneratedOptionAttribute(i, out databaseGeneratedOption))
                          isIdentity = "identity".Equals(databaseGeneratedOption, StringComparison.OrdinalIgnoreCase);

                      // A non-empty Name attribute renames the column; an empty one adds no map
                      // entry, so that property is never bulk inserted.
                      if (BulkOperation.TryGetNameAttribute(i, out nameAttribute))
                      {
                          if (!string.IsNullOrEmpty(nameAttribute))
                          {
                              columnInputName = nameAttribute;
                              dicTableColumnInputName.Add(i.Name, columnInputName);
                          }
                      }
                      else
                      {
                          dicTableColumnInputName.Add(i.Name, i.Name);
                      }

                      // Key attributes count only for permanent tables, so temporary tables never
                      // get a primary key.
                      if (createTableNameType == CreateTableType.Permanent)
                      {
                          if (AttributeChecker.HasAttribute(i, "KeyAttribute"))
                          {
                              keyColumns.Add(columnInputName);
                              hasKeyAttribute = true;
                              isKey = true;
                          }
                      }

                      // MaxLength takes priority over Length; a length of -1 later means no
                      // explicit size.
                      if (!BulkOperation.TryGetMaximumLengthAttribute(i, out columnInputLength))
                          BulkOperation.TryGetLengthAttribute(i, out columnInputLength);

                      // A Timestamp attribute forces ROWVERSION and ignores any TypeName
                      // attribute.
                      if (!AttributeChecker.HasAttribute(i, "TimestampAttribute"))
                          BulkOperation.TryGetTypeNameAttribute(i, out columnInputSqlDbType);
                      else
                          columnInputSqlDbType = "[ROWVERSION]";

                      if (BulkOperation.TryGetValueAttribute(i, out defaultValue))
                          hasDefaultValue = true;

                      return new
                          {
                              Name = columnInputName,
                              ColumnInputType = i.PropertyType,
                              IsNullable = i.PropertyType.IsGenericType &&
                                           i.PropertyType.GetGenericTypeDefinition() == typeof (Nullable<>),
                              IsPrimitive = i.PropertyType.IsPrimitive && !i.PropertyType.IsGenericType,
                              IsNotMapped = AttributeChecker.HasAttribute(i, "NotMappedAttribute"),
                              IsIdentity = isIdentity,
                              PropertyName = i.Name,
                              ColumnInputLength = columnInputLength,
                              ColumnInputSqlDbType = columnInputSqlDbType,
                              IsRequired = AttributeChecker.HasAttribute(i, "RequiredAttribute"),
                              IsKey = isKey,
                              HasDefaultValue = hasDefaultValue,
                              ColumnInputDefaultValue = defaultValue
                          };
                  }).ToList();

        var lstCreateTable = new List<string>();

        foreach (var createTableColumn in properties)
        {
            Type newColumnInputType = null;
            // Nullable<T> is unwrapped through its Value property, so int? maps as int.
            if (createTableColumn.IsNullable)
            {
                var valueProperty = createTableColumn.ColumnInputType.GetProperty("Value",
                                                                             BindingFlags.Instance | BindingFlags.Public |
                                                                             BindingFlags.FlattenHierarchy);
                if (valueProperty != null)
                    newColumnInputType = valueProperty.PropertyType;
            }
            else
            {
                newColumnInputType = createTableColumn.ColumnInputType;
            }

            // Unsigned and signed byte types widen to the next signed type, since SQL Server int
            // types are signed; a uint up to 4,294,967,295 needs long.
            if (newColumnInputType == typeof (sbyte)) newColumnInputType = typeof (short);
            if (newColumnInputType == typeof (ushort)) newColumnInputType = typeof (int);
            if (newColumnInputType == typeof (uint)) newColumnInputType = typeof (long);

            // Properties skipped here, and at each continue below, get no column and are removed
            // from the returned map.
            if (newColumnInputType == null || createTableColumn.IsNotMapped)
            {
                dicTableColumnInputName.Remove(createTableColumn.PropertyName);
                continue;
            }

            string newDbType = createTableColumn.ColumnInputSqlDbType;

            if (string.IsNullOrEmpty(createTableColumn.Name))
            {
                dicTableColumnInputName.Remove(createTableColumn.PropertyName);
                continue;
            }

            // An explicit TypeName attribute wins; otherwise the CLR type is looked up in
            // SqlTypeMap, and a type with no mapping drops the column.
            if (string.IsNullOrEmpty(newDbType))
                if (!SqlTypeMap.SqlTypeNames.TryGetValue(newColumnInputType, out newDbType))
                {
                    dicTableColumnInputName.Remove(createTableColumn.PropertyName);
                    continue;
                }

            // Brackets are stripped so "[nvarchar]" matches "nvarchar" in the size and type-name
            // lists.
            string dbTypeName = newDbType.Replace("[", "").Replace("]", "");

            // Case-insensitive lookup of the default size text; a missing type gives an empty
            // size.
            string size = SqlTypeMap.SqlTypeSizes.FirstOrDefault(i => i.Key.Equals(dbTypeName, StringComparison.OrdinalIgnoreCase)).Value ?? "";

            // char columns use the mapped type with no size suffix.
            if (newColumnInputType == typeof (char)) size = "";

            // Sql attribute size
            if (createTableColumn.ColumnInputLength != -1 && size != null)
                size = "(" + createTableColumn.ColumnInputLength + ")";

            // text, ntext, image, xml
            if (LobTypeNames.Any(i => i.Equals(dbTypeName, StringComparison.OrdinalIgnoreCase)))
            {
                // Large-value types and variable-length types sized with "max" both require
                // TEXTIMAGE_ON.
                hasTextImage = true;
            }
            else if ((VariableLengthTypeNames.Any(i => i.Equals(dbTypeName, StringComparison.OrdinalIgnoreCase)) &&
                      size.Contains("max")) ||
                     VariableLengthTypeNames.Any(i => i.Contains(dbTypeName) && i.Contains("max")))
            {
                hasTextImage = true;
            }

            // Column text is name, type, then optional size, e.g. "Name nvarchar (50)" when a
            // length of 50 was set.
            string strByteImplicitConvert = createTableColumn.Name + " " + newDbType;
            strByteImplicitConvert += string.IsNullOrEmpty(size) ? "" : " " + size;

            // Required and key columns are always NOT NULL; otherwise only Nullable<T>, string,
            // object, char[] and byte[] columns allow NULL, so int gives NOT NULL and int? gives
            // NULL.
            bool isNullable = !createTableColumn.IsRequired &&
                              !createTableColumn.IsKey &&
                              (createTableColumn.IsNullable ||
                               newColumnInputType == typeof (char[]) ||
                               newColumnInputType == typeof (byte[]) ||
                               newColumnInputType == typeof (string) ||
                               newColumnInputType == typeof (object));

            if (createTableNameType == CreateTableType.Permanent)
            {
                strByteImplicitConvert += createTableColumn.IsIdentity ? " IDENTITY(1,1)" : "";

                // Only one primary key if exists
                if (!hasKeyAttribute &&
                    !isNullable &&
                    (createTableColumn.Name.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                     createTableColumn.Name.Equals(typeof (T).Name + "id", StringComparison.OrdinalIgnoreCase)))
                {
                    if (hasPrimaryKey)
                        keyColumns.Clear();
                    else
                        keyColumns.Add(createTableColumn.Name);

                    hasPrimaryKey = true;
                }
            }

            strByteImplicitConvert += isNullable ? " NULL" : " NOT NULL";

            // Default values are written as SQL literals: true becomes 1, O'Neil becomes
            // 'O''Neil', DateTime uses the invariant ISO-style format, and other formattable
            // values use the invariant culture, so 1.5 stays "1.5".
            if (createTableColumn.HasDefaultValue)
            {
                object defaultValue = createTableColumn.ColumnInputDefaultValue;

                // Bool is treated like 'bit' DB type
                if (defaultValue is bool)
                {
                    var defaultVal = (bool) defaultValue;
                    defaultValue = defaultVal ? 1 : 0;
                }

                if (defaultValue is string)
                    defaultValue = "'" + ((string) defaultValue).Replace("'", "''") + "'";
                else if (defaultValue is DateTime)
                    defaultValue = "'" + ((DateTime) defaultValue).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                else if (defaultValue is IFormattable)
                    defaultValue = ((IFormattable) defaultValue).ToString(null, CultureInfo.InvariantCulture);

                strByteImplicitConvert += " DEFAULT " + (defaultValue ?? "NULL");

                // A defaulted column is left out of the returned map, so the bulk insert doesn't
                // send it.
                dicTableColumnInputName.Remove(createTableColumn.PropertyName);
            }

            lstCreateTable.Add(strByteImplicitConvert);

            if (SqlTypeMap.UnsizedSqlTypes.Any(i => i.Equals(dbTypeName, StringComparison.OrdinalIgnoreCase)))
                dicTableColumnInputName.Remove(createTableColumn.PropertyName);
        }

        var sqlCmd = "";

        // With no key columns, the plain script is used; this always holds for temporary tables.
        if (keyColumns.Count == 0)
            sqlCmd = CreateTableScript.Replace("{TableName}", tableName).Replace("{Columns}", string.Join("," + Environment.NewLine + "\t\t", lstCreateTable));
        else
            sqlCmd = CreateTableWithKeyScript.Replace("{TableName}", tableName)
                        .Replace("{Columns}", string.Join("," + Environment.NewLine + "\t\t", lstCreateTable))
                        .Replace("{TableNoSpecialCaracteName}", tableName.Replace("[", "").Replace("]", "").Replace(".", ""))
                        .Replace("{ListKey}", string.Join(", ", keyColumns.Select(i => i + " ASC")))
                        .Replace("{TextImage}", hasTextImage == true ? "TEXTIMAGE_ON [PRIMARY]" : "");

        // The script runs inside the caller's transaction, if any.
        using(IDbCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = sqlCmd;
            cmd.Transaction = transaction;
            cmd.ExecuteNonQuery();
        }

        return dicTableColumnInputName;
    }

    /// <summary>
    /// Creates the table, bulk inserts any entities, and returns the table name that was used so
    /// the caller can query or drop it.
    /// </summary>
    public static string CreateTableAndInsert<T>(IDbConnection connection, IEnumerable<T> entities, string tableName, CreateTableType createTableNameType, IDbTransaction transaction) where T : class
    {
        //If the [Table]("TableName", "SchemaName") has been specified but not the tableName
        if(string.IsNullOrEmpty(tableName) && createTableNameType == CreateTableType.Permanent)
        {
            string extractTableName = null;
            string extractSchemaName = null;
            BulkOperation.TryGetNameAndSchemaAttributes(typeof(T), out extractTableName, out extractSchemaName);

            // With Table("Orders", Schema = "sales") and no tableName, the name becomes
            // "[sales].[Orders]"; a schema without a table name throws.
            if(string.IsNullOrEmpty(extractSchemaName) == false && string.IsNullOrEmpty(extractTableName) == false)
                tableName = "[" + extractSchemaName + "].[" + extractTableName + "]";
            else if(string.IsNullOrEmpty(extractTableName) == false)
                tableName = "[" + extractTableName + "]";
            else if (string.IsNullOrEmpty(extractSchemaName) == false)
                throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
        }

        // Without a name, a GUID-based name is generated, with "#" for session temporary or "##"
        // for global temporary tables.
        bool hasTableName = !string.IsNullOrEmpty(tableName);
        if (hasTableName == false)
        {
            // Temporary name
            tableName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");

            if (createTableNameType == CreateTableType.Temporary)
            {
                tableName = "#" + tableName;

                // A session temporary table belongs to the open connection, so a closed connection
                // is rejected before anything is created.
                if (connection.State == ConnectionState.Closed)
                    throw new Exception("Oops! You must open the connection to create a temporary table. A temporary table only lives during the connection.");
            }
            else if (createTableNameType == CreateTableType.GlobalTemporary)
            {
                tableName = "##" + tableName;
            }
        }

        using (var scope = new ConnectionScope(connection))
        {
            // Names without any bracket are wrapped, so "#QuaroRix_ab12" is created as
            // "[#QuaroRix_ab12]".
            var dicTableColumnInputName = CreateTable<T>(scope.Connection, tableName.IndexOf('[') != -1 ? tableName : "[" + tableName + "]", transaction, createTableNameType);

            // The table is created even when entities is null or empty; only the insert is
            // skipped.
            if (entities != null && entities.Any())
            {
                using (var bulk = new BulkOperation<T>())
                {
                    // The information-schema cache is disabled only when a name existed before any
                    // name was generated.
                    if (hasTableName)
                        bulk.DisableInformationSchemaCache = true;

                    // These casts throw InvalidCastException unless the connection and any
                    // transaction derive from DbConnection and DbTransaction.
                    bulk.Connection = (DbConnection)scope.Connection;
                    bulk.Transaction = (DbTransaction)transaction;
                    bulk.DestinationTableName = tableName;
                    bulk.AutoMapOutputDirection = false;
                    // Only properties still in the map are inserted, with column names taken from
                    // their map values.
                    bulk.ColumnInputNames = dicTableColumnInputName.Select(i => i.Key).ToList();
                    bulk.PropertyToColumnNames = dicTableColumnInputName;

                    bulk.BulkInsert(entities);
                }
            }
        }

        return tableName;
    }
}
