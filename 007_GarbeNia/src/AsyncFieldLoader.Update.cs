/*
 * Turns a batch of Entity Framework update command trees into one DataTable and runs every update
 * through a single bulk operation. ExecuteBulkUpdate builds its columns from the first command:
 * set-clause values, prefixed where-clause and IS NULL predicate values, a column holding each
 * command, and output columns for computed properties. It then fills one row per command and maps
 * each column as key, concurrency, output or plain value. It returns the operation's result
 * contexts together with the shared materializer's ReadRows. CollectPredicateColumns walks a
 * predicate for IS NULL tests, and ApplyParameterValues swaps set-clause values for constants and
 * rebuilds each command's tree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

// ReSharper disable CheckNamespace
// ReSharper disable InconsistentNaming
internal partial class AsyncFieldLoader
{
    #region Methods

    /// <summary>
    /// commands[0] must exist and sets the column layout for the whole batch, so every command is
    /// expected to set and match the same properties; a row write to a name the table lacks throws.
    /// index becomes the temporary table prefix, e.g. 3 gives "3_".
    /// </summary>
    public Tuple<List<BulkContext>, Action> ExecuteBulkUpdate(List<BulkCommand> commands, int index, object results, Dictionary<int, object> resultsByKey, bool includeNullPredicates)
    {
        // The prefix keeps matched values apart from set values of the same property, so a
        // property both set and matched, say Name, gets both Name and DRALAVELPredicate_Name.
        var prefix = "DRALAVELPredicate_";
        // Holds IS NULL predicate columns added beyond the where clauses; every row leaves them
        // empty and they map as concurrency columns.
        var extraPredicateColumns = new List<string>();

        // The materializer holds the table and ordinal maps built here and is captured by the
        // returned ReadRows, so it must stay filled after this method returns.
        var state = new StoreGeneratedRowMaterializer
        {
            Commands = commands,
            ResultsByKey = resultsByKey,
            Results = results,
            ColumnTypes = new Dictionary<string, Type>(),
            Source = commands[0],
            KeyOrdinals = new Dictionary<string, int>(),
            ColumnOrdinals = new Dictionary<string, int>()
        };

        // Set ColumnName
        state.Table = new DataTable();
        // Spatial and hierarchy columns are typed object, with the real type kept in ColumnTypes
        // so the row loop knows to convert their values.
        foreach (EdmProperty item in ((DbUpdateCommandTree)state.Source.CommandTree).SetClauses.Select(state.ResolveClauseProperty))
        {
            var type = TypeResolver.GetTypeFromName(item.TypeName, item.PrimitiveType);
            if (type == typeof(DbGeography) || type == typeof(DbGeometry) || type == EntityFrameworkManager.HierarchyIdType.Value)
            {
                state.ColumnTypes.Add(item.Name, type);
                type = typeof(object);
            }
            state.Table.Columns.Add(item.Name, type);
        }

        // This Select is lazy: it runs here and again inside the output-column loop below.
        IEnumerable<EdmProperty> keyProperties = state.Source.WhereClauses.Select(state.ResolveKeyProperty);

        foreach (EdmProperty item in keyProperties)
        {
            var type = TypeResolver.GetTypeFromName(item.TypeName, item.PrimitiveType);

            // Matched properties that isKeyMember rejects are recorded in ColumnOrdinals with
            // their index in Properties; that entry later makes them concurrency columns rather
            // than primary keys.
            if (!isKeyMember.Invoke(item))
            {
                state.ColumnOrdinals.Add(prefix + item.Name, state.Source.Properties.IndexOf(item));
            }


            if (type == typeof(DbGeography) || type == typeof(DbGeometry) || type == EntityFrameworkManager.HierarchyIdType.Value)
            {
                state.ColumnTypes.Add(prefix + item.Name, type);
                type = typeof(object);
            }
            state.Table.Columns.Add(prefix + item.Name, type);
        }

        // With includeNullPredicates on, a predicate such as Id = @p AND Deleted IS NULL adds
        // DRALAVELPredicate_Deleted unless a where clause already created that column.
        foreach(var predicateColumnName in CollectPredicateColumns(((DbUpdateCommandTree)state.Source.CommandTree).Predicate, includeNullPredicates))
        {
            if (!state.Table.Columns.Contains(prefix + predicateColumnName))
            {
                state.Table.Columns.Add(prefix + predicateColumnName, typeof(object));
                extraPredicateColumns.Add(prefix + predicateColumnName);
            }
        }
        
        

        // Keeps each row's originating command; the mapping loop leaves this column unmapped.
        state.Table.Columns.Add("dralavel_UpdateCommand", typeof(object));



        // Add Column needed for outputs
        foreach (var item10 in state.Source.Properties)
        {
            var matcher = new ExcludedPropertyMatcher { Property = item10 };

            // Only computed, non-key properties that have neither a plain nor a prefixed column
            // get an output column; KeyOrdinals records their index in Properties.
            if (item10.IsStoreGeneratedComputed)
            {
                if (keyProperties.All(matcher.IsDifferentName))
                {
                    if (state.Table.Columns.Contains(item10.Name) == false)
                    {
                        if (state.Table.Columns.Contains(prefix + item10.Name) == false)
                        {
                            var type = TypeResolver.GetTypeFromName(item10.TypeName, item10.PrimitiveType);
                            state.KeyOrdinals.Add(item10.Name, state.Source.Properties.IndexOf(item10));
                            state.Table.Columns.Add(item10.Name, type);
                        }
                    }
                }
            }
        }

        // True as soon as one spatial or hierarchy column exists. Only then are values looked up
        // in ColumnTypes, and the conversions need the SQL type assembly, so its absence fails
        // before any row is built.
        state.SkipConversion = state.ColumnTypes.Count > 0;

        if (state.SkipConversion)
        {
            if (EntityFrameworkManager.IsSqlTypeAssemblyLoaded == false)
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (support@vendor.example).");
        }

        foreach (var item4 in state.Commands)
        {
            // Each command yields exactly one row, added before its cells are filled.
            var row = state.Table.NewRow();
            state.Table.Rows.Add(row);

            foreach (DbSetClause item2 in ((DbUpdateCommandTree)item4.CommandTree).SetClauses)
            {
                var item3 = (DbPropertyExpression)item2.Property;

                // Any value that is not a null expression is cast to DbConstantExpression, which
                // throws for other expression kinds.
                if (item2.Value is DbNullExpression)
                {
                    row[item3.Property.Name] = DBNull.Value;
                }
                else
                {
                    if (state.SkipConversion)
                    {
                        // Columns without a ColumnTypes entry fall through to the raw constant
                        // below. Only three types are ever recorded, so the final else branch can
                        // only see DbGeography.
                        if (state.ColumnTypes.TryGetValue(item3.Property.Name, out var type))
                        {
                            if (type == typeof(DbGeometry))
                            {
                                var val = (DbGeometry)((DbConstantExpression)item2.Value).Value;
                                var val2 = EntityFrameworkManager.ConvertToSqlGeometry(val);
                                row[item3.Property.Name] = val2;
                                continue;
                            }
                            else if (type == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                var val = ((DbConstantExpression)item2.Value).Value;
                                var val2 = EntityFrameworkManager.ConvertToSqlHierarchyId(val);
                                row[item3.Property.Name] = val2;
                                continue;
                            }
                            else
                            {
                                var geog = (DbGeography)((DbConstantExpression)item2.Value).Value;
                                var geogDbValue = EntityFrameworkManager.ConvertToSqlGeography(geog);
                                row[item3.Property.Name] = geogDbValue;
                                continue;
                            }
                        }
                    }

                    var constantExpression = ((DbConstantExpression)item2.Value);
                    row[item3.Property.Name] = constantExpression.Value;
                }
            }

            foreach (var item5 in item4.WhereClauses)
            {                    
                var columnName = prefix + item5.Key;
                // WhereClauses pairs a property name with its value; the DBNull test is a
                // reference comparison against the singleton.
                if (item5.Value == DBNull.Value)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    if (state.SkipConversion)
                    {                            
                        if (state.ColumnTypes.TryGetValue(columnName, out var type))
                        {
                            if (type == typeof(DbGeometry))
                            {
                                var geom = (DbGeometry)item5.Value;
                                var geomDbValue = EntityFrameworkManager.ConvertToSqlGeometry(geom);
                                row[columnName] = geomDbValue;
                                continue;
                            }
                            else if (type == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                var geog = (item5.Value);
                                var geogDbValue = EntityFrameworkManager.ConvertToSqlHierarchyId(geog);
                                row[columnName] = geogDbValue;
                                continue;
                            }
                            else
                            {
                                var geog = (DbGeography)item5.Value;
                                var geogDbValue = EntityFrameworkManager.ConvertToSqlGeography(geog);
                                row[columnName] = geogDbValue;
                                continue;
                            }
                        }
                    }


                    row[columnName] = item5.Value;
                }
            }

            // These columns exist only so the IS NULL test has something to compare against, so no
            // value is ever supplied for them.
            foreach (var item5 in extraPredicateColumns)
            {
                row[item5] = null;
            }

            row["dralavel_UpdateCommand"] = item4.Command;
        }

        // configureOperation runs before the settings below, which therefore override it;
        // PostConfiguration runs after them and can override them in turn.
        using (var bulk = new EntityBulkOperation((dbContext.Database.Connection)))
        {
            configureOperation.Invoke(bulk);

            // Prefixed columns found in ColumnOrdinals or extraPredicateColumns become concurrency
            // columns and other prefixed ones become primary keys. All of them match on the
            // unprefixed name and get an alias from the ordinal, e.g. ordinal 4 gives
            // DRALAVELPredicate_4. KeyOrdinals columns become outputs, and every remaining column
            // maps to its own name.
            foreach (DataColumn column in state.Table.Columns)
            {
                if (column.ColumnName == "dralavel_UpdateCommand")
                {
                }
                else if (column.ColumnName.StartsWith(prefix, StringComparison.InvariantCulture))
                {
                    if (state.ColumnOrdinals.ContainsKey(column.ColumnName))
                    {
                        bulk.ColumnMappings.Add(new ColumnMapping { IsConcurrencyColumn = true, Direction = ColumnMappingDirectionType.None, SourceName = column.ColumnName, DestinationName = column.ColumnName.Substring(prefix.Length), DestinationAlias = "DRALAVELPredicate_" + column.Ordinal.ToString() });
                    }
                    else if (extraPredicateColumns.Contains(column.ColumnName))
                    {
                        bulk.ColumnMappings.Add(new ColumnMapping { IsConcurrencyColumn = true, Direction = ColumnMappingDirectionType.None, SourceName = column.ColumnName, DestinationName = column.ColumnName.Substring(prefix.Length), DestinationAlias = "DRALAVELPredicate_" + column.Ordinal.ToString() });
                    }
                    else
                    {
                        bulk.ColumnMappings.Add(new ColumnMapping { IsPrimaryKey = true, Direction = ColumnMappingDirectionType.None, SourceName = column.ColumnName, DestinationName = column.ColumnName.Substring(prefix.Length), DestinationAlias = "DRALAVELPredicate_" + column.Ordinal.ToString() });
                    }
                }
                else if (state.KeyOrdinals.ContainsKey(column.ColumnName))
                {
                    bulk.ColumnMappings.Add(new ColumnMapping { Direction = ColumnMappingDirectionType.Output, SourceName = column.ColumnName, DestinationName = column.ColumnName });
                }
                else
                {
                    bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
            }

            bulk.CaseSensitive2 = true;
            bulk.SourceData = state.Table;
            bulk.TableName = state.Source.TableName;
            bulk.IsInternalOperation = true;
            // Runs with the same index in a batch share the temporary table prefix, e.g. index 0
            // gives "0_".
            bulk.TemporaryTablePrefix = index.ToString() + "_";
            bulk.UseTemporaryTablePrefix = true;
            bulk.PostConfiguration?.Invoke(bulk);
            bulk.BulkUpdate();
            var result = bulk.ResultContexts;
            // ReadRows is returned without being invoked, so the caller decides when the rows are
            // read back into the results.
            Action action = state.ReadRows;

            return new Tuple<List<BulkContext>, Action>(result, action); 
        }


    }

    /// <summary>
    /// Returns an empty list when disabled or when the top-level predicate is not an AND, so a lone
    /// IS NULL test is never collected.
    /// </summary>
    public static List<string> CollectPredicateColumns(DbExpression predicate, bool enabled)
    {
        var result = new List<string>();

        if (enabled)
        {
            if (predicate is DbAndExpression)
            {
                CollectPropertyNames(predicate, result);
            }
        };

        return result;
    }

    /// <summary>
    /// Recurses into every binary expression, right side first, so names come out in reverse source
    /// order. Only an IS NULL over a named property adds a name, and duplicates are kept for the
    /// caller to drop.
    /// </summary>
    public static void CollectPropertyNames(DbExpression expression, List<string> names)
    {
        if (expression is DbBinaryExpression item)
        {
            CollectPropertyNames(item.Right, names);
            CollectPropertyNames(item.Left, names);
        }
        else if (expression is DbIsNullExpression item2)
        {
            if (item2.Argument is DbPropertyExpression item3)
            {
                if (item3.Property != null)
                {
                    if (String.IsNullOrEmpty(item3.Property.Name) == false)
                    {
                        names.Add(item3.Property.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each command with set clauses, every clause whose key has an entry in values becomes a
    /// constant clause. For example, key 7 mapped to 42 becomes Constant(42), replaced in the list
    /// in place and recorded old-to-new for rebuilding the tree.
    /// </summary>
    public void ApplyParameterValues(List<BulkCommand> commands, Dictionary<int, object> values)
    {
        // Declared outside the loop but reassigned on every pass, so nothing carries over between
        // commands.
        DbModificationCommandTree tree = default;
        List<KeyValuePair<int, DbSetClause>> setClauses = default;

        foreach (var item in commands)
        {
            tree = item.CommandTree;
            setClauses = item.SetClauses;

            if (setClauses != null)
            {
                var newDic = new Dictionary<DbSetClause, DbSetClause>();

                for (var m = 0; m < setClauses.Count; m++)
                {
                    var item5 = setClauses[m];
                    object value;
                    if (values.TryGetValue(item5.Key, out value))
                    {
                        var item6 = DbExpressionBuilder.Constant(value);
                        var dbSetValue = createSetClause.Invoke(item5.Value.Property, item6);
                        newDic[item5.Value] = dbSetValue;
                        setClauses[m] = new KeyValuePair<int, DbSetClause>(item5.Key, dbSetValue);
                    }
                }

                // The tree is rebuilt even when no key matched and newDic is empty.
                item.CommandTree = cloneTreeWithClauses.Invoke(tree, newDic);
            }
        }
    }

    #endregion


}
