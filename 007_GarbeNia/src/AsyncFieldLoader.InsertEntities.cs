using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
	public void InsertEntities(System.Collections.Generic.List<BulkCommand> commands, object entities, System.Collections.Generic.Dictionary<int, object> generatedValues)
	{
		var outputColumns = new System.Collections.Generic.Dictionary<string, int>();
		var keyColumns = new System.Collections.Generic.Dictionary<string, int>();
		var convertedColumns = new System.Collections.Generic.Dictionary<string, Type>();
		var firstCommand = commands[0];
		var table = new System.Data.DataTable();
		for (var columnIndex = 0; (columnIndex < firstCommand.Properties.Count); columnIndex++)
		{
			var property = firstCommand.Properties.ElementAt(columnIndex);
			var columnType = TypeResolver.GetTypeFromName(property.TypeName, property.PrimitiveType);
			if (property.IsStoreGeneratedIdentity || property.IsStoreGeneratedComputed)
			{
				outputColumns.Add(property.Name, columnIndex);
			}
			if (property.DeclaringType is System.Data.Entity.Core.Metadata.Edm.EntityType && ((System.Data.Entity.Core.Metadata.Edm.EntityType)property.DeclaringType).KeyMembers.Contains(property))
			{
				keyColumns.Add(property.Name, columnIndex);
			}
			if (columnType == typeof(System.Data.Entity.Spatial.DbGeography) || columnType == typeof(System.Data.Entity.Spatial.DbGeometry) || columnType == Z.EntityFramework.Extensions.EntityFrameworkManager.HierarchyIdType.Value)
			{
				convertedColumns.Add(property.Name, columnType);
				columnType = typeof(object);
			}
			table.Columns.Add(property.Name, columnType);
		}
		var hasConvertedColumns = convertedColumns.Count > 0;
		if (hasConvertedColumns)
		{
			if (!Z.EntityFramework.Extensions.EntityFrameworkManager.IsSqlTypeAssemblyLoaded) throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (support@vendor.example).");
		}
		foreach (var command in commands)
		{
			var row = table.NewRow();
			table.Rows.Add(row);
			foreach (System.Data.Entity.Core.Common.CommandTrees.DbSetClause setClause in ((System.Data.Entity.Core.Common.CommandTrees.DbInsertCommandTree)command.CommandTree).SetClauses)
			{
				var propertyExpression = (System.Data.Entity.Core.Common.CommandTrees.DbPropertyExpression)setClause.Property;
				if (!(setClause.Value is System.Data.Entity.Core.Common.CommandTrees.DbNullExpression))
				{
					if (hasConvertedColumns)
					{
						if (convertedColumns.TryGetValue(propertyExpression.Property.Name, out System.Type convertedType))
						{
							if (convertedType == typeof(System.Data.Entity.Spatial.DbGeometry))
							{
								var geometry = (System.Data.Entity.Spatial.DbGeometry)((System.Data.Entity.Core.Common.CommandTrees.DbConstantExpression)setClause.Value).Value;
								row[propertyExpression.Property.Name] = Z.EntityFramework.Extensions.EntityFrameworkManager.ConvertToSqlGeometry(geometry);
								continue;
							}
							if (convertedType == Z.EntityFramework.Extensions.EntityFrameworkManager.HierarchyIdType.Value)
							{
								var hierarchyValue = ((System.Data.Entity.Core.Common.CommandTrees.DbConstantExpression)setClause.Value).Value;
								var convertedValue = Z.EntityFramework.Extensions.EntityFrameworkManager.ConvertToSqlHierarchyId(hierarchyValue);
								row[propertyExpression.Property.Name] = convertedValue;
								continue;
							}
							var geography = (System.Data.Entity.Spatial.DbGeography)((System.Data.Entity.Core.Common.CommandTrees.DbConstantExpression)setClause.Value).Value;
							row[propertyExpression.Property.Name] = Z.EntityFramework.Extensions.EntityFrameworkManager.ConvertToSqlGeography(geography);
							continue;
						}
					}
					var constant = (System.Data.Entity.Core.Common.CommandTrees.DbConstantExpression)setClause.Value;
					row[propertyExpression.Property.Name] = constant.Value;
					continue;
				}
				row[propertyExpression.Property.Name] = System.DBNull.Value;
			}
		}

		var bulkOperation = new Z.EntityFramework.Extensions.EntityBulkOperation(this.dbContext.Database.Connection);
		try
		{
			this.configureOperation(bulkOperation);
			foreach (System.Data.DataColumn column in table.Columns)
			{
				bulkOperation.ColumnMappings.Add(column.ColumnName, keyColumns.ContainsKey(column.ColumnName), outputColumns.ContainsKey(column.ColumnName) ? GarbeNia.ColumnMappingDirectionType.Output : GarbeNia.ColumnMappingDirectionType.Input);
			}
			bulkOperation.CaseSensitive2 = true;
			bulkOperation.SourceData = Z.EntityFramework.Extensions.EntityFrameworkManager.SetDataSourceAddedAction == null ? table : Z.EntityFramework.Extensions.EntityFrameworkManager.SetDataSourceAddedAction.Invoke(table);
			bulkOperation.TableName = firstCommand.TableName;
			var postConfiguration = bulkOperation.PostConfiguration;
			if (postConfiguration != null)
			{
				postConfiguration(bulkOperation);
			}
			bulkOperation.BulkInsert();
		}
		finally
		{
			((IDisposable)bulkOperation).Dispose();
		}

		foreach (var outputColumn in outputColumns)
		{
			for (var rowIndex = 0; (rowIndex < table.Rows.Count); rowIndex++)
			{
				var row = table.Rows[rowIndex];
				var command = commands[rowIndex];
				var entity = getUnmodifiedMemberValue(command.Command, outputColumn.Value);
				var value = row[outputColumn.Key];
				if (hasConvertedColumns && value != System.DBNull.Value)
				{
					if (convertedColumns.TryGetValue(outputColumn.Key, out System.Type convertedType))
					{
						if (convertedType == typeof(System.Data.Entity.Spatial.DbGeometry))
						{
							value = System.Data.Entity.Spatial.DbGeometry.FromText(value.ToString());
						}
						else if (convertedType == Z.EntityFramework.Extensions.EntityFrameworkManager.HierarchyIdType.Value)
						{
							value = Z.EntityFramework.Extensions.EntityFrameworkManager.ParseHierarchyId.Value.Invoke(value.ToString());
						}
						else
						{
							value = System.Data.Entity.Spatial.DbGeography.FromText(value.ToString());
						}
					}
				}
				var item = createGeneratedValuePair(entity, value);
				((System.Collections.IList)entities).Add(item);
				var index = getIndexFunc(entity);
				if (index != -1) generatedValues.Add(index, value);
			}
		}
	}
}
