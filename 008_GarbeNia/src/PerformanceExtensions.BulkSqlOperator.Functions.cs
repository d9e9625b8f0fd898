/*
 * Runs entity deletes, inserts and updates through the stored procedures mapped to an entity type,
 * calling one procedure per object. Each Execute method first requires a SQL Server connection. It
 * then converts the objects to a DataTable and finds the entity's function mapping and the
 * matching store function. It opens the connection if it is closed and binds each mapped scalar
 * property of a row as a procedure parameter. Commands that are not System.Data.SqlClient commands
 * bind through a static, cached AddWithValue MethodInfo that ResolveAddWithValue fills in. Insert
 * also reads a result set back and copies int primary keys onto the source objects.
 */
using System;
using System.Data;
using System.Linq;

internal class FunctionBulkOperations
{
	/// <summary>
	/// Static and shared by all three Execute methods. It stays null until ResolveAddWithValue
	/// first runs, and is then bound to the parameter collection type of the first command that
	/// needed it.
	/// </summary>
	internal static System.Reflection.MethodInfo AddWithValueMethod;

	#region DELETE

	/// <summary>
	/// argumentClrType must be given despite its null default, because its Name selects the
	/// conceptual entity type and a null here throws inside the Find predicate.
	/// </summary>
	internal static void ExecuteDelete<T>(GarbeNia.BulkOperation<T> bulkOperation, System.Data.Entity.DbContext context, System.Collections.Generic.List<object> listObjects, System.Type argumentClrType = null) where T : class
    {
        #region Check SQL CONNECTION

        // Accepts System.Data.SqlClient.SqlConnection directly, and
        // Microsoft.Data.SqlClient.SqlConnection by a case-insensitive match on the full type
        // name, so that provider needs no compile-time reference. A null connection fails the
        // first test and throws.
        if (!(bulkOperation.Connection is System.Data.SqlClient.SqlConnection))
        {
            if (bulkOperation.Connection == null ||
                !bulkOperation.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Exception("Function are only supported for SQL Server at this moment.");
            }
        }

        #endregion

        var connection = bulkOperation.Connection;

        // Both later flags are passed as false; the row columns are read by the mapped property
        // names, so the table's columns must carry those names.
        var dataTable = context.ToDataTable(listObjects, argumentClrType, false, false);

        var functionName = "";

        var model = context.GetModel();
        var functionMapping = (Z.EntityFramework.Extensions.Core.Mapping.FunctionMapping)null;
        var deleteFunction = (Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function)null;

        var closeConnection = false;

        #region Find Function

        // Matching is by simple class name only, so two mapped entity types with the same name but
        // different namespaces resolve to whichever Find returns first.
        functionMapping = model.ConceptualModel.EntityTypes.Find(x => x.Name == argumentClrType.Name).FunctionMapping.DeleteFunction;

        // Keeps only the text after the first dot, so "Store.Customer_Delete" gives
        // "Customer_Delete". A name with no dot throws IndexOutOfRangeException, and text after a
        // second dot is dropped.
        functionName = functionMapping.FunctionName.Split('.')[1];

        // The short name identifies the store function, whose StoreFunctionName, not the mapping
        // name, becomes the CommandText.
        deleteFunction = model.StoreModel.Functions.Find(x => x.Name == functionName);

        #endregion

        // closeConnection records that this method opened the connection, so one the caller had
        // already opened is left open at the end.
        if (bulkOperation.Connection.State == System.Data.ConnectionState.Closed)
        {
            closeConnection = true;
            DbContextExtensions.OpenConnection(bulkOperation.Connection, context);
        }

        // Each row is a separate procedure call on the same connection; there is no batching, so N
        // objects cost N round trips.
        for (int i = 0; i < dataTable.Rows.Count; i++)
        {
            var row = dataTable.Rows[i];

            using (var command = connection.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.CommandText = deleteFunction.StoreFunctionName;

                // The direct SqlCommand path avoids reflection; any other command here is the
                // Microsoft.Data.SqlClient one admitted by the check above.
                var sqlCommand = command as System.Data.SqlClient.SqlCommand;

                if (sqlCommand != null)
                {
                    foreach (var scalarPropertyMapping in functionMapping.ScalarProperties)
                    {
                        sqlCommand.Parameters.AddWithValue(scalarPropertyMapping.ParameterName, row[scalarPropertyMapping.Name]);
                    }
                }
                else
                {
                    // Must run before the loop below, which invokes AddWithValueMethod and would
                    // throw on a null field.
                    ResolveAddWithValue(command);

                    foreach (var scalarPropertyMapping in functionMapping.ScalarProperties)
                    {
                        AddWithValueMethod.Invoke(command.Parameters, new object[] { scalarPropertyMapping.ParameterName, row[scalarPropertyMapping.Name] });
                    }
                }

                // Logging happens only when action callbacks are registered, so the common path
                // skips building log text.
                if (bulkOperation.HasActionCallbacks())
                {
                    bulkOperation.LogExecutingCommand(command);
                }

                command.ExecuteNonQuery();

                if (bulkOperation.HasActionCallbacks())
                {
                    bulkOperation.LogOpenedConnection(connection);
                }
            }
        }

        // The closing step is reached only after every row succeeds; it undoes the open performed
        // above and nothing else.
        if (closeConnection)
        {
            DbContextExtensions.CloseConnection(bulkOperation.Connection, context);
        }
    }

