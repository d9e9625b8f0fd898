/*
 * Performs bulk delete, insert, update and merge batches by acting directly on the table object
 * that the connection's GetTable returns for the destination. The DbCommand each hook receives is
 * not executed; only its Transaction is read. Each After*Command override hands the batch to one
 * Execute method. That method advances action.BatchRecords once per source row, finds matching
 * entities through GetAllByPrimaryKeys, and calls the table's Delete, Update or Insert with the
 * resolved transaction. Values pass through ConvertValueForward on the way in and
 * ConvertValueReverse on the way back to action.Source; when TrackChanges is set, row counts and
 * audit entries are recorded per entity.
 */
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using GarbeNia.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Reflection;
using System.Data.Common;
using System.Data;

/// <summary>
/// Overrides the base executor's after-command hooks and session creation. It keeps no instance
/// fields: all state comes from the OperationContext and BulkOperation passed into each call.
/// </summary>
internal class BulkOperationExecutor3 : BulkOperationExecutor2
{
    /// <summary>
    /// Turns a value read from an entity back into the form the source side expects, using the
    /// converter object held inside the connection.
    /// </summary>
    public static object ConvertValueReverse(OperationContext action, object value, Type type)
    {
        var connection = action.BulkOperation.Connection;

        // Both fields are looked up by name, including non-public ones. If either is missing,
        // GetField returns null and the chained GetValue call throws a NullReferenceException.
        var state = connection.GetType().GetField("container", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(connection);
        var converterProvider = state.GetType().GetField("converter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(state);

        var method = converterProvider.GetType().GetMethod("ConvertClrObjectReverse");

        // If the converter has no public ConvertClrObjectReverse method, the value is handed back
        // unchanged.
        if (method != null)
            return method.Invoke(converterProvider, new object[] { value, type});
        else
            return value;
    }
    /// <summary>
    /// Converts a source value into the CLR type of the destination column before it is stored on
    /// an entity or passed to the entity initializer. Unlike the reverse path, this expects
    /// ConvertClrObject to exist and has no pass-through branch.
    /// </summary>
    public static object ConvertValueForward(OperationContext action, object value, Type type)
    {
        var connection = action.BulkOperation.Connection;

        var state = connection.GetType().GetField("container", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(connection);
        var converterProvider = state.GetType().GetField("converter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(state);

        // The method is invoked with the value and target type in that order, matching the reverse
        // call above.
        var method = converterProvider.GetType().GetMethod("ConvertClrObject");
        return method.Invoke(converterProvider, new object[] { value, type });
    }
    /// <summary>
    /// Picks the first two-parameter Queryable.Where found by reflection. GetAllByPrimaryKeys
    /// closes it over the entity type on each call.
    /// </summary>
    public static MethodInfo WhereMethod = typeof(Queryable).GetMethods().First(i => i.Name == "Where" 
    && i.GetParameters().Length == 2
    );
    /// <summary>
    /// Returns every entity in the table whose primary-key properties equal the current record's
    /// key values. It needs BatchRecords to be positioned on a record, so callers call MoveNext
    /// first.
    /// </summary>
    public static List<object> GetAllByPrimaryKeys(OperationContext action, object effortTable, Type genericType, object transaction)
    {

        // Execute is looked up on the table itself, with non-public methods allowed. It is called
        // with the built query and the transaction so that the read runs inside that transaction.
        var Execute = effortTable.GetType().GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        var parameter = Expression.Parameter(typeof(object));
        // The lambda parameter is typed object and cast to IQueryable<T>, so the compiled delegate
        // accepts the table as a plain object. The table must be castable to IQueryable of the
        // entity type.
        Expression whereExpression = Expression.Convert( parameter, typeof(IQueryable<>).MakeGenericType(genericType));

        var method = WhereMethod.MakeGenericMethod(new Type[] { genericType });

        // Each key adds one chained Where. For example, keys Id = 5 and TenantId = 2 give
        // table.Where(x => x.Id == 5).Where(x => x.TenantId == 2). With no key columns the query
        // is the whole table.
        foreach (var primaryKeys in action.BulkOperation.context.PrimaryKeyColumns)
        {
            // Reads the key from the record BatchRecords is currently on, not from a fixed index.
            var value = action.BatchRecords.GetValue(primaryKeys.Accessor);

            var pe = Expression.Parameter(genericType, "x");
            var left = Expression.PropertyOrField(pe, primaryKeys.Name);
            // The constant is typed to the property's type. Expression.Constant throws
            // ArgumentException if the record value is not of that type, for example a null for a
            // non-nullable int key.
            var right = Expression.Constant(value, left.Type);

            var whereLambda = Expression.Lambda(Expression.Equal(left, right), pe);

            whereExpression = Expression.Call(null, method, whereExpression, whereLambda);
        }

        // Compiling and invoking only builds the IQueryable; no rows are read until Execute is
        // called below.
        var result = (IQueryable)Expression.Lambda<Func<object, object>>(whereExpression, parameter).Compile().Invoke(effortTable);

        var list = new List<object>();
        // The results are copied into a list, so callers loop over a fixed snapshot while they
        // delete or update those same entities.
        var resultData = (IEnumerable)Execute.Invoke(effortTable, new object[]{ result, transaction});
        foreach (var item in resultData)
            list.Add(item);

        return list;
    }

    /// <summary>
    /// Does no setup; the bulk operation argument is not used.
    /// </summary>
    public void Initialize(BulkOperation bulkOperation)
    {

    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayInterval milliseconds between batches.
    /// </summary>
    public void DelayBetweenBatches4(OperationContext action, BulkOperation bulkOperation)
    {
        // An interval of zero only gives up the rest of the thread's current time slice. The
        // action argument is not used.
        System.Threading.Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Builds one audit entry per row of a result table and adds it to bulkOperation.AuditEntries.
    /// Each row carries its action in the "$action" column and its values in columns suffixed
    /// _zzzinserted (new) and _zzzdeleted (old).
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable reader)
    {
        foreach (DataRow row in reader.Rows)
        {
            AuditEntry auditItem = null;
            switch (row["$action"].ToString())
            {
                case "INSERT":
                    {
                        // Every entry is stamped with local time from DateTime.Now, not UTC.
                        auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                        // Insert rows are audited over ColumnsToOperate and record only new
                        // values. Update and delete rows use ColumnsToAudit instead.
                        foreach (var col in bulkOperation.context.ColumnsToOperate)
                        {
                            var value = row[col.Name + "_zzzinserted"];

                            auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, NewValue = value });
                        }
                        break;
                    }
                case "UPDATE":
                    {
                        auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                        foreach (var col in bulkOperation.context.ColumnsToAudit)
                        {
                            // For an update, the same column name is read twice, once with each
                            // suffix, giving the before and after values in one AuditEntryItem.
                            var oldValue = row[col.Name + "_zzzdeleted"];
                            var newValue = row[col.Name + "_zzzinserted"];

                            auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, OldValue = oldValue, NewValue = newValue });
                        }
                        break;
                    }
                case "DELETE":
                    {
                        auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };
                        foreach (var col in bulkOperation.context.ColumnsToAudit)
                        {
                            // Delete rows record only the old value; NewValue stays unset.
                            var oldValue = row[col.Name + "_zzzdeleted"];

                            auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, OldValue = oldValue});
                        }
                        break;
                    }
            }

