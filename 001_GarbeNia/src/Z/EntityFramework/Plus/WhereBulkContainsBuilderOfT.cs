using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using GarbeNia;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Plus;

/// <summary>
/// The list filters that go through a temporary table. As a query hook (WhereBulkContains,
/// WhereBulkNotContains, BulkRead), the builder waits in QueryHookManager until the tagged query's
/// command runs: QueryHookCommandInterceptor then hands it the command, the keys of the list are
/// copied into a temporary table on the query's connection, and the table reference in the command
/// text is replaced by a subquery joining the table to the temporary one. WhereBulkContainsFilterList
/// takes the same steps itself.
/// </summary>
internal class WhereBulkContainsBuilder<T> : WhereBulkContainsBuilder where T : class
{
    /// <summary>The column that carries each matched row's position in the list.</summary>
    internal const string IndexFilterListColumn = "ZZZ_Index_FilterList";

    private const string TemplateCommandTextBuilder = "( \r\nSELECT @(Model.AddZZZ_Index) @(Model.asGuidTable).* @(Model.TemporalColumn)\r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\nINNER JOIN @(Model.nameTempTable) AS @(Model.asGuidTemp)\r\nON @(Model.joinKey) )";

    private const string TemplateCommandTextBuilderIsNotContains = "( \r\nSELECT @(Model.asGuidTable).* @(Model.TemporalColumn)\r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    WHERE NOT EXISTS ( SELECT 1 \r\n    FROM @(Model.nameTempTable) AS @(Model.asGuidTemp) \r\n    WHERE @(Model.joinKey) ))";

    private const string TemplateCommandTextNothingBuilder = "( \r\nSELECT @(Model.asGuidTable).* @(Model.TemporalColumn)\r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    WHERE @(Model.joinKey) )";

    public override string GetKey() => "IsIn;" + typeof(T) + ";" + internalKey;

    public override bool IsOf(Type type) => type.IsAssignableFrom(typeof(T));

    /// <summary>The entity type of T, whose table the command reads (the list may hold plain values).</summary>
    internal override IEntityType ResolveEntityType(DbContext context, IEnumerable<object> list)
        => BulkOperationExtensions2.GetEntityTypeOrThrow(context.Model.ToZInfo(), typeof(T));

    /// <summary>
    /// Rewrites the command for every table builder: the list of each is copied into its own
    /// temporary table (BulkCopy, a bulk insert) and the table's references read the join to it;
    /// an empty list reads nothing (or everything, for NotContains). The temporary tables are
    /// dropped by the same command, after the query. Only SQL Server and PostgreSQL are supported.
    /// </summary>
    public override string WhereBulkContains(DbContext context, string commandText, List<QueryHookCommandTableBuilder> commandTableBuilders, bool isNotCTE = false, bool isNotSelectOnly = false, bool isNonQueryExecuting = false)
    {
        return WhereBulkContains(context, commandText, commandTableBuilders, isNotCTE, BulkCopy);
    }