    #endregion

    #region INSERT

    /// <summary>
    /// Same lookup and binding as delete, but it also writes key values returned by the procedure
    /// back onto the objects in listObjects.
    /// </summary>
    internal static void ExecuteInsert<T>(GarbeNia.BulkOperation<T> bulkOperation, System.Data.Entity.DbContext context, System.Collections.Generic.List<object> listObjects, System.Type argumentClrType = null) where T : class
    {
        #region Check SQL CONNECTION

        if (!(bulkOperation.Connection is System.Data.SqlClient.SqlConnection))
        {
            if (bulkOperation.Connection == null ||
                !bulkOperation.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Exception("Function are only supported for SQL Server at this moment.");
            }
        }

        #endregion

        var connection = bulkOperation.Connection;

        var dataTable = context.ToDataTable(listObjects, argumentClrType, false, false);

        var functionName = "";

        var model = context.GetModel();
        var entityType = (Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType)null;
        var functionMapping = (Z.EntityFramework.Extensions.Core.Mapping.FunctionMapping)null;
        var insertFunction = (Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function)null;

        #region Find Function

        // The entity type is kept, not just its mapping, because its primary key properties are
        // needed after each call.
        entityType = model.ConceptualModel.EntityTypes.Find(x => x.Name == argumentClrType.Name);

        functionMapping = entityType.FunctionMapping.InsertFunction;

        functionName = functionMapping.FunctionName.Split('.')[1];

        insertFunction = model.StoreModel.Functions.Find(x => x.Name == functionName);

        #endregion

        var closeConnection = false;

        if (bulkOperation.Connection.State == System.Data.ConnectionState.Closed)
        {
            closeConnection = true;
            DbContextExtensions.OpenConnection(bulkOperation.Connection, context);
        }

        for (int i = 0; i < dataTable.Rows.Count; i++)
        {
            var row = dataTable.Rows[i];
            // Pairs row i with listObjects[i], so the DataTable rows must stay in the list's order
            // for keys to land on the right objects.
            var obj = listObjects[i];

            using (var command = connection.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.CommandText = insertFunction.StoreFunctionName;

                var sqlCommand = command as System.Data.SqlClient.SqlCommand;

                if (sqlCommand != null)
                {
                    foreach (var scalarPropertyMapping in functionMapping.ScalarProperties)
                    {
                        sqlCommand.Parameters.AddWithValue(scalarPropertyMapping.ParameterName, row[scalarPropertyMapping.Name]);
                    }
                }
                else
                {
                    ResolveAddWithValue(command);

                    foreach (var scalarPropertyMapping in functionMapping.ScalarProperties)
                    {
                        AddWithValueMethod.Invoke(command.Parameters, new object[] { scalarPropertyMapping.ParameterName, row[scalarPropertyMapping.Name] });
                    }
                }

                if (bulkOperation.HasActionCallbacks())
                {
                    bulkOperation.LogExecutingCommand(command);
                }
                // The procedure runs here through the fill, not through ExecuteNonQuery, so any
                // rows it selects are captured in ds.
                var ds = new System.Data.DataSet();
                var sqlDataAdapter = command as System.Data.SqlClient.SqlCommand;
                if (sqlDataAdapter != null)
                {
                    ds = ApplyUpdateExtensions.ToDataSet(sqlDataAdapter);
                }
                else
                {
                    // For the non-System.Data.SqlClient command, an adapter is built around a
                    // fresh BulkOperation wrapping the same connection, and it fills from the
                    // already parameterised command.
                    using (var da = DataAdapterFactory.CreateSqlAdapter(new GarbeNia.BulkOperation(connection), command))
                    {
                        da.Fill(ds);
                    }
                }

                if (bulkOperation.HasActionCallbacks())
                {
                    // Logs only the number of result tables, for example "1 tables", not their
                    // contents.
                    bulkOperation.LogExecutedCommand(command, ds.Tables.Count.ToString() + " tables");
                }

                // Only the first row of the first table is read; a procedure that returns nothing
                // leaves the object's keys unchanged.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataTable table = ds.Tables[0];
                    DataRow row1 = ds.Tables[0].Rows[0];
                    foreach (var property in entityType.Properties.Where(x => x.IsPrimaryKey))
                    {
                        // A key is copied only when the result has a column with exactly the
                        // conceptual property name.
                        if (table.Columns.Contains(property.Name))
                        {
                            // The CLR property is looked up by the conceptual name, so both names
                            // must agree for prop to be found.
                            var prop = obj.GetType().GetProperty(property.Name);
                            // Only int keys are written. Convert.ToInt32 accepts numeric results
                            // such as a decimal 42 and yields 42, while long or Guid keys are left
                            // untouched.
                            if (prop.PropertyType == typeof(int))
                            {
                                prop.SetValue(obj, Convert.ToInt32(row1[property.Name]), index: null);
                            }
                        }
                    }
                }
            }
        }

