/*
 * Builds column metadata for a target table by asking a dynamically typed connection for its table
 * info, and hands bulk column reads and writes to two helper executors. GetSubsetTable splits an
 * optional schema prefix off the target name, then fills in columns, primary keys and, when
 * identity is enabled, the identity column. Helper methods wrap names in square brackets, and
 * GetSubsetName forms a key from the type, connection string and target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class EntitySchemaLoader : SubsetOperationBase
{
	private readonly BulkCommandHandler commandHandler = new BulkCommandHandler();

	private readonly BulkExecutorAlt executor = new BulkExecutorAlt();

	internal override Table GetSubsetTable()
	{
		string @object = CurrentOperation.Context.TargetName;
		string text = "";
		string text2 = @object;
		// "dbo.Orders" gives schema "dbo" and table "Orders"; a name without a dot keeps an empty
		// schema and the whole name as the table.
		if (CurrentOperation.Context.TargetName.Contains("."))
		{
			text = CurrentOperation.Context.TargetName.Split('.')[0];
			text2 = @object.Substring(text.Length + 1);
		}
		Table table = new Table
		{
			Name = @object
		};
		using (FactoryOnlyConnectionOpener opener = new FactoryOnlyConnectionOpener(CurrentOperation))
		{
			dynamic connection = opener.Connection;
			dynamic tableInfo = connection.GetTableInfo(text, text2);
			dynamic memoryTable = connection.GetTable(tableInfo);
			// Identity counts as enabled unless the in-memory table exists and its private field
			// says otherwise.
			bool identityEnabled = true;
			if (memoryTable != null)
			{
				dynamic identityEnabledField = memoryTable.GetType().GetField("identityEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				if (identityEnabledField != null)
				{
					identityEnabled = identityEnabledField.GetValue(memoryTable);
				}
			}
			table.TableInfo = tableInfo;
			foreach (PropertyInfo propertyInfo in tableInfo.Properties)
			{
				table.Columns.Add(new Column
				{
					Name = propertyInfo.Name,
					ClrType = propertyInfo.PropertyType
				});
			}
			foreach (PropertyInfo keyProperty in tableInfo.PrimaryKeyInfo.EntityKeyMembers)
			{
				// Single throws if a key member matches no column or more than one.
				Column column = table.Columns.Single((Column c) => c.Name == keyProperty.Name);
				column.IsPrimaryKey = true;
				table.PrimaryKeys.Add(column);
			}
			if (tableInfo.IdentityField != null && identityEnabled)
			{
				PropertyInfo identityProperty = (PropertyInfo)tableInfo.IdentityField;
				Column identityColumn = table.Columns.Single((Column c) => c.Name == identityProperty.Name);
				identityColumn.IsIdentity = true;
				table.IdentityColumn = identityColumn;
			}
		}
		foreach (Column column3 in table.Columns)
		{
			table.ColumnsByName.Add(column3.Name, column3);
			// A repeated name goes into DuplicateNames, and the first column stays mapped.
			if (table.ColumnsByNameInsensitive.ContainsKey(column3.Name))
			{
				table.DuplicateNames.Add(column3.Name);
			}
			else
			{
				table.ColumnsByNameInsensitive.Add(column3.Name, column3);
			}
		}
		return table;
	}

	internal override string FormatSubsetValue(string i)
	{
		return '[' + i + ']';
	}

	internal override string UnwrapSubsetName(string i)
	{
		return i;
	}

	internal static string QuoteQualifiedName(string i)
	{
		// An already-bracketed name is returned as is; "dbo.T" becomes "[dbo].[T]", and any parts
		// after the second dot are dropped.
		if (i.StartsWith_InvariantCulture_Core("["))
		{
			return i;
		}
		if (i.Contains("."))
		{
			string text = i.Split('.')[0];
			string item = i.Split('.')[1];
			return string.Concat(new object[] { '[', text, ']', '.', '[', item, ']' });
		}
		return '[' + i + ']';
	}

	internal override void Run()
	{
	}

	internal override BulkExecutor TargetContext => commandHandler;

	internal override List<BulkContext> GetSubsetColumns()
	{
		return executor.Execute(CurrentOperation);
	}

	internal override void SetSubsetColumns(List<BulkContext> i)
	{
		commandHandler.Execute(i);
	}

	internal override string GetSubsetName()
	{
		using (TimedConnectionOpener opener = new TimedConnectionOpener(CurrentOperation))
		{
			string connectionString = opener.Connection.ConnectionString;
			// The key joins the full type name, the connection string and the target name.
			return string.Concat(new string[] { GetType().FullName, ";", connectionString, ".", CurrentOperation.Context.TargetName });
		}
	}

	internal override string ComposeSubsetName(string i, string s)
	{
		// Always throws, so schema-qualified destination names cannot be composed here.
		throw new Exception("Oops! Effort/NMemory do not support 'DestinationSchemaName'.");
	}
}
