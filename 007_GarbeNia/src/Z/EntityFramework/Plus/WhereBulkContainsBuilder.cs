using System.Diagnostics.CodeAnalysis;
using GarbeNia;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Dynamic;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// A class used to build multicondition sqls where to Contains a list of entities.
    /// </summary>
    /// <typeparam name="T">The type of entity for the bulk contains.</typeparam>
    /// <seealso cref="WhereBulkContainsBuilder"/>
    
    public class WhereBulkContainsBuilder<T> : WhereBulkContainsBuilder
        where T : class
    {
        internal const string IndexFilterListColumn = "ZZZ_Index_FilterList";
        /// <summary>
        /// Command text builder to add filters based on the list of <see cref="Entities"/> to the Where statement of the query with IN but NOT Contains.
        /// </summary>
        public const string TemplateCommandTextBuilderIsNotContains = "( \r\nSELECT  @(Model.asGuidTable).*  \r\n    FROM  @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    WHERE NOT EXISTS ( SELECT 1 \r\n    FROM  @(Model.nameTempTable) AS @(Model.asGuidTemp) \r\n    WHERE  @(Model.joinKey) ))";
        /// <summary>
        /// Command text builder to add filters based on the list of <see cref="Entities"/> to the Where statement of the query with IN.
        /// </summary>
        public const string TemplateCommandTextBuilder = "( \r\nSELECT @(Model.AddZZZ_Index) @(Model.asGuidTable).*\r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\nINNER JOIN @(Model.nameTempTable) AS @(Model.asGuidTemp)\r\nON @(Model.joinKey) )";
        /// <summary>
        /// Command text builder to add filters based on the list of <see cref="Entities"/> to the Where statement of the query with IN returning NOTHING.
        /// </summary>
        public const string TemplateCommandTextNothingBuilder = "( \r\nSELECT @(Model.asGuidTable).* \r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    WHERE @(Model.joinKey) )";

        /// <summary>
        /// Command text builder to add filters based on the list of <see cref="Entities"/> to the Where statement of the query with IN but NOT Contains.
        /// </summary>
        public const string TemplateCommandTextBuilderIsNotContainsTemporal = "( \r\nSELECT  @(Model.asGuidTable).*   @(Model.TemporalColumn)\r\n    FROM  @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    WHERE NOT EXISTS ( SELECT 1 \r\n    FROM  @(Model.nameTempTable) AS @(Model.asGuidTemp) \r\n    WHERE  @(Model.joinKey) ))";
        /// <summary>
        /// Command text builder to add filters based on the list of <see cref="Entities"/> to the Where statement of the query with IN.
        /// </summary>
        public const string TemplateCommandTextBuilderTemporal = "( \r\nSELECT @(Model.AddZZZ_Index) @(Model.asGuidTable).*  @(Model.TemporalColumn)\r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    INNER JOIN @(Model.nameTempTable) AS @(Model.asGuidTemp)\r\n    ON @(Model.joinKey) )";
        /// <summary>
        /// Command text builder to add filters based on the list of <see cref="Entities"/> to the Where statement of the query with IN returning NOTHING.
        /// </summary>
        public const string TemplateCommandTextNothingBuilderTemporal = "( \r\nSELECT @(Model.asGuidTable).*  @(Model.TemporalColumn)\r\n    FROM @(Model.fromTableName) AS @(Model.asGuidTable)\r\n    WHERE @(Model.joinKey) )";

        /// <summary>
        /// Get the key of the <see cref="WhereBulkContainsBuilder"/>.
        /// </summary>
        /// <returns>
        /// The key of the <see cref="WhereBulkContainsBuilder"/>.
        /// </returns>
        
        public override string GetKey()
        {
            // The key combines the entity type with the instance key, so builders for different
            // types never share one.
            return "IsIn;" + typeof(T) + ";" + internalKey;
        }

        /// <summary>
        /// Get the type of the entity provided in the keyExpression default constructor and used to find
        /// the table name.
        /// </summary>
        /// <returns>
        /// The Type of entity used in the default constructor.
        /// </returns>
        
        public override Type GetTypeOf()
        {
            return typeof(T);
        }

        /// <summary>
        /// Command Text Builder for PostgreSQL.
        /// </summary>
        /// <param name="schema">The schema name to build the command text with.</param>
        /// <param name="tableName">The table name to build the command text with.</param>
        /// <param name="nameTempTable">The temporary table name to build the command text with.</param>
        /// <param name="KeyNamesBD">The key names to build the command text with.</param>
        /// <param name="commandText">The command text to replace the table name to build the command text with.</param>
        /// <param name="isLast">sets a value indicating whether the command is the last in the command batch to build the command text with.</param>
        /// <param name="isNotContains">sets a value indicating whether the command is a NOT Contains command to build the command text with.</param>
        /// <param name="addZZZIndex">sets a value indicating whether the <c>ZZZ_Index</c> column needs to be added to build the command text with.</param>
        /// <returns>
        /// The Command Text.
        /// </returns>
        
        public static string CommandTextBuilderPostgreSQL(string schema, string tableName, string nameTempTable, List<string> KeyNamesBD, string commandText, bool isLast, bool isNotContains, bool addZZZIndex)
        {
            string s, keySchema, keyTable;
            // The pattern ends with " AS " so that it matches only aliased table references, not
            // column references that happen to contain the table name.
            s = '"' + tableName + @""" AS ";
            keySchema = '"' + schema + @"""" + ".";
            keyTable = '"' + tableName + @"""";

            // with schema
            if (string.IsNullOrEmpty(schema) == false && commandText.IndexOf(keySchema + s) > 0)
            {
                s = keySchema + s;
                keyTable = keySchema + keyTable;
            }
            // without quote
            else if (string.IsNullOrEmpty(schema) == false && commandText.IndexOf(schema + "." + s) > 0)
            {
                s = schema + "." + s;
                keyTable = schema + "." + keyTable;
            }
            // without quote, without alias
            else if (string.IsNullOrEmpty(schema) == false && commandText.IndexOf(schema + "." + tableName) > 0)
            {
                s = schema + "." + tableName + " AS ";
                keyTable = schema + "." + tableName;
            }
            else if (commandText.IndexOf(s) <= 0 && commandText.IndexOf(tableName) > 0)
            {
                // A bare, unquoted table name is used only when no schema was given, whether the
                // schema is null or empty.
                if (string.IsNullOrEmpty(schema))
                {
                    s = tableName + " AS ";
                    keyTable = tableName ?? "";
                }
            }


            // A match at position 0 counts as not found. The table reference is expected to come
            // after the SELECT keyword, never at the start of the command.
            if (commandText.IndexOf(s) <= 0)
            {
                throw new Exception("Oops! The following table name `" + s + "` has not been found in the command text for the `WhereBulkContains` features.");
            }

            // The "#" is removed so that the derived aliases are plain identifiers. For example,
            // "#ZZZ_TemporaryTable_3" gives "ZZZ_Table_ZZZ_TemporaryTable_3" and
            // "ZZZ_Temp_ZZZ_TemporaryTable_3".
            var temporaryTableName = nameTempTable.Replace("#", "");
            var temporaryTableName2 = '"' + "ZZZ_Table_" + temporaryTableName + '"';
            var temporaryTableAS = '"' + "ZZZ_Temp_" + temporaryTableName + '"';
            // There is one equality per key column, joined with AND. For example, keys Id and Code
            // give "T"."Id" = "Tmp"."Id" AND "T"."Code" = "Tmp"."Code".
            var whereTemp = string.Join(" AND ", KeyNamesBD.Select(key => temporaryTableName2 + '.' + '"' + key + '"' + " = " + temporaryTableAS + '.' + '"' + key + '"'));

            var template = isNotContains ? TemplateCommandTextBuilderIsNotContains : TemplateCommandTextBuilder;
            template = template.Replace("@(Model.asGuidTable)", temporaryTableName2);
            template = template.Replace("@(Model.fromTableName)", keyTable);
            template = template.Replace("@(Model.nameTempTable)", nameTempTable.ToString());
            template = template.Replace("@(Model.asGuidTemp)", temporaryTableAS);
            template = template.Replace("@(Model.joinKey)", whereTemp);
            // The row position stored in the temporary table is exposed under
            // IndexFilterListColumn. It is placed before "*", so it ends with a comma. The source
            // column is read as lower-case zzz_index here, and as ZZZ_Index on SQL Server.
            template = template.Replace("@(Model.AddZZZ_Index)", addZZZIndex ? temporaryTableAS + '.' + '"' + "zzz_index" + '"' + " AS " + '"' + IndexFilterListColumn + '"' + "," : "");

            var result = "";

            // This option is rejected for PostgreSQL, even after the template has been built.
            if (WhereBulkManager.ReplaceFirstTableNameOccurenceOnly)
            {
                throw new Exception("Oops! PostgreSQL in EF6 doesn't support the option 'ReplaceFirstTableNameOccurenceOnly'.");
            }

            // Every occurrence of the aliased table is replaced, so each reference in the query
            // reads from the filtered subquery. The trailing " AS " keeps the alias that followed
            // the table name. For example, "dbo"."Orders" AS "Extent1" becomes ( ... ) AS
            // "Extent1".
            result = commandText.Replace(s, template + "  AS ");

            return result;
        }

        /// <summary>
        /// Command Text Nothing Builder for PostgreSQL.
        /// </summary>
        /// <param name="schema">The schema name of the table to build the command text with.</param>
        /// <param name="tableName">The table name of the main table to build the command text with.</param>
        /// <param name="commandText">The command text to extract the main table name to build the command text with.</param>
        /// <param name="isLast">sets a value indicating whether the command is the last in the command batch to build the command text with.</param>
        /// <param name="uniqueNameCounter">The unique name counter to add to the common table expression to build the command text with.</param>
        /// <returns>
        /// The Command Text.
        /// </returns>
        
        public string CommandTextNothingBuilderPostgreSQL(string schema, string tableName, string commandText, bool isLast, int uniqueNameCounter)
        {
            string keySchema;
            string i = '"' + tableName + @""" AS ";
            string t = '"' + tableName + '"';
            keySchema = '"' + schema + @"""" + ".";

            // with schema
            if (string.IsNullOrEmpty(schema) == false && commandText.IndexOf(keySchema + i) > 0)
            {
                i = keySchema + i;
                t = keySchema + t;
            }
            // without quote
            else if (string.IsNullOrEmpty(schema) == false && commandText.IndexOf(schema + "." + i) > 0)
            {
                i = schema + "." + i;
                t = schema + "." + t;
            }
            // without quote, without alias
            else if (string.IsNullOrEmpty(schema) == false && commandText.IndexOf(schema + "." + tableName) > 0)
            {
                i = schema + "." + tableName + " AS ";
                t = schema + "." + t;
            }
            else if (commandText.IndexOf(i) <= 0 && commandText.IndexOf(tableName) > 0)
            {
                if (string.IsNullOrEmpty(schema))
                {
                    i = tableName + " AS ";
                    t = tableName ?? "";
                }
            }


            if (commandText.IndexOf(i) <= 0)
            {
                throw new Exception("Oops! The following table name `" + i + "` has not been found in the command text for the `WhereBulkContains` features.");
            }

            // If the schema-qualified form is present, it is used even when an earlier branch
            // settled on a shorter pattern.
            i = commandText.IndexOf(keySchema + i) > 0 ? keySchema + i : i;

            // The alias is derived from the per-builder counter, so two empty filters in one
            // command get distinct aliases.
            var tempTableName = '"' + "ZZZ_" + uniqueNameCounter + '"';

            if (WhereBulkManager.DisableFixedTemporaryTableName)
            {
                // Dashes are replaced so that the GUID forms one identifier.
                tempTableName = '"' + "ZZZ_" + Guid.NewGuid().ToString().Replace("-", "_") + '"';
            }

            // An empty list keeps every row for NOT Contains (1 = 1) and keeps no row for Contains
            // (1 = 0). No temporary table is involved.
            var s2 = IsNotContains ? "1 = 1" : "1 = 0";
            var template = TemplateCommandTextNothingBuilder.Replace("@(Model.asGuidTable)", tempTableName).Replace("@(Model.fromTableName)", t).Replace("@(Model.joinKey)", s2);
            var s3 = "";

            if (WhereBulkManager.ReplaceFirstTableNameOccurenceOnly)
            {
                throw new Exception("Oops! PostgreSQL in EF6 doesn't support the option 'ReplaceFirstTableNameOccurenceOnly'.");
            }

            s3 = commandText.Replace(i, template + "  AS ");

            return s3;
        }

        /// <summary>
        /// Command Text Builder for SQL Server.
        /// </summary>
        /// <param name="schema">The schema name to build the command text with.</param>
        /// <param name="tableName">The table name to build the command text with.</param>
        /// <param name="nameTempTable">The temporary table name to build the command text with.</param>
        /// <param name="KeyNamesBD">The key names to build the command text with.</param>
        /// <param name="commandText">The command text to replace the table name to build the command text with.</param>
        /// <param name="isLast">sets a value indicating whether the command is the last in the command batch to build the command text with.</param>
        /// <param name="isNotContains">sets a value indicating whether the command is a NOT Contains command to build the command text with.</param>
        /// <param name="isNotCTE">sets a value indicating whether the command includes a common table expression to build the command text with.</param>
        /// <param name="addZZZIndex">sets a value indicating whether the <c>ZZZ_Index</c> column needs to be added to build the command text with.</param>
        /// <param name="temporalName">The temporal column to build the command text with.</param>
        /// <returns>
        /// The Command Text.
        /// </returns>
        
        public static string CommandTextBuilderSQL(string schema, string tableName, string nameTempTable, List<string> KeyNamesBD, string commandText, bool isLast, bool isNotContains, bool isNotCTE, bool addZZZIndex, Tuple<string, string> temporalName)
        {
            string s;
            string keySchema, keyTable;
            // The pattern ends with "AS [" so that only aliased references match. The replacement
            // text also ends with "  AS [", so the original alias name continues right after it.
            s = "[" + tableName + "] AS [";
            keySchema = "[" + schema + "]" + ".";
            keyTable = "[" + tableName + "]";
            // The bracketed schema form is tried before the unbracketed one. The first match
            // decides both the text to replace and the table name used inside the subquery.
            if (commandText.IndexOf(keySchema + s) > 0)
            {
                s = keySchema + s;
                keyTable = keySchema + keyTable;
            }
            // without brackets
            else if (commandText.IndexOf(schema + "." + s) > 0)
            {
                s = schema + "." + s;
                keyTable = schema + "." + keyTable;
            }

            // A match at position 0 counts as not found, because the table reference always
            // follows the SELECT keyword.
            if (commandText.IndexOf(s) <= 0)
            {
                throw new Exception("Oops! The following table name `" + s + "` has not been found in the command text for the `WhereBulkContains` features.");
            }

            var temporaryTableName = nameTempTable.Replace("#", "");
            // The CTE name comes from the temporary table name with "#" removed. For example,
            // "#ZZZ_TemporaryTable_2" gives "[CTE_ZZZ_TemporaryTable_2]".
            var cte = "[CTE_" + temporaryTableName + "]";
            var l = cte + " AS [";
            var name = "[ZZZ_Table_" + temporaryTableName + "]";
            var name2 = "[ZZZ_Temp_" + temporaryTableName + "]";
            var morsecolumn = "";

            if (temporalName != null)
            {
                // The two temporal columns are selected explicitly, in addition to "*".
                morsecolumn = ", " + name + ".[" + temporalName.Item1 + "], " + name + ".[" + temporalName.Item2 + "]";
            }

            string whereTemp;

            // Null-safe matching is applied only to composite keys, and only when the option is
            // on. There, NULL in both the source and the temporary table counts as equal. A single
            // key always uses plain "=", so NULL never matches.
            if (KeyNamesBD.Count > 1 && WhereBulkContainsBuilder.CheckForNullableKeyValue)
            {
                whereTemp = string.Join(" AND ", KeyNamesBD.Select(key =>
                    "(" + name + ".[" + key + "] = " + name2 + ".[" + key + "]" + " OR (" + name + ".[" + key + "]" + " IS NULL" + " AND " + name2 + ".[" + key + "]" + " IS NULL))"
                                                             ));
            }
            else 
            {
                whereTemp = string.Join(" AND ", KeyNamesBD.Select(key => name + ".[" + key + "]" + " = " + name2 + ".[" + key + "]"));
            }
            
            // The template is chosen from two flags: NOT Contains versus Contains, and with or
            // without temporal columns.
            var template = isNotContains ? (temporalName != null ? TemplateCommandTextBuilderIsNotContainsTemporal : TemplateCommandTextBuilderIsNotContains) : (temporalName!= null ? TemplateCommandTextBuilderTemporal : TemplateCommandTextBuilder);
            template = template.Replace("@(Model.asGuidTable)", name);
            template = template.Replace("@(Model.fromTableName)", keyTable);
            template = template.Replace("@(Model.nameTempTable)", nameTempTable.ToString());
            template = template.Replace("@(Model.asGuidTemp)", name2);
            template = template.Replace("@(Model.TemporalColumn)", morsecolumn);
            template = template.Replace("@(Model.joinKey)", whereTemp);
            template = template.Replace("@(Model.AddZZZ_Index)", addZZZIndex ? name2 + ".[" + "ZZZ_Index" + "]" + " AS " + "[" + IndexFilterListColumn + "]" + "," : "");

            var result = "";

            // In this mode the subquery is placed inline where the table was referenced. In the
            // other mode, a CTE holding the subquery is prepended, and the table reference is
            // renamed to the CTE.
            if (isNotCTE)
            {
                if (WhereBulkManager.ReplaceFirstTableNameOccurenceOnly)
                {
                    // The first replacement happens only at or after the first newline-plus-FROM,
                    // when the pattern occurs there. Otherwise it starts from the beginning of the
                    // command.
                    var index = FindIndex(commandText, s);
                    result = commandText.Substring(0, index) + commandText.Substring(index).ReplaceFirst(s, template + "  AS [");
                }
                else
                {
                    result = commandText.Replace(s, template + "  AS [");
                }
            }
            else
            {
                var selecte = "";

                // Builders run in order, and each one prepends its CTE to the front of the
                // command. The last builder must therefore open with WITH. For example, three
                // builders give "WITH CTE_3 AS (...)", then ", CTE_2 AS (...)", then ", CTE_1 AS
                // (...)", then the query.
                if (isLast)
                {
                    selecte = "WITH " + cte + " AS " + template;
                }
                else
                {
                    selecte = ", " + cte + " AS " + template;
                }

                if (WhereBulkManager.ReplaceFirstTableNameOccurenceOnly)
                {
                    var index = FindIndex(commandText, s);
                    commandText = commandText.Substring(0, index) + commandText.Substring(index).ReplaceFirst(s, l);
                }
                else
                {
                    // Every aliased reference now points at the CTE instead of the base table.
                    commandText = commandText.Replace(s, l);
                }
                result = selecte + System.Environment.NewLine + System.Environment.NewLine + commandText.Trim();
            }

            return result;
        }

        /// <summary>
        /// Command Text Nothing Builder for SQL Server.
        /// </summary>
        /// <param name="schema">The schema name of the table to build the command text with.</param>
        /// <param name="tableName">The table name of the main table to build the command text with.</param>
        /// <param name="commandText">The command text to extract the main table name to build the command text with.</param>
        /// <param name="isLast">sets a value indicating whether the command is the last in the command batch to build the command text with.</param>
        /// <param name="isNotCTE">sets a value indicating whether the command includes a common table expression to build the command text with.</param>
        /// <param name="temporalName">The temporal column to build the command text with.</param>
        /// <param name="uniqueNameCounter">The unique name counter to add to the common table expression to build the command text with.</param>
        /// <returns>
        /// The Command Text.
        /// </returns>
        
        public string CommandTextNothingBuilderSQL(string schema, string tableName, string commandText, bool isLast, bool isNotCTE, Tuple<string, string> temporalName, int uniqueNameCounter)
        {
            string s;
            string i = "[" + tableName + "] AS [";
            string t = "[" + tableName + "]";
            if (commandText.IndexOf("[" + schema + "]" + "." + i) > 0)
            {
                i = "[" + schema + "]" + "." + i;
                t = "[" + schema + "]" + "." + t;
            }
            // without brackets
            else if (commandText.IndexOf(schema + "." + i) > 0)
            {
                i = schema + "." + i;
                t = schema + "." + t;
            }

            // If the schema-bracketed form exists, it is preferred even when the earlier check
            // already chose a pattern.
            i = commandText.IndexOf("[" + schema + "]" + "." + i) > 0 ? "[" + schema + "]" + "." + i : i;

            if (commandText.IndexOf(i) <= 0)
            {
                throw new Exception("Oops! The following table name `" + i + "` has not been found in the command text for the `WhereBulkContains` features.");
            }

            // The counter makes the CTE name unique per builder within one command.
            var tempTableName = "ZZZ_" + uniqueNameCounter;
            var tempTableName2 = "[ZZZ_" + uniqueNameCounter + "]";

            if (WhereBulkManager.DisableFixedTemporaryTableName)
            {
               tempTableName = "ZZZ_" + Guid.NewGuid().ToString().Replace("-", "_");
               tempTableName2 = '"' + "ZZZ_" + Guid.NewGuid().ToString().Replace("-", "_") + '"';
            }

            s = "[" + tempTableName + "] AS [";
            // An empty list keeps every row for NOT Contains (1 = 1) and keeps no row for Contains
            // (1 = 0).
            var s2 = IsNotContains ? "1 = 1" : "1 = 0";
            var name = "";

            if (temporalName != null)
            {
                name = ", " + tempTableName2 + ".[" + temporalName.Item1 + "], " + tempTableName2 + ".[" + temporalName.Item2 + "]";
            }

            var template = (temporalName != null ? TemplateCommandTextNothingBuilderTemporal : TemplateCommandTextNothingBuilder).Replace("@(Model.asGuidTable)", tempTableName2).Replace("@(Model.fromTableName)", t).Replace("@(Model.TemporalColumn)", name).Replace("@(Model.joinKey)", s2);

            var result = "";

            if (isNotCTE)
            {
                if (WhereBulkManager.ReplaceFirstTableNameOccurenceOnly)
                {
                    var index = FindIndex(commandText, i);
                    result = commandText.Substring(0, index) + commandText.Substring(index).ReplaceFirst(i, template + "  AS [");
                }
                else
                {
                    result = commandText.Replace(i, template + "  AS [");
                }
            }
            else
            {
                var selecte = "";

                if (isLast)
                {
                    // As in the non-empty case, the last builder opens the WITH clause, because
                    // every builder prepends to the front of the command.
                    selecte = "WITH " + tempTableName + " AS " + template;
                }
                else
                {
                    selecte = ", " + tempTableName + " AS " + template;
                }

                if (WhereBulkManager.ReplaceFirstTableNameOccurenceOnly)
                {
                    var index = FindIndex(commandText, i);
                    commandText = commandText.Substring(0, index) + commandText.Substring(index).ReplaceFirst(i, s);
                }
                else
                {
                    commandText = commandText.Replace(i, s);
                }
                result = selecte + System.Environment.NewLine + System.Environment.NewLine + commandText.Trim();
            }

            return result;
        }

        /// <summary>
        /// Build a where clause command text to add filters based on the list of <see cref="Entities"/> to the where statement of the query.
        /// </summary>
        /// <param name="schema">The schema name to build the command text with.</param>
        /// <param name="tableName">The table name to build the command text with.</param>
        /// <param name="nameTempTable">The temporary table name to build the command text with.</param>
        /// <param name="KeyNamesBD">The key name to build the command text with.</param>
        /// <param name="commandText">The command text to replace the table name to build the command text with.</param>
        /// <param name="isLast">sets a value indicating whether the command is the last in the command batch to build the command text with.</param>
        /// <param name="isNotCTE">sets a value indicating whether the command includes a common table expression to build the command text with.</param>
        /// <param name="temporalName">The temporal column to build the command text with.</param>
        /// <returns>
        /// The command text built.
        /// </returns>
        
        public override string CommandTextBuilder(string schema, string tableName, string nameTempTable, List<string> KeyNamesBD, string commandText,
                                                  bool isLast, bool isNotCTE, Tuple<string, string> temporalName)
        {
            if (isPostgres)
            {
                return CommandTextBuilderPostgreSQL(schema, tableName, nameTempTable, KeyNamesBD, commandText, isLast, IsNotContains, false);
            }
            return CommandTextBuilderSQL(schema, tableName, nameTempTable, KeyNamesBD, commandText, isLast, IsNotContains, isNotCTE, false, temporalName);
        }

        /// <summary>
        /// Build a where clause command text to add filters based on the list of <see cref="Entities"/> to the where statement of the query.
        /// </summary>
        /// <param name="schema">The schema name of the table to build the command text with.</param>
        /// <param name="tableName">The table name of the main table to build the command text with.</param>
        /// <param name="commandText">The command text to extract the main table name to build the command text with.</param>
        /// <param name="isLast">sets a value indicating whether the command is the last in the command batch to build the command text with.</param>
        /// <param name="isNotCTE">sets a value indicating whether the command includes a common table expression to build the command text with.</param>
        /// <param name="temporalName">The temporal column to build the command text with.</param>
        /// <param name="uniqueNameCounter">The unique name counter to add to the common table expression to build the command text with.</param>
        /// <returns>
        /// The command text built.
        /// </returns>
        
        public override string CommandTextNothingBuilder(string schema, string tableName, string commandText, bool isLast, bool isNotCTE, Tuple<string, string> temporalName, int uniqueNameCounter)
        {
            if (isPostgres)
            {
                return CommandTextNothingBuilderPostgreSQL(schema, tableName, commandText, isLast, uniqueNameCounter);
            }
            return CommandTextNothingBuilderSQL(schema, tableName, commandText, isLast, isNotCTE, temporalName, uniqueNameCounter);
        }

        /// <summary>
        /// This returns the position of the first newline-plus-FROM when the pattern appears after
        /// it, and 0 otherwise. It throws when the command has no such FROM line, because the
        /// first-occurrence option depends on it.
        /// </summary>
        private static int FindIndex(string i, string s)
        {
            int result = 0;
            int index = i.IndexOf(TemplateIndexOfFrom);

            if (index == -1)
            {
                throw new Exception("Oops! The current command text is not supported with the 'ReplaceFirstTableNameOccurenceOnly' options." + ExceptionMessage.ContactUsForMoreInformation());
            }

            if (i.Substring(index).Contains(s))
            {
                result = index;
            }

            return result;
        }


        /// <summary>
        /// Determines whether the specified type is primitive for my.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>
        /// <c>true</c> if the specified type is primitive for my; otherwise, <c>false</c>.
        /// </returns>
        
        public static bool IsPrimitiveForMe(Type type)
        {
            // These are the scalar types stored directly as one key value instead of being read
            // from an entity's properties.
            return type.IsPrimitive
                || type == typeof(string)
                || type == typeof(DateTime)
                || type == typeof(Guid)
                || type == typeof(TimeSpan)
                || type == typeof(DateTimeOffset)
                || type == typeof(decimal);
        }

        
        public static StringBuilder BulkCopy(DbContext context, List<string> keyNames, System.Collections.Generic.IEnumerable<object> entities, Type type2, int uniqueNameCounter, bool IsSQL)
        {
            var toCopyTableName = new StringBuilder();
            // First() throws on an empty sequence. Empty lists are routed to the nothing builder
            // before this point. A null first item is treated as int.
            var first = entities.First();
            var finalType = first == null ? typeof(int) : first.GetType();
            // On SQL Server the "#" prefix makes this a local temporary table, scoped to the
            // connection. PostgreSQL gets no prefix.
            var temporaryTableName = (IsSQL ? "#ZZZ_" : "ZZZ_") + "TemporaryTable_" + uniqueNameCounter;

            // Plain values and nullable scalars have no properties to read. Each value is wrapped
            // in a dynamic object under the single key name. For this reason, exactly one key is
            // required.
            if (IsPrimitiveForMe(finalType) ||
                (finalType.IsGenericType && finalType.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                 finalType.GetGenericArguments().All(t => t.IsValueType && IsPrimitiveForMe(t))))
            {
                if (keyNames.Count != 1)
                {
                    throw new Exception("Oops! only 1 key name is currently supported.");
                }

                var list = new List<object>();

                entities.ToList().ForEach(o =>
                {
                    IDictionary<string, object> expando = new ExpandoObject();
                    expando.Add(keyNames.First(), o);
                    list.Add(expando);
                });

                entities = list;  
            }

            // The generic overload is used when the list holds T. Otherwise the runtime type
            // overload is used.
            if (type2 == typeof(T))
            {
                context.BulkInsert<T>(entities, o =>
                {
                    // The user's options are applied first, so the fixed temporary table name and
                    // the settings below override them.
                    WhereBulkManager.BulkOperationOptions?.Invoke(o);

                    if (WhereBulkManager.DisableFixedTemporaryTableName == false)
                    {
                        o.TemporaryTableName = temporaryTableName;
                        o.TemporaryTableCreate = true;
                    }

                    o.InternalOptions.SkipInsertForInternalFeatures = true;
                    // The caller reads the temporary table name from this builder after the
                    // insert. The same instance is returned.
                    o.InternalOptions.ToCopyTableName = toCopyTableName;

                    o.ColumnInputNames = keyNames;
                });
            }
            else
            {
                context.BulkInsert(type2, entities, o =>
                {
                    WhereBulkManager.BulkOperationOptions?.Invoke(o);

                    if (WhereBulkManager.DisableFixedTemporaryTableName == false)
                    {
                        o.TemporaryTableName = temporaryTableName;
                        o.TemporaryTableCreate = true;
                    }

                    o.InternalOptions.SkipInsertForInternalFeatures = true;
                    o.InternalOptions.ToCopyTableName = toCopyTableName;

                    o.ColumnInputNames = keyNames;
                });
            }

            return toCopyTableName;
        }

        
        public void SetProvider(DbContext context)
        {
            // The provider is recognised by the command type's name or namespace, so no provider
            // assembly reference is needed.
            var dbCommand = ((System.Data.Entity.Core.EntityClient.EntityConnection)((System.Data.Entity.Infrastructure.IObjectContextAdapter)context).ObjectContext.Connection).StoreConnection.CreateCommand();
            var isMySQLProvider = dbCommand.GetType().FullName.Contains("MySql");
            var isCEProvider = dbCommand.GetType().Name == "SqlCeCommand";
            var isOracleProvider = dbCommand.GetType().Namespace.Contains("Oracle");
            var isSQLiteProvider = dbCommand.GetType().Namespace.Contains("SQLite");
            var isHANAProvider = dbCommand.GetType().Namespace.Contains("Hana");

            var isPgSqlProvider = dbCommand.GetType().Name == "PgSqlCommand";
            // Both PostgreSQL providers select the PostgreSQL dialect in every builder.
            isPostgres = isPgSqlProvider || dbCommand.GetType().Name == "NpgsqlCommand";

            if (isMySQLProvider || isCEProvider || isSQLiteProvider || isOracleProvider || isHANAProvider)
            {
                throw new Exception("Oops! Only SQL Server and ProgreSQL providers is currently supported for `WhereBulkContains`, `WhereBulkNotContains`, and `BulkRead` methods.");
            }
        }

        /// <summary>
        /// Build a command text to add filters based on the list of <see cref="Entities"/> to the where statement of the query.
        /// </summary>
        /// <param name="context">The context to build the command text with.</param>
        /// <param name="commandText">The command text to build with command text .</param>
        /// <param name="commandTableBuilders">The query hook command table builders to build the command text with.</param>
        /// <param name="isNotCTE">Sets a value indicating whether the command includes a common table expression to build the command text with.</param>
        /// <param name="isNotSelectOnly">Sets a value indicating whether the command includes a select or a delete only.</param>
        /// <returns>
        /// The command text.
        /// </returns>
        
        public override string WhereBulkContains(DbContext context, string commandText, List<QueryHookCommandTableBuilder> commandTableBuilders, bool isNotCTE = false, bool isNotSelectOnly = false)
        {
            SetProvider(context);
            var isNotSQLProvider = isPostgres;
            var temporaryTableDropNames = new List<string>();
            var i = 0;

            foreach (var commandTableBuilder in commandTableBuilders)
            {
                // The dialect flag is set on every builder before any of them build text, because
                // each builder chooses its own SQL flavour.
                commandTableBuilder.WhereBulkContainsBuilder.isPostgres = isNotSQLProvider;
            }

            foreach (var commandTableBuilder in commandTableBuilders)
            {
                i++;
                // The counter is increased per builder, so temporary tables, CTEs and aliases from
                // different filters never share a name.
                UniqueNameCounter = UniqueNameCounter + 1;
                var bulkContainsTyped = commandTableBuilder.WhereBulkContainsBuilder;

                // Using no entities mean we need to return nothing at all
                if (bulkContainsTyped.Entities.Count() == 0)
                {
                    commandText = bulkContainsTyped.CommandTextNothingBuilder(commandTableBuilder.SchemaName, commandTableBuilder.TableName, 
                                                                              commandText, i == commandTableBuilders.Count,
                                                                              isNotCTE, null, UniqueNameCounter);
                }
                // insert entities into a temp table and return an iqueryable
                else
                {
                    var dbConnection = context.Database.Connection;
                    var schemaEntityType = commandTableBuilder.SchemaEntityType;

                    // The temporary table lives on the session that filled it. The query must
                    // therefore run on the same, already open connection.
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        throw new Exception("Oops! The 'BulkRead' and 'WhereBulkContains' require the connection to be already opened for insert value in the database.");
                    }

                    var keyNames = new List<string>();
                    var keyTableNames = new List<string>();

                    // The arguments are positional. The local keyNames receives property names,
                    // which the bulk insert uses. The local keyTableNames receives database column
                    // names, which the join uses.
                    FillKeyColumns(bulkContainsTyped.KeyNames, bulkContainsTyped.KeyExpression, keyNames, keyTableNames, schemaEntityType);
                     
                    StringBuilder temporaryTableName2 = BulkCopy(context, keyNames, bulkContainsTyped.Entities,  bulkContainsTyped.GetType().GetGenericArguments()[0], UniqueNameCounter, !isNotSQLProvider);

                    commandText = bulkContainsTyped.CommandTextBuilder(commandTableBuilder.SchemaName, commandTableBuilder.TableName, temporaryTableName2.ToString(), keyTableNames, commandText, i == commandTableBuilders.Count, isNotCTE, null);

                    // Each temporary table is dropped by the same command, after the query that
                    // reads it.
                    temporaryTableDropNames.Add("DROP TABLE " + temporaryTableName2.ToString() + ";");
                }
            }

            // The rewritten query is terminated with ";" so that the DROP statements can follow in
            // one batch.
            commandText = commandText + ";" + Environment.NewLine + string.Join(Environment.NewLine, temporaryTableDropNames);

            return commandText;
        }

        // Get the key names and their column names from the key names, the lambda expression or the primary key
        internal static void FillKeyColumns(List<string> keyNames, LambdaExpression keyExpression, List<string> keyTableNames, List<string> keyColumnNames, SchemaEntityType schemaEntityType)
        {
            // An external-key accessor is kept only when no other accessor shares its path, so a
            // property mapped twice is not counted twice.
            var scalarAccessors = schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(p => p.IsExternalKey == false || schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Count(x => x.AccessorPath == p.AccessorPath) == 1)
                                                                     .ToList();

            // A property that still maps to several columns cannot be matched to a single key
            // column.
            if (scalarAccessors.GroupBy(p => p.AccessorPath).Any(g => g.Count() > 1))
            {
                throw new Exception("Oops! The 'BulkRead' and 'WhereBulkContains' method doesn't support the Entity Type '" + schemaEntityType.Name + "' because the same property name is repeated more than once. We are currently improving this feature.");
            }

            // Without explicit names or an expression, the primary key is used.
            if (keyNames == null && keyExpression == null)
            {
                SchemaEntityType finalSchemaEntityType = schemaEntityType;
                // Keys are declared on the root of an inheritance chain, so the walk goes up to
                // the type with no base.
                while (finalSchemaEntityType.BaseType != null)
                {
                    finalSchemaEntityType = finalSchemaEntityType.BaseType;
                }
                var primaryKeyNames = finalSchemaEntityType.Properties.Where(x => x.IsPrimaryKey).Select(x => x.Name).ToList();

                if (primaryKeyNames.Count() == 0)
                {
                    throw new Exception("Oops! No key has been found. Keyless entity is not supported.");
                }

                keyTableNames.AddRange(primaryKeyNames);

                keyColumnNames.AddRange(scalarAccessors.Where(p => keyTableNames.Contains(p.AccessorPath)).Select(p => p.ColumnName).ToList());

                return;
            }

            // Explicit names take priority over the member names found in the expression.
            keyTableNames.AddRange(keyNames != null ? keyNames : LambdaExpressionExtensions.GetMemberPaths(keyExpression).Select(x => x.ToString()).ToList());

            keyColumnNames.AddRange(scalarAccessors.Where(p => keyTableNames.Contains(p.AccessorPath)).Select(p => p.ColumnName).ToList());

            // A count mismatch means at least one name has no mapped column. The message lists the
            // names that are missing.
            if (keyTableNames.Count != keyColumnNames.Count)
            {
                throw new Exception("Oops! The following property names '" + string.Join(",", keyTableNames.Where(x => scalarAccessors.Any(p => p.AccessorPath == x) == false).ToList()) + "' has not been found in the entity type '" + schemaEntityType.Name + "'.");
            }
        }

        /// <summary>
        /// A FROM clause starts on its own line, indented by four spaces. The first-occurrence
        /// option searches from here.
        /// </summary>
        public static string TemplateIndexOfFrom = Environment.NewLine + "    FROM";
    }
}
