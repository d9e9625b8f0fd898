/*
 * Carries out bulk delete, insert, update and merge by working row by row on a table object that
 * the connection returns from GetTable; it calls that table's methods by reflection and dynamic
 * binding and uses each DbCommand only for its transaction. Each After hook passes the batch to
 * one row loop. Each loop advances BatchIterator, looks up existing entities by primary key
 * through GetAllByPrimaryKeys, and calls the table's Delete, Insert or Update method. Values going
 * to the table pass through ConvertValue, and output-mapped values coming back pass through
 * ConvertValueReverse into Iterator. Row counts and audit entries are produced only when
 * UseRowsAffected is set, and entries reach AuditBag only when UseAudit is also set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Each of its four After overrides hands the batch to one of the row loops below, and
/// CreateConnectionScope supplies the connection scope the base processor works in.
/// </summary>
internal class EntityBulkProvider : BulkOperationProcessor
{
	/// <summary>
	/// Reaches the converter through two reflected fields, container on the connection and
	/// converter on that container. If the converter has no ConvertClrObjectReverse method, the
	/// value comes back unchanged.
	/// </summary>
	public static object ConvertValueReverse(BulkOperationContext action, object value, Type type)
	{
		DbConnection connection = action.BulkOperation.Connection;
		
		object container = connection.GetType().GetField("container", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(connection);
		object converter = container.GetType().GetField("converter", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(container);
		
		MethodInfo mi = converter.GetType().GetMethod("ConvertClrObjectReverse");
		
		if (mi != null)
		{
			return mi.Invoke(converter, new object[]{value, type});
		}
		
		return value;
	}
	
	/// <summary>
	/// Follows the same container and converter path as ConvertValueReverse, but here
	/// ConvertClrObject must exist: if GetMethod returns null, the Invoke call throws a
	/// NullReferenceException.
	/// </summary>
	public static object ConvertValue(BulkOperationContext action, object value, Type type)
	{
		DbConnection connection = action.BulkOperation.Connection;
		
		object container = connection.GetType().GetField("container", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(connection);
		object converter = container.GetType().GetField("converter", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(container);
		
		return converter.GetType().GetMethod("ConvertClrObject").Invoke(converter, new object[]{value, type});
	}
	
	/// <summary>
	/// Found once per type load and left open; GetAllByPrimaryKeys closes it over the entity type
	/// with MakeGenericMethod on each call.
	/// </summary>
	public static MethodInfo WhereMethod = Enumerable.First(typeof(Queryable).GetMethods(), x => x.Name == "Where" && x.GetParameters().Length == 2);
	
	/// <summary>
	/// Builds, compiles and runs a query that returns every entity whose primary key properties
	/// equal the current BatchIterator row's key values. The result is copied into a List, so
	/// callers can read Count and change the entities while looping.
	/// </summary>
	public static List<object> GetAllByPrimaryKeys(BulkOperationContext action, object effortTable, Type genericType, object transaction)
	{
		BulkOperation BulkOperation = action.BulkOperation;
		
		Expression whereEqual = null;
		
		var methodInfo = WhereMethod.MakeGenericMethod(genericType);
		var executeMethod = effortTable.GetType().GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		
		// The parameter is typed object so that the compiled delegate is always Func<object,
		// object>, whatever the entity type. The cast below succeeds only if effortTable
		// implements IQueryable of that type.
		var parameter = Expression.Parameter(typeof(object));
		whereEqual = Expression.Convert(parameter, typeof(IQueryable<>).MakeGenericType(genericType));
		
		// Each key adds one more Where call, so all keys must match. For example, keys Id=5 and
		// Code="A" give table.Where(x => x.Id == 5).Where(x => x.Code == "A"). With no primary key
		// mappings, no Where is added and the whole table is returned.
		foreach (var column in BulkOperation.Context.PrimaryKeyMappings)
		{
			object primaryKeyValue = action.BatchIterator.GetValue(column.Accessor);
			
			var parameterEntity = Expression.Parameter(genericType, "x");
			var property = Expression.PropertyOrField(parameterEntity, column.DestinationName);
			// The constant takes the property's type, so Expression.Constant throws when the key
			// value can't be assigned to it, such as a boxed long for an int property.
			var constant = Expression.Constant(primaryKeyValue, property.Type);
			var equal = Expression.Lambda(Expression.Equal(property, constant), parameterEntity);
			
			whereEqual = Expression.Call(null, methodInfo, whereEqual, equal);
		}
		
		// The expression is compiled again on every call, which means once for each row of the
		// batch.
		var innerQuery = (IQueryable)Expression.Lambda<Func<object, object>>(whereEqual, parameter).Compile()(effortTable);

		// The table's own Execute method runs the query with the transaction, and the result is
		// cast to object and materialized.
		return Enumerable.ToList<object>(Enumerable.Cast<object>((IEnumerable)executeMethod.Invoke(effortTable, new object[] { innerQuery, transaction })));
	}
	
	public void OnBulkOperationStart(BulkOperation bulkOperation)
	{
		
	}
	
	public void DelayBetweenBatches2(BulkOperationContext context, BulkOperation bulkOperation)
	{
		// Blocks the calling thread for BatchDelayInterval between batches.
		System.Threading.Thread.Sleep(bulkOperation.BatchDelayInterval);
	}
	
	/// <summary>
	/// Turns the rows of an output DataTable into audit entries. The $action column gives the kind
	/// of change; old and new column values are read from columns named with the _zzzdeleted and
	/// _zzzinserted suffixes.
	/// </summary>
	public void BuildAuditEntries(BulkOperation bulkOperation, DataTable outputTable)
	{
		foreach (DataRow rowOutput in outputTable.Rows)
		{
			AuditEntry auditEntry = null;
			
			// An INSERT entry takes its new values from InsertColumns.
			if (rowOutput["$action"].ToString() == "INSERT")
			{
				auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert };
				auditEntry.Values = new List<AuditEntryItem>();
				foreach(ColumnMapping2 column in bulkOperation.Context.InsertColumns)
				{
					object inserted = rowOutput[column.DestinationName + "_zzzinserted"];
					auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = inserted });
				}
			}
			else if (rowOutput["$action"].ToString() == "UPDATE")
			{
				auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update };
				auditEntry.Values = new List<AuditEntryItem>();
				foreach(ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
				{
					object deleted = rowOutput[column.DestinationName + "_zzzdeleted"];
					object inserted = rowOutput[column.DestinationName + "_zzzinserted"];
					auditEntry.Values.Add(new AuditEntryItem{ ColumnName = column.DestinationName, OldValue = deleted, NewValue = inserted});
				}
			}
			else if (rowOutput["$action"].ToString() == "DELETE")
			{
				auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete };
				auditEntry.Values = new List<AuditEntryItem>();
				// A DELETE entry uses UpdateColumns and records only OldValue, taken from the
				// _zzzdeleted columns.
				foreach(ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
				{
					object deleted = rowOutput[column.DestinationName + "_zzzdeleted"];
					auditEntry.Values.Add(new AuditEntryItem{ ColumnName = column.DestinationName, OldValue = deleted});
				}
			}
			
			// A row whose $action is not INSERT, UPDATE or DELETE leaves auditEntry null, and that
			// null is still added to AuditBag.
			bulkOperation.AuditBag.Add(auditEntry);
		}
	}
	
	public override DisposableConnection CreateConnectionScope(BulkOperationContext action)
	{
		// The scope wraps the bulk operation in a LazyConnectionInitializer.
		return new LazyConnectionInitializer(action.BulkOperation);
	}

	/// <summary>
	/// Deletes every stored entity that matches each batch row's primary key. Old values for the
	/// audit entry are read before each Delete call.
	/// </summary>
	protected internal void DeleteEntities(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		BulkOperation bulkOperation = ContextForEntity.BulkOperation;
		dynamic connection = bulkOperation.Connection;
		dynamic tableType = ContextForEntity.BulkOperation.Context.Table.Tag;
		dynamic tableDB = connection.GetTable(tableType);

		Type entityType = ((object)tableDB).GetType().GetGenericArguments()[0];
		
		// Single throws unless exactly one two-parameter Delete overload takes the entity type as
		// its first parameter.
		MethodInfo method = ((object)tableDB).GetType().GetMethods().Single(mi => mi.Name == "Delete" && mi.GetParameters().Length == 2 && mi.GetParameters()[0].ParameterType == entityType);
		
		object transaction = null;
		
		// The transaction starts as the command's own DbTransaction and is replaced by the value
		// of its public InternalTransaction property when that property exists. With no
		// transaction on the command, null is passed.
		if (cmd.Transaction != null)
		{
			transaction = cmd.Transaction;
			PropertyInfo propertyInfo = cmd.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
			if (propertyInfo != null)
			{
				transaction = propertyInfo.GetValue(cmd.Transaction, null);
			}
		}
		
		// The range is inclusive: it runs from RowCount to BatchOffset, and each pass moves
		// BatchIterator one row forward. Changing the bounds or the MoveNext order puts rows
		// out of step with their keys.
		for (int counter = ContextForEntity.RowCount; counter <= ContextForEntity.BatchOffset; counter++)
		{
			ContextForEntity.BatchIterator.MoveNext();
			
			// A key that matches nothing deletes nothing and adds nothing to the counts.
			dynamic effortEntity = GetAllByPrimaryKeys(ContextForEntity, tableDB, entityType, transaction);
			if (effortEntity.Count > 0)
			{
				foreach (dynamic element in effortEntity)
				{
					if (bulkOperation.UseRowsAffected)
					{
						bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
						bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);
						
						// The entry is added to AuditBag before its values are filled. The bag
						// holds this same object, so the values added below appear there.
						AuditEntry auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete };
						auditEntry.Values = new List<AuditEntryItem>();
						if (bulkOperation.UseAudit)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}
						
						foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
						{
							dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName);
							object value = primitiveProperty.GetValue(element, null);
							
							auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = value});
						}
					}
					
					// The entity is deleted only after its audit values have been read.
					method.Invoke(tableDB, new object[] { element, transaction });
				}
			}
		}
	}

	/// <summary>
	/// Builds one new entity for each batch row from the mapped values and inserts it.
	/// Output-mapped properties of the new entity are then copied back into Iterator.
	/// </summary>
	protected internal void InsertEntities(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		BulkOperation bulkOperation = ContextForEntity.BulkOperation;
		dynamic connection = bulkOperation.Connection;
		dynamic tableType = ContextForEntity.BulkOperation.Context.Table.Tag;
		dynamic tableDB = connection.GetTable(tableType);
		
		// Only the name and the parameter count are matched here. Single throws if the table has
		// no two-parameter Insert or more than one.
		MethodInfo method = ((object)tableDB).GetType().GetMethods().Single(mi => mi.Name == "Insert" && mi.GetParameters().Length == 2);
		
		// The initializer comes from the table's Tag and receives one value for each column, in
		// Table.Columns order.
		Func<object[], object> initializer = (Func<object[], object>)tableType.EntityInitializer;
		
		Table tableInformation = ContextForEntity.BulkOperation.Context.Table;
		
		object transaction = null;
		
		// Here the transaction stays null unless the command's transaction has a public
		// InternalTransaction property.
		if (cmd.Transaction != null)
		{
			PropertyInfo propertyInfo = cmd.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
			if (propertyInfo != null)
			{
				transaction = propertyInfo.GetValue(cmd.Transaction, null);
			}
		}
		
		// The range is the same inclusive one used for delete. For example, RowCount 0 and
		// BatchOffset 2 give three passes and three MoveNext calls.
		for (int counter = ContextForEntity.RowCount; counter <= ContextForEntity.BatchOffset; counter++)
		{
			ContextForEntity.BatchIterator.MoveNext();
			
			// Any slot left unset stays null. This happens to every column that has no mapping and
			// is not an identity column.
			object[] arrayValues = new object[tableInformation.Columns.Count];
			
			for (int counterColumn = 0; counterColumn < tableInformation.Columns.Count; counterColumn++)
			{
				Column column = tableInformation.Columns[counterColumn];
				// SingleOrDefault throws if two mappings share the same destination name.
				ColumnMapping2 infoEntityColumn = bulkOperation.Context.Mappings.SingleOrDefault(x => x.DestinationName == column.Name);
				
				if (infoEntityColumn != null)
				{
					object value = ContextForEntity.BatchIterator.GetValue(infoEntityColumn.Accessor);
					value = ConvertValue(ContextForEntity, value, column.ClrType);
					if (value != null)
					{
						// Enums are reduced to their underlying type. For example, a value of an
						// enum backed by byte becomes a boxed byte.
						if (value.GetType().IsEnum)
						{
							Type underlyingType = value.GetType().GetEnumUnderlyingType();
							value = Convert.ChangeType(value, underlyingType);
						}
					}
					arrayValues[counterColumn] = value;
				}
				else
				{
					// An unmapped identity column gets a zero boxed as its own integer type. A
					// boxed int can't be unboxed as a long, so the box has to match the type the
					// initializer expects. Other types, or an unknown ClrType, get an int 0.
					if (column.IsIdentity)
					{
						if (column.ClrType != null)
						{
							if (column.ClrType == typeof(Int32))
							{
								arrayValues[counterColumn] = 0;
							}
							else if (column.ClrType == typeof(UInt32))
							{
								arrayValues[counterColumn] = 0u;
							}
							else if (column.ClrType == typeof(Int64))
							{
								arrayValues[counterColumn] = 0L;
							}
							else if (column.ClrType == typeof(UInt64))
							{
								arrayValues[counterColumn] = 0ul;
							}
							else if (column.ClrType == typeof(Int16))
							{
								arrayValues[counterColumn] = (short)0;
							}
							else if (column.ClrType == typeof(UInt16))
							{
								arrayValues[counterColumn] = (ushort)0;
							}
							else
							{
								arrayValues[counterColumn] = 0;
							}
						}
						else
						{
							arrayValues[counterColumn] = 0;
						}
					}
				}
			}
			
			object result = initializer(arrayValues);
			// The entity is inserted with the unwrapped transaction. Afterward it holds whatever
			// values the table assigned during the insert.
			method.Invoke(tableDB, new object[] { result, transaction });
			
			// The audit NewValues are read back from the inserted entity for UpdateColumns, not
			// for InsertColumns.
			if (bulkOperation.UseRowsAffected)
			{
				bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
				bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
				
				AuditEntry auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert };
				auditEntry.Values = new List<AuditEntryItem>();
				if (bulkOperation.UseAudit)
				{
					bulkOperation.AuditBag.Add(auditEntry);
				}
				
				foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
				{
					object value = result.GetType().GetProperty(column.DestinationName).GetValue(result, null);

					auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = value });
				}
			}

			// Each output-mapped property is read from the inserted entity, converted back with
			// ConvertValueReverse, and written into Iterator (not BatchIterator) through the
			// mapping's accessor.
			if (bulkOperation.Context.OutputMappings.Count > 0)
			{
				foreach(ColumnMapping2 column in bulkOperation.Context.OutputMappings)
				{
					PropertyInfo valueProperty = result.GetType().GetProperty(column.DestinationName);
					object value = ConvertValueReverse(ContextForEntity, valueProperty.GetValue(result, null), column.DestinationColumn.ClrType);
					ContextForEntity.Iterator.SetValue(column.Accessor, value);
				}
			}
		}
	}
	
	/// <summary>
	/// Merge loop. Batch rows that match existing entities by key update those entities in place.
	/// Rows that match nothing are inserted through the same array-and-initializer path as
	/// InsertEntities and counted as Inserted.
	/// </summary>
	protected internal void UpdateEntities(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		BulkOperation bulkOperation = ContextForEntity.BulkOperation;
		dynamic connection = bulkOperation.Connection;
		dynamic tableType = ContextForEntity.BulkOperation.Context.Table.Tag;
		dynamic tableDB = connection.GetTable(tableType);
		
		Type entityType = ((object)tableDB).GetType().GetGenericArguments()[0];
		
		Func<object[], object> initializer = (Func<object[], object>)tableType.EntityInitializer;
		
		Table tableInformation = ContextForEntity.BulkOperation.Context.Table;
		
		// Single throws unless exactly one two-parameter Update overload takes the entity type
		// first.
		MethodInfo method = ((object)tableDB).GetType().GetMethods().Single(mi => mi.Name == "Update" && mi.GetParameters().Length == 2 && mi.GetParameters()[0].ParameterType == entityType);
		
		// Insert is looked up here as well, for the rows that have no match.
		MethodInfo insertMethod = ((object)tableDB).GetType().GetMethods().Single(mi => mi.Name == "Insert" && mi.GetParameters().Length == 2);
		
		object transaction = null;
		
		if (cmd.Transaction != null)
		{
			PropertyInfo propertyInfo = cmd.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
			if (propertyInfo != null)
			{
				transaction = propertyInfo.GetValue(cmd.Transaction, null);
			}
		}
		
		for (int counter = ContextForEntity.RowCount; counter <= ContextForEntity.BatchOffset; counter++)
		{
			ContextForEntity.BatchIterator.MoveNext();
			
			dynamic effortEntity = GetAllByPrimaryKeys(ContextForEntity, tableDB, entityType, transaction);

			if (effortEntity.Count > 0)
			{
				foreach (dynamic element in effortEntity)
				{
					AuditEntry auditEntry = null;
					
					if (bulkOperation.UseRowsAffected)
					{
						bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
						bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
						
						// The old values are taken before the loop below overwrites the
						// properties.
						auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update };
						auditEntry.Values = new List<AuditEntryItem>();
						if (bulkOperation.UseAudit)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}

						foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
						{
							dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName);
							object value = primitiveProperty.GetValue(element, null);

							auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = value});
						}
					}

					// New values come from the current batch row and are converted the same way as
					// for insert. Non-public binding lets non-public properties be written too.
					foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
					{
						object value = ContextForEntity.BatchIterator.GetValue(column.Accessor);
						value = ConvertValue(ContextForEntity, value, column.DestinationColumn.ClrType);
						if (value != null)
						{
							if (value.GetType().IsEnum)
							{
								Type underlyingType = value.GetType().GetEnumUnderlyingType();
								value = Convert.ChangeType(value, underlyingType);
							}
						}
						dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						
						primitiveProperty.SetValue(element, value, null);
					}

					method.Invoke(tableDB, new object[] { element, transaction });

					// NewValue is filled by index, so this relies on Values having been added
					// above in UpdateColumns order. Both loops check the same flag, so auditEntry
					// is never null here.
					if (bulkOperation.UseRowsAffected)
					{
						for (int indexColumn = 0; indexColumn < bulkOperation.Context.UpdateColumns.Count; indexColumn++)
						{
							ColumnMapping2 column = bulkOperation.Context.UpdateColumns[indexColumn];
							dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName);
							object value = primitiveProperty.GetValue(element, null);

							auditEntry.Values[indexColumn].NewValue = value;
						}
					}

					// Output values are read from the entity after Update and written back into
					// Iterator.
					if (bulkOperation.Context.OutputMappings.Count > 0)
					{
						foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
						{
							dynamic valueProperty = element.GetType().GetProperty(column.DestinationName);
							dynamic value = ConvertValueReverse(ContextForEntity, valueProperty.GetValue(element, null), column.DestinationColumn.ClrType);
							ContextForEntity.Iterator.SetValue(column.Accessor, value);
						}
					}
				}
			}
			else
			{
				// When no entity matches, the row is inserted exactly as in InsertEntities.
				object[] arrayValues = new object[tableInformation.Columns.Count];
			
				for (int counterColumn = 0; counterColumn < tableInformation.Columns.Count; counterColumn++)
				{
					Column column = tableInformation.Columns[counterColumn];
					ColumnMapping2 infoEntityColumn = bulkOperation.Context.Mappings.SingleOrDefault(x => x.DestinationName == column.Name);
					
					if (infoEntityColumn != null)
					{
						object value = ContextForEntity.BatchIterator.GetValue(infoEntityColumn.Accessor);
						value = ConvertValue(ContextForEntity, value, column.ClrType);
						if (value != null)
						{
							if (value.GetType().IsEnum)
							{
								Type underlyingType = value.GetType().GetEnumUnderlyingType();
								value = Convert.ChangeType(value, underlyingType);
							}
						}
						arrayValues[counterColumn] = value;
					}
					else
					{
						if (column.IsIdentity)
						{
							if (column.ClrType != null)
							{
								if (column.ClrType == typeof(Int32))
								{
									arrayValues[counterColumn] = 0;
								}
								else if (column.ClrType == typeof(UInt32))
								{
									arrayValues[counterColumn] = 0u;
								}
								else if (column.ClrType == typeof(Int64))
								{
									arrayValues[counterColumn] = 0L;
								}
								else if (column.ClrType == typeof(UInt64))
								{
									arrayValues[counterColumn] = 0ul;
								}
								else if (column.ClrType == typeof(Int16))
								{
									arrayValues[counterColumn] = (short)0;
								}
								else if (column.ClrType == typeof(UInt16))
								{
									arrayValues[counterColumn] = (ushort)0;
								}
								else
								{
									arrayValues[counterColumn] = 0;
								}
							}
							else
							{
								arrayValues[counterColumn] = 0;
							}
						}
					}
				}
				
				object result = initializer(arrayValues);
				insertMethod.Invoke(tableDB, new object[] { result, transaction });

				if (bulkOperation.UseRowsAffected)
				{
					bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
					bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
					
					AuditEntry auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert };
					auditEntry.Values = new List<AuditEntryItem>();
					if (bulkOperation.UseAudit)
					{
						bulkOperation.AuditBag.Add(auditEntry);
					}
					
					foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
					{
						object value = result.GetType().GetProperty(column.DestinationName).GetValue(result, null);

						auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = value });
					}
				}

				if (bulkOperation.Context.OutputMappings.Count > 0)
				{
					foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
					{
						PropertyInfo valueProperty = result.GetType().GetProperty(column.DestinationName);
						object value = ConvertValueReverse(ContextForEntity, valueProperty.GetValue(result, null), column.DestinationColumn.ClrType);
						ContextForEntity.Iterator.SetValue(column.Accessor, value);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Updates the entities that match each batch row's key in the same way as the matched branch
	/// of UpdateEntities. A row that matches nothing is skipped, and nothing is inserted.
	/// </summary>
	protected internal void UpdateEntitiesByType(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		BulkOperation bulkOperation = ContextForEntity.BulkOperation;
		dynamic connection = bulkOperation.Connection;
		dynamic tableType = ContextForEntity.BulkOperation.Context.Table.Tag;
		dynamic tableDB = connection.GetTable(tableType);
		
		Type entityType = ((object)tableDB).GetType().GetGenericArguments()[0];
		
		MethodInfo method = ((object)tableDB).GetType().GetMethods().Single(mi => mi.Name == "Update" && mi.GetParameters().Length == 2 && mi.GetParameters()[0].ParameterType == entityType);
		
		object transaction = null;
		
		if (cmd.Transaction != null)
		{
			PropertyInfo propertyInfo = cmd.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
			if (propertyInfo != null)
			{
				transaction = propertyInfo.GetValue(cmd.Transaction, null);
			}
		}
		
		for (int counter = ContextForEntity.RowCount; counter <= ContextForEntity.BatchOffset; counter++)
		{
			ContextForEntity.BatchIterator.MoveNext();
			
			dynamic effortEntity = GetAllByPrimaryKeys(ContextForEntity, tableDB, entityType, transaction);

			// Without a match there is no else branch, so the row adds nothing to the counts or
			// the audit.
			if (effortEntity.Count > 0)
			{
				foreach (dynamic element in effortEntity)
				{
					AuditEntry auditEntry = null;
					
					if (bulkOperation.UseRowsAffected)
					{
						bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
						bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
						
						auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update };
						auditEntry.Values = new List<AuditEntryItem>();
						if (bulkOperation.UseAudit)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}

						foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
						{
							dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName);
							object value = primitiveProperty.GetValue(element, null);

							auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = value});
						}
					}

					foreach (ColumnMapping2 column in bulkOperation.Context.UpdateColumns)
					{
						object value = ContextForEntity.BatchIterator.GetValue(column.Accessor);
						value = ConvertValue(ContextForEntity, value, column.DestinationColumn.ClrType);
						if (value != null)
						{
							if (value.GetType().IsEnum)
							{
								Type underlyingType = value.GetType().GetEnumUnderlyingType();
								value = Convert.ChangeType(value, underlyingType);
							}
						}
						dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						
						primitiveProperty.SetValue(element, value, null);
					}

					method.Invoke(tableDB, new object[] { element, transaction });

					if (bulkOperation.UseRowsAffected)
					{
						for (int indexColumn = 0; indexColumn < bulkOperation.Context.UpdateColumns.Count; indexColumn++)
						{
							ColumnMapping2 column = bulkOperation.Context.UpdateColumns[indexColumn];
							dynamic primitiveProperty = element.GetType().GetProperty(column.DestinationName);
							object value = primitiveProperty.GetValue(element, null);

							// Values are filled by index in UpdateColumns order, matching the
							// order in which the old-value loop added them.
							auditEntry.Values[indexColumn].NewValue = value;
						}
					}

					if (bulkOperation.Context.OutputMappings.Count > 0)
					{
						foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
						{
							dynamic valueProperty = element.GetType().GetProperty(column.DestinationName);
							dynamic value = ConvertValueReverse(ContextForEntity, valueProperty.GetValue(element, null), column.DestinationColumn.ClrType);
							ContextForEntity.Iterator.SetValue(column.Accessor, value);
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// It goes through Table.Indexes and returns the
	/// first one whose column names include every primary key column. It throws if that match is
	/// not unique or if none matches.
	/// </summary>
	protected internal SchemaFilter FindUniqueIndex(BulkOperationContext ContextForEntity)
	{
		// With no primary key mappings, containsAllKeys stays true, so the first index is returned
		// or rejected.
		foreach (SchemaFilter index in ContextForEntity.BulkOperation.Context.Table.Indexes)
		{
			bool containsAllKeys = true;
			
			foreach (ColumnMapping2 column in ContextForEntity.BulkOperation.Context.PrimaryKeyMappings)
			{
				// The flag is reassigned for each key and the loop stops at the first missing key,
				// so it ends true only when every key column is found.
				containsAllKeys = index.ColumnNames.Contains(column.DestinationName);
				if (!containsAllKeys)
				{
					break;
				}
			}
			
			if (containsAllKeys)
			{
				// The first index that covers all keys decides the result; when it isn't unique,
				// no later index is tried.
				if (!index.IsUnique)
				{
					throw new Exception("Only unique index are supported at this moment.");
				}
				return index;
			}
		}
		
		throw new Exception("No index found for the primary keys.");
	}
	
	/// <summary>
	/// Copies values from the output rows into Iterator. ZZZ_Index gives the target row; for
	/// example, a row with ZZZ_Index 3 and an output mapping Id writes Id_zzzinserted into row 3.
	/// </summary>
	internal void ApplyInsertedValues(BulkOperationContext ContextForEntity, DataTable outputTable)
	{
		BulkOperation bulkOperation = ContextForEntity.BulkOperation;
		
		foreach (DataRow rowOutput in outputTable.Rows)
		{
			int index = Convert.ToInt32(rowOutput["ZZZ_Index"]);
			
			foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
			{
				object inserted = rowOutput[column.DestinationName + "_zzzinserted"];
				ContextForEntity.Iterator.SetValue(index, column.Accessor, inserted);
			}
		}
	}
	
	/// <summary>
	/// Delete batches are handled by DeleteEntities; the command is used only for its transaction.
	/// </summary>
	public override void AfterDelete(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		DeleteEntities(ContextForEntity, cmd);
	}
	
	/// <summary>
	/// Insert batches go through InsertEntities.
	/// </summary>
	public override void AfterInsert(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		InsertEntities(ContextForEntity, cmd);
	}
	
	/// <summary>
	/// Merge uses UpdateEntities, which updates matching rows and inserts the others.
	/// </summary>
	public override void AfterMerge(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		UpdateEntities(ContextForEntity, cmd);
	}
	
	/// <summary>
	/// Update uses UpdateEntitiesByType, which leaves rows without a match untouched.
	/// </summary>
	public override void AfterUpdate(BulkOperationContext ContextForEntity, DbCommand cmd)
	{
		UpdateEntitiesByType(ContextForEntity, cmd);
	}
}
