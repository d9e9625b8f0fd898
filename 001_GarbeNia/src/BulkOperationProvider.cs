/// <summary>
/// Applies delete, insert, merge and update batches to an entity table reached through the
/// connection, using reflection and dynamic calls and taking from the command only its transaction.
/// Each Apply override chooses one row routine. That routine fetches the table, unwraps the
/// transaction, and then steps batch.Destination one row at a time. Rows are matched on primary
/// keys by GetAllByPrimaryKeys, which chains Queryable.Where calls and runs them through the
/// table's Execute method. Values go through ConvertValue on the way in and ConvertValueReverse on
/// the way back to batch.Mappings, while counts and audit entries collect on the shared operation.
/// </summary>
internal class BulkOperationProvider : BulkExecutor4
{
    /// <summary>
    /// Reaches the converter by reading the field "container" of the connection object and then the
    /// field "converter" of that container. If the converter has no public ConvertClrObjectReverse,
    /// the value is returned unchanged. Used to turn entity property values back into a column's
    /// ClrType before they are written to batch.Mappings.
    /// </summary>
    public static object ConvertValueReverse(BulkBatch action, object value, System.Type type)
    {
        var connection = action.Operation.Connection;
        var container = connection.GetType().GetField("container", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(connection);
        var converter = container.GetType().GetField("converter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(container);
        var method = converter.GetType().GetMethod("ConvertClrObjectReverse");
        if (method != null)
            return method.Invoke(converter, new object[]{ value, type });

        return value;
    }

    /// <summary>
    /// Follows the same reflection path as ConvertValueReverse but calls ConvertClrObject with no
    /// fallback when the method is absent. Each value read from batch.Destination passes through
    /// here before it goes into an entity.
    /// </summary>
    public static object ConvertValue(BulkBatch batch, object value, System.Type type) {
        var connection = batch.Operation.Connection;
        var container = connection.GetType().GetField("container", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(connection);
        var converter = container.GetType().GetField("converter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(container);
        return converter.GetType().GetMethod("ConvertClrObject").Invoke(converter, new object[]{ value, type });
    }

    /// <summary>
    /// Returns every entity in effortTable whose primary-key members equal the key values of the
    /// current Destination row, so Destination must already be positioned by MoveNext. With zero
    /// primary-key columns no filter is added and every entity comes back.
    /// </summary>
    public static System.Collections.Generic.List<object> GetAllByPrimaryKeys(BulkBatch action, object effortTable, System.Type genericType, object transaction)
    {
        var operation = action.Operation;
        // The open Where method stored in the static field is closed over genericType, giving the
        // method that each key filter below calls.
        System.Reflection.MethodInfo method = WhereMethod.MakeGenericMethod(new System.Type[]{genericType});
        System.Reflection.MethodInfo executeMethod = effortTable.GetType().GetMethod("Execute", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        System.Linq.Expressions.ParameterExpression p;
        // The root expression takes the table as object and casts it to IQueryable<T>. Each key
        // column then wraps it in one more Where call, so keys Id = 5 and TenantId = 2 give
        // Where(Where((IQueryable<T>)p, x => x.Id == 5), x => x.TenantId == 2).
        System.Linq.Expressions.Expression e = System.Linq.Expressions.Expression.Convert(p = System.Linq.Expressions.Expression.Parameter(typeof(object)), typeof(System.Linq.IQueryable<>).MakeGenericType(new System.Type[]{genericType}));
        foreach (ColumnMapping2 column in operation.Context.PrimaryKeyColumns) {
            // The raw Destination value is used without ConvertValue, so Expression.Constant below
            // needs it to fit the member's type already; otherwise it throws ArgumentException.
            object value = action.Destination.GetValue(column.Binding);
            System.Linq.Expressions.ParameterExpression parameter = System.Linq.Expressions.Expression.Parameter(genericType, "x");
            System.Linq.Expressions.MemberExpression member = System.Linq.Expressions.Expression.PropertyOrField(parameter, column.Name);
            System.Linq.Expressions.ConstantExpression constant = System.Linq.Expressions.Expression.Constant(value, member.Type);
            System.Linq.Expressions.LambdaExpression predicate = System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.Equal(member, constant), new System.Linq.Expressions.ParameterExpression[]{parameter});
            e = System.Linq.Expressions.Expression.Call(null, method, new System.Linq.Expressions.Expression[]{e, predicate});
        }
        // Compiled on each call, the delegate takes effortTable and returns the filtered query
        // without running it.
        System.Func<object, object> l = System.Linq.Expressions.Expression.Lambda<System.Func<object, object>>(e, new System.Linq.Expressions.ParameterExpression[]{p}).Compile();
        System.Linq.IQueryable query = (System.Linq.IQueryable)l.Invoke(effortTable);
        // The query is not enumerated directly: it is passed with the transaction to the table's
        // Execute method found by reflection above. The IEnumerable result is then cast to object
        // and copied into a new list.
        return System.Linq.Enumerable.ToList<object>(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)executeMethod.Invoke(effortTable, new object[]{query, transaction})));
    }

    public void OnBulkOperationStarting(GarbeNia.BulkOperation operation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for operation.BatchDelayInterval; the batch argument is not read.
    /// </summary>
    public void WaitForDelay(BulkBatch batch, GarbeNia.BulkOperation operation)
    {
        System.Threading.Thread.Sleep(operation.BatchDelayInterval);
    }

    /// <summary>
    /// Turns each row of a result table into one audit entry, choosing insert, update or delete
    /// from the "$action" column. Values come from paired columns named after the audit column plus
    /// "_zzzinserted" for new values and "_zzzdeleted" for old values. For a column Price, an
    /// update row takes OldValue from Price_zzzdeleted and NewValue from Price_zzzinserted.
    /// </summary>
    public void BuildAuditEntries(GarbeNia.BulkOperation operation, System.Data.DataTable table)
    {
        foreach (System.Data.DataRow row in table.Rows) {
            GarbeNia.AuditEntry entry = null;
            if (row["$action"].ToString() == "INSERT") {
                // An insert row has no old image, so only NewValue is set on its items.
                entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                    // Insert audits read AuditColumns, the same list as update and delete audits.
                    object newValue = row[column.Name + "_zzzinserted"];
                    entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE") {
                entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                    // An update row carries both images of each audit column in the same row.
                    object oldValue = row[column.Name + "_zzzdeleted"];
                    object newValue = row[column.Name + "_zzzinserted"];
                    entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE") {
                entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Delete, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                    // A delete row has only the old image, so NewValue stays unset.
                    object oldValue = row[column.Name + "_zzzdeleted"];
                    entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, OldValue = oldValue });
                }
            }
            // One AuditBag addition happens per table row, in row order.
            operation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Each batch gets a ConnectionInitializer10 bound to its operation; the batch supplies only
    /// that reference.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch batch) {
        return new ConnectionInitializer10(batch.Operation);
    }

