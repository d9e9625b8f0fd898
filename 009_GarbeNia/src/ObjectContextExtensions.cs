/*
 * Runs provider commands on an ObjectContext's connection. The connection is opened only when it
 * is not already open, and in that case it is closed again afterwards. CopyParameters rebuilds
 * parameters for another command. GetColumnMappings follows an ObjectQuery's internal plan by
 * reflection to list each scalar result column's name and position. It walks nested record maps
 * recursively and prefixes nested names with the parent name and a dot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Objects;
using System.Threading;
using System.Threading.Tasks;

internal static class ObjectContextExtensions
{
    /// <summary>
    /// Each provider parameter is copied into a new provider parameter created by the target
    /// command, so the parameter type matches that command.
    /// </summary>
    internal static void CopyParameters(this DbCommand dbCommand, DbParameterCollection values)
    {
        DbParameter dbParameter = null;

        // Every item of a provider parameter collection is a DbParameter; its name, type, size,
        // direction and value are copied.
        foreach (DbParameter value in values)
        {
            dbParameter = dbCommand.CreateParameter();
            EntityExtensions.CopyParameter(dbParameter, value);
            dbCommand.Parameters.Add(dbParameter);
        }
    }

    /// <summary>
    /// The connection is closed in finally only if this call opened it. A connection the caller had
    /// already opened stays open, even when the command throws.
    /// </summary>
    internal static int ExecuteNonQueryWithConnection(this ObjectContext objectContext, DbCommand dbCommand, DbContext dbContext = null, bool useTransaction = false)
    {
        bool openConnection = false;

        try
        {
            if (objectContext.Connection.State != ConnectionState.Open)
            {
                openConnection = true;
                objectContext.Connection.Open();
            }

            int rowAffected = dbCommand.ExecuteNonQuery();

            return rowAffected;
        }
        finally
        {
            if (openConnection)
            {
                if (objectContext.Connection.State != ConnectionState.Closed)
                {
                    objectContext.Connection.Close();
                }
            }
        }
    }

#pragma warning disable 1998
    /// <summary>
    /// The command runs synchronously through ExecuteNonQuery, so the returned task is already
    /// complete when the caller receives it.
    /// </summary>
    internal static async Task<int> ExecuteNonQueryAsync(this ObjectContext objectContext, DbCommand dbCommand, CancellationToken cancellationToken, DbContext dbContext = null, bool useTransaction = false)
    {
        bool openConnection = false;

        try
        {
            if (objectContext.Connection.State != ConnectionState.Open)
            {
                openConnection = true;
                objectContext.Connection.Open();
            }

            int rowAffected = dbCommand.ExecuteNonQuery();

            return rowAffected;
        }
        finally
        {
            if (openConnection)
            {
                if (objectContext.Connection.State != ConnectionState.Closed)
                {
                    objectContext.Connection.Close();
                }
            }
        }
    }
#pragma warning restore 1998

    internal class ColumnMapping2
    {
        public string ColumnName;
        public int ColumnPosition;
    }

    /// <summary>
    /// Each step reads a non-public member by name through ObjectReflectionExtensions. The chain
    /// goes from the query state through the cached plan's command definition to the first column
    /// map generator, and then to the properties of its element map.
    /// </summary>
    internal static List<ColumnMapping2> GetColumnMappings(ObjectQuery q)
    {
        object queryState = ObjectReflectionExtensions.GetPropertyValue(q, "QueryState");
        object cachedPlan = ObjectReflectionExtensions.GetFieldValue(queryState, "_cachedPlan");
        object commandDefinition = ObjectReflectionExtensions.GetFieldValue(cachedPlan, "CommandDefinition");
        object columnMapGenerators = ObjectReflectionExtensions.GetFieldValue(commandDefinition, "_columnMapGenerators");
        object columnMapGenerator = ObjectReflectionExtensions.GetIndexedValue(columnMapGenerators, 0);
        object columnMap = ObjectReflectionExtensions.GetFieldValue(columnMapGenerator, "_columnMap");
        object element = ObjectReflectionExtensions.GetPropertyValue(columnMap, "Element");
        Array columnMapHolder = ObjectReflectionExtensions.GetPropertyValue(element, "Properties") as Array;

        List<ColumnMapping2> columnMapList = new List<ColumnMapping2>();
        // Top-level columns start with an empty name prefix.
        CollectColumnMappings(columnMapList, columnMapHolder, "");
        return columnMapList;
    }

    /// <summary>
    /// Example: an outer scalar Id at position 0 yields "Id" at 0, and a record map named Address
    /// holding scalar City at position 3 yields "Address.City" at 3.
    /// </summary>
    internal static void CollectColumnMappings(List<ColumnMapping2> list, Array properties, string path = "")
    {
        string name = default(string);
        ColumnMapping2 help = default(ColumnMapping2);

        foreach (object value in properties)
        {
            // Map kinds are told apart by their simple runtime type name, not by type references.
            if (value.GetType().Name == "ScalarColumnMap")
            {
                // The position is unboxed with an int cast, so ColumnPos must hold a boxed int.
                object pos = ObjectReflectionExtensions.GetPropertyValue(value, "ColumnPos");

                // Scalar Val:
                name = ObjectReflectionExtensions.GetPropertyValue2<string>(value, "Name");

                help = new ColumnMapping2()
                       {
                           ColumnPosition = (int)pos,
                           ColumnName = path + name
                       };

                list.Add(help);
            }
            else if (value.GetType().Name == "DiscriminatedCollectionColumnMap")
            {
                // ignored
            }
            else if (value.GetType().Name == "EntityColumnMap")
            {
                // An entity map at this point means a whole entity was projected instead of one of
                // its properties, so the mapping is rejected.
                throw new Exception(String.Format("Oops! You currently try to map an entity type directly '{0}'. You need to specify the property of this entity.", ObjectReflectionExtensions.GetPropertyValue2<string>(value, "Name")));
            }
            else if (value.GetType().Name == "RecordColumnMap")
            {
                object arrayValue = ObjectReflectionExtensions.GetPropertyValue(value, "Properties");
                // The nested prefix is passed on, and the scalar name added to the list includes it.
                CollectColumnMappings(list, (Array)arrayValue, ObjectReflectionExtensions.GetPropertyValue2<string>(value, "Name") + ".");
            }
            else
            {
                // Any map kind not handled above ends the whole walk with an exception.
                throw new Exception(String.Format("Oops! You currently use a ColumnMap '{0}' that's not yet supported." + GarbeNia.ExceptionMessage.PleaseReportTheIssue23(), value.GetType().Name));
            }
        }
    }
}
