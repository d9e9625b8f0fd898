/*
 * Runs bulk delete, insert, update and merge batches directly against a table object that the
 * connection hands out, using reflection and dynamic calls; the DbCommand supplies only its
 * transaction. Each Finish*Command override passes the BulkContext to one Execute method. That
 * method looks up the table with connection.GetTable, unwraps the command's transaction, and then
 * walks rows CurrentIndex through MaxIndex, advancing CurrentData once per row. Existing rows are
 * found by GetAllByPrimaryKeys, which chains one Where filter per ConvertedColumns entry. Values
 * pass between the caller's data and the table through ConvertClrValue and ConvertValueReverse,
 * which both reach the connection's private converter. When rows-affected validation is on, each
 * change raises the operation's counters and builds an AuditEntry, which is stored only when
 * auditing is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// BulkExecutor backend whose Finish hooks apply each batch row by row through reflected Insert,
/// Update and Delete methods on the table object.
/// </summary>
internal class BulkCommandHandler : BulkExecutor
{
    /// <summary>
    /// Cached open generic Queryable.Where that takes a source and a predicate. GetAllByPrimaryKeys
    /// closes it with MakeGenericMethod for each entity type, so the method lookup over Queryable
    /// runs once per process rather than per row.
    /// </summary>
    public static MethodInfo WhereMethod = typeof(Queryable).GetMethods().First(ax => ax.Name == "Where" && ax.GetParameters().Length == 2);

    #region ConvertValueReverse

    /// <summary>
    /// Converts a value read from the table back into the caller's CLR representation by invoking
    /// the converter's ConvertClrObjectReverse. The converter is reached through two non-public
    /// instance fields, "container" on the connection and "converter" on that container.
    /// </summary>
    public static object ConvertValueReverse(BulkContext action, object value, Type type)
    {
        DbConnection dbConnection = action.Operation.Connection;
        dynamic container = dbConnection.GetType().GetField("container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dbConnection);
        dynamic converter = container.GetType().GetField("converter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(container);
        MethodInfo convertClrObjectReverse = converter.GetType().GetMethod("ConvertClrObjectReverse");
        // If the converter has no ConvertClrObjectReverse method, the value is returned as it came
        // in, so the call degrades to a pass-through.
        if (convertClrObjectReverse != null)
        {
            return convertClrObjectReverse.Invoke(converter, new[] { value, type });
        }

        return value;
    }

    #endregion ConvertValueReverse

    #region ConvertValue

    /// <summary>
    /// Mirror of ConvertValueReverse for the outbound direction. The caller's value is turned into
    /// the table's representation for the given column type through the converter's
    /// ConvertClrObject, found by the same two reflected fields.
    /// </summary>
    public static object ConvertClrValue(BulkContext context, object value, Type type)
    {
        DbConnection connection = context.Operation.Connection;
        dynamic container = connection.GetType().GetField("container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        dynamic converter = container.GetType().GetField("converter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(container);
        // There is no fallback here: the result of GetMethod is invoked directly, so the converter
        // must expose ConvertClrObject.
        return converter.GetType().GetMethod("ConvertClrObject").Invoke(converter, new[] { value, type });
    }

    #endregion ConvertValue

    #region GetAllByPrimaryKeys

    /// <summary>
    /// Returns every table entity whose key columns equal the key values of the current row in
    /// action.CurrentData. The caller must call MoveNext first. The query is built as an expression
    /// tree, compiled, and run through the table's own Execute method together with the given
    /// transaction. An empty list means no row matched.
    /// </summary>
    public static List<object> GetAllByPrimaryKeys(BulkContext action, object effortTable, Type genericType, object transaction)
    {
        var whereMethod = WhereMethod.MakeGenericMethod(new[] { genericType });

        // generate the Where query using primary keys
        var parameter = Expression.Parameter(typeof(object));
        // The root of the chain is the object parameter cast to IQueryable<T>, so the compiled
        // delegate can take effortTable typed as object. The table must therefore implement
        // IQueryable of genericType.
        Expression whereExpression = Expression.Convert(parameter, typeof(IQueryable<>).MakeGenericType(genericType));

        // Each key column adds one more Where around the previous expression. For keys Id=5 and
        // Code="A", the tree becomes table.Where(x => x.Id == 5).Where(x => x.Code == "A"). An
        // empty ConvertedColumns leaves the bare cast, which matches every row.
        foreach (var columnInfos in action.Operation.Context.ConvertedColumns)
        {
            object value = action.CurrentData.GetValue(columnInfos.Reference);
            var param = Expression.Parameter(genericType, "x");
            var propertyOrField = Expression.PropertyOrField(param, columnInfos.CollationName);
            // The constant is typed as the member's own type so that Expression.Equal sees two
            // operands of the same type. The row's value must be assignable to that type, or
            // building the constant throws.
            var constant = Expression.Constant(value, propertyOrField.Type);

            var equalExpression = Expression.Equal(propertyOrField, constant);
            var lambda = Expression.Lambda(equalExpression, param);
            whereExpression = Expression.Call(null, whereMethod, whereExpression, lambda);
        }

        // Invoking the compiled lambda only composes the IQueryable; it does not run the query.
        // Running it is left to Execute.
        IQueryable source = (IQueryable)Expression.Lambda<Func<object, object>>(whereExpression, parameter).Compile()(effortTable);

        // Execute is found among public and non-public instance methods and is given the query
        // plus the transaction. Its result is enumerated once into a List so callers can take
        // Count and loop over it.
        var executeMethod = effortTable.GetType().GetMethod("Execute", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var result = executeMethod.Invoke(effortTable, new object[] { source, transaction });

        return ((IEnumerable)result).Cast<object>().ToList();
    }

    #endregion GetAllByPrimaryKeys

    #region BeforeQueries

    /// <summary>
    /// Hook with no work to do before the queries run.
    /// </summary>
    public void Reset(GarbeNia.BulkOperation operation)
    {
    }

    #endregion BeforeQueries

    #region AfterQueries

    /// <summary>
    /// Blocks the calling thread for the operation's DelayIntervalValue after a batch of queries.
    /// </summary>
    public void Pause(BulkContext context, GarbeNia.BulkOperation operation)
    {
        Thread.Sleep(operation.DelayIntervalValue);
    }

    #endregion AfterQueries

    #region BeforeQueriesEffortAudit

    /// <summary>
    /// Turns each row of an output table into an AuditEntry in operation.AuditBag, choosing the
    /// kind from the "$action" column. Values come from columns named after each column's
    /// CollationName plus a suffix. For example, column Name is read from "Name_zzzdeleted" for the
    /// old value and from "Name_zzzinserted" for the new value.
    /// </summary>
    public void BuildAuditEntries(GarbeNia.BulkOperation operation, System.Data.DataTable table)
    {
        foreach (System.Data.DataRow row in table.Rows)
        {
            GarbeNia.AuditEntry entry = null;
            // INSERT rows take only new values, and they iterate InputColumns, whereas UPDATE and
            // DELETE rows iterate OutputColumns.
            if (row["$action"].ToString() == "INSERT")
            {
                entry = new GarbeNia.AuditEntry();
                entry.TableName = operation.Context.TargetName;
                // DateTime.Now stamps local time. Every entry built in this loop gets its own
                // reading.
                entry.Date = System.DateTime.Now;
                entry.Action = GarbeNia.AuditActionType.Insert;
                entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                foreach (var column in operation.Context.InputColumns)
                {
                    System.Object newValue = row[column.CollationName + "_zzzinserted"];
                    GarbeNia.AuditEntryItem item = new GarbeNia.AuditEntryItem();
                    item.ColumnName = column.CollationName;
                    item.NewValue = newValue;
                    entry.Values.Add(item);
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                entry = new GarbeNia.AuditEntry();
                entry.TableName = operation.Context.TargetName;
                entry.Date = System.DateTime.Now;
                entry.Action = GarbeNia.AuditActionType.Update;
                entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                foreach (var column in operation.Context.OutputColumns)
                {
                    System.Object oldValue = row[column.CollationName + "_zzzdeleted"];
                    System.Object newValue = row[column.CollationName + "_zzzinserted"];
                    GarbeNia.AuditEntryItem item = new GarbeNia.AuditEntryItem();
                    item.ColumnName = column.CollationName;
                    item.OldValue = oldValue;
                    item.NewValue = newValue;
                    entry.Values.Add(item);
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                entry = new GarbeNia.AuditEntry();
                entry.TableName = operation.Context.TargetName;
                entry.Date = System.DateTime.Now;
                entry.Action = GarbeNia.AuditActionType.Delete;
                entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                foreach (var column in operation.Context.OutputColumns)
                {
                    System.Object oldValue = row[column.CollationName + "_zzzdeleted"];
                    GarbeNia.AuditEntryItem item = new GarbeNia.AuditEntryItem();
                    item.ColumnName = column.CollationName;
                    item.OldValue = oldValue;
                    entry.Values.Add(item);
                }
            }

            operation.AuditBag.Add(entry);
        }
    }

    #endregion BeforeQueriesEffortAudit

    #region CreateConnection

    /// <summary>
    /// Each bulk context gets a TimedConnectionOpener built over its operation.
    /// </summary>
    public override ConnectionHolder CreateConnectionHandle(BulkContext i)
    {
        return new TimedConnectionOpener(i.Operation);
    }

    #endregion CreateConnection

    #region AfterReadersDelete

    /// <summary>
    /// Deletes every table entity that matches the key values of each row in the batch. When
    /// validation is required, it counts each deleted entity and captures its values before
    /// removing it.
    /// </summary>
    protected internal void ExecuteDelete(BulkContext i, DbCommand s)
    {
        BulkOperation bulkOperation = i.Operation;
        dynamic connection = bulkOperation.Connection;
        dynamic fullName = i.Operation.Context.SchemaTable.FullName;
        // GetTable resolves at run time through dynamic binding. The table type's first generic
        // argument is the entity class that Delete must accept.
        dynamic effortTable = connection.GetTable(fullName);
        Type effortClass = effortTable.GetType().GetGenericArguments()[0];
        MethodInfo[] effortMethods = effortTable.GetType().GetMethods();
        // Single demands exactly one public Delete overload that takes the entity class plus one
        // more argument; zero or several matches throw.
        MethodInfo deleteMethod = effortMethods.Single(x => x.Name == "Delete" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == effortClass);

        // The command's transaction starts as the DbTransaction itself and is swapped for its
        // public InternalTransaction property when the transaction type has one. Without a
        // transaction, null is passed to the table.
        object transaction = null;
        if (s.Transaction != null)
        {
            transaction = s.Transaction;
            PropertyInfo propertyInfo = s.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
            if (propertyInfo != null)
            {
                transaction = propertyInfo.GetValue(s.Transaction, null);
            }
        }

        // The bounds are inclusive. With CurrentIndex 0 and MaxIndex 2, three rows are processed,
        // and MoveNext runs before each lookup so that GetAllByPrimaryKeys reads the right row.
        for (int n = i.CurrentIndex; n <= i.MaxIndex; n++)
        {
            i.CurrentData.MoveNext();
            dynamic effortResult = GetAllByPrimaryKeys(i, effortTable, effortClass, transaction);

            // A row with no match is skipped silently and adds nothing to the counters. A row with
            // several matches deletes, counts and audits each one.
            if (effortResult.Count > 0)
            {
                foreach (dynamic entity in effortResult)
                {
                    // Counters and audit data exist only under RequiresRowsAffectedValidation.
                    // IsAuditEnabled then only decides whether the entry is kept.
                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
                        bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Deleted, 1);

                        GarbeNia.AuditEntry entry = new GarbeNia.AuditEntry();
                        entry.TableName = bulkOperation.Context.TargetName;
                        entry.Date = System.DateTime.Now;
                        entry.Action = GarbeNia.AuditActionType.Delete;
                        entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                        // The entry is added to the bag before its values are filled. Because the
                        // bag holds the same object, the later Values.Add calls still appear in
                        // the stored entry.
                        if (bulkOperation.IsAuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(entry);
                        }

                        foreach (var column in bulkOperation.Context.OutputColumns)
                        {
                            // Old values are read from the entity's public property named by
                            // CollationName, before the delete runs.
                            object oldValue = entity.GetType().GetProperty(column.CollationName).GetValue(entity, null);
                            GarbeNia.AuditEntryItem auditValue = new GarbeNia.AuditEntryItem();
                            auditValue.ColumnName = column.CollationName;
                            auditValue.OldValue = oldValue;
                            entry.Values.Add(auditValue);
                        }
                    }

                    deleteMethod.Invoke(effortTable, new object[] { entity, transaction });
                }
            }
        }
    }

    #endregion AfterReadersDelete

    #region AfterReadersInsert

    /// <summary>
    /// Inserts one new entity per batch row. The entity is built by the table's EntityInitializer
    /// from a value array in schema column order. After the insert, values for DefaultColumns are
    /// copied back from the entity into the caller's row.
    /// </summary>
    protected internal void ExecuteInsert(BulkContext i, DbCommand s)
    {
        BulkOperation bulkOperation = i.Operation;
        dynamic connection = bulkOperation.Connection;
        dynamic fullName = i.Operation.Context.SchemaTable.FullName;
        dynamic effortTable = connection.GetTable(fullName);

        System.Reflection.MethodInfo[] efm = effortTable.GetType().GetMethods();
        var insertMethod = efm.Single(ax => ax.Name == "Insert" && ax.GetParameters().Length == 2);

        // EntityInitializer is read from the dynamic table name object. It receives one object per
        // schema column, in the order of SchemaTable.Columns.
        Func<Object[], Object> effortInitializer = (Func<Object[], Object>)fullName.EntityInitializer;

        var schemaTable = i.Operation.Context.SchemaTable;
        // Unlike ExecuteDelete, the transaction stays null unless the command's transaction
        // exposes a public InternalTransaction property.
        System.Object transaction = null;
        if (s.Transaction != null)
        {
            System.Reflection.PropertyInfo prop = s.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (prop != null)
            {
                transaction = prop.GetValue(s.Transaction, null);
            }
        }

        for (int ix = i.CurrentIndex; ix <= i.MaxIndex; ix++)
        {
            i.CurrentData.MoveNext();

            // generate effort entity

            var effortValues = new object[schemaTable.Columns.Count];
            // Each schema column is filled from the caller's data when SkippedColumns has an entry
            // with the same name. SingleOrDefault throws if two entries share that name.
            for (int j = 0; j < schemaTable.Columns.Count; j++)
            {
                var column = schemaTable.Columns[j];
                ColumnMappingState mapping = bulkOperation.Context.SkippedColumns
                   .SingleOrDefault(x => x.CollationName == column.Name);
                if (mapping != null)
                {
                    Object oval = i.CurrentData.GetValue(mapping.Reference);
                    // The value is converted for the schema column's CLR type. An enum result is
                    // then reduced to its underlying numeric type; for example, an enum backed by
                    // byte becomes a plain byte.
                    oval = ConvertClrValue(i, oval, column.ClrType);
                    if (oval != null)
                    {
                        Type und = oval.GetType();
                        if (und.IsEnum)
                        {
                            Type und2 = und.GetEnumUnderlyingType();
                            oval = Convert.ChangeType(oval, und2);
                        }
                    }
                    effortValues[j] = oval;
                }
                else
                {
                    // An identity column with no mapped value gets a zero boxed as its own integer
                    // type, such as 0L for Int64, because a boxed value can only be unboxed to its
                    // exact type. Any other unmapped column stays null.
                    if (column.IsIdentity)
                    {
                        if (column.ClrType != null)
                        {
                            if (column.ClrType == typeof(Int32))
                            {
                                effortValues[j] = 0;
                            }
                            else if (column.ClrType == typeof(UInt32))
                            {
                                effortValues[j] = 0U;
                            }
                            else if (column.ClrType == typeof(Int64))
                            {
                                effortValues[j] = 0L;
                            }
                            else if (column.ClrType == typeof(UInt64))
                            {
                                effortValues[j] = (UInt64)0;
                            }
                            else if (column.ClrType == typeof(Int16))
                            {
                                effortValues[j] = (Int16)0;
                            }
                            else if (column.ClrType == typeof(UInt16))
                            {
                                effortValues[j] = (UInt16)0;
                            }
                            else
                            {
                                effortValues[j] = 0;
                            }
                        }
                        else
                        {
                            effortValues[j] = 0;
                        }
                    }
                }
            }

            // insert

            var effortEntity = effortInitializer(effortValues);

            // The transaction is passed as the second argument, and null is passed when none was
            // found.
            insertMethod.Invoke(effortTable, new[] { effortEntity, transaction });

            // Affected and Inserted each rise by one per inserted row. New values are read from
            // the entity after Insert returns.
            if (bulkOperation.RequiresRowsAffectedValidation)
            {
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);

                GarbeNia.AuditEntry entry = new GarbeNia.AuditEntry();
                entry.TableName = bulkOperation.Context.TargetName;
                entry.Date = System.DateTime.Now;
                entry.Action = GarbeNia.AuditActionType.Insert;
                entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                if (bulkOperation.IsAuditEnabled)
                {
                    bulkOperation.AuditBag.Add(entry);
                }

                foreach (var x in bulkOperation.Context.OutputColumns)
                {
                    Object obj = effortEntity.GetType().GetProperty(x.CollationName).GetValue(effortEntity, null);
                    GarbeNia.AuditEntryItem auditValue = new GarbeNia.AuditEntryItem();
                    auditValue.ColumnName = x.CollationName;
                    auditValue.NewValue = obj;
                    entry.Values.Add(auditValue);
                }
            }

            // For each DefaultColumns entry, the value is read from the inserted entity, converted
            // back for the caller, and written into the current row at that column's Reference.
            // This returns values the table supplied to the caller.
            if (bulkOperation.Context.DefaultColumns.Count > 0)
            {
                foreach (var j in bulkOperation.Context.DefaultColumns)
                {
                    System.Reflection.PropertyInfo column = effortEntity.GetType().GetProperty(j.CollationName);
                    object obj = ConvertValueReverse(i, column.GetValue(effortEntity, null), j.SchemaColumn.ClrType);
                    i.CurrentData.SetValue(j.Reference, obj);
                }
            }
        }
    }

    #endregion AfterReadersInsert

    #region FindPrimaryKeyIndexForUpdate

    /// <summary>
    /// Finds the first schema index whose Names contain every ConvertedColumns name. For keys {Id}
    /// and indexes [{Name}, {Id}], the second index is chosen.
    /// </summary>
    protected internal LoadOptions FindPrimaryKeyIndex(BulkContext i)
    {
        foreach (var index in i.Operation.Context.SchemaTable.Indexes)
        {
            var found = true;
            foreach (var column in i.Operation.Context.ConvertedColumns)
            {
                // found holds only the result of the latest column, and the loop stops at the
                // first miss. An empty ConvertedColumns leaves found true, so the first index is
                // taken.
                found = index.Names.Contains(column.CollationName);

                if (!found)
                {
                    break;
                }
            }

            if (found)
            {
                // A covering index is returned only when its CaseSensitive flag is set. Otherwise
                // an exception is thrown at once, and later indexes are never examined.
                if (index.CaseSensitive)
                {
                    return index;
                }
                else
                {
                    throw new Exception("Only unique index are supported at this moment.");
                }
            }
        }

        // Reached when no index covers all key columns, or when there are no indexes at all.
        throw new Exception("No index found for the primary keys.");
    }

    #endregion FindPrimaryKeyIndexForUpdate

    #region AfterReadersMerge

    /// <summary>
    /// Update-or-insert pass, which FinishMergeCommand calls. Each row's key lookup decides the
    /// branch: matching entities are overwritten from TypedColumns, and a row with no match is
    /// inserted the way ExecuteInsert does it. Both branches copy DefaultColumns values back into
    /// the caller's row.
    /// </summary>
    protected internal void ExecuteUpdate(BulkContext i, DbCommand s)
    {
        BulkOperation bulkOperation = i.Operation;
        dynamic connection = bulkOperation.Connection;
        dynamic fullName = i.Operation.Context.SchemaTable.FullName;
        dynamic effortTable = connection.GetTable(fullName);
        Type effortClass = effortTable.GetType().GetGenericArguments()[0];
        Func<Object[], Object> effortInitializer = (Func<Object[], Object>)fullName.EntityInitializer;
        GarbeNia.Internal.InformationSchema.Table informationSchemaTable = i.Operation.Context.SchemaTable;
        System.Reflection.MethodInfo[] effortMethods = effortTable.GetType().GetMethods();
        // Update must take the entity class as its first parameter. Insert is matched only by name
        // and by having two parameters, and each lookup requires exactly one match.
        System.Reflection.MethodInfo updateMethod = effortMethods.Single(x => x.Name == "Update" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == effortClass);
        System.Reflection.MethodInfo insertMethod = effortMethods.Single(x => x.Name == "Insert" && x.GetParameters().Length == 2);

        // Despite its name, this holds the unwrapped InternalTransaction when one exists, and null
        // otherwise.
        object noTransaction = null;
        if (s.Transaction != null)
        {
            System.Reflection.PropertyInfo propertyInfo = s.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (propertyInfo != null)
            {
                noTransaction = propertyInfo.GetValue(s.Transaction, null);
            }
        }

        for (int n = i.CurrentIndex; n <= i.MaxIndex; n++)
        {
            i.CurrentData.MoveNext();
            dynamic effortResult = GetAllByPrimaryKeys(i, effortTable, effortClass, noTransaction);

            if (effortResult.Count > 0)
            {
                foreach (dynamic entity in effortResult)
                {
                    // entry stays null unless validation is required. The NewValue pass after
                    // Update is guarded by the same flag, so it is never reached with a null
                    // entry.
                    GarbeNia.AuditEntry entry = null;
                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
                        bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);

                        entry = new GarbeNia.AuditEntry();
                        entry.TableName = bulkOperation.Context.TargetName;
                        entry.Date = System.DateTime.Now;
                        entry.Action = GarbeNia.AuditActionType.Update;
                        entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                        if (bulkOperation.IsAuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(entry);
                        }

                        // Old values are captured in OutputColumns order before any property is
                        // overwritten.
                        foreach (var column in bulkOperation.Context.OutputColumns)
                        {
                            object oldValue = entity.GetType().GetProperty(column.CollationName).GetValue(entity, null);
                            GarbeNia.AuditEntryItem auditValue = new GarbeNia.AuditEntryItem();
                            auditValue.ColumnName = column.CollationName;
                            auditValue.OldValue = oldValue;
                            entry.Values.Add(auditValue);
                        }
                    }

                    // Every TypedColumns value from the current row is converted, reduced to its
                    // numeric base if it is an enum, and set on the matched entity through a
                    // public or non-public property. The entity is then passed to Update.
                    foreach (var column in bulkOperation.Context.TypedColumns)
                    {
                        var value = i.CurrentData.GetValue(column.Reference);

                        value = ConvertClrValue(i, value, column.SchemaColumn.ClrType);

                        if (value != null)
                        {
                            Type und = value.GetType();
                            if (und.IsEnum)
                            {
                                Type und2 = und.GetEnumUnderlyingType();
                                value = Convert.ChangeType(value, und2);
                            }
                        }

                        dynamic effortColumn = entity.GetType().GetProperty(column.CollationName,
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        effortColumn.SetValue(entity, value, null);
                    }

                    updateMethod.Invoke(effortTable, new object[] { entity, noTransaction });

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        // entry.Values[a] lines up with OutputColumns[a] only because both lists
                        // were filled in the same order above. The indexes must stay in step if
                        // either loop changes.
                        for (int a = 0; a < bulkOperation.Context.OutputColumns.Count; a++)
                        {
                            var column = bulkOperation.Context.OutputColumns[a];
                            object newValue = entity.GetType().GetProperty(column.CollationName).GetValue(entity, null);
                            entry.Values[a].NewValue = newValue;
                        }
                    }

                    // extract generated values from effort entity and set entity with it

                    if (bulkOperation.Context.DefaultColumns.Count > 0)
                    {
                        foreach (var column in bulkOperation.Context.DefaultColumns)
                        {
                            dynamic effortColumn = entity.GetType().GetProperty(column.CollationName);
                            dynamic obj = ConvertValueReverse(i, effortColumn.GetValue(entity, null), column.SchemaColumn.ClrType);
                            i.CurrentData.SetValue(column.Reference, obj);
                        }
                    }
                }
            }
            else
            {
                // The no-match branch duplicates ExecuteInsert's value building: mapped
                // SkippedColumns are converted and enums reduced, while unmapped identity columns
                // get a typed zero.
                var effortValues = new object[informationSchemaTable.Columns.Count];
                for (int ix = 0; ix < informationSchemaTable.Columns.Count; ix++)
                {
                    var column = informationSchemaTable.Columns[ix];
                    ColumnMappingState mapping = bulkOperation.Context.SkippedColumns
                       .SingleOrDefault(ax => ax.CollationName == column.Name);
                    if (mapping != null)
                    {
                        Object oval = i.CurrentData.GetValue(mapping.Reference);
                        oval = ConvertClrValue(i, oval, column.ClrType);
                        if (oval != null)
                        {
                            Type und = oval.GetType();
                            if (und.IsEnum)
                            {
                                Type und2 = und.GetEnumUnderlyingType();
                                oval = Convert.ChangeType(oval, und2);
                            }
                        }
                        effortValues[ix] = oval;
                    }
                    else
                    {
                        if (column.IsIdentity)
                        {
                            if (column.ClrType != null)
                            {
                                if (column.ClrType == typeof(System.Int32))
                                {
                                    effortValues[ix] = 0;
                                }
                                else if (column.ClrType == typeof(System.UInt32))
                                {
                                    effortValues[ix] = 0U;
                                }
                                else if (column.ClrType == typeof(System.Int64))
                                {
                                    effortValues[ix] = 0L;
                                }
                                else if (column.ClrType == typeof(System.UInt64))
                                {
                                    effortValues[ix] = 0UL;
                                }
                                else if (column.ClrType == typeof(System.Int16))
                                {
                                    effortValues[ix] = (Int16)0;
                                }
                                else if (column.ClrType == typeof(System.UInt16))
                                {
                                    effortValues[ix] = (UInt16)0;
                                }
                                else
                                {
                                    effortValues[ix] = 0;
                                }
                            }
                            else
                            {
                                effortValues[ix] = 0;
                            }
                        }
                    }
                }

                object effortEntity = effortInitializer(effortValues);
                // Counts for this branch go to Inserted, not Updated, so one batch can raise both
                // counters.
                insertMethod.Invoke(effortTable, new object[] { effortEntity, noTransaction });

                if (bulkOperation.RequiresRowsAffectedValidation)
                {
                    bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
                    bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);

                    GarbeNia.AuditEntry entry = new GarbeNia.AuditEntry();
                    entry.TableName = bulkOperation.Context.TargetName;
                    entry.Date = System.DateTime.Now;
                    entry.Action = GarbeNia.AuditActionType.Insert;
                    entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                    if (bulkOperation.IsAuditEnabled)
                    {
                        bulkOperation.AuditBag.Add(entry);
                    }

                    foreach (var x in bulkOperation.Context.OutputColumns)
                    {
                        Object obj = effortEntity.GetType().GetProperty(x.CollationName).GetValue(effortEntity, null);
                        GarbeNia.AuditEntryItem auditValue = new GarbeNia.AuditEntryItem();
                        auditValue.ColumnName = x.CollationName;
                        auditValue.NewValue = obj;
                        entry.Values.Add(auditValue);
                    }
                }

                if (bulkOperation.Context.DefaultColumns.Count > 0)
                {
                    foreach (var generated in bulkOperation.Context.DefaultColumns)
                    {
                        System.Reflection.PropertyInfo property = effortEntity.GetType().GetProperty(generated.CollationName);
                        object value = ConvertValueReverse(i, property.GetValue(effortEntity, null), generated.SchemaColumn.ClrType);
                        i.CurrentData.SetValue(generated.Reference, value);
                    }
                }
            }
        }
    }

    #endregion AfterReadersMerge

    #region AfterReadersUpdate

    /// <summary>
    /// Update-only pass, which FinishUpdateCommand calls. Entities matching each row's keys are
    /// overwritten from TypedColumns and saved. A row with no match is skipped, adding neither a
    /// count nor an audit entry.
    /// </summary>
    protected internal void ExecuteMerge(BulkContext i, DbCommand s)
    {
        BulkOperation bulkOperation = i.Operation;
        dynamic connection = bulkOperation.Connection;
        dynamic fullName = i.Operation.Context.SchemaTable.FullName;
        dynamic effortTable = connection.GetTable(fullName);
        Type effortClass = effortTable.GetType().GetGenericArguments()[0];
        System.Reflection.MethodInfo[] effortMethods = effortTable.GetType().GetMethods();
        // No Insert method is resolved here, since rows that are missing are never created.
        System.Reflection.MethodInfo updateMethod = effortMethods.Single(x => x.Name == "Update" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == effortClass);

        // Holds the unwrapped InternalTransaction when the command's transaction exposes one;
        // otherwise the table receives null.
        Object noTransaction = null;

        if (s.Transaction != null)
        {
            System.Reflection.PropertyInfo pi = s.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            if (pi != null)
            {
                noTransaction = pi.GetValue(s.Transaction, null);
            }
        }

        for (int ix = i.CurrentIndex; ix <= i.MaxIndex; ix++)
        {
            i.CurrentData.MoveNext();

            dynamic effortResult = GetAllByPrimaryKeys(i, effortTable, effortClass, noTransaction);

            if (effortResult.Count > 0)
            {
                foreach (dynamic entity in effortResult)
                {
                    GarbeNia.AuditEntry entry = null;
                    // entry exists only under RequiresRowsAffectedValidation. The NewValue pass
                    // below uses the same guard, so it always has an entry to fill.
                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
                        bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);

                        entry = new GarbeNia.AuditEntry();
                        entry.TableName = bulkOperation.Context.TargetName;
                        entry.Date = System.DateTime.Now;
                        entry.Action = GarbeNia.AuditActionType.Update;
                        entry.Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>();
                        if (bulkOperation.IsAuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(entry);
                        }

                        foreach (var b in bulkOperation.Context.OutputColumns)
                        {
                            object oldValue = entity.GetType().GetProperty(b.CollationName).GetValue(entity, null);
                            GarbeNia.AuditEntryItem auditValue = new GarbeNia.AuditEntryItem();
                            auditValue.ColumnName = b.CollationName;
                            auditValue.OldValue = oldValue;
                            entry.Values.Add(auditValue);
                        }
                    }

                    // Row values go through ConvertClrValue and enum reduction before being set by
                    // reflection, the same path ExecuteUpdate uses.
                    foreach (var column in bulkOperation.Context.TypedColumns)
                    {
                        var value = i.CurrentData.GetValue(column.Reference);

                        value = ConvertClrValue(i, value, column.SchemaColumn.ClrType);

                        if (value != null)
                        {
                            Type und = value.GetType();
                            if (und.IsEnum)
                            {
                                Type und2 = und.GetEnumUnderlyingType();
                                value = Convert.ChangeType(value, und2);
                            }
                        }

                        dynamic effortColumn = entity.GetType().GetProperty(column.CollationName,
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        effortColumn.SetValue(entity, value, null);
                    }

                    updateMethod.Invoke(effortTable, new object[] { entity, noTransaction });

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        // NewValue is matched to each item by position. This assumes entry.Values
                        // was filled in OutputColumns order in the loop above.
                        for (int a = 0; a < bulkOperation.Context.OutputColumns.Count; a++)
                        {
                            var column = bulkOperation.Context.OutputColumns[a];
                            object newValue = entity.GetType().GetProperty(column.CollationName).GetValue(entity, null);
                            entry.Values[a].NewValue = newValue;
                        }
                    }

                    // Values are read back after Update, so the caller's row receives whatever the
                    // entity holds once the update has run.
                    if (bulkOperation.Context.DefaultColumns.Count > 0)
                    {
                        foreach (var column in bulkOperation.Context.DefaultColumns)
                        {
                            dynamic effortColumn = entity.GetType().GetProperty(column.CollationName);
                            var oldValue = effortColumn.GetValue(entity, null);
                            dynamic obj = ConvertValueReverse(i, oldValue, column.SchemaColumn.ClrType);
                            i.CurrentData.SetValue(column.Reference, obj);
                        }
                    }
                }
            }
        }
    }

    #endregion AfterReadersUpdate

    #region ApplyInsertedValues

    /// <summary>
    /// Copies generated values from a result table back into the caller's rows. Each row's
    /// "ZZZ_Index" column gives the target row position, and the values come from the
    /// "_zzzinserted" columns of DefaultColumns.
    /// </summary>
    internal void ApplyInsertedValues(BulkContext i, DataTable dt)
    {
        // Unlike the Execute methods, this writes through the indexed SetValue overload at the row
        // that ZZZ_Index gives, not at the current row. Values are stored as read, with no
        // ConvertValueReverse. Convert.ToInt32 throws if ZZZ_Index is DBNull.
        GarbeNia.BulkOperation bulkOperation = i.Operation;
        foreach (System.Data.DataRow row in dt.Rows)
        {
            Int32 index = Convert.ToInt32(row["ZZZ_Index"]);
            foreach (var item in bulkOperation.Context.DefaultColumns)
            {
                System.Object value = row[item.CollationName + "_zzzinserted"];

                i.CurrentData.SetValue(index, item.Reference, value);
            }
        }
    }

    #endregion ApplyInsertedValues

    /// <summary>
    /// Delete batches go to ExecuteDelete.
    /// </summary>
    public override void FinishDeleteCommand(BulkContext i, System.Data.Common.DbCommand s)
    {
        ExecuteDelete(i, s);
    }

    /// <summary>
    /// Insert batches go to ExecuteInsert.
    /// </summary>
    public override void FinishInsertCommand(BulkContext i, System.Data.Common.DbCommand s)
    {
        ExecuteInsert(i, s);
    }

    /// <summary>
    /// Merge batches go to ExecuteUpdate, which updates matched rows and inserts the rest.
    /// </summary>
    public override void FinishMergeCommand(BulkContext i, System.Data.Common.DbCommand s)
    {
        ExecuteUpdate(i, s);
    }

    /// <summary>
    /// Update batches go to ExecuteMerge, which only updates rows that already exist.
    /// </summary>
    public override void FinishUpdateCommand(BulkContext i, System.Data.Common.DbCommand s)
    {
        ExecuteMerge(i, s);
    }
}