    /// <summary>The same rewrite, with the step that copies a list into its temporary table given (BulkCopy).</summary>
    internal string WhereBulkContains(DbContext context, string commandText, List<QueryHookCommandTableBuilder> commandTableBuilders, bool isNotCTE, Func<DbContext, List<string>, List<object>, Type, int, bool, StringBuilder> bulkCopy)
    {
        bool isPostgreSql;
        using (var provider = new BulkFilterQuery<T>())
        {
            provider.ConfigProvider(context);
            isPostgreSql = provider.IsPostgreSql;
        }

        var dropTables = new List<string>();
        var i = 0;
        foreach (var commandTableBuilder in commandTableBuilders)
        {
            i++;
            UniqueNameCounter++;
            var builder = commandTableBuilder.WhereBulkContainsBuilder;
            builder.isPostgreSql = isPostgreSql;
            var entities = builder.Entities.ToList();
            var entityType = builder.ResolveEntityType(context, entities);
            var entityInfo = entityType.ToZInfo();
            var temporalName = entityInfo.HasSystemVersioningTemporalTable ? entityInfo.ToViewDefinitionInfo(context) : null;

            if (entities.Count == 0)
            {
                commandText = builder.CommandTextNothingBuilder(commandTableBuilder.SchemaName, commandTableBuilder.TableName, commandText, i == commandTableBuilders.Count, isNotCTE, temporalName, UniqueNameCounter);
                continue;
            }

            var propertyNames = new List<string>();
            var columnNames = new List<string>();
            ResolveKeyProperties(builder.KeyNames, builder.KeyExpression, propertyNames, columnNames, entityType, null);

            // Plain values become one-member objects named after the key.
            var items = entities.Select(x => x.BindToTypeOrExpando<T>(propertyNames)).ToList();
            var temporaryTableName = bulkCopy(context, propertyNames, items, entityType.ClrType, UniqueNameCounter, !isPostgreSql).ToString();

            commandText = builder.CommandTextBuilder(commandTableBuilder.SchemaName, commandTableBuilder.TableName, temporaryTableName, columnNames, commandText, i == commandTableBuilders.Count, isNotCTE, temporalName);
            dropTables.Add("DROP TABLE " + temporaryTableName + ";");
        }

        return dropTables.Count == 0 ? commandText : commandText + ";" + Environment.NewLine + string.Join(Environment.NewLine, dropTables);
    }

    public override string CommandTextBuilder(string schema, string tableName, string nameTempTable, List<string> KeyNamesBD, string commandText, bool isLast, bool isNotCTE, Tuple<string, string>? temporalName)
    {
        return isPostgreSql
            ? CommandTextBuilderPostgreSQL(schema, tableName, nameTempTable, KeyNamesBD, commandText, isLast, IsNotContains, false)
            : CommandTextBuilderSQL(schema, tableName, nameTempTable, KeyNamesBD, commandText, isLast, IsNotContains, isNotCTE, false, temporalName);
    }

    /// <summary>An empty list: the table reads no row for Contains and every row for NotContains.</summary>
    public override string CommandTextNothingBuilder(string schema, string tableName, string commandText, bool isLast, bool isNotCTE, Tuple<string, string>? temporalName, int uniqueNameCounter)
    {
        var condition = IsNotContains ? "1 = 1" : "1 = 0";
        if (isPostgreSql)
        {
            var fromTable = FindTablePostgreSQL(schema, tableName, commandText);
            var table = "\"ZZZ_" + uniqueNameCounter + '"';
            return commandText.Replace(fromTable + " AS ", BuildTemplate(TemplateCommandTextNothingBuilder, table, fromTable, "", "", "", condition, "") + "  AS ");
        }

        var search = FindTableSQL(schema, tableName, commandText, out var fromTableSQL);
        var name = "[ZZZ_" + uniqueNameCounter + "]";
        var template = BuildTemplate(TemplateCommandTextNothingBuilder, name, fromTableSQL, "", "", TemporalColumns(name, temporalName), condition, "");
        return ReplaceTableSQL(commandText, search, name, template, isLast, isNotCTE);
    }

    /// <summary>
    /// PostgreSQL: every aliased reference to the table ("schema"."table" AS ) reads from the
    /// subquery instead, which keeps the alias that followed the table name.
    /// </summary>
    internal static string CommandTextBuilderPostgreSQL(string schema, string tableName, string nameTempTable, List<string> keyNamesBD, string commandText, bool isLast, bool isNotContains, bool addZZZIndex)
    {
        var fromTable = FindTablePostgreSQL(schema, tableName, commandText);

        var temporaryTableName = nameTempTable.Replace("#", "");
        var table = "\"ZZZ_Table_" + temporaryTableName + '"';
        var temp = "\"ZZZ_Temp_" + temporaryTableName + '"';
        var joinKey = string.Join(" AND ", keyNamesBD.Select(key => table + ".\"" + key + "\" = " + temp + ".\"" + key + '"'));

        // The temporary table's index column was created unquoted, so PostgreSQL keeps it lower case.
        var template = BuildTemplate(isNotContains ? TemplateCommandTextBuilderIsNotContains : TemplateCommandTextBuilder, table, fromTable, nameTempTable, temp, "", joinKey, addZZZIndex ? temp + ".\"zzz_index\" AS \"" + IndexFilterListColumn + "\"," : "");

        return commandText.Replace(fromTable + " AS ", template + "  AS ");
    }