            bulkOperation.AuditEntries.Add(auditItem);
        }
    }

    /// <summary>
    /// Each operation context gets a new StringConnectionOpener built from its own bulk operation.
    /// </summary>
    public override DisposableConnectionBase CreateSessionContext(OperationContext action)
    {
        return new StringConnectionOpener(action.BulkOperation);
    }

    /// <summary>
    /// Deletes every entity matching the primary keys of each source row in the batch, capturing
    /// audit values before removal.
    /// </summary>
    protected internal void ExecuteDelete(OperationContext action, DbCommand command)
    {
        var bulkOperation = action.BulkOperation;
        dynamic effortContext = bulkOperation.Connection;
        dynamic dbObject = action.BulkOperation.context.DestinationTable.DbObject;
        // Connection and DbObject are dynamic, so GetTable is bound at run time against whatever
        // types they hold.
        object effortTable = effortContext.GetTable(dbObject);

        // The table type must be generic, with the entity type as its first type argument.
        var entityType = effortTable.GetType().GetGenericArguments()[0];
        // Single throws InvalidOperationException unless exactly one two-parameter Delete takes
        // the entity type first.
        var deleteMethod = effortTable.GetType().GetMethods().Single(m => m.Name == "Delete" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == entityType);

        object transaction = null;
        // The command's transaction object is used as is, unless its type has a public
        // InternalTransaction property, in which case that property's value replaces it.
        if (command.Transaction != null)
        {
            transaction = command.Transaction;

            var pi = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
            if (pi != null)
                transaction = pi.GetValue(command.Transaction, null);
        }

        // StartIndex and EndIndex are inclusive, so the reader is advanced EndIndex - StartIndex
        // + 1 times. For example, 10..19 gives ten reads, one per source row.
        for (var index = action.StartIndex; index <= action.EndIndex; index++)
        {
            // MoveNext must come before GetAllByPrimaryKeys, because the lookup reads key values
            // from the current record.
            action.BatchRecords.MoveNext();

            var listItem = GetAllByPrimaryKeys(action, effortTable, entityType, transaction);
            if (listItem.Count > 0)
            {
                // A source row can match several entities; each one is deleted and counted
                // separately.
                foreach (var item in listItem)
                {
                    if (bulkOperation.TrackChanges)
                    {
                        // Each deleted entity adds 1 to both the total and the deleted counters;
                        // nothing is counted when TrackChanges is off.
                        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);

                        var auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                        // The entry is built whenever TrackChanges is set, but it is only kept in
                        // AuditEntries when UseAudit is also set. Values added below still reach
                        // it, since the list holds the same object.
                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditEntries.Add(auditItem);

                        foreach (var col in bulkOperation.context.ColumnsToAudit)
                        {
                            // Only public properties are read here; a ColumnsToAudit name with no
                            // public property makes GetProperty return null and the call throw.
                            var value = item.GetType().GetProperty(col.Name).GetValue(item, null);

                            auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, OldValue = value });
                        }
                    }

                    // The delete runs after the old values are read, so the audit entry holds the
                    // state before removal.
                    deleteMethod.Invoke(effortTable, new object[] { item, transaction });
                }
            }
        }
    }
    /// <summary>
    /// Updates the entities matching each source row's primary keys. Source rows with no match are
    /// skipped and nothing is inserted for them.
    /// </summary>
    protected internal void ExecuteUpdateAlternate(OperationContext action, DbCommand command)
    {
        var bulkOperation = action.BulkOperation;
        dynamic effortContext = bulkOperation.Connection;
        dynamic dbObject = action.BulkOperation.context.DestinationTable.DbObject;
        object effortTable = effortContext.GetTable(dbObject);

        var entityType = effortTable.GetType().GetGenericArguments()[0];
        var updateMethod = effortTable.GetType().GetMethods().Single(m => m.Name == "Update" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == entityType);

        // Here the transaction stays null unless the command's transaction type exposes a public
        // InternalTransaction property.
        object transaction = null;
        if (command.Transaction != null)
        {
            var pi = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
            if (pi != null)
                transaction = pi.GetValue(command.Transaction, null);
        }

        for (var index = action.StartIndex; index <= action.EndIndex; index++)
        {
            action.BatchRecords.MoveNext();

            var listItem = GetAllByPrimaryKeys(action, effortTable, entityType, transaction);
            if (listItem.Count > 0)
            {
                foreach (var item in listItem)
                {
                    AuditEntry auditItem = null;
                    // When TrackChanges is set, old values are captured before any property is
                    // changed.
                    if (bulkOperation.TrackChanges)
                    {
                        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);

                        auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditEntries.Add(auditItem);

                        foreach (var col in bulkOperation.context.ColumnsToAudit)
                        {
                            var value = item.GetType().GetProperty(col.Name).GetValue(item, null);

                            auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, OldValue = value });
                        }
                    }

                    // Copies each updatable column from the current record onto the matched
                    // entity.
                    foreach (var col in bulkOperation.context.ColumnsToOperateUpdate)
                    {
                        object value = action.BatchRecords.GetValue(col.Accessor);
                        value = ConvertValueForward(action, value, col.DestinationColumn.ClrType);

                        // Enums are stored as their underlying number. For example, an int-based
                        // enum value Status.Active (2) becomes a boxed int 2 before it is set on
                        // the property.
                        if (value != null && value.GetType().IsEnum)
                            value = Convert.ChangeType(value, value.GetType().GetEnumUnderlyingType());

                        // Setters are found even when non-public, unlike the public-only reads
                        // used for auditing.
                        item.GetType().GetProperty(col.Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(item, value, null);
                    }

                    // The changed entity is written back through the table's Update with the
                    // transaction.
                    updateMethod.Invoke(effortTable, new object[] { item, transaction });

                    if (bulkOperation.TrackChanges)
                    {
                        // Values[i] lines up with ColumnsToAudit[i] because both were filled in
                        // the same order above. This only holds if the column list is not changed
                        // in between.
                        for (var i = 0; i < bulkOperation.context.ColumnsToAudit.Count; i++)
                        {
                            var col = bulkOperation.context.ColumnsToAudit[i];

                            var value = item.GetType().GetProperty(col.Name).GetValue(item, null);

                            auditItem.Values[i].NewValue = value;
                        }
                    }

                    // Each user-defined column is read back from the updated entity, converted in
                    // reverse and written into action.Source at that column's accessor.
                    if (bulkOperation.context.UserDefinedColumns.Count > 0)
                    {
                        foreach (var col in bulkOperation.context.UserDefinedColumns)
                        {
                            var propertyInfo = item.GetType().GetProperty(col.Name);
                            var value = ConvertValueReverse(action, propertyInfo.GetValue(item, null), col.DestinationColumn.ClrType);

                            action.Source.SetValue(col.Accessor, value);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Merge path: updates the entities matching each source row's keys. When nothing matches, it
    /// builds and inserts a new entity from the row instead.
    /// </summary>
    protected internal void ExecuteUpdate(OperationContext action, DbCommand command)
    {
        var bulkOperation = action.BulkOperation;
        dynamic effortContext = bulkOperation.Connection;
        dynamic dbObject = action.BulkOperation.context.DestinationTable.DbObject;
        object effortTable = effortContext.GetTable(dbObject);

        var entityType = effortTable.GetType().GetGenericArguments()[0];
        // EntityInitializer builds an entity from an object array ordered like
        // destinationTable.Columns.
        var entityInitializer = (Func<object[], object>)dbObject.EntityInitializer;
        var destinationTable = action.BulkOperation.context.DestinationTable;

        var updateMethod = effortTable.GetType().GetMethods().Single(m => m.Name == "Update" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == entityType);
        // Insert is matched by name and parameter count only, and Single throws if that leaves
        // zero or several methods.
        var add = effortTable.GetType().GetMethods().Single(m => m.Name == "Insert" && m.GetParameters().Length == 2);

        object transaction = null;
        if (command.Transaction != null)
        {
            var property = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
            if (property != null)
                transaction = property.GetValue(command.Transaction, null);
        }

        // One pass per source row; StartIndex and EndIndex are both included, as in ExecuteDelete.
        for (var index = action.StartIndex; index <= action.EndIndex; index++)
        {
            action.BatchRecords.MoveNext();

            var listItem = GetAllByPrimaryKeys(action, effortTable, entityType, transaction);
            if (listItem.Count > 0)
            {
                // The update branch follows the same steps as ExecuteUpdateAlternate: capture old
                // audit values, set the columns, call Update, fill new audit values, then write
                // back user-defined columns.
                foreach (var item in listItem)
                {
                    AuditEntry auditItem = null;
                    if (bulkOperation.TrackChanges)
                    {
                        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);

                        auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditEntries.Add(auditItem);

                        foreach (var col in bulkOperation.context.ColumnsToAudit)
                        {
                            var value = item.GetType().GetProperty(col.Name).GetValue(item, null);

                            auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, OldValue = value });
                        }
                    }

                    foreach (var col in bulkOperation.context.ColumnsToOperateUpdate)
                    {
                        object value = action.BatchRecords.GetValue(col.Accessor);
                        value = ConvertValueForward(action, value, col.DestinationColumn.ClrType);

                        if (value != null && value.GetType().IsEnum)
                            value = Convert.ChangeType(value, value.GetType().GetEnumUnderlyingType());

                        item.GetType().GetProperty(col.Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(item, value, null);
                    }

                    updateMethod.Invoke(effortTable, new object[] { item, transaction });

                    if (bulkOperation.TrackChanges)
                    {
                        for (var i = 0; i < bulkOperation.context.ColumnsToAudit.Count; i++)
                        {
                            var col = bulkOperation.context.ColumnsToAudit[i];

                            var value = item.GetType().GetProperty(col.Name).GetValue(item, null);

                            auditItem.Values[i].NewValue = value;
                        }
                    }

                    if (bulkOperation.context.UserDefinedColumns.Count > 0)
                    {
                        foreach (var col in bulkOperation.context.UserDefinedColumns)
                        {
                            var propertyInfo = item.GetType().GetProperty(col.Name);
                            var value = ConvertValueReverse(action, propertyInfo.GetValue(item, null), col.DestinationColumn.ClrType);

                            action.Source.SetValue(col.Accessor, value);
                        }
                    }
                }
            }
            else
            {
                // Values not set below stay null, so unmapped columns that are not identity
                // columns reach the initializer as null.
                var values = new object[destinationTable.Columns.Count];

                for (var i = 0; i < destinationTable.Columns.Count; i++)
                {
                    var column = destinationTable.Columns[i];
                    // SingleOrDefault throws if two mappings share a column name and returns null
                    // when the column is unmapped.
                    var mapping = bulkOperation.context.ColumnMappings.SingleOrDefault(x => x.Name == column.Name);

                    if (mapping != null)
                    {
                        object value = action.BatchRecords.GetValue(mapping.Accessor);
                        value = ConvertValueForward(action, value, column.ClrType);

                        if (value != null && value.GetType().IsEnum)
                            value = Convert.ChangeType(value, value.GetType().GetEnumUnderlyingType());

                        values[i] = value;
                    }
                    else if (column.IsIdentity)
                    {
                        // An unmapped identity column gets a zero of its own CLR type, for example
                        // 0L for a long column, so the initializer receives a correctly typed
                        // value. Other types fall back to an int 0.
                        if (column.ClrType == typeof(int))
                            values[i] = 0;
                        else if (column.ClrType == typeof(uint))
                            values[i] = 0u;
                        else if (column.ClrType == typeof(long))
                            values[i] = 0L;
                        else if (column.ClrType == typeof(ulong))
                            values[i] = 0ul;
                        else if (column.ClrType == typeof(short))
                            values[i] = (short)0;
                        else if (column.ClrType == typeof(ushort))
                            values[i] = (ushort)0;
                        else
                            values[i] = 0;
                    }
                }

                var effortFakeTableItem = entityInitializer(values);

                // The new entity is inserted with the same transaction used for the key lookup.
                add.Invoke(effortTable, new object[] { effortFakeTableItem, transaction });

                if (bulkOperation.TrackChanges)
                {
                    // Inserts from the merge add to the inserted counter rather than the updated
                    // one.
                    bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                    bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                    var auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                    if (bulkOperation.UseAudit)
                        bulkOperation.AuditEntries.Add(auditItem);

                    foreach (var col in bulkOperation.context.ColumnsToAudit)
                    {
                        // Audit values are read from the entity object passed to Insert, so they
                        // reflect that object after the call.
                        var value = effortFakeTableItem.GetType().GetProperty(col.Name).GetValue(effortFakeTableItem, null);

                        auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, NewValue = value });
                    }
                }

                // User-defined columns are copied back from the inserted entity into
                // action.Source, as in the update branch.
                if (bulkOperation.context.UserDefinedColumns.Count > 0)
                {
                    foreach (var col in bulkOperation.context.UserDefinedColumns)
                    {
                        var propertyInfo = effortFakeTableItem.GetType().GetProperty(col.Name);
                        var value = ConvertValueReverse(action, propertyInfo.GetValue(effortFakeTableItem, null), col.DestinationColumn.ClrType);

                        action.Source.SetValue(col.Accessor, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts one new entity for every source row in the batch without checking for existing keys.
    /// </summary>
    protected internal void ExecuteInsert(OperationContext action, DbCommand command)
    {
        var bulkOperation = action.BulkOperation;
        dynamic effortContext = bulkOperation.Connection;
        dynamic dbObject = action.BulkOperation.context.DestinationTable.DbObject;
        object effortTable = effortContext.GetTable(dbObject);

        var add = effortTable.GetType().GetMethods().Single(m => m.Name == "Insert" && m.GetParameters().Length == 2);
        var entityInitializer = (Func<object[], object>)dbObject.EntityInitializer;
        var destinationTable = action.BulkOperation.context.DestinationTable;

        object transaction = null;
        if (command.Transaction != null)
        {
            var property = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Instance | BindingFlags.Public);
            if (property != null)
                transaction = property.GetValue(command.Transaction, null);
        }

        for (var index = action.StartIndex; index <= action.EndIndex; index++)
        {
            action.BatchRecords.MoveNext();

            // One slot per destination column, filled from mapped source values or identity zeros;
            // every other slot stays null.
            var values = new object[destinationTable.Columns.Count];

            for (var i = 0; i < destinationTable.Columns.Count; i++)
            {
                var column = destinationTable.Columns[i];
                // Mappings are matched to destination columns by exact name.
                var mapping = bulkOperation.context.ColumnMappings.SingleOrDefault(x => x.Name == column.Name);

                if (mapping != null)
                {
                    object value = action.BatchRecords.GetValue(mapping.Accessor);
                    value = ConvertValueForward(action, value, column.ClrType);

                    if (value != null && value.GetType().IsEnum)
                        value = Convert.ChangeType(value, value.GetType().GetEnumUnderlyingType());

                    values[i] = value;
                }
                else if (column.IsIdentity)
                {
                    // Same typed-zero rule as in ExecuteUpdate; for example, a short identity
                    // column gets (short)0.
                    if (column.ClrType == typeof(int))
                        values[i] = 0;
                    else if (column.ClrType == typeof(uint))
                        values[i] = 0u;
                    else if (column.ClrType == typeof(long))
                        values[i] = 0L;
                    else if (column.ClrType == typeof(ulong))
                        values[i] = 0ul;
                    else if (column.ClrType == typeof(short))
                        values[i] = (short)0;
                    else if (column.ClrType == typeof(ushort))
                        values[i] = (ushort)0;
                    else
                        values[i] = 0;
                }
            }

            // The initializer turns the ordered values into an entity instance for the table.
            var effortFakeTableItem = entityInitializer(values);

            add.Invoke(effortTable, new object[] { effortFakeTableItem, transaction });

            // Counters and audit entries are only produced when TrackChanges is set; the audit
            // entry is kept only when UseAudit is also set.
            if (bulkOperation.TrackChanges)
            {
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                var auditItem = new AuditEntry() { TableName = bulkOperation.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                if (bulkOperation.UseAudit)
                    bulkOperation.AuditEntries.Add(auditItem);

                foreach (var col in bulkOperation.context.ColumnsToAudit)
                {
                    var value = effortFakeTableItem.GetType().GetProperty(col.Name).GetValue(effortFakeTableItem, null);

                    auditItem.Values.Add(new AuditEntryItem() { ColumnName = col.Name, NewValue = value });
                }
            }

            // Reads each user-defined column from the inserted entity and writes the
            // reverse-converted value back into action.Source for the current row.
            if (bulkOperation.context.UserDefinedColumns.Count > 0)
            {
                foreach (var col in bulkOperation.context.UserDefinedColumns)
                {
                    var propertyInfo = effortFakeTableItem.GetType().GetProperty(col.Name);
                    var value = ConvertValueReverse(action, propertyInfo.GetValue(effortFakeTableItem, null), col.DestinationColumn.ClrType);

                    action.Source.SetValue(col.Accessor, value);
                }
            }
        }
    }

    /// <summary>
    /// Returns the first destination index whose Labels contain every primary-key column name. With
    /// no primary-key columns, the first index matches.
    /// </summary>
    protected internal ColumnOptions GetPrimaryKeyIndex(OperationContext action)
    {
        foreach (var index in action.BulkOperation.context.DestinationTable.Indexes)
        {
            var isMatch = true;

            foreach (var primaryKey in action.BulkOperation.context.PrimaryKeyColumns)
            {
                // Stops checking this index at the first key name it lacks.
                isMatch = index.Labels.Contains(primaryKey.Name);
                if (!isMatch)
                    break;
            }

            if (isMatch)
            {
                // A matching index must have Visible set; otherwise this throws instead of trying
                // the next index.
                if (!index.Visible)
                    throw new Exception("Only unique index are supported at this moment.");

                return index;
            }
        }

        // Reached when no index covers all the key names, or when the table has no indexes.
        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Copies user-defined column values from a result table back into action.Source by row
    /// position.
    /// </summary>
    internal void ApplyInsertedValues(OperationContext action, DataTable reader)
    {
        var bulkOperation = action.BulkOperation;

        foreach (DataRow row in reader.Rows)
        {
            // ZZZ_Index gives the source row each result row belongs to, so the results may come
            // in any order.
            var index = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (var col in bulkOperation.context.UserDefinedColumns)
            {
                var value = row[col.Name + "_zzzinserted"];
                // Values are taken from the _zzzinserted columns and written without reverse
                // conversion.
                action.Source.SetValue(index, col.Accessor, value);
            }
        }
    }

    public override void AfterDeleteCommand(OperationContext action, DbCommand command)
    {
        // A delete batch is carried out on the table object by ExecuteDelete.
        ExecuteDelete(action, command);
    }

    public override void AfterInsertCommand(OperationContext action, DbCommand command)
    {
        // An insert batch adds one entity per source row through ExecuteInsert.
        ExecuteInsert(action, command);
    }

    public override void AfterMergeCommand(OperationContext action, DbCommand command)
    {
        // A merge uses ExecuteUpdate, which inserts rows that have no matching entity.
        ExecuteUpdate(action, command);
    }

    public override void AfterUpdateCommand(OperationContext action, DbCommand command)
    {
        // A plain update uses ExecuteUpdateAlternate, which leaves unmatched rows alone.
        ExecuteUpdateAlternate(action, command);
    }
}
