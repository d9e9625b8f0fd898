/*
 * Bulk-inserts rows into an Oracle table through one of two provider types that are loaded by
 * reflection, so no compile-time reference to either provider is needed. Each path builds
 * expression-tree delegates on its first call, stores them in static fields and reuses them on
 * later calls. The OracleBulkCopy path turns an IDataSource into a reader and hands it to a
 * compiled WriteToServer call with positional column mappings. The OracleLoader path takes a
 * reader, pushes each value by column name and advances the loader one row at a time.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data.Common;
 
internal class BulkLoaders
{
    /// <summary>
    /// Compiled once by WriteWithOracleBulkCopy: it creates the bulk copy, maps reader ordinal i to
    /// the temporary destination name of columns[i], then writes the whole reader.
    /// </summary>
    private static Action<System.Data.Common.DbConnection, string, ColumnDescriptor[], System.Data.IDataReader> oracleBulkCopyWriter;
    /// <summary>
    /// Compiled in the same step as the two delegates below; it returns the opened loader typed as
    /// object, so the caller needs no reference to the provider type.
    /// </summary>
    private static Func<System.Data.Common.DbConnection, string, ColumnDescriptor[], System.Data.IDataReader, object> devartLoaderFactory;
    /// <summary>
    /// Casts the object back to the loader type and calls SetValue(name, value) on the current row.
    /// </summary>
    private static Action<object, string, object> devartLoaderSetValue;
    /// <summary>
    /// Ends the current row, so the next SetValue calls fill a new row.
    /// </summary>
    private static Action<object> devartLoaderNextRow;

	public static void WriteWithOracleBulkCopy(System.Data.Common.DbConnection connection, string tableName, ColumnDescriptor[] columns, IDataSource source) 
	{
        // Only this field is tested, because the whole delegate is built and assigned in one step;
        // later calls skip reflection entirely.
        if(oracleBulkCopyWriter is null)
		{
			var assembly = ProviderAssemblies.GetOracleDataAccessAssembly(); // Oracle.DataAccess	
			
#region "OracleBulkCopy expression".delegate
			
			var connectionType = assembly.GetType("Oracle.DataAccess.Client.OracleConnection");
			var bulkCopyType = assembly.GetType("Oracle.DataAccess.Client.OracleBulkCopy");
			
            // (DbConnection connection, string tableName, ColumnDescriptor[] columns, IDataReader reader) => 
			// {
				// var bulkCopy = new OracleBulkCopy((OracleConnection)connection);
				// bulkCopy.DestinationTableName = tableName;
                // for (int positionOrdinal = 0; positionOrdinal < columns.Length; positionOrdinal++) 
                // {
                    // var col = columns[positionOrdinal];
                    // bulkCopy.ColumnMappings.Add(positionOrdinal, BulkOperationReflection.Get_InternalColumnMapping_DestinationColumn_TemporaryName(col));
                // }
				// bulkCopy.WriteToServer(reader);
			// }
			var connectionParameter = Expression.Parameter(typeof(System.Data.Common.DbConnection));
            // The delegate accepts the base DbConnection and casts it to the provider's connection
            // type, so a connection of any other type fails that cast when the delegate runs.
            var convertedConnection = Expression.Convert(connectionParameter, connectionType);
            var tableNameParameter = Expression.Parameter(typeof(string));
            var columnsParameter = Expression.Parameter(typeof(ColumnDescriptor[]));
            var readerParameter = Expression.Parameter(typeof(System.Data.IDataReader));
			var lambdaBody = new List<Expression>();
			var variables = new List<ParameterExpression>();
			var newExpr2 = Expression.New(bulkCopyType.GetConstructor(new[] { connectionType }), convertedConnection);
			var bulkCopy = Expression.Parameter(bulkCopyType, "bulkCopy");
			var assignBulkCopy = Expression.Assign(bulkCopy, newExpr2);
            lambdaBody.Add(assignBulkCopy);
			variables.Add(bulkCopy);
			var destinationTableName = bulkCopyType.GetProperty("DestinationTableName");
			var destinationTableNameProperty = Expression.Property(bulkCopy, destinationTableName);
			lambdaBody.Add(Expression.Assign(destinationTableNameProperty, tableNameParameter));
			var columnMappingsProperty = bulkCopyType.GetProperty("ColumnMappings");
			var columnMappings = Expression.Property(bulkCopy, columnMappingsProperty);
            // Add(int, string) maps a source ordinal to a destination column name, which is how
            // the loop below ties reader position to the target column.
            var addMethod = columnMappingsProperty.PropertyType.GetMethod("Add", new Type[] { typeof(int), typeof(string) });
            var positionOrdinal = Expression.Parameter(typeof(int));
            variables.Add(positionOrdinal);
			var assignmentIndex = Expression.Assign(positionOrdinal, Expression.Constant(0));
			lambdaBody.Add(assignmentIndex);
			var aspropLength = typeof(ColumnDescriptor[]).GetProperty("Length");
			// An expression-tree Loop has no condition of its own, so the body tests i <
			// columns.Length and breaks to breakLabelFor once it fails; with an empty array no
			// mapping is added.
			var forCondition = Expression.LessThan(positionOrdinal, Expression.Property(columnsParameter, aspropLength));
			var expressionIncrement = Expression.PostIncrementAssign(positionOrdinal);
			var forBody = new List<Expression>();
			var col = Expression.Parameter(typeof(ColumnDescriptor));
			variables.Add(col);
			var assignCol = Expression.Assign(col, Expression.ArrayIndex(columnsParameter, positionOrdinal));
            forBody.Add(assignCol);
			var mtd3 = typeof(GarbeNia.BulkOperationReflection).GetMethod("Get_InternalColumnMapping_DestinationColumn_TemporaryName");
			var mtdc3 = Expression.Call(null, mtd3, assignCol);
			// An assignment expression yields the assigned value, so assignCol serves directly as
			// the descriptor argument to the static name lookup.
			forBody.Add(Expression.Call(columnMappings, addMethod, positionOrdinal, mtdc3));
			forBody.Add(expressionIncrement);
			var breakLabelFor = Expression.Label();
			var breakExpressionFor = Expression.Break(breakLabelFor);
			var forExpression = Expression.Loop(Expression.IfThenElse(forCondition, Expression.Block(forBody), breakExpressionFor), breakLabelFor);
			lambdaBody.Add(forExpression);
            // The block runs its expressions in list order, so WriteToServer(IDataReader) runs
            // only after every mapping has been added.
            var mtd2 = bulkCopyType.GetMethod("WriteToServer", new Type[] { typeof(System.Data.IDataReader) });
            lambdaBody.Add(Expression.Call(bulkCopy, mtd2, readerParameter));
            oracleBulkCopyWriter = Expression.Lambda<Action<System.Data.Common.DbConnection, string, ColumnDescriptor[], System.Data.IDataReader>>(
                Expression.Block(variables, lambdaBody), new ParameterExpression[] { 
                    connectionParameter, tableNameParameter, columnsParameter, readerParameter }).Compile();			
#endregion
			
		}
		
		// Finds a column whose metadata has data type LONG; if several match, the last index wins,
		// and descriptors with a null Column are skipped.
		int longColumnIndex = -1;
        for (int index = 0; index < columns.Length; index++)
        {
            var column = columns[index];
            if (column.Column != null && column.Column.DataType == "LONG")
            {
                longColumnIndex = index;
            }
        }
        // Moves that one column to the end and keeps the others in order. Example: [A (LONG), B,
        // C] becomes [B, C, A], giving mappings 0→B, 1→C, 2→A.
        if (longColumnIndex != -1)
        {
            var longColumn = columns[longColumnIndex];
            var columnList = columns.ToList();
            columnList.RemoveAt(longColumnIndex);
            columnList.Add(longColumn);
            columns = columnList.ToArray();
        }
		
		// The reader is built from the reordered descriptors, so its ordinal i lines up with
		// columns[i] in the mappings the delegate adds; reordering after this point would misalign
		// them.
		var accessors = columns.Select(x => x.Accessor);
        var dataReader = source.ToDataReader(accessors);
        oracleBulkCopyWriter(connection, tableName, columns, dataReader);
        return;		
	}
	
	public static void WriteWithDevartLoader(System.Data.Common.DbConnection connection, string tableName, ColumnDescriptor[] columns, System.Data.IDataReader reader) 
	{
        // All three delegates are assigned together in this block, so testing the factory alone
        // covers the other two.
        if (devartLoaderFactory is null)
		{
			var assembly = ProviderAssemblies.GetDevartOracleAssembly(); // Devart.Data.Oracle	
			
#region "OracleLoader expression".delegate
			
			var connectionType = assembly.GetType("Devart.Data.Oracle.OracleConnection");
			var loaderType = assembly.GetType("Devart.Data.Oracle.OracleLoader");

			// (DbConnection connection, string tableName, ColumnDescriptor[] columns, IDataReader reader) => 
			// {
			// var bulkCopy = new OracleLoader(tableName, (OracleConnection)connection);
			// bulkCopy.CreateColumns();
			// bulkCopy.Open();
			// return bulkCopy;
			// }
            var connectionParameter = Expression.Parameter(typeof(System.Data.Common.DbConnection));
            var convertedConnection = Expression.Convert(connectionParameter, connectionType);
			var tableNameParameter = Expression.Parameter(typeof(string));
            var columnsParameter = Expression.Parameter(typeof(ColumnDescriptor[]));
            var readerParameter = Expression.Parameter(typeof(System.Data.IDataReader));
			var lambdaBody = new List<Expression>();
			var variables = new List<ParameterExpression>();
			// Binds the (string, connection) constructor, so the table name reaches the loader at
			// creation rather than through a property.
			var newExpr2 = Expression.New(loaderType.GetConstructor(new[] { typeof(string), connectionType }), tableNameParameter, convertedConnection);
			var bulkCopy = Expression.Parameter(loaderType, "bulkCopy");
			var assignBulkCopy = Expression.Assign(bulkCopy, newExpr2);
            lambdaBody.Add(assignBulkCopy);
			variables.Add(bulkCopy);
			var mtddCreate = loaderType.GetMethod("CreateColumns");
			var createExpr = Expression.Call(bulkCopy, mtddCreate);
			lambdaBody.Add(createExpr);
			var mtddOpen = loaderType.GetMethod("Open");
			var openExpr = Expression.Call(bulkCopy, mtddOpen);
			lambdaBody.Add(openExpr);
			// The variable listed last becomes the block's value, which the Func returns;
			// CreateColumns runs before Open, and both run before any value is set.
			lambdaBody.Add(bulkCopy);
            devartLoaderFactory = Expression.Lambda<Func<System.Data.Common.DbConnection, string, ColumnDescriptor[], System.Data.IDataReader, object>>(
                Expression.Block(variables, lambdaBody), new ParameterExpression[] { 
                    connectionParameter, tableNameParameter, columnsParameter, readerParameter }).Compile();

			
			
			// (object loader, string name, object value) => ((OracleLoader)loader).SetValue(name, value);			
			var loaderParameter = Expression.Parameter(typeof(object));
			var nameParameter = Expression.Parameter(typeof(string));
			var valueParameter = Expression.Parameter(typeof(object));
			var convertedLoader = Expression.Convert(loaderParameter, loaderType);
			var mtdd3 = loaderType.GetMethod("SetValue", new Type[] { typeof(string), typeof(object) });
			var mtddc3 = Expression.Call(convertedLoader, mtdd3, nameParameter, valueParameter);
			devartLoaderSetValue = Expression.Lambda<Action<object, string, object>>(mtddc3, new ParameterExpression[] { 
				loaderParameter, nameParameter, valueParameter }).Compile();

			
			
			// (object loader) => ((OracleLoader)loader).NextRow(),
			var rowLoaderParameter = Expression.Parameter(typeof(object));
            var convertedRowLoader = Expression.Convert(rowLoaderParameter, loaderType);
			var mtdd4 = loaderType.GetMethod("NextRow", new Type[] { });
            devartLoaderNextRow = Expression.Lambda<Action<object>>(Expression.Call(convertedRowLoader, mtdd4), new ParameterExpression[] { 
                rowLoaderParameter }).Compile();



#endregion
			
		}


        // The loader is cast to IDisposable so the using block disposes it after the last row, and
        // also when SetValue or NextRow throws.
        using(System.IDisposable loader = (System.IDisposable)devartLoaderFactory(connection, tableName, columns, reader))
		{
			while (reader.Read())
			{
				// Values are read by ordinal but written by column name, so the reader's column i
				// must hold the value for columns[i]; col.Column is dereferenced here and must not
				// be null.
				for (var ordinalIndex = 0; ordinalIndex < columns.Length; ordinalIndex++)
				{
					var col = columns[ordinalIndex];
					var valueToSet = reader.GetValue(ordinalIndex);
					// A Guid is sent as its 16-byte ToByteArray form instead of the Guid itself.
					if (valueToSet is Guid)
						 valueToSet = ((Guid)valueToSet).ToByteArray();
					
					devartLoaderSetValue(loader, col.Column.ColumnName, valueToSet);
				}
				// Runs once per reader row after every column has been set; an empty reader sets
				// no values and never reaches this call.
				devartLoaderNextRow(loader);
			}
		}
	}
} 