    /// <summary>The table as the command names it, schema first; Npgsql quotes a name only where it must, so each form is looked for.</summary>
    private static string FindTablePostgreSQL(string schema, string tableName, string commandText)
    {
        var names = new List<string>();
        if (!string.IsNullOrEmpty(schema))
        {
            names.Add('"' + schema + "\".\"" + tableName + '"');
            names.Add(schema + "." + tableName);
        }

        names.Add('"' + tableName + '"');
        names.Add(tableName);

        // A match at position 0 counts as not found: the table always follows a SELECT.
        return names.FirstOrDefault(x => commandText.IndexOf(x + " AS ", StringComparison.Ordinal) > 0)
            ?? throw new Exception("Oops! The following table name `" + names[0] + " AS ` has not been found in the command text for the `WhereBulkContains` features.");
    }

    /// <summary>
    /// SQL Server: the subquery becomes a common table expression put before the command (the last
    /// builder opens the WITH), or replaces the table inline when isNotCTE. A temporal table's two
    /// period columns are selected beside "*".
    /// </summary>
    internal static string CommandTextBuilderSQL(string schema, string tableName, string nameTempTable, List<string> keyNamesBD, string commandText, bool isLast, bool isNotContains, bool isNotCTE, bool addZZZIndex, Tuple<string, string> temporalName)
    {
        var search = FindTableSQL(schema, tableName, commandText, out var fromTable);

        var temporaryTableName = nameTempTable.Replace("#", "");
        var cte = "[CTE_" + temporaryTableName + "]";
        var table = "[ZZZ_Table_" + temporaryTableName + "]";
        var temp = "[ZZZ_Temp_" + temporaryTableName + "]";

        // Null-safe matching applies to composite keys only, when the option is on.
        var joinKey = string.Join(" AND ", keyNamesBD.Select(key =>
        {
            var equal = table + ".[" + key + "] = " + temp + ".[" + key + "]";
            return keyNamesBD.Count > 1 && WhereBulkContainsBuilder.CheckForNullableKeyValue
                ? "(" + equal + " OR (" + table + ".[" + key + "] IS NULL AND " + temp + ".[" + key + "] IS NULL))"
                : equal;
        }));

        var template = BuildTemplate(isNotContains ? TemplateCommandTextBuilderIsNotContains : TemplateCommandTextBuilder, table, fromTable, nameTempTable, temp, TemporalColumns(table, temporalName), joinKey, addZZZIndex ? temp + ".[ZZZ_Index] AS [" + IndexFilterListColumn + "]," : "");

        return ReplaceTableSQL(commandText, search, cte, template, isLast, isNotCTE);
    }

    /// <summary>The aliased reference to the table ([schema].[table] AS [) and, in fromTable, the table alone.</summary>
    private static string FindTableSQL(string schema, string tableName, string commandText, out string fromTable)
    {
        var search = "[" + tableName + "] AS [";
        fromTable = "[" + tableName + "]";
        var keySchema = "[" + schema + "].";

        if (commandText.IndexOf(keySchema + search, StringComparison.Ordinal) > 0)
        {
            search = keySchema + search;
            fromTable = keySchema + fromTable;
        }
        else if (commandText.IndexOf(schema + "." + search, StringComparison.Ordinal) > 0)
        {
            search = schema + "." + search;
            fromTable = schema + "." + fromTable;
        }

        if (commandText.IndexOf(search, StringComparison.Ordinal) <= 0)
        {
            throw new Exception("Oops! The following table name `" + search + "` has not been found in the command text for the `WhereBulkContains` features.");
        }

        return search;
    }

    private static string TemporalColumns(string table, Tuple<string, string> temporalName)
    {
        return temporalName == null ? "" : ", " + table + ".[" + temporalName.Item1 + "], " + table + ".[" + temporalName.Item2 + "]";
    }

