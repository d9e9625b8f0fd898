/*
 * Runs bulk delete, insert, merge and update batches against an in-memory table that the
 * connection hands out, and reaches that table only through reflection and dynamic calls. Each
 * Finish*Command override sends a batch to one row-by-row routine. Each routine steps
 * batch.ColumnMappings forward once per source row and finds stored entities with
 * GetAllByPrimaryKeys, a chain of Where equality filters over Context.Warnings. It then invokes
 * the table's Delete, Insert or Update with the command's unwrapped transaction. Values pass
 * through ConvertValue and ConvertValueReverse, which use a converter held inside the connection.
 * When RequiresRowsAffected is set, rows bump counters and build AuditEntry objects, which go into
 * AuditBag only if AuditEnabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Batch finishing for a table with no SQL side: the Finish*Command overrides use the command only
/// for its Transaction, never for its text or parameters.
/// </summary>
internal class BulkOperationWriter : BulkOperationExecutor
{
    /// <summary>
    /// Open generic Queryable.Where with a source and a predicate, found once by name and parameter
    /// count; GetAllByPrimaryKeys closes it over the entity type for each filter it chains.
    /// </summary>
    public static MethodInfo QueryableWhereMethod = typeof (Queryable).GetMethods().First(i => i.Name == "Where" && i.GetParameters().Length == 2);

    #region Mirror Methods

    /// <summary>
    /// Maps a value read from a stored entity back to a caller-side type. It reads the instance
    /// field named container from the connection, then the field named converter from that object,
    /// and calls ConvertClrObjectReverse(value, type) on it. If either field is missing, GetField
    /// returns null and the GetValue after it throws.
    /// </summary>
    public static object ConvertValueReverse(BulkBatch batch, object value, Type type)
    {
        object container, converter;
        MethodInfo convertClrObjectReverseMethod = null;
        DbConnection connection = batch.Operation.Connection;

        // Both fields are looked up on the runtime type with public and non-public instance flags,
        // so private fields are found; the lookups are repeated on every call.
        container = connection.GetType().GetField("container", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(connection);
        converter = container.GetType().GetField("converter", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(container);

        // GetMethod without binding flags finds only a public method; when the converter has none
        // by this name, the value is returned unchanged.
        convertClrObjectReverseMethod = converter.GetType().GetMethod("ConvertClrObjectReverse");
        if (convertClrObjectReverseMethod != null)
            return convertClrObjectReverseMethod.Invoke(converter, new object[] { value, type });
        else
            return value;
    }

    /// <summary>
    /// Forward counterpart of ConvertValueReverse: it turns a source value into the CLR type a
    /// table column holds, using ConvertClrObject on the same connection-held converter.
    /// </summary>
    public static object ConvertValue(BulkBatch batch, object value, Type type)
    {
        object container, converter;
        DbConnection connection = batch.Operation.Connection;

        container = connection.GetType().GetField("container", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(connection);
        converter = container.GetType().GetField("converter", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(container);

        // Unlike the reverse path there is no fallback, so a converter without a public
        // ConvertClrObject makes this line throw.
        return converter.GetType().GetMethod("ConvertClrObject").Invoke(converter, new object[] { value, type });
    }

    /// <summary>
    /// Returns every stored entity whose members equal the current source row's values for each
    /// Context.Warnings column. It builds an expression that casts the table to
    /// IQueryable&lt;genericType&gt;, wraps it in one Where per key column, compiles it and runs it
    /// on effortTable. It then hands the query and the transaction to the table's Execute. With
    /// keys Id and Code and row values 5 and 7, the query is table.Where(x =&gt; x.Id == 5).Where(x
    /// =&gt; x.Code == 7). With no key columns, no Where is added and every stored entity comes
    /// back.
    /// </summary>
    public static List<object> GetAllByPrimaryKeys(BulkBatch batch, object effortTable, Type genericType, object transaction)
    {
        BulkOperation bulkOperation = batch.Operation;
        MethodInfo executeMethod = effortTable.GetType().GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        // The lambda parameter is typed object so the compiled delegate accepts the table without
        // a compile-time reference to its type.
        ParameterExpression entityList = Expression.Parameter(typeof (object));

        // A table that does not implement IQueryable<genericType> makes the compiled delegate
        // throw InvalidCastException at this cast.
        Expression getDynamicQueryable = Expression.Convert(entityList, typeof (IQueryable<>).MakeGenericType(genericType));
        MethodInfo genericMethodGeneric = QueryableWhereMethod.MakeGenericMethod(genericType);

        // Reads the current row of batch.ColumnMappings, so callers must call MoveNext before each
        // call.
        foreach (BulkColumnInfo item in bulkOperation.Context.Warnings)
        {
            object value = batch.ColumnMappings.GetValue(item.Converter);
            ParameterExpression arg = Expression.Parameter(genericType, "x");
            // DefaultExpression is the member name; PropertyOrField throws if the entity type has
            // no property or field by that name.
            MemberExpression property = Expression.PropertyOrField(arg, item.DefaultExpression);
            // The constant is typed as the member's type so Expression.Equal sees matching
            // operands; a value not assignable to that type, or null for a non-nullable value
            // type, makes Expression.Constant throw.
            ConstantExpression constant = Expression.Constant(value, property.Type);
            LambdaExpression pred = Expression.Lambda(Expression.Equal(property, constant), arg);
            // Each pass wraps the previous expression, so the filters apply in the order the key
            // columns are listed.
            getDynamicQueryable = Expression.Call(null, genericMethodGeneric, new Expression[] { getDynamicQueryable, pred });
        }

        // The expression is compiled afresh on every call, which the callers do once per source
        // row.
        IQueryable dynamicQueryable = (IQueryable)Expression.Lambda<Func<object, object>>(getDynamicQueryable, entityList).Compile()(effortTable);
        // The result is copied into a List<object>, so callers can read Count and loop over it
        // while they delete or update the same entities.
        return ((IEnumerable)executeMethod.Invoke(effortTable, new object[] { dynamicQueryable, transaction })).Cast<object>().ToList();
    }

    #endregion

    // ReSharper disable once UnusedParameter.Local
    public void OnBulkOperationStarting(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread between batches; the value goes straight to Thread.Sleep, so every
    /// batch after the first waits this long on the same thread.
    /// </summary>
    public void WaitBetweenBatches(BulkBatch batch, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayIntervalValue);
    }

    /// <summary>
    /// Turns each result row into one AuditEntry in AuditBag, picking the action from the $action
    /// column. Old values come from &lt;name&gt;_zzzdeleted columns and new values from
    /// &lt;name&gt;_zzzinserted. The table must carry those columns for every column listed.
    /// Inserts record Context.Identities with new values only. Updates record Context.PrimaryKeys
    /// with both values. Deletes record Context.PrimaryKeys with old values only.
    /// </summary>
    public void AddAuditEntries(BulkOperation bulkOperation, DataTable dataTable)
    {
        foreach (DataRow item in dataTable.Rows)
        {
            AuditEntry auditEntry = null;
            bool insert = false;
            bool update = false;
            bool delete = false;

            // The text is compared exactly, case included; any other value leaves all three flags
            // false and auditEntry null, and that null is what goes into AuditBag for the row.
            if (item["$action"].ToString() == "INSERT")
                insert = true;
            else if (item["$action"].ToString() == "UPDATE")
                update = true;
            else if (item["$action"].ToString() == "DELETE")
                delete = true;

            if (insert)
            {
                // Date is local time from DateTime.Now, taken separately for each row.
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (BulkColumnInfo column in bulkOperation.Context.Identities)
                {
                    // For an identity column named Id this reads the cell Id_zzzinserted.
                    object values = item[column.DefaultExpression + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.DefaultExpression,
                        NewValue = values
                    });
                }
            }
            else if (update)
            {
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                {
                    // Old and new key values come from the same result row, so a key changed by
                    // the update shows both sides.
                    object deletedValue = item[column.DefaultExpression + "_zzzdeleted"];
                    object insertedValue = item[column.DefaultExpression + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.DefaultExpression,
                        OldValue = deletedValue,
                        NewValue = insertedValue
                    });
                }
            }
            else if (delete)
            {
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                {
                    // Deleted rows have no inserted side, so NewValue is left unset.
                    object deletedValue = item[column.DefaultExpression + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.DefaultExpression,
                        OldValue = deletedValue
                    });
                }
            }

            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Each batch gets a new ServerConnectionSetup built over its operation.
    /// </summary>
    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        return new ServerConnectionSetup(batch.Operation);
    }

    /// <summary>
    /// Removes stored entities. For each source row in the batch it looks up the entities matching
    /// the row's Context.Warnings values and calls the table's Delete(entity, transaction) on each
    /// one. FinishDeleteCommand is its caller here.
    /// </summary>
    protected internal void InsertRows(BulkBatch batch, DbCommand command)
    {
        BulkOperation bulkOperation = batch.Operation;

        /***  START : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/
        object table = ((dynamic)bulkOperation.Connection).GetTable((dynamic)bulkOperation.Context.TargetTable.EffortTableInfo);
        // The table type is generic over its entity type; that first type argument selects the
        // Delete overload below.
        Type entityType = table.GetType().GetGenericArguments()[0];
        // Single throws if no Delete overload, or more than one, takes exactly the entity type
        // first and has two parameters.
        MethodInfo methodDelete = table.GetType().GetMethods().Single(i => i.Name == "Delete" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == entityType);
        /***  END : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/

        object transaction = null;
        // With no command transaction, null is passed to the table calls.
        if (command.Transaction != null)
        {
            transaction = command.Transaction;
            // When the transaction type has a public InternalTransaction property its value is
            // used; otherwise the command's transaction object itself is passed on.
            PropertyInfo propertyTransaction = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (propertyTransaction != null)
                transaction = propertyTransaction.GetValue(command.Transaction, null);
        }

        // Runs from batch.EndIndex through batch.StartIndex inclusive, so EndIndex greater than
        // StartIndex means no rows; rows are reached through the MoveNext calls, not through i.
        for (int i = batch.EndIndex; i <= batch.StartIndex; i++)
        {
            // Must come before GetAllByPrimaryKeys, which reads its key values from the current
            // row.
            batch.ColumnMappings.MoveNext();
            dynamic entities = GetAllByPrimaryKeys(batch, table, entityType, transaction);
            // One source row can match several stored entities, and each is deleted and counted.
            if (entities.Count > 0)
            {
                foreach (dynamic entity in entities)
                {
                    // Counting and auditing happen before Delete, so the recorded old key values
                    // are those of the entity as stored; each deleted entity adds one to both
                    // Total and Deleted.
                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, 1);

                        AuditEntry auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.MappedName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>()
                        };

                        // The entry goes into AuditBag before its items are filled, so the bag
                        // holds the same object the loop below completes.
                        if (bulkOperation.AuditEnabled)
                            bulkOperation.AuditBag.Add(auditEntry);

                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            // Key values are read by property name from the entity's runtime type.
                            object value = entity.GetType().GetProperty(column.DefaultExpression).GetValue(entity, null);
                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = value });
                        }
                    }

                    // Delete runs for every match whether or not RequiresRowsAffected is set.
                    methodDelete.Invoke(table, new object[] { entity, transaction });
                }
            }
        }
    }

    /// <summary>
    /// Inserts one new entity per source row. It fills a value array in the target table's column
    /// order, builds the entity with EntityInitializer and calls the table's Insert. Afterwards it
    /// reads each Context.Filters member back from the inserted entity into batch.Mappings. That
    /// carries values present on the entity after Insert back to the source. FinishInsertCommand is
    /// its caller here.
    /// </summary>
    protected internal void InsertRowsAndReadBack(BulkBatch batch, DbCommand command)
    {
        BulkOperation bulkOperation = batch.Operation;

        /***  START : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/
        object table = ((dynamic)bulkOperation.Connection).GetTable((dynamic)bulkOperation.Context.TargetTable.EffortTableInfo);
        // Matched only by name and parameter count; Single throws if the table type has more than
        // one two-parameter Insert.
        MethodInfo methodInsert = table.GetType().GetMethods().Single(i => i.Name == "Insert" && i.GetParameters().Length == 2);
        /***  END : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/

        Func<object[], object> effortObjectGenerator = (Func<object[], object>)((dynamic)bulkOperation.Context.TargetTable.EffortTableInfo).EntityInitializer;
        Table targetTable = batch.Operation.Context.TargetTable;

        PropertyInfo property = null;
        object transaction = null;
        // Here only the InternalTransaction value is passed; a transaction type without that
        // property leaves transaction null.
        if (command.Transaction != null)
        {
            property = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
                transaction = property.GetValue(command.Transaction, null);
        }

        // Same inclusive EndIndex-to-StartIndex range as the delete path, with ColumnMappings
        // advanced once per row.
        for (int i = batch.EndIndex; i <= batch.StartIndex; i++)
        {
            batch.ColumnMappings.MoveNext();

            // One slot per column in Columns order, the order EntityInitializer receives; slots no
            // branch fills stay null.
            object[] newParams = new object[targetTable.Columns.Count];
            for (int c = 0; c < targetTable.Columns.Count; c++)
            {
                Column column = targetTable.Columns[c];
                // A column takes a source value only when exactly one Context.ChildTables entry
                // carries its name; SingleOrDefault returns null for none and throws for two.
                BulkColumnInfo tableMappingItem = bulkOperation.Context.ChildTables.SingleOrDefault(columnMapping => columnMapping.DefaultExpression == column.Name);
                if (tableMappingItem != null)
                {
                    object entity = batch.ColumnMappings.GetValue(tableMappingItem.Converter);
                    // The converted value is what gets stored, not the raw source value.
                    entity = ConvertValue(batch, entity, column.clrType);

                    // Enums are stored as their underlying type: an int-based enum value of 3
                    // becomes a boxed int 3.
                    if (entity != null)
                        if (entity.GetType().IsEnum)
                        {
                            Type t = entity.GetType().GetEnumUnderlyingType();
                            entity = Convert.ChangeType(entity, t);
                        }

                    newParams[c] = entity;
                }
                else
                {
                    // Unmapped identity columns get a zero boxed as the column's integer type; any
                    // other type and a null clrType fall back to int 0. Unmapped non-identity
                    // columns stay null.
                    if (column.IsIdentity)
                    {
                        if (column.clrType != null)
                        {
                            if (column.clrType == typeof(int))
                                newParams[c] = 0;
                            else if (column.clrType == typeof(uint))
                                newParams[c] = (uint)0;
                            else if (column.clrType == typeof(long))
                                newParams[c] = (long)0;
                            else if (column.clrType == typeof(ulong))
                                newParams[c] = (ulong)0;
                            else if (column.clrType == typeof(short))
                                newParams[c] = (short)0;
                            else if (column.clrType == typeof(ushort))
                                newParams[c] = (ushort)0;
                            else
                                newParams[c] = 0;
                        }
                        else
                        {
                            newParams[c] = 0;
                        }
                    }
                }
            }

            // The initializer turns the array into an entity, which is then inserted with the
            // transaction.
            object entityToInsert = effortObjectGenerator(newParams);
            methodInsert.Invoke(table, new[] { entityToInsert, transaction });

            if (bulkOperation.RequiresRowsAffected)
            {
                // Each inserted row adds one to Total and one to Inserted.
                bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);

                AuditEntry auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);

                if (bulkOperation.AuditEnabled)
                    bulkOperation.AuditBag.Add(auditEntry);

                foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                {
                    // Key values are read from the entity after Insert, and the audit entry keeps
                    // only these new values.
                    object value = entityToInsert.GetType().GetProperty(column.DefaultExpression).GetValue(entityToInsert, null);
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = value });
                }
            }

            // Writes each Context.Filters member of the new entity into batch.Mappings at its
            // Converter; SetValue gets no row index here, unlike in ApplyInsertedValues.
            if (bulkOperation.Context.Filters.Count > 0)
            {
                foreach (BulkColumnInfo identityColumn in bulkOperation.Context.Filters)
                {
                    PropertyInfo propertyInfo = entityToInsert.GetType().GetProperty(identityColumn.DefaultExpression);
                    // ConvertValueReverse maps the stored value to the source column's CLR type
                    // before it is written back.
                    var value = ConvertValueReverse(batch, propertyInfo.GetValue(entityToInsert, null), identityColumn.SchemaColumn.clrType);
                    batch.Mappings.SetValue(identityColumn.Converter, value);
                }
            }
        }
    }

    /// <summary>
    /// Merges each source row. When GetAllByPrimaryKeys finds stored entities, each gets the
    /// Context.Batches columns assigned from the source and goes to the table's Update. When it
    /// finds none, a new entity is built and inserted with the same rules as InsertRowsAndReadBack.
    /// FinishMergeCommand is its caller here.
    /// </summary>
    protected internal void UpdateRows(BulkBatch batch, DbCommand command)
    {
        BulkOperation bulkOperation = batch.Operation;

        /***  START : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/
        object table = ((dynamic)bulkOperation.Connection).GetTable((dynamic)bulkOperation.Context.TargetTable.EffortTableInfo);
        Type entityType = table.GetType().GetGenericArguments()[0];
        /***  END : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/

        Func<object[], object> effortObjectGenerator = (Func<object[], object>)((dynamic)bulkOperation.Context.TargetTable.EffortTableInfo).EntityInitializer;
        Table targetTable = batch.Operation.Context.TargetTable;
        // Update must take exactly the entity type first; Insert is matched only by name and
        // parameter count.
        MethodInfo methodUpdate = table.GetType().GetMethods().Single(i => i.Name == "Update" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == entityType);
        MethodInfo methodInsert = table.GetType().GetMethods().Single(i => i.Name == "Insert" && i.GetParameters().Length == 2);

        PropertyInfo property = null;
        object transaction = null;
        if (command.Transaction != null)
        {
            // Only the InternalTransaction value is passed on; without that property the table
            // calls receive null.
            property = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
                transaction = property.GetValue(command.Transaction, null);
        }

        for (int i = batch.EndIndex; i <= batch.StartIndex; i++)
        {
            batch.ColumnMappings.MoveNext();
            dynamic entities = GetAllByPrimaryKeys(batch, table, entityType, transaction);
            // Every match for the row is updated; a row with no match falls to the insert branch
            // below.
            if (entities.Count > 0)
            {
                foreach (dynamic entity in entities)
                {
                    AuditEntry auditEntry = null;
                    // auditEntry stays null unless RequiresRowsAffected is set, and the new-value
                    // pass after Update checks the same flag.
                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);

                        auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.MappedName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);

                        if (bulkOperation.AuditEnabled)
                            bulkOperation.AuditBag.Add(auditEntry);

                        // Old key values are captured before any column is assigned, so each item
                        // first holds the key as stored.
                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            object oldValue = entity.GetType().GetProperty(column.DefaultExpression).GetValue(entity, null);
                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue });
                        }
                    }

                    // Each update column is read from the current source row, converted to its CLR
                    // type, reduced to the enum's underlying type if needed, and set by property
                    // name, non-public properties included.
                    foreach (BulkColumnInfo column in bulkOperation.Context.Batches)
                    {
                        object value = batch.ColumnMappings.GetValue(column.Converter);
                        value = ConvertValue(batch, value, column.SchemaColumn.clrType);

                        if (value != null)
                            if (value.GetType().IsEnum)
                            {
                                Type t = value.GetType().GetEnumUnderlyingType();
                                value = Convert.ChangeType(value, t);
                            }

                        dynamic propertyEntity = entity.GetType().GetProperty(column.DefaultExpression, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        propertyEntity.SetValue(entity, value, null);
                    }

                    // Update receives the modified entity itself.
                    methodUpdate.Invoke(table, new object[] { entity, transaction });

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        // Items were appended in PrimaryKeys order, so index pairs each new value
                        // with its old one: for keys Id and Code, Values[0] gets the new Id and
                        // Values[1] the new Code.
                        for (int index = 0; index < bulkOperation.Context.PrimaryKeys.Count; index++)
                        {
                            BulkColumnInfo column = bulkOperation.Context.PrimaryKeys[index];
                            object newValue = entity.GetType().GetProperty(column.DefaultExpression).GetValue(entity, null);
                            auditEntry.Values[index].NewValue = newValue;
                        }
                    }

                    // Context.Filters members are read from the updated entity and written back to
                    // the source, as after an insert.
                    if (bulkOperation.Context.Filters.Count > 0)
                    {
                        foreach (BulkColumnInfo identityColumn in bulkOperation.Context.Filters)
                        {
                            dynamic propertyEntity = entity.GetType().GetProperty(identityColumn.DefaultExpression);
                            dynamic value = ConvertValueReverse(batch, propertyEntity.GetValue(entity, null), identityColumn.SchemaColumn.clrType);
                            batch.Mappings.SetValue(identityColumn.Converter, value);
                        }
                    }
                }
            }
            else
            {
                // No stored match, so the row becomes a new entity built exactly as in
                // InsertRowsAndReadBack.
                object[] newParams = new object[targetTable.Columns.Count];
                for (int c = 0; c < targetTable.Columns.Count; c++)
                {
                    Column column = targetTable.Columns[c];
                    BulkColumnInfo tableMappingItem = bulkOperation.Context.ChildTables.SingleOrDefault(columnMapping => columnMapping.DefaultExpression == column.Name);
                    if (tableMappingItem != null)
                    {
                        object value = batch.ColumnMappings.GetValue(tableMappingItem.Converter);
                        value = ConvertValue(batch, value, column.clrType);

                        if (value != null)
                            if (value.GetType().IsEnum)
                            {
                                Type t = value.GetType().GetEnumUnderlyingType();
                                value = Convert.ChangeType(value, t);
                            }

                        newParams[c] = value;
                    }
                    else
                    {
                        // Identity columns without a source mapping get a typed zero, as in the
                        // insert path.
                        if (column.IsIdentity)
                        {
                            if (column.clrType != null)
                            {
                                if (column.clrType == typeof(int))
                                    newParams[c] = 0;
                                else if (column.clrType == typeof(uint))
                                    newParams[c] = (uint)0;
                                else if (column.clrType == typeof(long))
                                    newParams[c] = (long)0;
                                else if (column.clrType == typeof(ulong))
                                    newParams[c] = (ulong)0;
                                else if (column.clrType == typeof(short))
                                    newParams[c] = (short)0;
                                else if (column.clrType == typeof(ushort))
                                    newParams[c] = (ushort)0;
                                else
                                    newParams[c] = 0;
                            }
                            else
                            {
                                newParams[c] = 0;
                            }
                        }
                    }
                }

                // The new entity is built and inserted with the same transaction the update branch
                // uses.
                object entityToInsert = effortObjectGenerator(newParams);
                methodInsert.Invoke(table, new[] { entityToInsert, transaction });

                if (bulkOperation.RequiresRowsAffected)
                {
                    bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);

                    AuditEntry auditEntry = new AuditEntry
                    {
                        TableName = bulkOperation.Context.MappedName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };
                    // A row that ends in an insert counts under Inserted, not Updated.
                    bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);

                    if (bulkOperation.AuditEnabled)
                        bulkOperation.AuditBag.Add(auditEntry);

                    foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                    {
                        object value = entityToInsert.GetType().GetProperty(column.DefaultExpression).GetValue(entityToInsert, null);
                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = value });
                    }
                }

                // Here the write-back values come from the newly inserted entity.
                if (bulkOperation.Context.Filters.Count > 0)
                {
                    foreach (BulkColumnInfo identityColumn in bulkOperation.Context.Filters)
                    {
                        PropertyInfo propertyInfo = entityToInsert.GetType().GetProperty(identityColumn.DefaultExpression);
                        var value = ConvertValueReverse(batch, propertyInfo.GetValue(entityToInsert, null), identityColumn.SchemaColumn.clrType);
                        batch.Mappings.SetValue(identityColumn.Converter, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update-only variant of UpdateRows. For each source row, every stored entity matching the
    /// Context.Warnings values gets the Context.Batches columns assigned from the source and is
    /// passed to the table's Update. A row with no match changes nothing and adds no count.
    /// FinishUpdateCommand is its caller here.
    /// </summary>
    protected internal void UpdateRowsByEntity(BulkBatch batch, DbCommand command)
    {
        BulkOperation bulkOperation = batch.Operation;

        /***  START : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/
        object table = ((dynamic)bulkOperation.Connection).GetTable((dynamic)bulkOperation.Context.TargetTable.EffortTableInfo);
        Type entityType = table.GetType().GetGenericArguments()[0];
        // Single throws unless exactly one two-parameter Update takes the entity type first.
        MethodInfo methodUpdate = table.GetType().GetMethods().Single(i => i.Name == "Update" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == entityType);
        /***  END : THIS PART IS TO AVOID DEPENDENCY ON EFFORT.PROVIDER  ***/

        PropertyInfo property = null;
        object transaction = null;
        if (command.Transaction != null)
        {
            // A transaction type without a public InternalTransaction property leaves transaction
            // null.
            property = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
                transaction = property.GetValue(command.Transaction, null);
        }

        // Inclusive EndIndex-to-StartIndex range, one MoveNext per source row.
        for (int i = batch.EndIndex; i <= batch.StartIndex; i++)
        {
            batch.ColumnMappings.MoveNext();
            dynamic entities = GetAllByPrimaryKeys(batch, table, entityType, transaction);
            // There is no else branch, so source rows without a stored match are skipped.
            if (entities.Count > 0)
            {
                foreach (dynamic entity in entities)
                {
                    AuditEntry auditEntry = null;
                    // Each matched entity adds one to Total and one to Updated.
                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);

                        auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.MappedName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);

                        if (bulkOperation.AuditEnabled)
                            bulkOperation.AuditBag.Add(auditEntry);

                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            object oldValue = entity.GetType().GetProperty(column.DefaultExpression).GetValue(entity, null);
                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue });
                        }
                    }

                    // Values are converted and enum-reduced the same way as in UpdateRows before
                    // being set by property name.
                    foreach (BulkColumnInfo column in bulkOperation.Context.Batches)
                    {
                        object value = batch.ColumnMappings.GetValue(column.Converter);
                        value = ConvertValue(batch, value, column.SchemaColumn.clrType);

                        if (value != null)
                            if (value.GetType().IsEnum)
                            {
                                Type t = value.GetType().GetEnumUnderlyingType();
                                value = Convert.ChangeType(value, t);
                            }

                        dynamic propertyEntity = entity.GetType().GetProperty(column.DefaultExpression, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        propertyEntity.SetValue(entity, value, null);
                    }

                    methodUpdate.Invoke(table, new object[] { entity, transaction });

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        // Items sit in PrimaryKeys order, so each index receives the new value of
                        // the key whose old value it already holds.
                        for (int index = 0; index < bulkOperation.Context.PrimaryKeys.Count; index++)
                        {
                            BulkColumnInfo column = bulkOperation.Context.PrimaryKeys[index];
                            object newValue = entity.GetType().GetProperty(column.DefaultExpression).GetValue(entity, null);
                            auditEntry.Values[index].NewValue = newValue;
                        }
                    }

                    // Context.Filters members go back to batch.Mappings from the updated entity.
                    if (bulkOperation.Context.Filters.Count > 0)
                    {
                        foreach (BulkColumnInfo identityColumn in bulkOperation.Context.Filters)
                        {
                            dynamic propertyEntity = entity.GetType().GetProperty(identityColumn.DefaultExpression);
                            dynamic value = ConvertValueReverse(batch, propertyEntity.GetValue(entity, null), identityColumn.SchemaColumn.clrType);
                            batch.Mappings.SetValue(identityColumn.Converter, value);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Return the first index for the primary keys. Else, throw an exception
    /// </summary>
    protected internal NumericConstants FindPrimaryKeyIndex(BulkBatch batch)
    {
        // Indexes are tried in TargetTable.Indexes order, and the first whose Tokens hold every
        // Context.Warnings column name decides the result; extra columns in Tokens do not matter.
        foreach (NumericConstants indexe in batch.Operation.Context.TargetTable.Indexes)
        {
            bool exist = true;
            // With no Warnings columns, exist stays true and the first index decides.
            foreach (BulkColumnInfo primaryKey in batch.Operation.Context.Warnings)
            {
                exist = indexe.Tokens.Contains(primaryKey.DefaultExpression);
                if (!exist)
                    break;
            }
            if (exist)
            {
                // A covering index that is not IsStrict throws at once; later indexes are not
                // tried.
                if (!indexe.IsStrict)
                    throw new Exception("Only unique index are supported at this moment.");
                else
                    return indexe;
            }
        }
        // Reached when no index covers all the key columns, including when the table has no
        // indexes.
        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Writes result values back to the source. For each result row and each Context.Filters
    /// column, the &lt;name&gt;_zzzinserted cell goes to batch.Mappings at that row's index. Values
    /// are stored as read, with no ConvertValueReverse step.
    /// </summary>
    internal void ApplyInsertedValues(BulkBatch batch, DataTable dataTable)
    {
        BulkOperation bulkOperation = batch.Operation;
        foreach (DataRow row in dataTable.Rows)
        {
            // DRALAVEL_Index holds the caller's row position, so inserted values are written back
            // to the right source row whatever order the result rows come in.
            int index = Convert.ToInt32(row["DRALAVEL_Index"]);
            foreach (BulkColumnInfo identityColumn in bulkOperation.Context.Filters)
            {
                // For a filter column Id this reads Id_zzzinserted; an empty cell passes on as
                // DBNull.Value.
                object v = row[identityColumn.DefaultExpression + "_zzzinserted"];
                batch.Mappings.SetValue(index, identityColumn.Converter, v);
            }
        }
    }

    /// <summary>
    /// Deletes end in InsertRows, which removes the stored entities matching each source row's key
    /// values.
    /// </summary>
    public override void FinishDeleteCommand(BulkBatch batch, DbCommand command)
    {
        InsertRows(batch, command);
    }

    /// <summary>
    /// Inserts end in InsertRowsAndReadBack, which creates one entity per source row.
    /// </summary>
    public override void FinishInsertCommand(BulkBatch batch, DbCommand command)
    {
        InsertRowsAndReadBack(batch, command);
    }

    /// <summary>
    /// Merges end in UpdateRows, which updates matches and inserts rows that have none.
    /// </summary>
    public override void FinishMergeCommand(BulkBatch batch, DbCommand command)
    {
        UpdateRows(batch, command);
    }

    /// <summary>
    /// Updates end in UpdateRowsByEntity, which changes only rows that already exist.
    /// </summary>
    public override void FinishUpdateCommand(BulkBatch batch, DbCommand command)
    {
        UpdateRowsByEntity(batch, command);
    }
}
