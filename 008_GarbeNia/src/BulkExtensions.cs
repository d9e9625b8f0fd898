/*
 * Helpers for running commands against an Entity Framework ObjectContext and for finding which
 * result columns an ObjectQuery produces. AddParameters copies parameters from one collection into
 * a command; the two execute helpers open the context's connection only when it is not already
 * open and close it afterwards. GetColumnMaps walks by reflection through the query's internal
 * state down to its column map, and CollectColumnMaps flattens that tree into name and position
 * pairs, prefixing members of nested records with the record name and a dot. The reflection path
 * depends on each named member existing in the Entity Framework build in use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Objects;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;

internal static class BulkExtensions
{
    /// <summary>
    /// Each parameter is copied into a new provider parameter created by this command, so the
    /// parameter type matches the command's provider.
    /// </summary>
    internal static void AddParameters(this DbCommand command, DbParameterCollection objectParameterCollection)
    {
        // Name, DbType, direction, size and value are copied; any other parameter settings keep
        // the defaults of the newly created parameter.
        foreach (DbParameter objectParameter in objectParameterCollection)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = objectParameter.ParameterName;
            parameter.DbType = objectParameter.DbType;
            parameter.Direction = objectParameter.Direction;
            parameter.Size = objectParameter.Size;
            parameter.Value = objectParameter.Value;
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Returns the affected-row count; a connection the caller already opened stays open, while one
    /// opened here is closed in finally, even when ExecuteNonQuery throws.
    /// </summary>
    internal static int ExecuteNonQueryWithConnection(this ObjectContext context, DbCommand command, DbContext dbContext = null, bool forceAutomaticOpenConnection = false)
    {
        var wasOpen = false;

        try
        {
            if (context.Connection.State != ConnectionState.Open)
            {
                wasOpen = true;
                context.Connection.Open();
            }

            return command.ExecuteNonQuery();
        }
        finally
        {
            // This flag is set only when the method opened the connection itself; the state check
            // skips closing a connection that is already closed.
            if (wasOpen)
            {
                if (context.Connection.State != ConnectionState.Closed)
                {
                    context.Connection.Close();
                }
            }
        }
    }

    /// <summary>
    /// Follows the same open-and-close rule as ExecuteNonQueryWithConnection and returns the
    /// affected-row count from ExecuteNonQuery.
    /// </summary>
    internal static async Task<int> ExecuteNonQueryAsync(this ObjectContext context, DbCommand command, CancellationToken cancellationToken, DbContext dbContext = null, bool forceAutomaticOpenConnection = false)
    {
        var wasOpen = false;

        try
        {
            if (context.Connection.State != ConnectionState.Open)
            {
                wasOpen = true;
                context.Connection.Open();
            }

            return command.ExecuteNonQuery();
        }
        finally
        {
            if (wasOpen)
            {
                if (context.Connection.State != ConnectionState.Closed)
                {
                    context.Connection.Close();
                }
            }
        }
    }

    /// <summary>
    ///     Gets the query results mapping.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <returns>
    ///     A list of query result information.
    /// </returns>
    internal static List<ColumnInfo> GetColumnMaps(ObjectQuery query)
    {
        // The chain reads QueryState, then _cachedPlan, CommandDefinition, the first entry of
        // _columnMapGenerators, _columnMap, its Element and finally Element's Properties; only the
        // first generator is used, and each step reads a member by its literal name.
        var queryState = ReflectionExtensions.GetPropertyValue(query, "QueryState");
        var cachedPlan = ReflectionExtensions.GetFieldValue(queryState, "_cachedPlan");
        var commandDefinition = ReflectionExtensions.GetFieldValue(cachedPlan, "CommandDefinition");
        var columnMapGenerators = ReflectionExtensions.GetFieldValue(commandDefinition, "_columnMapGenerators");
        var columnMapGenerator = ReflectionExtensions.GetIndexedValue(columnMapGenerators, 0);
        var columnMap = ReflectionExtensions.GetFieldValue(columnMapGenerator, "_columnMap");
        var element = ReflectionExtensions.GetPropertyValue(columnMap, "Element");
        var columnMapArray = ReflectionExtensions.GetPropertyValue(element, "Properties") as Array;
        var queryColumns = new List<ColumnInfo>();
        CollectColumnMaps(queryColumns, columnMapArray);
        return queryColumns;
    }

    /// <summary>
    ///     Parses the column maps.
    /// </summary>
    /// <param name="queryColumns">The query columns.</param>
    /// <param name="columnMapArray">The column map array.</param>
    /// <param name="prefix">The prefix.</param>
    internal static void CollectColumnMaps(List<ColumnInfo> queryColumns, Array columnMapArray, string prefix = "")
    {
        // Dispatches on the runtime type name of each map: scalar maps are recorded, discriminated
        // collection maps are skipped, entity maps throw asking for a property instead, record
        // maps recurse, and any other map type throws.
        foreach (var columnMap in columnMapArray)
        {
            if (columnMap.GetType().Name == "ScalarColumnMap")
            {
                var scalarColumnPosition = ReflectionExtensions.GetPropertyValue(columnMap, "ColumnPos");
                var scalarPropertyName = ReflectionExtensions.GetPropertyValue2<string>(columnMap, "Name");
                // Example: a scalar named "City" inside a record named "Address" is recorded as
                // "Address.City", with the position read from ColumnPos.
                var scalarQueryColumn = new ColumnInfo { ColumnPosition = (int)scalarColumnPosition, ColumnName = prefix + scalarPropertyName };
                queryColumns.Add(scalarQueryColumn);
            }
            else if (columnMap.GetType().Name == "DiscriminatedCollectionColumnMap")
            {
                continue; // Not supported
            }
            else if (columnMap.GetType().Name == "EntityColumnMap")
            {
                var entityPropertyName = ReflectionExtensions.GetPropertyValue2<string>(columnMap, "Name");
                throw new Exception(string.Format("Oops! You currently try to map an entity type directly '{0}'. You need to specify the property of this entity.", entityPropertyName));
            }
            else if (columnMap.GetType().Name == "RecordColumnMap")
            {
                var recordColumnsMapArray = ReflectionExtensions.GetPropertyValue(columnMap, "Properties");
                // The new prefix is this record's name plus a dot and does not include the current
                // prefix, so a scalar two records deep carries only its nearest record's name.
                CollectColumnMaps(queryColumns, (Array)recordColumnsMapArray, ReflectionExtensions.GetPropertyValue2<string>(columnMap, "Name") + ".");
            }
            else
            {
                throw new Exception(string.Format("Oops! You currently use a ColumnMap '{0}' that's not yet supported." + ExceptionMessage.PleaseReportTheIssue23(), columnMap.GetType().Name));
            }
        }
    }

    /// <summary>
    /// A flattened result column: its dotted name and its position in the query result.
    /// </summary>
    internal class ColumnInfo
    {
        public string ColumnName;
        public int ColumnPosition;
    }
}