    private static string ReplaceTableSQL(string commandText, string search, string cte, string template, bool isLast, bool isNotCTE)
    {
        if (isNotCTE)
        {
            return commandText.Replace(search, template + "  AS [");
        }

        // Each builder puts its expression in front of the command, so the last one opens the WITH.
        return (isLast ? "WITH " : ", ") + cte + " AS " + template + Environment.NewLine + Environment.NewLine + commandText.Replace(search, cte + " AS [").Trim();
    }

    private static string BuildTemplate(string template, string table, string fromTable, string nameTempTable, string temp, string temporalColumns, string joinKey, string addIndex)
    {
        return template
            .Replace("@(Model.AddZZZ_Index)", addIndex)
            .Replace("@(Model.asGuidTable)", table)
            .Replace("@(Model.TemporalColumn)", temporalColumns)
            .Replace("@(Model.fromTableName)", fromTable)
            .Replace("@(Model.nameTempTable)", nameTempTable)
            .Replace("@(Model.asGuidTemp)", temp)
            .Replace("@(Model.joinKey)", joinKey);
    }

    /// <summary>
    /// The keys the list is compared by: the key names, else the members of the key expression,
    /// else the primary key. Adds their property names, their column names and, when a list is
    /// given, the properties themselves, all in the same order.
    /// </summary>
    internal static void ResolveKeyProperties(List<string> keyNames, LambdaExpression keyExpression, List<string> propertyNames, List<string> columnNames, IEntityType entityType, List<IProperty> keyProperties)
    {
        var names = keyNames != null && keyNames.Count > 0 ? keyNames
            : keyExpression?.ToMemberPaths().Select(x => x.ToString()).ToList();

        List<IProperty> properties;
        if (names == null || names.Count == 0)
        {
            var primaryKey = entityType.FindPrimaryKey() ?? throw new Exception("Oops! No key has been found. Keyless entity is not supported.");
            properties = primaryKey.Properties.ToList();
        }
        else
        {
            var missing = names.Where(x => entityType.FindProperty(x) == null).ToList();
            if (missing.Count > 0)
            {
                throw new Exception("Oops! The following property names '" + string.Join(",", missing) + "' has not been found in the entity type '" + entityType.DisplayName() + "'.");
            }

            properties = names.Select(x => entityType.FindProperty(x)).ToList();
        }

        var entityInfo = entityType.ToZInfo();
        propertyNames.AddRange(properties.Select(x => x.Name));
        columnNames.AddRange(properties.Select(x => x.ToZInfo().GetColumnName(entityInfo)));
        keyProperties?.AddRange(properties);
    }

    /// <summary>
    /// Copies the key values of the list into a new temporary table, through a bulk insert of the
    /// entity type that stops once the table is filled (with its ZZZ_Index column, the position in
    /// the list). The table stays on the connection for the query that reads it. Returns the
    /// table's name.
    /// </summary>
    internal static StringBuilder BulkCopy(DbContext context, List<string> keyNames, List<object> entities, Type entityType, int uniqueNameCounter, bool isSqlServer)
    {
        var toCopyTableName = new StringBuilder();
        var options = CopyOptions(keyNames, uniqueNameCounter, isSqlServer, toCopyTableName);
        if (entityType == typeof(T))
        {
            context.BulkInsert<T>(entities, options);
        }
        else
        {
            context.BulkInsert(entityType, entities, options);
        }

        return toCopyTableName;
    }

    /// <summary>The options of BulkCopy's insert; the insert writes the table's name into toCopyTableName.</summary>
    internal static Action<BulkOperation> CopyOptions(List<string> keyNames, int uniqueNameCounter, bool isSqlServer, StringBuilder toCopyTableName)
    {
        return operation =>
        {
            WhereBulkManager.BulkOperationBuilder?.Invoke(operation);

            if (!WhereBulkManager.DisableFixedTemporaryTableName)
            {
                operation.TemporaryTableName = (isSqlServer ? "#ZZZ_" : "ZZZ_") + "TemporaryTable_" + uniqueNameCounter;
                operation.TemporaryTableCreate = true;
            }

            operation.InternalOptions.SkipInsertForInternalFeatures = true;
            operation.InternalOptions.ToCopyTableName = toCopyTableName;
            operation.ColumnInputNames = keyNames;
        };
    }
}
