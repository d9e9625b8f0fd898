/*
 * Turns a batch of Entity Framework delete or insert commands into one in-memory DataTable and
 * sends that table through a single bulk delete or bulk insert operation on the context's database
 * connection. The column layout comes from the first command in the batch, and every command in
 * the list then fills one row of that layout. Spatial and hierarchyid values are kept in
 * object-typed columns and converted to their SQL Server types row by row, which first requires
 * the SQL type assembly to be loaded. Both methods prefix temporary table names with the batch
 * index and return the operation's result contexts; the insert path also returns an action bound
 * to its InsertContext.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

#endregion

internal partial class AsyncFieldLoader
{
    #region Methods

    /// <summary>
    /// Builds the source table from the first command's where-clause columns, so every command in
    /// the list is expected to use those column names; an empty list fails at index 0. isInsert is
    /// only forwarded to CollectPredicateColumns.
    /// </summary>
    public List<BulkContext> ExecuteBulkDelete(List<BulkCommand> columnsAndValues, int currentIndex, bool isInsert)
    {
        // Columns whose values need a SQL Server type conversion, keyed by column name and holding
        // the original EF type; Add throws if a name repeats.
        Dictionary<string, Type> columnNamesType = new Dictionary<string, Type>();
        List<string> columnNamesReadOnly = new List<string>();
        // Predicate columns that have no where-clause value of their own; they are set to null in
        // every row.
        List<string> columnNamesToNull = new List<string>();

        DataTable table = new DataTable();

        KeyedPropertyResolver resolver = new KeyedPropertyResolver();
        resolver.Source = columnsAndValues[0];

        // When no selector is set, the resolver's own ResolveProperty maps each where-clause entry
        // to a column description.
        if (resolver.KeySelector == null)
        {
            resolver.KeySelector = resolver.ResolveProperty;
        }

        foreach (var column in resolver.Source.WhereClauses.Select(resolver.KeySelector))
        {
            var type = TypeResolver.GetTypeFromName(column.TypeName, column.PrimitiveType);

            // Columns rejected by isKeyMember are still added to the table, but later
            // become match-only columns instead of ordinary mapped ones.
            if (!isKeyMember(column))
            {
                columnNamesReadOnly.Add(column.Name);
            }

            // The DataTable column is typed object because it will hold the converted SQL Server
            // value rather than the EF value; the original type is remembered for the per-row
            // conversion.
            if (type == typeof (DbGeography) || type == typeof (DbGeometry) || type == EntityFrameworkManager.HierarchyIdType.Value)
            {
                columnNamesType.Add(column.Name, type);
                type = typeof (object);
            }

            // A second column with the same name makes Columns.Add throw DuplicateNameException.
            table.Columns.Add(column.Name, type);
        }

        // Only a delete command tree adds predicate columns; for any other tree type the cast
        // yields null and this step is skipped.
        var deleteCommand = resolver.Source.CommandTree as DbDeleteCommandTree;
        if (deleteCommand != null)
        {
            foreach (string columnName in CollectPredicateColumns(deleteCommand.Predicate, isInsert))
            {
                // Names already created from the where clauses are skipped, so each predicate
                // column appears only once.
                if (!table.Columns.Contains(columnName))
                {
                    table.Columns.Add(columnName, typeof (object));
                    columnNamesToNull.Add(columnName);
                }
            }
        }

        // Carries each row's originating command alongside its data; it is left out of the column
        // mappings below.
        table.Columns.Add("zzz_UpdateCommand", typeof (object));

        bool hasColumnNameType = columnNamesType.Count > 0;

        // Checked once, before any row is built, so a batch with spatial or hierarchyid columns
        // fails before any value is converted.
        if (hasColumnNameType)
        {
            if (!EntityFrameworkManager.IsSqlTypeAssemblyLoaded)
            {
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (support@vendor.example).");
            }
        }

        foreach (BulkCommand current in columnsAndValues)
        {
            var row = table.NewRow();
            table.Rows.Add(row);

            // Each key must name a column created from the first command; a name that is not in
            // the table makes the DataRow indexer throw.
            foreach (var pair in current.WhereClauses)
            {
                string columnName = pair.Key;

                // DBNull is written as it is and never passed to the converters.
                if (pair.Value == DBNull.Value)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    if (hasColumnNameType && columnNamesType.TryGetValue(columnName, out Type columnNameType))
                    {
                        // Any remembered type that is neither DbGeometry nor the hierarchyid type
                        // falls through to the DbGeography branch.
                        if (columnNameType == typeof (DbGeometry))
                        {
                            var geometry = (DbGeometry)pair.Value;

                            var hackGeometry = EntityFrameworkManager.ConvertToSqlGeometry(geometry);

                            row[columnName] = hackGeometry;
                        }
                        else if (columnNameType == EntityFrameworkManager.HierarchyIdType.Value)
                        {
                            var hackHierarchyID = EntityFrameworkManager.ConvertToSqlHierarchyId(pair.Value);

                            row[columnName] = hackHierarchyID;
                        }
                        else
                        {
                            var geography = (DbGeography)pair.Value;

                            var hackGeography = EntityFrameworkManager.ConvertToSqlGeography(geography);

                            row[columnName] = hackGeography;
                        }
                    }
                    else
                    {
                        row[columnName] = pair.Value;
                    }
                }
            }

            // Applied after the where-clause values, so these columns end up null in every row.
            foreach (string columnName in columnNamesToNull)
            {
                row[columnName] = null;
            }

            row["zzz_UpdateCommand"] = current.Command;
        }

        List<BulkContext> output;

        using (EntityBulkOperation operation = new EntityBulkOperation(dbContext.Database.Connection))
        {
            configureOperation(operation);

            // Where-clause columns rejected by isKeyMember and predicate-only columns get the same
            // mapping, a concurrency column with direction None, so they take part in matching but
            // are not written or read back. All other columns are added with the boolean flag set
            // to true, the same flag the insert method sets for key members.
            foreach (DataColumn column in table.Columns)
            {
                if (column.ColumnName == "zzz_UpdateCommand")
                {
                    continue;
                }

                if (columnNamesReadOnly.Contains(column.ColumnName))
                {
                    ColumnMapping mapping = new ColumnMapping();
                    mapping.IsConcurrencyColumn = true;
                    mapping.Direction = ColumnMappingDirectionType.None;

                    mapping.SourceName = column.ColumnName;
                    mapping.DestinationName = column.ColumnName;
                    operation.ColumnMappings.Add(mapping);
                }
                else if (columnNamesToNull.Contains(column.ColumnName))
                {
                    ColumnMapping mapping = new ColumnMapping();
                    mapping.IsConcurrencyColumn = true;
                    mapping.Direction = ColumnMappingDirectionType.None;

                    mapping.SourceName = column.ColumnName;
                    mapping.DestinationName = column.ColumnName;
                    operation.ColumnMappings.Add(mapping);
                }
                else
                {
                    operation.ColumnMappings.Add(column.ColumnName, true);
                }
            }

            operation.CaseSensitive2 = true;
            operation.SourceData = table;
            operation.TableName = resolver.Source.TableName;
            operation.IsInternalOperation = true;
            // Gives each batch index its own temporary table prefix; for example, index 3 gives
            // "3_".
            operation.TemporaryTablePrefix = currentIndex + "_";
            operation.UseTemporaryTablePrefix = true;

            // Runs after every setting above, so a post-configuration callback can override any of
            // them.
            operation.PostConfiguration?.Invoke(operation);

            // The results are read after BulkDelete returns and before the operation is disposed.
            operation.BulkDelete();

            output = operation.ResultContexts;
        }

        return output;
    }

    /// <summary>
    /// Builds the source table from the first command's Properties in order and fills one row per
    /// command from that command's insert set clauses. callback and states are only stored on the
    /// context. Returns the operation's result contexts together with the context's ReadRows, which
    /// is not run here.
    /// </summary>
    public Tuple<List<BulkContext>, Action> ExecuteBulkInsert(List<BulkCommand> columnsAndValues, int currentIndex, object callback, Dictionary<int, object> states)
    {
        InsertContext context = new InsertContext();
        context.Commands = columnsAndValues;
        context.Results = callback;
        context.ResultsByKey = states;
        context.ColumnOrdinals = new Dictionary<string, int>();

        Dictionary<string, int> keyColumnNames = new Dictionary<string, int>();
        context.ColumnTypes = new Dictionary<string, Type>();

        BulkCommand firstCommand = context.Commands[0];
        context.Table = new DataTable();

        int columnNamesIndex = 0;

        while (columnNamesIndex < firstCommand.Properties.Count)
        {
            EdmProperty column = firstCommand.Properties[columnNamesIndex];

            Type type = TypeResolver.GetTypeFromName(column.TypeName, column.PrimitiveType);

            // Store-generated identity or computed columns are recorded with their position in
            // Properties; for example, an identity Id at position 0 gives ColumnOrdinals["Id"] =
            // 0. These columns are mapped as output below.
            if (column.IsStoreGeneratedIdentity || column.IsStoreGeneratedComputed)
            {
                context.ColumnOrdinals.Add(column.Name, columnNamesIndex);
            }

            // A property counts as a key only when its declaring type is an EntityType whose
            // KeyMembers contain it.
            var isKey = column.DeclaringType is EntityType model && model.KeyMembers.Contains(column);
            if (isKey)
            {
                keyColumnNames.Add(column.Name, columnNamesIndex);
            }

            if (type == typeof (DbGeography) || type == typeof (DbGeometry) || type == EntityFrameworkManager.HierarchyIdType.Value)
            {
                context.ColumnTypes.Add(column.Name, type);
                type = typeof (object);
            }

            context.Table.Columns.Add(column.Name, type);
            columnNamesIndex++;
        }

        // True when at least one column needs a SQL Server type conversion; it gates the per-value
        // dictionary lookup below.
        context.SkipConversion = context.ColumnTypes.Count > 0;

        if (context.SkipConversion)
        {
            if (!EntityFrameworkManager.IsSqlTypeAssemblyLoaded)
            {
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (support@vendor.example).");
            }
        }

        foreach (BulkCommand current in context.Commands)
        {
            var row = context.Table.NewRow();
            context.Table.Rows.Add(row);

            // Each command is cast to an insert command tree, and each set-clause value other than
            // DbNullExpression is cast to DbConstantExpression, so any other tree or expression
            // kind throws InvalidCastException.
            foreach (var hack in ((DbInsertCommandTree)current.CommandTree).SetClauses)
            {
                var clause = (DbSetClause)hack;
                var expression = (DbPropertyExpression)clause.Property;

                if (clause.Value is DbNullExpression)
                {
                    row[expression.Property.Name] = DBNull.Value;
                }
                else
                {
                    if (context.SkipConversion && context.ColumnTypes.TryGetValue(expression.Property.Name, out Type type))
                    {
                        if (type == typeof (DbGeometry))
                        {
                            var geometry = (DbGeometry)((DbConstantExpression)clause.Value).Value;

                            var hackGeometry = EntityFrameworkManager.ConvertToSqlGeometry(geometry);

                            row[expression.Property.Name] = hackGeometry;
                        }
                        else if (type == EntityFrameworkManager.HierarchyIdType.Value)
                        {
                            var expressionConstant = ((DbConstantExpression)clause.Value).Value;

                            var hackHierarchyId = EntityFrameworkManager.ConvertToSqlHierarchyId(expressionConstant);

                            row[expression.Property.Name] = hackHierarchyId;
                        }
                        else
                        {
                            var geography = (DbGeography)((DbConstantExpression)clause.Value).Value;

                            var hackGeography = EntityFrameworkManager.ConvertToSqlGeography(geography);

                            row[expression.Property.Name] = hackGeography;
                        }
                    }
                    else
                    {
                        DbConstantExpression constant = (DbConstantExpression)clause.Value;
                        row[expression.Property.Name] = constant.Value;
                    }
                }
            }
        }

        List<BulkContext> output;

        using (var operation = new EntityBulkOperation(dbContext.Database.Connection))
        {
            configureOperation(operation);

            foreach (DataColumn column in context.Table.Columns)
            {
                // Key members are flagged as keys. Store-generated columns are mapped as Output so
                // their database values come back, and all other columns are mapped as Input.
                operation.ColumnMappings.Add(column.ColumnName, keyColumnNames.ContainsKey(column.ColumnName), context.ColumnOrdinals.ContainsKey(column.ColumnName) ? ColumnMappingDirectionType.Output : ColumnMappingDirectionType.Input);
            }

            operation.CaseSensitive2 = true;
            operation.SourceData = context.Table;
            operation.TableName = firstCommand.TableName;
            operation.IsInternalOperation = true;
            operation.TemporaryTablePrefix = currentIndex + "_";
            operation.UseTemporaryTablePrefix = true;

            operation.PostConfiguration?.Invoke(operation);

            operation.BulkInsert();

            output = operation.ResultContexts;
        }

        // ReadRows is bound to this context, which holds the table, commands, callback and states,
        // so the caller can run it after the bulk insert has finished.
        Action internalAction = context.ReadRows;

        return new Tuple<List<BulkContext>, Action>(output, internalAction);
    }

    #endregion
}
