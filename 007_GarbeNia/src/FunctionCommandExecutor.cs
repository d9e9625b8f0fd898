/*
 * Runs the stored procedures mapped to an entity type for delete, insert or update, calling the
 * procedure once per row. Each method first requires a SQL Server connection, by type or by full
 * type name. It then finds the entity in the model's conceptual part, takes the matching function
 * mapping, and resolves the store function by name. The items are turned into a DataTable, and
 * each row binds the mapping's scalar properties as parameters. Commands that are not
 * System.Data.SqlClient go through a static AddWithValue MethodInfo, cached by reflection on first
 * use. The insert path also reads the procedure's first result row back into integer key
 * properties.
 */
#pragma warning disable CS8601
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.Entity;
using System.Data.Common;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using GarbeNia;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

    /// <summary>
    /// Executes the stored procedures mapped to an entity for insert, update and delete.
    /// </summary>
    internal class FunctionCommandExecutor
    {
        /// <summary>
        /// entityType has to be supplied even though it defaults to null, because its Name is read
        /// to find the entity in the conceptual model.
        /// </summary>
        internal static void ExecuteDeleteFunction<T>(BulkOperation<T> @this, DbContext context, List<object> accumulator, Type entityType = null) where T : class
        {
            bool localConnection;
            DataTable dataTable;
            Z.EntityFramework.Extensions.Core.Infrastructure.DbModel myDBmodel;
            Z.EntityFramework.Extensions.Core.Mapping.FunctionMapping functionMapping;
            Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function functionConfig;

            // The check passes for a System.Data.SqlClient.SqlConnection, or for any connection
            // whose type's full name equals "Microsoft.Data.SqlClient.SqlConnection", ignoring
            // case. A null connection fails it and throws.
            if (!(@this.Connection is SqlConnection) &&
                (
                    @this.Connection == null ||
                    !@this.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase)
                ))
                throw new Exception("Function are only supported for SQL Server at this moment.");

            var Conn = @this.Connection;

            // Entity lookup is by simple type name, and Find returns the first conceptual entity
            // with that name.
            myDBmodel = DbContextExtensions.GetModel(context);
            SchemaEntityType myEntity = myDBmodel.ConceptualModel.EntityTypes.Find(x => x.Name == entityType.Name);
            functionMapping = myEntity.FunctionMapping.DeleteFunction;
            // The store function is found by the last dot-separated segment of the mapped name.
            // E.g. "My.Model.DeleteOrder" gives "DeleteOrder".
            string functionName = functionMapping.FunctionName.Split('.').Last();

            // functionConfig supplies the database-side procedure name, StoreFunctionName, which
            // becomes the command text for every row.
            functionConfig = myDBmodel.StoreModel.Functions.Find(x => x.Name == functionName);
            // Each item in accumulator becomes one row, and the parameter values are read from
            // columns named after the mapping's scalar properties.
            dataTable = context.ToDataTable(accumulator, entityType);

            // localConnection records whether this method opened the connection, so it closes only
            // connections it opened itself and leaves a caller's open connection open.
            if (Conn.State == System.Data.ConnectionState.Closed)
            {
                localConnection = true;
                DbContextExtensions.OpenConnection(@this.Connection, context);
            }
            else
            {
                localConnection = false;
            }

            // One stored procedure call runs per row, so N items mean N round trips.
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                var currentRow = dataTable.Rows[i];

                // A new command is created and disposed on every iteration, so parameters never
                // carry over between rows.
                using var cmd = Conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = functionConfig.StoreFunctionName;

                // For System.Data.SqlClient the typed AddWithValue is called directly. Any other
                // provider that passed the check above goes through reflection.
                if (cmd is SqlCommand Cmd)
                {
                    foreach (var param in functionMapping.ScalarProperties)
                    {
                        Cmd.Parameters.AddWithValue(
                            param.ParameterName,
                            currentRow[param.Name]);
                    }
                }
                else
                {
                    // The MethodInfo must be cached before the Invoke calls below, which read the
                    // static field.
                    CacheAddWithValueMethod(cmd);

                    foreach (var param in functionMapping.ScalarProperties)
                    {
                        AddWithValueMethod.Invoke(cmd.Parameters, new object[] {
                            param.ParameterName,
                            currentRow[param.Name]
                        });
                    }
                }

                if (@this.IsLoggingEnabled())
                {
                    @this.LogCommandExecuting(cmd);
                }

                cmd.ExecuteNonQuery();

                if (@this.IsLoggingEnabled())
                {
                    @this.LogConnectionOpened(Conn);
                }
            }

            // Closes only when the connection was found closed on entry.
            if (localConnection)
            {
                DbContextExtensions.CloseConnection(@this.Connection, context);
            }

        }

        /// <summary>
        /// This follows the same lookup, open and per-row binding steps as the delete path. It uses
        /// the mapping's insert function and returns results through a DataSet instead of
        /// ExecuteNonQuery.
        /// </summary>
        internal static void ExecuteInsertFunction<T>(BulkOperation<T> @this, DbContext context, List<object> accumulator, Type entityType = null) where T : class
        {
            bool localConnection;
            DataTable dataTable;
            Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType mySchemaEntity;
            Z.EntityFramework.Extensions.Core.Mapping.FunctionMapping functionMapping;
            Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function functionConfig;

            if (!(@this.Connection is SqlConnection) &&
                (
                    @this.Connection == null ||
                    !@this.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase)
                ))
                throw new Exception("Function are only supported for SQL Server at this moment.");

            var Conn = @this.Connection;

            var myDBmodel = DbContextExtensions.GetModel(context);
            mySchemaEntity = myDBmodel.ConceptualModel.EntityTypes.Find(x => x.Name == entityType.Name);
            functionMapping = mySchemaEntity.FunctionMapping.InsertFunction;
            string functionName = functionMapping.FunctionName.Split('.').Last();

            functionConfig = myDBmodel.StoreModel.Functions.Find(x => x.Name == functionName);
            dataTable = context.ToDataTable(accumulator, entityType);

            if (Conn.State == System.Data.ConnectionState.Closed)
            {
                localConnection = true;
                DbContextExtensions.OpenConnection(@this.Connection, context);
            }
            else
            {
                localConnection = false;
            }

            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                var currentRow = dataTable.Rows[i];
                // Row i is paired with item i, so the generated key is written to the object whose
                // values fed that row.
                var currentItem = accumulator[i];
                using var cmd = Conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = functionConfig.StoreFunctionName;

                if (cmd is SqlCommand Cmd)
                {
                    foreach (var param in functionMapping.ScalarProperties)
                    {
                        Cmd.Parameters.AddWithValue(
                            param.ParameterName,
                            currentRow[param.Name]);
                    }
                }
                else
                {
                    CacheAddWithValueMethod(cmd);

                    foreach (var param in functionMapping.ScalarProperties)
                    {
                        AddWithValueMethod.Invoke(cmd.Parameters, new object[] {
                        param.ParameterName,
                        currentRow[param.Name]
                    });
                    }
                }

                if (@this.IsLoggingEnabled())
                {
                    @this.LogCommandExecuting(cmd);
                }

                // System.Data.SqlClient commands are filled through DataSetExtensions.ToDataSet.
                // Other commands use a Microsoft.Data.SqlClient adapter built around a new
                // BulkOperation on the same connection.
                var dataSet = new DataSet();
                if (cmd is SqlCommand sqlCommand)
                {
                    dataSet = DataSetExtensions.ToDataSet(sqlCommand);
                }
                else
                {
                    using var readerAdapter = DataAdapterFactory.CreateMicrosoftSqlAdapterFromCommand(new BulkOperation(Conn), cmd);
                    readerAdapter.Fill(dataSet);
                }

                if (@this.IsLoggingEnabled())
                {
                    @this.LogCommandExecuted(cmd, $"{dataSet.Tables.Count} tables");
                }

                // If the procedure returns no result set, or an empty first set, the item is left
                // as it was.
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    var resultTable = dataSet.Tables[0];
                    var resultRow = dataSet.Tables[0].Rows[0];

                    // Only the first row of the first table is used, and only for key properties
                    // whose name matches a column in that table.
                    foreach (var property in mySchemaEntity.Properties.Where(p => p.IsPrimaryKey))
                    {
                        if (resultTable.Columns.Contains(property.Name))
                        {
                            var propInfo = currentItem.GetType().GetProperty(property.Name);

                            // Only Int32 properties are set. Example: a returned "Id" value of 42
                            // of type long becomes 42 through Convert.ToInt32 and is stored in the
                            // item's Id property, while keys of other types are skipped.
                            if (propInfo.PropertyType == typeof(System.Int32))
                            {
                                propInfo.SetValue(currentItem, System.Convert.ToInt32(resultRow[property.Name]), null);
                            }
                        }
                    }
                }
            }

            if (localConnection)
            {

                DbContextExtensions.CloseConnection(@this.Connection, context);
            }
        }


        /// <summary>
        /// This is shared across all calls and all three methods. After it is first set, it is
        /// never refreshed.
        /// </summary>
        internal static MethodInfo AddWithValueMethod;
        /// <summary>
        /// The lookup runs only while the field is null. It searches the parameter collection's
        /// runtime type for a public instance AddWithValue(string, object). After the first
        /// successful call, later commands reuse the stored method without checking their own
        /// collection type.
        /// </summary>
        public static void CacheAddWithValueMethod(DbCommand i)
        {
            if (AddWithValueMethod == null)
            {
                MethodInfo method = i.Parameters.GetType().GetMethod(
                    "AddWithValue", BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(string), typeof(object) }, null);


                // This throws when the provider's parameter collection has no matching overload,
                // and the field stays null.
                if (method == null)
                    throw new Exception("Oops! The method 'AddWithValue' doesn't exists for the type " + i.Parameters.GetType().FullName + "." + ExceptionMessage.PleaseReportTheIssue40());

                AddWithValueMethod = method;
            }

        }


        /// <summary>
        /// This mirrors the delete path step for step. It uses the mapping's update function, binds
        /// every scalar property of each row, and runs ExecuteNonQuery without reading anything
        /// back.
        /// </summary>
        internal static void ExecuteUpdateFunction<T>(BulkOperation<T> @this, DbContext context, List<object> accumulator, Type entityType = null) where T : class
        {
            bool localConnection;
            DataTable dataTable;
            Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType mySchemaEntity;
            Z.EntityFramework.Extensions.Core.Mapping.FunctionMapping functionMapping;
            Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function functionConfig;

            if (!(@this.Connection is SqlConnection) &&
                (
                    @this.Connection == null ||
                    !@this.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase)
                ))
                throw new Exception("Function are only supported for SQL Server at this moment.");

            var Conn = @this.Connection;

            var myDBmodel = DbContextExtensions.GetModel(context);
            mySchemaEntity = myDBmodel.ConceptualModel.EntityTypes.Find(x => x.Name == entityType.Name);
            functionMapping = mySchemaEntity.FunctionMapping.UpdateFunction;
            string functionName = functionMapping.FunctionName.Split('.').Last();

            functionConfig = myDBmodel.StoreModel.Functions.Find(x => x.Name == functionName);
            dataTable = context.ToDataTable(accumulator, entityType);

            if (Conn.State == System.Data.ConnectionState.Closed)
            {
                localConnection = true;
                DbContextExtensions.OpenConnection(@this.Connection, context);
            }
            else
            {
                localConnection = false;
            }

            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                var currentRow = dataTable.Rows[i];

                using var cmd = Conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = functionConfig.StoreFunctionName;

                if (cmd is SqlCommand Cmd)
                {
                    foreach (var param in functionMapping.ScalarProperties)
                    {
                        Cmd.Parameters.AddWithValue(
                            param.ParameterName,
                            currentRow[param.Name]);
                    }
                }
                else
                {
                    CacheAddWithValueMethod(cmd);

                    foreach (var param in functionMapping.ScalarProperties)
                    {
                        AddWithValueMethod.Invoke(cmd.Parameters, new object[] {
                        param.ParameterName,
                        currentRow[param.Name]
                    });
                    }
                }

                if (@this.IsLoggingEnabled())
                {
                    @this.LogCommandExecuting(cmd);
                }

                cmd.ExecuteNonQuery();

                if (@this.IsLoggingEnabled())
                {
                    @this.LogConnectionOpened(Conn);
                }
            }

            if (localConnection)
            {
                DbContextExtensions.CloseConnection(@this.Connection, context);
            }
        }

    }
