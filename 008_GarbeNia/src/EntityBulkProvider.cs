/*
 * Runs bulk delete, insert, update and merge work directly against a table object reached through
 * the connection; the DbCommand is used only for its transaction. Each of the four overrides at
 * the end forwards to one row method. Each row method gets the table with connection.GetTable,
 * finds its Insert, Update or Delete method by reflection, unwraps the command's transaction, and
 * then walks the source rows from kvg to kvf. Rows are matched on the lgx key members through
 * GetAllByPrimaryKeys, which chains Where calls built as expression trees. Row counts, audit
 * entries and the output values written through kuz all live on the shared BulkOperation and
 * BulkContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.EntityClient;
using System.Linq.Expressions;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using Microsoft.CSharp.RuntimeBinder;
using System.Data.Objects;

/// <summary>
/// BulkExecutor whose row work goes through dynamic binding and reflection against the table
/// object, so none of the table's own types appear in the signatures here.
/// </summary>
internal class EntityBulkProvider : BulkExecutor
{
    /// <summary>
    /// Cached open generic Queryable.Where overload, chosen as the first one with two parameters;
    /// GetAllByPrimaryKeys closes it over the entity type on each call.
    /// </summary>
    public static MethodInfo WhereMethod = typeof(Queryable).GetMethods().First(delegate(MethodInfo i)
    {
        return (i.Name == "Where") && (i.GetParameters().Length == 2);
    });

    /// <summary>
    /// Gets the connection's private "container" field, then that object's "converter" field, and
    /// calls the converter's ConvertClrObjectReverse(value, type) to turn a table value back into
    /// the caller's CLR type. When the converter has no such method, the value comes back
    /// unchanged, so callers then receive the raw table value.
    /// </summary>
    public static object ConvertValueReverse(BulkContext action, object value, Type type)
    {
        object converter;
        object container;
        MethodInfo method;

        DbConnection connection = action.kvc.Connection;

        // Both fields are matched by exact name on the runtime type. If either is missing,
        // GetField returns null and the chained GetValue throws NullReferenceException.
        container = connection.GetType().GetField("container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);

        converter = container.GetType().GetField("converter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(container);

        Type converterType = converter.GetType();

        // Lookup is by name alone, so several public ConvertClrObjectReverse overloads would make
        // GetMethod throw AmbiguousMatchException.
        method = converterType.GetMethod("ConvertClrObjectReverse");

        if (method != null)
            return method.Invoke(converter, new object[] { value, type });
        else
            return value;
    }

    /// <summary>
    /// Follows the same field path as ConvertValueReverse but calls ConvertClrObject, turning a
    /// caller value into the table column's type before it is stored. There is no fallback in this
    /// direction: if the method is missing, GetMethod returns null and Invoke throws.
    /// </summary>
    public static object ConvertClrValue(BulkContext action, object value, Type type)
    {
        object container;
        object converter;
        DbConnection connection = action.kvc.Connection;
        container = connection.GetType().GetField("container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        converter = container.GetType().GetField("converter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(container);
        return converter.GetType().GetMethod("ConvertClrObject").Invoke(converter, new object[] { value, type });
    }

    /// <summary>
    /// Finds the stored entities whose lgx key members equal the current kve row's values. It
    /// starts from an object parameter, casts it to IQueryable of the entity type, and wraps one
    /// Where per key column, so a two-column key A, B yields table.Where(x =&gt; x.A == a).Where(x
    /// =&gt; x.B == b). The chain is compiled to Func&lt;object, object&gt; and applied to the
    /// table to obtain the query. The query and the transaction then go to the table's Execute, and
    /// its results are read into a list.
    /// </summary>
    public static List<object> GetAllByPrimaryKeys(BulkContext action, object effortTable, Type genericType, object transaction)
    {
        BulkOperation bop = action.kvc;
        MethodInfo method = WhereMethod.MakeGenericMethod(new Type[] { genericType });
        // NonPublic is included in the binding flags, so an internal or private Execute on the
        // table type is found as well.
        MethodInfo executeMethod = effortTable.GetType().GetMethod("Execute", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        ParameterExpression tableParameter = Expression.Parameter(typeof(object));
        // Casting the object parameter here lets the single delegate type Func<object, object>
        // serve any entity type.
        Expression body = Expression.Convert(tableParameter, typeof(IQueryable<>).MakeGenericType(new Type[] { genericType }));

        // With an empty lgx list, no Where is added and the query returns every row of the table.
        foreach (ari item in bop.Context.lgx)
        {
            object value = action.kve.GetValue(item.lfd);

            ParameterExpression entityParameter = Expression.Parameter(genericType, "x");
            var p = Expression.PropertyOrField(entityParameter, item.lew);
            // The constant is typed as the member's type so that Expression.Equal sees matching
            // operands. A key value that the member type cannot hold makes Expression.Constant
            // throw ArgumentException.
            var valueConstant = Expression.Constant(value, p.Type);
            LambdaExpression predicate = Expression.Lambda(Expression.Equal(p, valueConstant), new ParameterExpression[] { entityParameter });
            body = Expression.Call(null, method, new Expression[] { body, predicate });
        }

        // The tree is compiled and invoked on every call, which means once per source row in the
        // row methods.
        var query = (IQueryable)Expression.Lambda<Func<object, object>>(body, new ParameterExpression[] { tableParameter }).Compile().Invoke(effortTable);

        // ToList reads every match up front, so callers update or delete items from a finished
        // list rather than from a live enumeration.
        var result = ((IEnumerable)executeMethod.Invoke(effortTable, new object[] { query, transaction })).Cast<object>().ToList();

        return result;
    }

    /// <summary>
    /// Connection opening and closing for the operation is handed to a FallbackConnectionOpener
    /// built over the BulkOperation.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext action)
    {
        return new FallbackConnectionOpener(action.kvc);
    }

    public void InitializeOperation(BulkOperation bulkOperation)
    {
    }

    public void SleepBetweenBatches(BulkContext action, BulkOperation bulkOperation)
    {
        // Blocks the calling thread for BatchDelayValue before the next batch runs.
        Thread.Sleep(bulkOperation.BatchDelayValue);
    }

    /// <summary>
    /// Turns each row of a result table into one AuditEntry according to its $action column. INSERT
    /// rows record only new values, taken from "&lt;column&gt;_zzzinserted" for every lfy member.
    /// UPDATE rows record the old value from "_zzzdeleted" and the new value from "_zzzinserted"
    /// for every lfx member. DELETE rows record only old values for lfx. For example, an UPDATE on
    /// a column named Id reads Id_zzzdeleted and Id_zzzinserted.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable dtSource)
    {
        foreach (DataRow ar in dtSource.Rows)
        {
            AuditEntry entry = null;
            // The action text is compared exactly and case-sensitively against INSERT, UPDATE and
            // DELETE.
            string action = ar["$action"].ToString();

            if (action == "INSERT")
            {
                entry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.msk,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                // Insert entries walk lfy, while the update and delete branches below walk lfx, so
                // the two kinds can list different column sets.
                foreach (var column in bulkOperation.Context.lfy)
                {
                    entry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.lew,
                        NewValue = ar[column.lew + "_zzzinserted"]
                    });
                }
            }
            else if (action == "UPDATE")
            {
                entry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.msk,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };
                foreach (var column in bulkOperation.Context.lfx)
                {
                    entry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.lew,
                        OldValue = ar[column.lew + "_zzzdeleted"],
                        NewValue = ar[column.lew + "_zzzinserted"]
                    });
                }
            }
            else if (action == "DELETE")
            {
                entry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.msk,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };
                foreach (var column in bulkOperation.Context.lfx)
                {
                    entry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.lew,
                        OldValue = ar[column.lew + "_zzzdeleted"]
                    });
                }
            }

            bulkOperation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// For each source row from kvg to kvf, deletes every stored entity whose key members match
    /// that row. The table is fetched by dynamic binding from the lqt of lhw, and the entity type
    /// is taken from the table's first generic argument. Delete is chosen as the two-parameter
    /// overload whose first parameter is exactly that entity type; Single throws if no overload, or
    /// more than one, fits.
    /// </summary>
    protected internal void DeleteRows(BulkContext action, DbCommand command)
    {
        var bulkOperation = action.kvc;

        // dynamic defers binding of GetTable to run time, against whatever the connection's
        // runtime type exposes.
        dynamic connection = bulkOperation.Connection;
        dynamic storeTable = action.kvc.Context.lhw.lqt;
        dynamic effortTable = connection.GetTable(storeTable);

        // A non-generic table type returns an empty array here, and indexing it throws
        // IndexOutOfRangeException.
        Type genericType = ((object)effortTable).GetType().GetGenericArguments()[0];

        MethodInfo method = ((object)effortTable).GetType().GetMethods().Single(delegate(MethodInfo i)
        {
            return i.Name == "Delete" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == genericType;
        });

        // The command's own transaction is the default. If its type has a public
        // InternalTransaction property, that inner object is passed instead. With no command
        // transaction, null is passed.
        object transaction = null;
        if (command.Transaction != null)
        {
            transaction = command.Transaction;
            var trs = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (trs != null)
            {
                transaction = trs.GetValue(command.Transaction, null);
            }
        }

        // Both bounds are inclusive, so kvg 0 and kvf 2 process three rows.
        for (int i = action.kvg; i <= action.kvf; i++)
        {
            // Runs at the start of each iteration, ahead of the kve.GetValue reads inside
            // GetAllByPrimaryKeys.
            action.kve.__na6e6d93557fd8f8dac766a7b();

            var collection = GetAllByPrimaryKeys(action, effortTable, genericType, transaction);

            // A row whose key matches nothing deletes nothing and adds no counts.
            if (collection.Count > 0)
            {
                foreach (var item in collection)
                {
                    // Counting is per matched entity, so a key that matches two entities adds 2 to
                    // Affected and 2 to Deleted.
                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Affected, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Deleted, 1);

                        var auditEntry = new AuditEntry()
                        {
                            TableName = bulkOperation.Context.msk,
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(auditEntry);
                        }

                        // Old key values are read by property name from the entity before the
                        // Delete call below removes it.
                        foreach (var primaryKeyColumn in bulkOperation.Context.lfx)
                        {
                            var propertyInfo = item.GetType().GetProperty(primaryKeyColumn.lew);
                            object value = propertyInfo.GetValue(item, null);
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = primaryKeyColumn.lew, OldValue = value });
                        }
                    }

                    // The same instance returned by the query is handed to Delete, together with
                    // the unwrapped transaction.
                    method.Invoke(effortTable, new object[] { item, transaction });
                }
            }
        }
    }

    /// <summary>
    /// Inserts one new entity for each source row from kvg to kvf. For each table column it looks
    /// for the lgl member with the same name, converts that row value with ConvertClrValue, and
    /// stores enum results as their underlying numeric type. Identity columns with no member get a
    /// typed zero, and other unmatched columns stay null. The filled array becomes an entity
    /// through the table's EntityInitializer, which is then passed to Insert.
    /// </summary>
    protected internal void InsertRows(BulkContext action, DbCommand command)
    {
        var bulkOperation = action.kvc;

        dynamic connection = bulkOperation.Connection;
        dynamic storeTable = action.kvc.Context.lhw.lqt;
        dynamic effortTable = connection.GetTable(storeTable);

        // Insert is matched by name and parameter count only, so Single throws if the table type
        // has more than one such overload.
        MethodInfo method = ((object)effortTable).GetType().GetMethods().Single(delegate(MethodInfo i)
        {
            return i.Name == "Insert" && i.GetParameters().Length == 2;
        });

        // objectValues is filled index by index in table.Columns order, which is the order this
        // initializer receives.
        Func<object[], object> projection = (Func<object[], object>)storeTable.EntityInitializer;

        Table table = action.kvc.Context.lhw;

        // Only the public InternalTransaction of the command's transaction is used here. With no
        // transaction, or no such property, Insert receives null.
        object transaction = null;
        if (command.Transaction != null)
        {
            var trs = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (trs != null)
            {
                transaction = trs.GetValue(command.Transaction, null);
            }
        }

        for (int i = action.kvg; i <= action.kvf; i++)
        {
            action.kve.__na6e6d93557fd8f8dac766a7b();

            object[] objectValues = new object[table.Columns.Count];

            for (int i2 = 0; i2 < table.Columns.Count; i2++)
            {
                Column column = table.Columns[i2];

                // SingleOrDefault throws InvalidOperationException when two lgl members share a
                // column name. When none matches, the slot is left to the identity branch below.
                var columForEntity = bulkOperation.Context.lgl.SingleOrDefault(x => x.lew == column.Name);
                if (columForEntity != null)
                {
                    object val = action.kve.GetValue(columForEntity.lfd);
                    // The value is converted to the table column's ClrType, not to the member's
                    // type.
                    val = ConvertClrValue(action, val, column.ClrType);

                    if (val != null)
                    {
                        // Enums are reduced to their underlying type, so an enum backed by byte
                        // with value 3 is stored as the byte 3.
                        if (val.GetType().IsEnum)
                        {
                            var type1 = val.GetType().GetEnumUnderlyingType();
                            val = Convert.ChangeType(val, type1);
                        }
                    }

                    objectValues[i2] = val;
                }
                else
                {
                    // An identity column without a source member gets a zero of its CLR type, for
                    // example (long)0 for a long column. An unlisted or unknown ClrType falls back
                    // to int 0.
                    if (column.IsIdentity)
                    {
                        if (column.ClrType != null)
                        {
                            if (column.ClrType == typeof(int))
                            {
                                objectValues[i2] = (int)0;
                            }
                            else if (column.ClrType == typeof(uint))
                            {
                                objectValues[i2] = (uint)0;
                            }
                            else if (column.ClrType == typeof(long))
                            {
                                objectValues[i2] = (long)0;
                            }
                            else if (column.ClrType == typeof(ulong))
                            {
                                objectValues[i2] = (ulong)0;
                            }
                            else if (column.ClrType == typeof(short))
                            {
                                objectValues[i2] = (short)0;
                            }
                            else if (column.ClrType == typeof(ushort))
                            {
                                objectValues[i2] = (ushort)0;
                            }
                            else
                            {
                                objectValues[i2] = (int)0;
                            }
                        }
                        else
                        {
                            objectValues[i2] = (int)0;
                        }
                    }
                }
            }

            // This same param instance is read again after Insert, both for the audit values and
            // for the lgo output values.
            object param = projection(objectValues);

            method.Invoke(effortTable, new object[] { param, transaction });

            // Each inserted row adds 1 to Affected and 1 to Inserted.
            if (bulkOperation.RequiresRowsAffectedValidation)
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Affected, 1);
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);

                var auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.msk,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                if (bulkOperation.AuditDisabled)
                {
                    bulkOperation.AuditBag.Add(auditEntry);
                }

                // The insert audit records only the lfx members, read by property name from the
                // inserted entity.
                foreach (var columForEntity in bulkOperation.Context.lfx)
                {
                    var value = param.GetType().GetProperty(columForEntity.lew).GetValue(param, null);
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columForEntity.lew, NewValue = value });
                }
            }

            // Each lgo member is read from the inserted entity, converted back to the member's
            // ClrType with ConvertValueReverse, and written through kuz.SetValue at lfd.
            if (bulkOperation.Context.lgo.Count > 0)
            {
                foreach (var item in bulkOperation.Context.lgo)
                {
                    var propertyInfo = param.GetType().GetProperty(item.lew);
                    var value = ConvertValueReverse(action, propertyInfo.GetValue(param, null), item.leu.ClrType);
                    action.kuz.SetValue(item.lfd, value);
                }
            }
        }
    }

    /// <summary>
    /// Merges each source row. If the key finds stored entities, each one gets the lhj values and
    /// is passed to Update. If not, a new entity is built as in InsertRows and inserted. The Update
    /// and Insert methods are both located once, before the loop. Updates add to Affected and
    /// Updated, inserts add to Affected and Inserted, and lgo values are copied back through kuz on
    /// both paths.
    /// </summary>
    protected internal void UpdateRows(BulkContext action, DbCommand command)
    {
        var bulkOperation = action.kvc;

        dynamic connection = bulkOperation.Connection;
        dynamic storeTable = action.kvc.Context.lhw.lqt;
        dynamic effortTable = connection.GetTable(storeTable);

        Type genericType = ((object)effortTable).GetType().GetGenericArguments()[0];

        Func<object[], object> projection = (Func<object[], object>)storeTable.EntityInitializer;

        Table table = action.kvc.Context.lhw;
        MethodInfo method = ((object)effortTable).GetType().GetMethods().Single(delegate(MethodInfo i)
        {
            // Update is selected the same way Delete is in DeleteRows: two parameters, with the
            // first exactly the entity type.
            return i.Name == "Update" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == genericType;
        });
        MethodInfo insertMethod = ((object)effortTable).GetType().GetMethods().Single(delegate(MethodInfo i)
        {
            return i.Name == "Insert" && i.GetParameters().Length == 2;
        });

        object transaction = null;
        if (command.Transaction != null)
        {
            var trs = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (trs != null)
            {
                transaction = trs.GetValue(command.Transaction, null);
            }
        }

        for (int i = action.kvg; i <= action.kvf; i++)
        {
            // Runs before the key lookup reads kve values, as in the other row loops.
            action.kve.__na6e6d93557fd8f8dac766a7b();

            var collection = GetAllByPrimaryKeys(action, effortTable, genericType, transaction);

            if (collection.Count > 0)
            {
                foreach (var item in collection)
                {
                    // Stays null when RequiresRowsAffectedValidation is false. The later NewValue
                    // fill runs under the same condition, so it only touches an entry built here.
                    AuditEntry auditEntry = null;

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Affected, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);

                        auditEntry = new AuditEntry()
                        {
                            TableName = bulkOperation.Context.msk,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(auditEntry);
                        }

                        // Old key values are captured before the lhj setters run, so a key changed
                        // by this update shows different OldValue and NewValue.
                        foreach (var primaryKeyColumn in bulkOperation.Context.lfx)
                        {
                            var propertyInfo = item.GetType().GetProperty(primaryKeyColumn.lew);
                            object oldValue = propertyInfo.GetValue(item, null);
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = primaryKeyColumn.lew, OldValue = oldValue });
                        }
                    }

                    foreach (var updateColumn in bulkOperation.Context.lhj)
                    {
                        object newValue = action.kve.GetValue(updateColumn.lfd);
                        // Each lhj value is converted to the member's ClrType, and enums are
                        // reduced to their underlying type, before assignment.
                        newValue = ConvertClrValue(action, newValue, updateColumn.leu.ClrType);

                        if (newValue != null)
                        {
                            if (newValue.GetType().IsEnum)
                            {
                                var underlyingType = newValue.GetType().GetEnumUnderlyingType();
                                newValue = Convert.ChangeType(newValue, underlyingType);
                            }
                        }

                        // NonPublic lets a non-public property be set too. A missing property
                        // returns null, and SetValue on it throws NullReferenceException.
                        var setter = item.GetType().GetProperty(updateColumn.lew, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        setter.SetValue(item, newValue, null);
                    }

                    method.Invoke(effortTable, new object[] { item, transaction });

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        // Values[i2] lines up with lfx[i2] because the entries were added in lfx
                        // order above; with keys A and B, slot 0 receives A's new value.
                        for (int i2 = 0; i2 < bulkOperation.Context.lfx.Count; i2++)
                        {
                            var primaryKeyColumn = bulkOperation.Context.lfx[i2];

                            var propertyInfo = item.GetType().GetProperty(primaryKeyColumn.lew);
                            auditEntry.Values[i2].NewValue = propertyInfo.GetValue(item, null);
                        }
                    }

                    // Output values are read from the entity after Update has run on it.
                    if (bulkOperation.Context.lgo.Count > 0)
                    {
                        foreach (var outputColumn in bulkOperation.Context.lgo)
                        {
                            var propertyInfo = item.GetType().GetProperty(outputColumn.lew);
                            var value = ConvertValueReverse(action, propertyInfo.GetValue(item, null), outputColumn.leu.ClrType);
                            action.kuz.SetValue(outputColumn.lfd, value);
                        }
                    }
                }
            }
            else
            {
                // No stored entity matched this row's key, so the row is built and inserted with
                // the same per-column steps as InsertRows.
                object[] objectValues = new object[table.Columns.Count];

                for (int i2 = 0; i2 < table.Columns.Count; i2++)
                {
                    Column column = table.Columns[i2];

                    var columForEntity = bulkOperation.Context.lgl.SingleOrDefault(x => x.lew == column.Name);
                    if (columForEntity != null)
                    {
                        object val = action.kve.GetValue(columForEntity.lfd);
                        val = ConvertClrValue(action, val, column.ClrType);

                        if (val != null)
                        {
                            if (val.GetType().IsEnum)
                            {
                                var type1 = val.GetType().GetEnumUnderlyingType();
                                val = Convert.ChangeType(val, type1);
                            }
                        }

                        objectValues[i2] = val;
                    }
                    else
                    {
                        if (column.IsIdentity)
                        {
                            if (column.ClrType != null)
                            {
                                if (column.ClrType == typeof(int))
                                {
                                    objectValues[i2] = (int)0;
                                }
                                else if (column.ClrType == typeof(uint))
                                {
                                    objectValues[i2] = (uint)0;
                                }
                                else if (column.ClrType == typeof(long))
                                {
                                    objectValues[i2] = (long)0;
                                }
                                else if (column.ClrType == typeof(ulong))
                                {
                                    objectValues[i2] = (ulong)0;
                                }
                                else if (column.ClrType == typeof(short))
                                {
                                    objectValues[i2] = (short)0;
                                }
                                else if (column.ClrType == typeof(ushort))
                                {
                                    objectValues[i2] = (ushort)0;
                                }
                                else
                                {
                                    objectValues[i2] = (int)0;
                                }
                            }
                            else
                            {
                                objectValues[i2] = (int)0;
                            }
                        }
                    }
                }

                object param = projection(objectValues);

                // insertMethod is called here rather than Update, because no stored entity exists
                // for this key.
                insertMethod.Invoke(effortTable, new object[] { param, transaction });

                if (bulkOperation.RequiresRowsAffectedValidation)
                {
                    bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Affected, 1);
                    bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);

                    var auditEntry = new AuditEntry()
                    {
                        TableName = bulkOperation.Context.msk,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };

                    if (bulkOperation.AuditDisabled)
                    {
                        bulkOperation.AuditBag.Add(auditEntry);
                    }

                    foreach (var columForEntity in bulkOperation.Context.lfx)
                    {
                        var value = param.GetType().GetProperty(columForEntity.lew).GetValue(param, null);
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columForEntity.lew, NewValue = value });
                    }
                }

                if (bulkOperation.Context.lgo.Count > 0)
                {
                    foreach (var item in bulkOperation.Context.lgo)
                    {
                        var propertyInfo = param.GetType().GetProperty(item.lew);
                        var value = ConvertValueReverse(action, propertyInfo.GetValue(param, null), item.leu.ClrType);
                        action.kuz.SetValue(item.lfd, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Repeats the matched branch of UpdateRows: each matched entity gets the lhj values, is passed
    /// to Update, has its audit key values refreshed, and returns lgo values through kuz. Only the
    /// Update method is located.
    /// </summary>
    protected internal void UpdateRowsByKey(BulkContext action, DbCommand command)
    {
        var bulkOperation = action.kvc;

        dynamic connection = bulkOperation.Connection;
        dynamic storeTable = action.kvc.Context.lhw.lqt;
        dynamic effortTable = connection.GetTable(storeTable);

        Type genericType = ((object)effortTable).GetType().GetGenericArguments()[0];

        MethodInfo method = ((object)effortTable).GetType().GetMethods().Single(delegate(MethodInfo i)
        {
            return i.Name == "Update" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == genericType;
        });

        object transaction = null;
        if (command.Transaction != null)
        {
            var trs = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);
            if (trs != null)
            {
                transaction = trs.GetValue(command.Transaction, null);
            }
        }

        for (int i = action.kvg; i <= action.kvf; i++)
        {
            action.kve.__na6e6d93557fd8f8dac766a7b();

            var collection = GetAllByPrimaryKeys(action, effortTable, genericType, transaction);

            // A row whose key finds nothing is skipped, with no insert and no change to any count.
            if (collection.Count > 0)
            {
                foreach (var item in collection)
                {
                    AuditEntry auditEntry = null;

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Affected, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);

                        auditEntry = new AuditEntry()
                        {
                            TableName = bulkOperation.Context.msk,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(auditEntry);
                        }

                        foreach (var primaryKeyColumn in bulkOperation.Context.lfx)
                        {
                            var propertyInfo = item.GetType().GetProperty(primaryKeyColumn.lew);
                            object oldValue = propertyInfo.GetValue(item, null);
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = primaryKeyColumn.lew, OldValue = oldValue });
                        }
                    }

                    foreach (var updateColumn in bulkOperation.Context.lhj)
                    {
                        object newValue = action.kve.GetValue(updateColumn.lfd);
                        newValue = ConvertClrValue(action, newValue, updateColumn.leu.ClrType);

                        if (newValue != null)
                        {
                            if (newValue.GetType().IsEnum)
                            {
                                var underlyingType = newValue.GetType().GetEnumUnderlyingType();
                                newValue = Convert.ChangeType(newValue, underlyingType);
                            }
                        }

                        var setter = item.GetType().GetProperty(updateColumn.lew, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        setter.SetValue(item, newValue, null);
                    }

                    method.Invoke(effortTable, new object[] { item, transaction });

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        for (int i2 = 0; i2 < bulkOperation.Context.lfx.Count; i2++)
                        {
                            var primaryKeyColumn = bulkOperation.Context.lfx[i2];

                            var propertyInfo = item.GetType().GetProperty(primaryKeyColumn.lew);
                            auditEntry.Values[i2].NewValue = propertyInfo.GetValue(item, null);
                        }
                    }

                    if (bulkOperation.Context.lgo.Count > 0)
                    {
                        foreach (var outputColumn in bulkOperation.Context.lgo)
                        {
                            var propertyInfo = item.GetType().GetProperty(outputColumn.lew);
                            var value = ConvertValueReverse(action, propertyInfo.GetValue(item, null), outputColumn.leu.ClrType);
                            action.kuz.SetValue(outputColumn.lfd, value);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first index in lhw.lqg whose Names contain every lgx column name. The index may
    /// hold extra columns, so keys {A} match an index on {A, B}. If that first covering index has
    /// Flag2 false, an exception is thrown and later indexes are not tried. If no index covers the
    /// keys, a different exception is thrown. With an empty lgx list, the first index qualifies.
    /// </summary>
    protected internal SchemaOptions FindPrimaryKeyIndex(BulkContext action)
    {
        var bulkOperation = action.kvc;
        foreach (var index in bulkOperation.Context.lhw.lqg)
        {
            var allcolss = true;
            foreach (var primaryKeyColumn in bulkOperation.Context.lgx)
            {
                // allcolss holds the result for the latest column only, and break stops at the
                // first missing one, so true after the loop means every column was found.
                allcolss = index.Names.Contains(primaryKeyColumn.lew);
                if (!allcolss) break;
            }
            if (allcolss)
            {
                if (!index.Flag2)
                {
                    throw new Exception("Only unique index are supported at this moment.");
                }
                return index;
            }
        }
        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Result rows can arrive in any order, since each row carries its own target position.
    /// </summary>
    internal void ApplyGeneratedValues(BulkContext action, DataTable dtResult)
    {
        var bulkOperation = action.kvc;
        foreach (DataRow r in dtResult.Rows)
        {
            // DRALAVEL_Index holds the position of the source row in the caller's entity list.
            // Each "_zzzinserted" column value is written to the matching lgo member at that
            // position.
            var index = Convert.ToInt32(r["DRALAVEL_Index"]);
            foreach (var columForEntity in bulkOperation.Context.lgo)
            {
                var val = r[columForEntity.lew + "_zzzinserted"];
                // This SetValue overload takes the row position first, unlike the two-argument
                // form used in the row methods.
                action.kuz.SetValue(index, columForEntity.lfd, val);
            }
        }
    }

    /// <summary>
    /// Runs DeleteRows for the context's row range; the command supplies only the transaction.
    /// </summary>
    public override void __n7251274eafa01bbf49e54d46(BulkContext action, DbCommand command)
    {
        DeleteRows(action, command);
    }

    /// <summary>
    /// Runs InsertRows, so each source row in the range becomes a new entity.
    /// </summary>
    public override void ApplyInsertOutputMapping(BulkContext action, DbCommand command)
    {
        InsertRows(action, command);
    }

    /// <summary>
    /// Runs UpdateRows, so rows without a key match are inserted.
    /// </summary>
    public override void ApplyMergeOutputMapping(BulkContext action, DbCommand command)
    {
        UpdateRows(action, command);
    }

    /// <summary>
    /// Runs UpdateRowsByKey, so rows without a key match are left alone.
    /// </summary>
    public override void ApplyUpdateOutputMapping(BulkContext action, DbCommand command)
    {
        UpdateRowsByKey(action, command);
    }
}