    /// <summary>
    /// For each batch row, deletes every entity whose primary key matches that row. Counts and an
    /// audit entry are recorded per removed entity when UseRowsAffected is set.
    /// </summary>
    protected internal void DeleteEntities(BulkBatch batch, System.Data.Common.DbCommand command) {
        var operation = batch.Operation;
        dynamic connection = operation.Connection;
        // connection and entityTable are dynamic, so GetTable is bound at run time; the first
        // generic argument of its result is taken below as the entity type.
        dynamic entityTable = batch.Operation.Context.InformationSchemaTable.EntityTable;

        object table = connection.GetTable(entityTable);

        System.Type entityType = table.GetType().GetGenericArguments()[0];
        // Single requires exactly one public Delete overload that takes the entity type plus one
        // more argument; zero or several matches throw InvalidOperationException.
        System.Reflection.MethodInfo deleteMethod = System.Linq.Enumerable.Single<System.Reflection.MethodInfo>(table.GetType().GetMethods(), x => x.Name == "Delete" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == entityType);
        object transaction = null;
        // The command's transaction is passed as is unless it has a public InternalTransaction
        // property, in which case that inner value is passed; with no transaction, null is passed.
        if (command.Transaction != null) {
            transaction = command.Transaction;
            var internalTransaction = command.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (internalTransaction != null) {
                transaction = internalTransaction.GetValue(command.Transaction, null);
            }
        }
        // Runs from batch.RowCount up to and including batch.BatchNumber, advancing Destination
        // once per pass before its keys are read. For RowCount 3 and BatchNumber 5 that is three
        // rows.
        for (int row = batch.RowCount; row <= batch.BatchNumber; row++) {
            batch.Destination.MoveNext();
            // All matches are fetched before any delete for this row, so every entity found for
            // the key is removed.
            System.Collections.Generic.List<object> entities = GetAllByPrimaryKeys(batch, table, entityType, transaction);

            if (entities.Count > 0)
            {
                foreach (object entity in entities) {
                    if (operation.UseRowsAffected)
                    {
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Deleted, 1);
                        // An entry is built whenever rows are counted but is kept in AuditBag only
                        // when UseAudit is also set. Its Values list is filled after the Add,
                        // through the same list reference.
                        GarbeNia.AuditEntry entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Delete, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                        if (operation.UseAudit)
                        {
                            operation.AuditBag.Add(entry);
                        }
                        foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                            // Old values are read from the entity before it is deleted, by the
                            // public property named like the audit column.
                            object oldValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                            entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, OldValue = oldValue });
                        }
                    }
                    // The delete runs whether or not counting or auditing is on.
                    deleteMethod.Invoke(table, new object[]{entity, transaction});
                }
            }
        }
    }

    /// <summary>
    /// Builds one new entity per batch row in schema column order, inserts it, and copies output
    /// column values back to batch.Mappings.
    /// </summary>
    protected internal void InsertEntities(BulkBatch batch, System.Data.Common.DbCommand command) {
        var operation = batch.Operation;
        dynamic connection = operation.Connection;
        dynamic entityTable = batch.Operation.Context.InformationSchemaTable.EntityTable;
        object table = connection.GetTable(entityTable);
        // The Insert overload is picked only by name and parameter count; Single throws unless
        // exactly one such overload exists.
        System.Reflection.MethodInfo insertMethod = System.Linq.Enumerable.Single<System.Reflection.MethodInfo>(table.GetType().GetMethods(), x => x.Name == "Insert" && x.GetParameters().Length == 2);
        // EntityInitializer receives values in schemaTable.Columns order and returns a new entity,
        // so the array below must follow that order.
        System.Func<object[], object> initializer = (System.Func<object[], object>)entityTable.EntityInitializer;
        var schemaTable = batch.Operation.Context.InformationSchemaTable;
        object transaction = null;
        // transaction stays null unless the command's transaction has a public InternalTransaction
        // property; that property's value is then passed.
        if (command.Transaction != null) {
            var internalTransaction = command.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (internalTransaction != null) {
                transaction = internalTransaction.GetValue(command.Transaction, null);
            }
        }
        for (int row = batch.RowCount; row <= batch.BatchNumber; row++) {
            batch.Destination.MoveNext();
            // Columns that are neither mapped nor identity stay null in this array.
            object[] values = new object[schemaTable.Columns.Count];
            for (int index = 0; index < schemaTable.Columns.Count; index++) {
                GarbeNia.Internal.InformationSchema.Column column = schemaTable.Columns[index];
                // SingleOrDefault matches by name and throws if two mappings share a column name;
                // no match means the column has no source value.
                ColumnMapping2 mapping = System.Linq.Enumerable.SingleOrDefault<ColumnMapping2>(operation.Context.AllColumns, x => x.Name == column.Name);
                if (mapping != null) {
                    object value = batch.Destination.GetValue(mapping.Binding);
                    value = ConvertValue(batch, value, column.ClrType);
                    if (value != null) {
                        // Enums are reduced to their underlying numeric type before reaching the
                        // initializer; for example, a value of an int-backed enum becomes a boxed
                        // int.
                        if (value.GetType().IsEnum) {
                            var underlyingType = value.GetType().GetEnumUnderlyingType();
                            value = System.Convert.ChangeType(value, underlyingType);
                        }
                    }
                    values[index] = value;
                }
                else if (column.IsIdentity)
                {
                    if (column.ClrType != null)
                    {
                        if (column.ClrType == typeof(int)) {
                            values[index] = 0;
                        }
                        else if (column.ClrType == typeof(uint)) {
                            values[index] = 0u;
                        }
                        else if (column.ClrType == typeof(long)) {
                            values[index] = 0L;
                        }
                        else if (column.ClrType == typeof(ulong))
                        {
                            values[index] = 0ul;
                        }
                        else if (column.ClrType == typeof(short)) {
                            values[index] = (short)0;
                        }
                        else if (column.ClrType == typeof(ushort)) {
                            values[index] = (ushort)0;
                        }
                        else {
                            values[index] = 0;
                        }

                    }
                    else {
                        values[index] = 0;
                    }
                }
            }
            object entity = initializer.Invoke(values);
            // The entity is inserted before its properties are read back, so the audit and output
            // values see any value the table sets on it during Insert.
            insertMethod.Invoke(table, new object[]{entity, transaction});
            // Counting and the insert audit entry both depend on UseRowsAffected; UseAudit alone
            // creates no entries.
            if (operation.UseRowsAffected)
            {
                operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Inserted, 1);
                var entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                if (operation.UseAudit) {
                    operation.AuditBag.Add(entry);
                }
                foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                    object newValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                    entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, NewValue = newValue });
                }
            }
            // Output columns are read from the inserted entity, converted with ConvertValueReverse
            // to the column's ClrType, and written to batch.Mappings at the column's binding.
            if (operation.Context.OutputColumns.Count > 0) {
                foreach (ColumnMapping2 column in operation.Context.OutputColumns) {
                    var property = entity.GetType().GetProperty(column.Name);
                    var value = ConvertValueReverse(batch, property.GetValue(entity, null), column.Column.ClrType);
                    batch.Mappings.SetValue(column.Binding, value);
                }
            }
        }
    }

    /// <summary>
    /// For each batch row, entities matching the key are updated from UpdateColumns. When none
    /// match, a new entity is built and inserted the same way InsertEntities does it.
    /// </summary>
    protected internal void UpdateEntities(BulkBatch batch, System.Data.Common.DbCommand command) {
        var operation = batch.Operation;
        dynamic connection = operation.Connection;
        dynamic entityTable = batch.Operation.Context.InformationSchemaTable.EntityTable;
        object table = connection.GetTable(entityTable);
        System.Type entityType = table.GetType().GetGenericArguments()[0];
        System.Func<object[], object> initializer = (System.Func<object[], object>)entityTable.EntityInitializer;
        var schemaTable = batch.Operation.Context.InformationSchemaTable;
        // Both overloads are resolved before the loop, so a table without either one fails here
        // even if the batch only needs one branch.
        System.Reflection.MethodInfo updateMethod = System.Linq.Enumerable.Single<System.Reflection.MethodInfo>(table.GetType().GetMethods(), x => x.Name == "Update" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == entityType);
        System.Reflection.MethodInfo insertMethod = System.Linq.Enumerable.Single<System.Reflection.MethodInfo>(table.GetType().GetMethods(), x => x.Name == "Insert" && x.GetParameters().Length == 2);
        object transaction = null;
        if (command.Transaction != null) {
            var internalTransaction = command.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (internalTransaction != null) {
                transaction = internalTransaction.GetValue(command.Transaction, null);
            }
        }
        for (int row = batch.RowCount; row <= batch.BatchNumber; row++) {
            batch.Destination.MoveNext();
            System.Collections.Generic.List<object> entities = GetAllByPrimaryKeys(batch, table, entityType, transaction);
            // A key that matches no entity sends the row to the insert branch below.
            if (entities.Count > 0) {
                foreach (object entity in entities) {
                    GarbeNia.AuditEntry entry = null;
                    if (operation.UseRowsAffected)
                    {
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Updated, 1);
                        entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                        if (operation.UseAudit) {
                            operation.AuditBag.Add(entry);
                        }
                        // Old values are captured before UpdateColumns are applied, one item per
                        // AuditColumns entry in list order.
                        foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                            object oldValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                            entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, OldValue = oldValue });
                        }
                    }
                    foreach (ColumnMapping2 column in operation.Context.UpdateColumns) {
                        object value = batch.Destination.GetValue(column.Binding);
                        // Incoming values get the same conversion and enum reduction as on insert,
                        // using the mapping's column ClrType.
                        value = ConvertValue(batch, value, column.Column.ClrType);
                        if (value != null) {
                            if (value.GetType().IsEnum) {
                                var underlyingType = value.GetType().GetEnumUnderlyingType();
                                value = System.Convert.ChangeType(value, underlyingType);
                            }
                        }
                        // The lookup includes non-public properties, so columns mapped to
                        // non-public setters can still be written.
                        entity.GetType().GetProperty(column.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(entity, value, null);
                    }
                    updateMethod.Invoke(table, new object[]{entity, transaction});
                    if (operation.UseRowsAffected) {
                        // NewValue is set by position, so item i must be the one added for
                        // AuditColumns[i] above. Both loops walk the same list, and entry is
                        // non-null exactly when UseRowsAffected is set.
                        for (int index = 0; index < operation.Context.AuditColumns.Count; index++) {
                            ColumnMapping2 column = operation.Context.AuditColumns[index];
                            object newValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                            entry.Values[index].NewValue = newValue;
                        }
                    }
                    // Output values are read after Update, so any change Update makes to the
                    // entity is what goes back to batch.Mappings.
                    if (operation.Context.OutputColumns.Count > 0) {
                        foreach (ColumnMapping2 column in operation.Context.OutputColumns) {
                            object value = ConvertValueReverse(batch, entity.GetType().GetProperty(column.Name).GetValue(entity, null), column.Column.ClrType);
                            batch.Mappings.SetValue(column.Binding, value);
                        }
                    }
                }
            }
            else {
                // Insert fallback with the same value building as InsertEntities: mapped columns
                // are converted, enums are reduced, and identity columns are zero-filled.
                object[] values = new object[schemaTable.Columns.Count];
                for (int index = 0; index < schemaTable.Columns.Count; index++) {
                    GarbeNia.Internal.InformationSchema.Column column = schemaTable.Columns[index];
                    ColumnMapping2 mapping = System.Linq.Enumerable.SingleOrDefault<ColumnMapping2>(operation.Context.AllColumns, x => x.Name == column.Name);
                    if (mapping != null) {
                        object value = batch.Destination.GetValue(mapping.Binding);
                        value = ConvertValue(batch, value, column.ClrType);
                        if (value != null) {
                            if (value.GetType().IsEnum) {
                                var underlyingType = value.GetType().GetEnumUnderlyingType();
                                value = System.Convert.ChangeType(value, underlyingType);
                            }
                        }
                        values[index] = value;
                    }
                    else if (column.IsIdentity)
                    {
                        if (column.ClrType != null)
                        {
                            if (column.ClrType == typeof(int)) {
                                values[index] = 0;
                            }
                            else if (column.ClrType == typeof(uint)) {
                                values[index] = 0u;
                            }
                            else if (column.ClrType == typeof(long)) {
                                values[index] = 0L;
                            }
                            else if (column.ClrType == typeof(ulong))
                            {
                                values[index] = 0ul;
                            }
                            else if (column.ClrType == typeof(short)) {
                                values[index] = (short)0;
                            }
                            else if (column.ClrType == typeof(ushort)) {
                                values[index] = (ushort)0;
                            }
                            else {
                                values[index] = 0;
                            }

                        }
                        else {
                            values[index] = 0;
                        }

                    }
                }
                object entity = initializer.Invoke(values);
                insertMethod.Invoke(table, new object[]{entity, transaction});
                // A row that falls through to insert counts under Inserted, not Updated, and gets
                // an Insert audit entry.
                if (operation.UseRowsAffected) {
                    operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                    operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Inserted, 1);
                    GarbeNia.AuditEntry entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                    if (operation.UseAudit) {
                        operation.AuditBag.Add(entry);
                    }
                    foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                        object newValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                        entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, NewValue = newValue });
                    }
                }
                if (operation.Context.OutputColumns.Count > 0) {
                    foreach (ColumnMapping2 column in operation.Context.OutputColumns) {
                        var property = entity.GetType().GetProperty(column.Name);
                        var value = ConvertValueReverse(batch, property.GetValue(entity, null), column.Column.ClrType);
                        batch.Mappings.SetValue(column.Binding, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update-only counterpart of UpdateEntities: a row whose key matches no entity is skipped,
    /// with nothing inserted, counted or audited.
    /// </summary>
    protected internal void UpdateEntitiesWithValues(BulkBatch batch, System.Data.Common.DbCommand command) {
        var operation = batch.Operation;
        dynamic connection = operation.Connection;
        dynamic entityTable = batch.Operation.Context.InformationSchemaTable.EntityTable;
        object table = connection.GetTable(entityTable);
        System.Type entityType = table.GetType().GetGenericArguments()[0];
        // Only Update is resolved, since this routine never inserts.
        System.Reflection.MethodInfo updateMethod = System.Linq.Enumerable.Single<System.Reflection.MethodInfo>(table.GetType().GetMethods(), x => x.Name == "Update" && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == entityType);
        object transaction = null;
        if (command.Transaction != null) {
            var internalTransaction = command.Transaction.GetType().GetProperty("InternalTransaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (internalTransaction != null) {
                transaction = internalTransaction.GetValue(command.Transaction, null);
            }
        }
        // Same inclusive range from RowCount to BatchNumber as the other row routines.
        for (int row = batch.RowCount; row <= batch.BatchNumber; row++) {
            batch.Destination.MoveNext();
            System.Collections.Generic.List<object> entities = GetAllByPrimaryKeys(batch, table, entityType, transaction);
            if (entities.Count > 0) {
                foreach (object entity in entities) {
                    GarbeNia.AuditEntry entry = null;
                    if (operation.UseRowsAffected)
                    {
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Updated, 1);
                        entry = new GarbeNia.AuditEntry() { TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>() };
                        if (operation.UseAudit) {
                            operation.AuditBag.Add(entry);
                        }
                        foreach (ColumnMapping2 column in operation.Context.AuditColumns) {
                            object oldValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                            entry.Values.Add(new GarbeNia.AuditEntryItem() { ColumnName = column.Name, OldValue = oldValue });
                        }
                    }
                    // Only UpdateColumns are written; other properties keep the values read from
                    // the table.
                    foreach (ColumnMapping2 column in operation.Context.UpdateColumns) {
                        object value = batch.Destination.GetValue(column.Binding);
                        value = ConvertValue(batch, value, column.Column.ClrType);
                        if (value != null) {
                            if (value.GetType().IsEnum) {
                                var underlyingType = value.GetType().GetEnumUnderlyingType();
                                value = System.Convert.ChangeType(value, underlyingType);
                            }
                        }
                        entity.GetType().GetProperty(column.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(entity, value, null);
                    }
                    updateMethod.Invoke(table, new object[]{entity, transaction});
                    if (operation.UseRowsAffected) {
                        // Fills the NewValue slots by index into the items created above, reading
                        // them after Update has run.
                        for (int index = 0; index < operation.Context.AuditColumns.Count; index++) {
                            ColumnMapping2 column = operation.Context.AuditColumns[index];
                            object newValue = entity.GetType().GetProperty(column.Name).GetValue(entity, null);
                            entry.Values[index].NewValue = newValue;
                        }
                    }
                    if (operation.Context.OutputColumns.Count > 0) {
                        foreach (ColumnMapping2 column in operation.Context.OutputColumns) {
                            // Output columns are converted back to their ClrType and written at
                            // their binding, once per matched entity.
                            object value = ConvertValueReverse(batch, entity.GetType().GetProperty(column.Name).GetValue(entity, null), column.Column.ClrType);
                            batch.Mappings.SetValue(column.Binding, value);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first index whose column names include every primary key column. Extra columns
    /// are allowed, so with key Id an index on (Id, Name) matches.
    /// </summary>
    protected internal IndexInfo GetPrimaryKeyIndex(BulkBatch batch) {
        foreach (IndexInfo index in batch.Operation.Context.InformationSchemaTable.Indexes) {
            bool containsKeys = true;
            foreach (ColumnMapping2 key in batch.Operation.Context.PrimaryKeyColumns) {
                // containsKeys is reassigned for each key and the loop stops at the first missing
                // one, so it ends true only when all keys are present. With no key columns it
                // stays true and the first index is chosen.
                containsKeys = index.ColumnNames.Contains(key.Name);
                if (!containsKeys) {
                    break;
                }
            }
            if (containsKeys)
            {
                // A covering index that is not unique ends the search with an exception instead of
                // trying later indexes.
                if (!index.IsUnique)
                {
                    throw new System.Exception("Only unique index are supported at this moment.");
                }
                return index;
            }
        }
        // Reached when no index covers the keys, including when Indexes is empty.
        throw new System.Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Copies generated output values from a result table into batch.Mappings. Each row finds its
    /// batch row through the ZZZ_Index column, and each output column reads its "_zzzinserted"
    /// value.
    /// </summary>
    internal void SetGeneratedValues(BulkBatch batch, System.Data.DataTable table) {
        var operation = batch.Operation;
        foreach (System.Data.DataRow row in table.Rows) {
            // Convert.ToInt32 accepts numeric cells and numeric strings; a DBNull cell throws
            // InvalidCastException.
            int index = System.Convert.ToInt32(row["ZZZ_Index"]);
            foreach (ColumnMapping2 column in operation.Context.OutputColumns) {
                object value = row[column.Name + "_zzzinserted"];
                batch.Mappings.SetValue(index, column.Binding, value);
            }
        }
    }

    public override void ApplyDeleteResult(BulkBatch batch, System.Data.Common.DbCommand command) {
        // Delete results are applied by removing every entity whose key matches a batch row.
        DeleteEntities(batch, command);
    }

    public override void ApplySynchronizeCommand(BulkBatch batch, System.Data.Common.DbCommand command) {
        // Synchronize is applied as a plain insert of each batch row.
        InsertEntities(batch, command);
    }

    public override void ApplyMergeResult(BulkBatch batch, System.Data.Common.DbCommand command) {
        // Merge is applied as update-or-insert per row.
        UpdateEntities(batch, command);
    }

    public override void ApplyUpdateResult(BulkBatch batch, System.Data.Common.DbCommand command) {
        // Update is applied as update-only, leaving unmatched rows untouched.
        UpdateEntitiesWithValues(batch, command);
    }

    /// <summary>
    /// Set once when the type is initialized: the first public Queryable.Where with two parameters,
    /// kept open so GetAllByPrimaryKeys can close it over each entity type. Queryable.Where has two
    /// such overloads, and First takes whichever one reflection lists first.
    /// </summary>
    public static System.Reflection.MethodInfo WhereMethod = System.Linq.Enumerable.First<System.Reflection.MethodInfo>(typeof(System.Linq.Queryable).GetMethods(), x => x.Name == "Where" && x.GetParameters().Length == 2);
}