        if (closeConnection)
        {
            DbContextExtensions.CloseConnection(bulkOperation.Connection, context);
        }
    }

	#endregion

	#region UPDATE

	/// <summary>
	/// Mirrors delete step for step, using the UpdateFunction mapping and discarding any result the
	/// procedure returns.
	/// </summary>
	internal static void ExecuteUpdate<T>(GarbeNia.BulkOperation<T> bulkOperation, System.Data.Entity.DbContext context, System.Collections.Generic.List<object> listObjects, System.Type argumentClrType = null) where T : class
	{
		#region Check SQL CONNECTION

		if (!(bulkOperation.Connection is System.Data.SqlClient.SqlConnection))
		{
			if (bulkOperation.Connection == null ||
				!bulkOperation.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase))
			{
				throw new System.Exception("Function are only supported for SQL Server at this moment.");
			}
		}

		#endregion

		var connection = bulkOperation.Connection;

		var dataTable = context.ToDataTable(listObjects, argumentClrType, false, false);

		var functionName = "";

		var model = context.GetModel();
		var functionMapping = (Z.EntityFramework.Extensions.Core.Mapping.FunctionMapping)null;
		var updateFunction = (Z.EntityFramework.Extensions.Core.SchemaObjectModel.Function)null;

		#region Find Function

		functionMapping = model.ConceptualModel.EntityTypes.Find(x => x.Name == argumentClrType.Name).FunctionMapping.UpdateFunction;

		functionName = functionMapping.FunctionName.Split('.')[1];

		updateFunction = model.StoreModel.Functions.Find(x => x.Name == functionName);

		#endregion

		var closeConnection = false;

		if (bulkOperation.Connection.State == System.Data.ConnectionState.Closed)
		{
			closeConnection = true;
			DbContextExtensions.OpenConnection(bulkOperation.Connection, context);
		}

		// No key write-back happens here, so the DataTable rows are not paired with listObjects.
		for (int i = 0; i < dataTable.Rows.Count; i++)
		{
			var row = dataTable.Rows[i];

			using (var command = connection.CreateCommand())
			{
				command.CommandType = System.Data.CommandType.StoredProcedure;

				command.CommandText = updateFunction.StoreFunctionName;

				var sqlCommand = command as System.Data.SqlClient.SqlCommand;

				if (sqlCommand != null)
				{
					foreach (var scalarPropertyMapping in functionMapping.ScalarProperties)
					{
						sqlCommand.Parameters.AddWithValue(scalarPropertyMapping.ParameterName, row[scalarPropertyMapping.Name]);
					}
				}
				else
				{
					ResolveAddWithValue(command);

					foreach (var scalarPropertyMapping in functionMapping.ScalarProperties)
					{
						AddWithValueMethod.Invoke(command.Parameters, new object[] { scalarPropertyMapping.ParameterName, row[scalarPropertyMapping.Name] });
					}
				}

				if (bulkOperation.HasActionCallbacks())
				{
					bulkOperation.LogExecutingCommand(command);
				}
				command.ExecuteNonQuery();

				if (bulkOperation.HasActionCallbacks())
				{
					bulkOperation.LogOpenedConnection(connection);
				}
			}
		}

		if (closeConnection)
		{
			DbContextExtensions.CloseConnection(bulkOperation.Connection, context);
		}
	}
    #endregion

    /// <summary>
    /// Looks up a public instance AddWithValue(string, object) on the runtime type of
    /// command.Parameters. It does so only while the cached field is null, so later calls return
    /// immediately even if their collection type differs.
    /// </summary>
    public static void ResolveAddWithValue(System.Data.Common.DbCommand command)
    {
        if (AddWithValueMethod == null)
        {
            var sqlAddWithValueMethodInfo = command.Parameters.GetType().GetMethod("AddWithValue", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(string), typeof(object) }, null);

            // A collection type without that exact signature throws, rather than falling back to
            // creating parameters another way.
            if (sqlAddWithValueMethodInfo == null)
            {
                throw new System.Exception("Oops! The method 'AddWithValue' doesn't exists for the type " + command.Parameters.GetType().FullName + "." + GarbeNia.ExceptionMessage.PleaseReportTheIssue40());
            }

            AddWithValueMethod = sqlAddWithValueMethodInfo;
        }
    }
}
