/*
 * Runs the insert, update or delete stored procedures mapped in the Entity Framework model against
 * a SQL Server connection, one call per entity. Each of the three methods turns the entities into
 * a DataTable and finds the conceptual entity type by the simple name of `type`. It then finds the
 * store function by the last dotted part of the mapped function name. Each method opens the
 * connection only when it is closed and closes it at the end only in that case. Parameters are
 * bound from the row columns named by the mapping's scalar properties, and the insert path also
 * copies returned Int32 keys back onto the entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal class StoredProcedureExecutor
{
	/// <summary>
	/// Holds the reflected AddWithValue(string, object) method for the non-SqlCommand path.
	/// ResolveAddWithValue fills it from the first parameter collection that reaches that path, and
	/// every later call in the process reuses it.
	/// </summary>
	internal static MethodInfo AddWithValueMethod;

	internal static void DeleteThroughProcedure<T>(BulkOperation<T> _this, DbContext context, List<object> entities, Type type = null) where T : class
	{
		// Accepts System.Data.SqlClient connections by type and Microsoft.Data.SqlClient
		// connections by comparing the type's full name as a string. Any other connection,
		// including null, throws.
		if (_this.Connection is SqlConnection == false)
		{
			if (_this.Connection == null || _this.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase) == false)
			{
				throw new Exception("Function are only supported for SQL Server at this moment.");
			}
		}

		var connection = _this.Connection;

		#region DbContext

		// Produces one row per entity, and the scalar-property names below are used as this
		// table's column names.
		var dataTable = context.ToDataTable(entities, type);

		#endregion

		var wasClosed = false;

		#region DbContext
		var model = context.GetModel();
		// Matches on type.Name alone, so the lookup uses the simple class name without its
		// namespace.
		var function = model.ConceptualModel.EntityTypes.Find(x => x.Name == type.Name).FunctionMapping.DeleteFunction;
		// Takes the part after the last dot of the mapped function name, so namespaces that
		// contain dots are skipped.
		var functionName = function.FunctionName.Split('.').Last();
		// The matched store function supplies StoreFunctionName, which becomes the command text
		// for every row.
		var functionCSDL = model.StoreModel.Functions.Find(i => i.Name == functionName); 
		#endregion

		// Records whether this method opened the connection, so a connection the caller already
		// had open is left open afterwards.
		if(_this.Connection.State == ConnectionState.Closed)
		{
			wasClosed = true;
			DbContextExtensions.OpenConnection(_this.Connection, context);
		}

		// Creates and runs a separate command for each row, so n entities take n round trips.
		for (var i = 0; i < dataTable.Rows.Count; i++)
		{
			var row = dataTable.Rows[i];
			using (var command = connection.CreateCommand())
			{
				command.CommandType = CommandType.StoredProcedure;

				#region DbContext
				command.CommandText = functionCSDL.StoreFunctionName; 
				#endregion

				if (command is SqlCommand sqlCommand)
				{
					#region DbContext
					// Each scalar property binds one column to one procedure parameter. For
					// example, a property Id mapped to @Id adds @Id with the value of row["Id"].
					foreach (var item in function.ScalarProperties)
					{
						sqlCommand.Parameters.AddWithValue(item.ParameterName, row[item.Name]); 
					} 
					#endregion
				}
				else
				{
					// Command types other than SqlCommand, such as Microsoft.Data.SqlClient ones,
					// get AddWithValue through the cached reflected method instead of a typed
					// call.
					ResolveAddWithValue(command);
					#region DbContext
					foreach (var item in function.ScalarProperties)
					{
						AddWithValueMethod.Invoke(command.Parameters, new object[] { item.ParameterName, row[item.Name] });
					} 
					#endregion
				}

				if (_this.IsSqlTimingEnabled())
				{
					_this.LogExecutingCommand(command);
				}

				// Delete expects no result set, so only the command's side effect is used.
				command.ExecuteNonQuery();

				if (_this.IsSqlTimingEnabled())
				{
					_this.LogOpenedConnection(connection);
				}
			}
		}

		if(wasClosed)
		{
			// Closes only a connection this method opened at the start.
			DbContextExtensions.CloseOwnedConnection(_this.Connection, context);
		}
	}

	internal static void InsertThroughProcedure<T>(BulkOperation<T> _this, DbContext context, List<object> entities, Type type = null) where T : class
	{
		if (_this.Connection is SqlConnection == false)
		{
			if (_this.Connection == null || _this.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase) == false)
			{
				throw new Exception("Function are only supported for SQL Server at this moment.");
			}
		}

		var connection = _this.Connection;

		#region DbContext

		var dataTable = context.ToDataTable(entities, type);

		#endregion

		var wasClosed = false;

		#region DbContext
		var model = context.GetModel();
		var entityType = model.ConceptualModel.EntityTypes.Find(x => x.Name == type.Name);
        var function = entityType.FunctionMapping.InsertFunction;
		var functionName = function.FunctionName.Split('.').Last();
		var functionCSDL = model.StoreModel.Functions.Find(i => i.Name == functionName); 
		#endregion

		if(_this.Connection.State == ConnectionState.Closed)
		{
			wasClosed = true;
			DbContextExtensions.OpenConnection(_this.Connection, context);
		}

		for (var i = 0; i < dataTable.Rows.Count; i++)
		{
			var row = dataTable.Rows[i];
			// Pairs row i with entities[i], which relies on ToDataTable keeping the entities'
			// order.
			var entity = entities[i];
			using (var command = connection.CreateCommand())
			{
				command.CommandType = CommandType.StoredProcedure;

				#region DbContext
				command.CommandText = functionCSDL.StoreFunctionName;
				#endregion

				if (command is SqlCommand sqlCommand)
				{
					#region DbContext
					foreach (var item in function.ScalarProperties)
					{
						sqlCommand.Parameters.AddWithValue(item.ParameterName, row[item.Name]);
					} 
					#endregion
				}
				else
				{
					ResolveAddWithValue(command);	
					#region DbContext
					foreach (var item in function.ScalarProperties)
					{
						 AddWithValueMethod.Invoke(command.Parameters, new object[] { item.ParameterName, row[item.Name] });
					} 
					#endregion
				}

				if (_this.IsSqlTimingEnabled())
				{
					_this.LogExecutingCommand(command);
				}

				// Unlike delete and update, insert reads result sets so that the procedure can
				// return generated key values.
				var dataSet = new DataSet();
				if (command is SqlCommand _sqlCommand)
				{
					// System.Data.SqlClient commands are filled through the extension helper,
					// while other providers get an adapter built around the same connection.
					dataSet = CommandExtensions.FillDataSet(_sqlCommand);
				}
				else
				{
					using (var adapter = DataAdapterFactory.CreateSqlAdapterFromCommand(new BulkOperation(connection), command))
					{
						adapter.Fill(dataSet);
					}
				}

				if (_this.IsSqlTimingEnabled())
				{
					_this.LogExecutedCommand(command, dataSet.Tables.Count + " tables");
				}

				// Reads only the first row of the first table. With no result set or an empty
				// table, the entity's key values stay as they were.
				if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
				{
					var table = dataSet.Tables[0];
					var returnedRow = dataSet.Tables[0].Rows[0];

					#region DbContext
					// For each primary-key property that appears as a returned column, the value
					// is written back only when the CLR property is Int32. For example, a returned
					// Id of 42 sets entity.Id to 42, while a long or Guid key is left unchanged.
					foreach (var autoKeyProperty in entityType.Properties.Where(x => x.IsPrimaryKey))
					{
                        if (table.Columns.Contains(autoKeyProperty.Name))
						{
							var propertyInfo = entity.GetType().GetProperty(autoKeyProperty.Name);
							if(propertyInfo.PropertyType == typeof(Int32))
							{
								propertyInfo.SetValue(entity, Convert.ToInt32(returnedRow[autoKeyProperty.Name]), null);
							}
						} 
					} 
					#endregion
				}
			}
		}

		if(wasClosed)
		{
			DbContextExtensions.CloseOwnedConnection(_this.Connection, context);
		}
	}
	
	/// <summary>
	/// Resolves the reflected method only while the cache is null, so the first collection type
	/// seen decides which method all later invocations use.
	/// </summary>
	public static void ResolveAddWithValue(DbCommand command)
	{
		if (AddWithValueMethod == null)
		{
			var methodInfo = command.Parameters.GetType().GetMethod("AddWithValue", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(object) }, null);
			
			// Throws when the collection type has no public instance AddWithValue taking (string,
			// object).
			if (methodInfo == null)
			{
				throw new Exception("Oops! The method 'AddWithValue' doesn't exists for the type " + command.Parameters.GetType().FullName + "." + ExceptionMessage.PleaseReportTheIssue40());
			}

			AddWithValueMethod = methodInfo;
		}
	}

	internal static void UpdateThroughProcedure<T>(BulkOperation<T> _this, DbContext context, List<object> entities, Type type = null) where T : class
	{
		if (_this.Connection is SqlConnection == false)
		{
			if (_this.Connection == null || _this.Connection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase) == false)
			{
				throw new Exception("Function are only supported for SQL Server at this moment.");
			}
		}

		var connection = _this.Connection;

		#region DbContext

		var dataTable = context.ToDataTable(entities, type);

		#endregion

		var wasClosed = false;

		#region DbContext
		var model = context.GetModel();
		var entityType = model.ConceptualModel.EntityTypes.Find(x => x.Name == type.Name);
        // Uses the update mapping and otherwise follows the same steps as DeleteThroughProcedure,
        // running each command without reading a result.
        var function = entityType.FunctionMapping.UpdateFunction;
		var functionName = function.FunctionName.Split('.').Last();
		var functionCSDL = model.StoreModel.Functions.Find(i => i.Name == functionName); 
		#endregion

		if(_this.Connection.State == ConnectionState.Closed)
		{
			wasClosed = true;
			DbContextExtensions.OpenConnection(_this.Connection, context);
		}

		for (var i = 0; i < dataTable.Rows.Count; i++)
		{
			var row = dataTable.Rows[i];
			using (var command = connection.CreateCommand())
			{
				command.CommandType = CommandType.StoredProcedure;

				#region DbContext
				command.CommandText = functionCSDL.StoreFunctionName; 
				#endregion

				if (command is SqlCommand sqlCommand)
				{
					#region DbContext
					foreach (var item in function.ScalarProperties)
					{
						sqlCommand.Parameters.AddWithValue(item.ParameterName, row[item.Name]);
					} 
					#endregion
				}
				else
				{
					ResolveAddWithValue(command);
					#region DbContext
					foreach (var item in function.ScalarProperties)
					{
						 // Binds each parameter through the cached method, which
						 // ResolveAddWithValue just set if it was still empty.
						 AddWithValueMethod.Invoke(command.Parameters, new object[] { item.ParameterName, row[item.Name] });
					} 
					#endregion
				}

				if (_this.IsSqlTimingEnabled())
				{
					_this.LogExecutingCommand(command);
				}

				command.ExecuteNonQuery();

				if (_this.IsSqlTimingEnabled())
				{
					_this.LogOpenedConnection(connection);
				}
			}
		}

		if(wasClosed)
		{
			// Closes the connection only when this method opened it, matching the wasClosed flag
			// set before the loop.
			DbContextExtensions.CloseOwnedConnection(_this.Connection, context);
		}
	}
}
