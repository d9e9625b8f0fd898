/*
 * Applies bulk insert, delete, update and upsert operations to an Entity Framework Core context
 * held in memory, using reflection and expression trees instead of SQL. Each Apply* override sends
 * a batch to one of the four entity routines, and they all follow the same pattern. First they
 * advance the batch's Destination cursor over its row range and snapshot the context's set for
 * each entity type. They then find stored entities whose key values equal the current row's
 * through GetAllByPrimaryKeys. Finally they edit, remove or add entities and call SaveChanges.
 * Along the way they record affected-row counts and audit entries on the shared BulkOperation, and
 * copy key values back into the batch's Mappings.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using GarbeNia;

internal class InMemoryBulkStrategy : BulkExecutor4
{
    /// <summary>
    /// Reflection handles resolved once per process. Despite its name, this field holds the first
    /// two-parameter Queryable.Where overload that reflection lists. GetAllByPrimaryKeys makes it
    /// generic per entity type and chains one call of it for each key column.
    /// </summary>
    public static MethodInfo AsQueryableMethod = typeof(Queryable).GetMethods().First(i => i.Name == nameof(Queryable.Where) && i.GetParameters().Length == 2);
    /// <summary>
    /// Matches the parameterless generic DbContext.Set&lt;T&gt;(). It is made generic with the
    /// runtime entity type so a typed set can be read without knowing the type at compile time.
    /// </summary>
    public static MethodInfo SetMethod = typeof(DbContext).GetMethods().First(i => i.Name == nameof(DbContext.Set) && i.GetParameters().Length == 0);
    /// <summary>
    /// Generic Enumerable.ToList&lt;T&gt;, invoked on the typed set so its contents are read once
    /// into a list that later key lookups filter.
    /// </summary>
    public static MethodInfo ToListMethod = typeof(Enumerable).GetMethod(nameof(Enumerable.ToList));

    #region Method Events

    /// <summary>
    /// Takes no setup step; the entity routines read everything they need from the batch when
    /// called.
    /// </summary>
    public void Initialize(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for the operation's BatchDelayInterval between batches, so any
    /// time spent here adds directly to the total run time.
    /// </summary>
    public void ApplyDelay(BulkBatch objectInfo, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Turns a result table into audit entries. Each row carries a "$action" marker and, for every
    /// key column, values in columns named with the escaped name plus a suffix. For example, key
    /// "Id" is read from "Id_zzzinserted" for the new value and "Id_zzzdeleted" for the old one.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry audit = null;
            // An insert has only a new key value, so only the "_zzzinserted" columns are read
            // here.
            if (row["$action"].ToString() == "INSERT")
            {
                audit = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                {
                    var value = row[key.EscapedName + "_" + "zzzinserted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, NewValue = value });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                audit = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                {
                    // An update reads both suffixed columns, pairing each key's value before the
                    // change with its value after.
                    var oldValue = row[key.EscapedName + "_" + "zzzdeleted"];
                    var newValue = row[key.EscapedName + "_" + "zzzinserted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                audit = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                {
                    // A delete keeps only the value before removal, so NewValue stays unset.
                    var value = row[key.EscapedName + "_" + "zzzdeleted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, OldValue = value });
                }
            }

            // One entry is added per table row, in the table's row order.
            bulkOperation.AuditBag.Add(audit);
        }
    }

    #endregion

    #region Methods DML

    /// <summary>
    /// Returns a new connection holder built from the batch's operation; the in-memory routines
    /// themselves work through the operation's InMemoryContext.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch objectInfo)
    {
        return new ConnectionInitializer10(objectInfo.Operation);
    }

    /// <summary>
    /// Sends this result step to MergeEntities, which removes every stored entity whose keys match
    /// a batch row.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch objectInfo, DbCommand command)
    {
        MergeEntities(objectInfo, command);
    }

    /// <summary>
    /// Sends this step to InsertEntities, which builds new entities from the batch rows and adds
    /// them.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch objectInfo, DbCommand command)
    {
        InsertEntities(objectInfo, command);
    }

    /// <summary>
    /// Sends this step to UpdateEntities, which updates matched entities and inserts the rows that
    /// have no match.
    /// </summary>
    public override void ApplyMergeResult(BulkBatch objectInfo, DbCommand command)
    {
        UpdateEntities(objectInfo, command);
    }

    /// <summary>
    /// Sends this step to DeleteEntities, which copies update columns onto matched entities and
    /// skips rows that have no match.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch objectInfo, DbCommand command)
    {
        DeleteEntities(objectInfo, command);
    }

    /// <summary>
    /// Removes stored entities that match the batch rows by key. Unlike the update paths, it calls
    /// SaveChanges once after the whole batch rather than per entity, so no removal is saved if a
    /// later step throws first.
    /// </summary>
    protected internal void MergeEntities(BulkBatch objectInfo, DbCommand command)
    {
        ConcurrentDictionary<Type, object> dbSetCache = new ConcurrentDictionary<Type, object>();

        var bulkOperation = objectInfo.Operation;
        var inMemoryContext = bulkOperation.InMemoryContext;
        var propertyMapping = bulkOperation._propertyMappings;
        // Maps a column name to a dotted property path taken from the property mappings whose key
        // contains a dot. For example, "Address.City" mapped to column "Address_City" yields
        // "Address_City" -> "Address.City". When several paths share a column, the first one is
        // kept.
        var propertyMapping2 = propertyMapping.Where(keyValue => keyValue.Key.Contains("."))
            .GroupBy(k => k.Value.ColumnName).ToDictionary(g => g.Key, g => g.First().Key);

        // Walks positions RowCount through BatchNumber inclusive, advancing Destination once per
        // position; RowCount 0 and BatchNumber 2 visits three rows.
        for (int i = objectInfo.RowCount; i <= objectInfo.BatchNumber; i++)
        {
            // MoveNext must come before GetObject and before GetAllByPrimaryKeys, because the key
            // lookup reads its values from Destination's current row.
            objectInfo.Destination.MoveNext();
            var obj = objectInfo.Destination.GetObject(i);
            Type entityType = obj.GetType();

            object inMemoryContextEntity = null;
            // The set is read into a list once per entity type per call, and that list is reused
            // as the search source for every later row of that type in this batch.
            if (!dbSetCache.TryGetValue(entityType, out inMemoryContextEntity))
            {
                // set read query
                MethodInfo methodRef = SetMethod.MakeGenericMethod(entityType);
                inMemoryContextEntity = ToListMethod.MakeGenericMethod(entityType).Invoke(null, [methodRef.Invoke(inMemoryContext, [])]);
                dbSetCache.TryAdd(entityType, inMemoryContextEntity);
            }

            // execute read query
            List<object> tableRow = GetAllByPrimaryKeys(objectInfo, inMemoryContext, obj.GetType(), inMemoryContextEntity);
            // A row with no stored match is skipped; one with several matches removes each of
            // them.
            if (tableRow.Count > 0)
            {
                foreach (var tableRowGood in tableRow)
                {
                    // Counters and the audit entry are produced only under UseBulkOptions. The
                    // entry reaches AuditBag only when UseAudit is also set.
                    if (bulkOperation.UseBulkOptions)
                    {
                        bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                        bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, 1);
                        // The entry is a reference object, so Values filled after it is added to
                        // AuditBag still show up there.
                        AuditEntry row = new AuditEntry
                        {
                            TableName = bulkOperation.Context.TableName,
                            RawTableName = bulkOperation.GetRawTableName(),
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>()
                        };
                        if (bulkOperation.UseAudit)
                        {
                            bulkOperation.AuditBag.Add(row);
                        }
                        foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                        {
                            object value1 = null;
                            // A key column reached through a dotted path is read with
                            // PropertyAccessor on that path. Otherwise a top-level property with
                            // the escaped name is read, and the value stays null if no such
                            // property exists.
                            if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                            {
                                var getter = new PropertyAccessor(propertyName);
                                value1 = getter.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(key.EscapedName);
                                if (prop != null) value1 = prop.GetValue(tableRowGood, null);
                            }

                            row.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, OldValue = value1 });
                        }
                    }

                    // execute delete
                    inMemoryContext.Remove(tableRowGood);
                }
            }
        }

        // A single SaveChanges applies every Remove made for this batch.
        inMemoryContext.SaveChanges();
    }

    /// <summary>
    /// Builds a new entity for each batch row and adds it to the context. It optionally skips rows
    /// whose keys already exist and keeps only the last of several rows sharing a key. After each
    /// save it reports counts, audit values and read-only key values back to the operation and the
    /// batch.
    /// </summary>
    protected internal void InsertEntities(BulkBatch objectInfo, DbCommand command)
    {
        var bulkOperation = objectInfo.Operation;
        var inMemoryContext = bulkOperation.InMemoryContext;
        var propertyMapping = bulkOperation._propertyMappings;
        var propertyMapping2 = propertyMapping.Where(keyValue => keyValue.Key.Contains("."))
            .GroupBy(k => k.Value.ColumnName).ToDictionary(g => g.Key, g => g.First().Key);

        ConcurrentDictionary<Type, object> dbSetCache = new ConcurrentDictionary<Type, object>();
        // With InsertKeepIdentity the column list that includes the identity column is used, so
        // the batch's own identity values are copied onto the new entity.
        var bulckColumnMapping = bulkOperation.InsertKeepIdentity
            ? bulkOperation.Context.InsertColumnsWithIdentity
            : bulkOperation.Context.InsertColumns;
        // entries keeps insertion order, while entriesHashcode maps the combined hash of a row's
        // key values to the entity queued for that key.
        List<object> entries = [];
        Dictionary<int, object> entriesHashcode = [];

        for (int i = objectInfo.RowCount; i <= objectInfo.BatchNumber; i++)
        {
            objectInfo.Destination.MoveNext();
            var obj = objectInfo.Destination.GetObject(i);
            Type entityType = obj.GetType();

            // Under InsertIfNotExists, a row whose keys match any entity in the snapshot is
            // skipped entirely, so it gets no counts and no audit entry.
            if (bulkOperation.InsertIfNotExists)
            {
                object inMemoryContextEntity = null;
                if (!dbSetCache.TryGetValue(entityType, out inMemoryContextEntity))
                {
                    // set read query
                    MethodInfo methodRef = SetMethod.MakeGenericMethod(entityType);
                    inMemoryContextEntity = ToListMethod.MakeGenericMethod(entityType).Invoke(null, [methodRef.Invoke(inMemoryContext, [])]);
                    dbSetCache.TryAdd(entityType, inMemoryContextEntity);
                }

                // execute read query
                List<object> tableRow = GetAllByPrimaryKeys(objectInfo, inMemoryContext, obj.GetType(), inMemoryContextEntity);
                if (tableRow.Count > 0)
                {
                    continue;
                }
            }

            // The true argument lets Activator use a non-public parameterless constructor.
            object entityNew = Activator.CreateInstance(entityType, true);
            foreach (var columnMap in bulckColumnMapping)
            {
                if (!columnMap.IgnoreOnInsert)
                {
                    var currentValue = objectInfo.Destination.GetValue(columnMap.Binding);
                    var setter = new PropertyAccessor(columnMap.Binding.ToString());
                    setter.Initialize(entityNew);
                    // The value is assigned only when the binding string equals the name of a
                    // public member on the entity type, so a dotted binding is not written by this
                    // loop.
                    if (entityNew.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Any(member => member.Name == columnMap.Binding.ToString()))
                    {
                        setter.SetValue(entityNew, currentValue);
                    }
                }
            }

            // Under AllowDuplicateKeys, a later row whose key values combine to the same hash
            // replaces the earlier queued entity. For rows A, B, A' where A and A' share keys, the
            // result is B, A'.
            if (bulkOperation.AllowDuplicateKeys)
            {
                List<object> keyValues = [];
                foreach (var item in bulkOperation.Context.PrimaryKeyColumns)
                {
                    var currentValue = objectInfo.Destination.GetValue(item.Binding);
                    keyValues.Add(currentValue);
                }

                object prevEntityNew = null;
                // The combined hash is computed again for each dictionary call, from the same list
                // of key values.
                if (entriesHashcode.TryGetValue(HashCodeCombiner.CombineObjectHashList(keyValues), out prevEntityNew))
                {
                    entriesHashcode.Remove(HashCodeCombiner.CombineObjectHashList(keyValues));
                    entries.Remove(prevEntityNew);
                }
                entriesHashcode.Add(HashCodeCombiner.CombineObjectHashList(keyValues), entityNew);
            }

            // Without AllowDuplicateKeys, every built entity is queued, including rows with
            // repeated keys.
            entries.Add(entityNew);
        }

        // Each entity is added and saved on its own. Values the context generates on save are
        // therefore present when the audit and read-only key loops below read them.
        foreach (var entry in entries)
        {
            // execute insert
            inMemoryContext.Add(entry);
            inMemoryContext.SaveChanges();

            // Total and Inserted each rise by one per saved entity, and the audit records only
            // NewValue for each key column.
            if (bulkOperation.UseBulkOptions)
            {
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);
                AuditEntry row = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                if (bulkOperation.UseAudit)
                {
                    bulkOperation.AuditBag.Add(row);
                }
                foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                {
                    object value1 = null;
                    if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                    {
                        var getter = new PropertyAccessor(propertyName);
                        value1 = getter.GetValue(entry);
                    }
                    else
                    {
                        PropertyInfo prop = entry.GetType().GetProperty(key.EscapedName);
                        if (prop != null) value1 = prop.GetValue(entry, null);
                    }

                    row.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, NewValue = value1 });
                }
            }
            // Read-only key values are read from the saved entity and written into the batch's
            // Mappings under each column's binding.
            if (bulkOperation.Context.AllPropertiesKeysReadOnly.Count > 0)
            {
                foreach (ColumnMapping2 key in bulkOperation.Context.AllPropertiesKeysReadOnly)
                {
                    object value1 = null;
                    if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                    {
                        var getter = new PropertyAccessor(propertyName);
                        value1 = getter.GetValue(entry);
                    }
                    else
                    {
                        PropertyInfo prop = entry.GetType().GetProperty(key.EscapedName);
                        if (prop != null) value1 = prop.GetValue(entry, null);
                    }

                    objectInfo.Mappings.SetValue(key.Binding, value1);
                }
            }
        }
    }

    /// <summary>
    /// Applies an upsert to the batch. Rows with a stored key match have their update columns
    /// copied onto each match and are saved one at a time. Rows without a match are built as new
    /// entities and inserted in a second pass, with the same duplicate-key handling as
    /// InsertEntities.
    /// </summary>
    protected internal void UpdateEntities(BulkBatch objectInfo, DbCommand command)
    {
        var bulkOperation = objectInfo.Operation;
        var inMemoryContext = bulkOperation.InMemoryContext;
        var propertyMapping = bulkOperation._propertyMappings;
        var propertyMapping2 = propertyMapping.Where(keyValue => keyValue.Key.Contains("."))
            .GroupBy(k => k.Value.ColumnName).ToDictionary(g => g.Key, g => g.First().Key);

        // Either include-graph flag stops the whole call with an exception before any row is read
        // or changed.
        if (bulkOperation.UseIncludeGraph || bulkOperation.IncludeGraph)
        {
            throw new Exception("Oops! The 'IncludeGraph' feature doesn't work with 'BulkUpdate' and 'BulkMerge' for InMemory provider.");
        }

        ConcurrentDictionary<Type, object> dbSetCache = new ConcurrentDictionary<Type, object>();
        Dictionary<int, object> entriesHashcode = [];
        List<object> entries = [];

        for (int i = objectInfo.RowCount; i <= objectInfo.BatchNumber; i++)
        {
            objectInfo.Destination.MoveNext();
            var obj = objectInfo.Destination.GetObject(i);
            Type entityType = obj.GetType();

            object inMemoryContextEntity = null;
            if (!dbSetCache.TryGetValue(entityType, out inMemoryContextEntity))
            {
                // set read query
                MethodInfo methodRef = SetMethod.MakeGenericMethod(entityType);
                inMemoryContextEntity = ToListMethod.MakeGenericMethod(entityType).Invoke(null, [methodRef.Invoke(inMemoryContext, [])]);
                dbSetCache.TryAdd(entityType, inMemoryContextEntity);
            }

            // execute read query
            List<object> tableRow = GetAllByPrimaryKeys(objectInfo, inMemoryContext, obj.GetType(), inMemoryContextEntity);
            // Found rows take the update branch, and unmatched rows take the insert branch in the
            // else below.
            if (tableRow.Count > 0)
            {
                foreach (var tableRowGood in tableRow)
                {
                    AuditEntry row = null;
                    // Both counters and the audit entry depend on UseBulkOptions. When it is off,
                    // row stays null and both loops that fill row are skipped.
                    if (bulkOperation.UseBulkOptions)
                    {
                        bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                        row = new AuditEntry
                        {
                            TableName = bulkOperation.Context.TableName,
                            RawTableName = bulkOperation.GetRawTableName(),
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };
                        // An updated entity counts toward Total and Updated but not toward
                        // Inserted.
                        bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);
                        if (bulkOperation.UseAudit)
                        {
                            bulkOperation.AuditBag.Add(row);
                        }
                        foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                        {
                            object value1 = null;
                            if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                            {
                                var getter = new PropertyAccessor(propertyName);
                                value1 = getter.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(key.EscapedName);
                                if (prop != null) value1 = prop.GetValue(tableRowGood, null);
                            }

                            row.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, OldValue = value1 });
                        }
                    }
                    // Columns flagged IgnoreOnMergeUpdate keep their stored value; every other
                    // update column takes the value from Destination's current row.
                    foreach (var matchedProperty in bulkOperation.Context.UpdateColumns)
                    {
                        if (!matchedProperty.IgnoreOnMergeUpdate)
                        {
                            var currentValue = objectInfo.Destination.GetValue(matchedProperty.Binding);
                            var setter = new PropertyAccessor(matchedProperty.Binding.ToString());
                            setter.Initialize(tableRowGood);
                            // As in the insert path, only bindings that equal a public member name
                            // are assigned.
                            if (tableRowGood.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Any(member => member.Name == matchedProperty.Binding.ToString()))
                            {
                                setter.SetValue(tableRowGood, currentValue);
                            }
                        }
                    }

                    // execute update
                    inMemoryContext.SaveChanges();

                    // The key values are read again after the save and written by position. This
                    // relies on row.Values holding exactly one item per primary key column, added
                    // above in the same order.
                    if (bulkOperation.UseBulkOptions)
                    {
                        for (int indexPropertyInfo = 0; indexPropertyInfo < bulkOperation.Context.PrimaryKeyColumns.Count; indexPropertyInfo++)
                        {
                            var key = bulkOperation.Context.PrimaryKeyColumns[indexPropertyInfo];
                            object value2 = null;
                            if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                            {
                                var getter = new PropertyAccessor(propertyName);
                                value2 = getter.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(key.EscapedName);
                                if (prop != null) value2 = prop.GetValue(tableRowGood, null);
                            }

                            // Index i here is the i-th primary key column, matching the i-th audit
                            // item created before the change.
                            row.Values[indexPropertyInfo].NewValue = value2;
                        }
                    }
                    // Read-only key values are copied from the updated entity into the batch's
                    // Mappings, once for each matched entity.
                    if (bulkOperation.Context.AllPropertiesKeysReadOnly.Count > 0)
                    {
                        foreach (var matchedProperty in bulkOperation.Context.AllPropertiesKeysReadOnly)
                        {
                            object value1 = null;
                            if (propertyMapping2.TryGetValue(matchedProperty.EscapedName, out string propertyName))
                            {
                                var valueProp = new PropertyAccessor(propertyName);
                                value1 = valueProp.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(matchedProperty.EscapedName);
                                if (prop != null) value1 = prop.GetValue(tableRowGood, null);
                            }

                            objectInfo.Mappings.SetValue(matchedProperty.Binding, value1);
                        }
                    }
                }
            }
            else
            {
                // For unmatched rows, the identity-aware column list is chosen the same way as in
                // InsertEntities.
                var bulckColumnMapping = bulkOperation.InsertKeepIdentity
                    ? bulkOperation.Context.InsertColumnsWithIdentity
                    : bulkOperation.Context.InsertColumns;
                object entityNew = Activator.CreateInstance(obj.GetType(), true);
                foreach (var columnMap in bulckColumnMapping)
                {
                    // This branch skips IsReadOnly columns, while InsertEntities skips
                    // IgnoreOnInsert columns.
                    if (!columnMap.IsReadOnly)
                    {
                        var currentValue = objectInfo.Destination.GetValue(columnMap.Binding);
                        var setter = new PropertyAccessor(columnMap.Binding.ToString());
                        setter.Initialize(entityNew);
                        if (entityNew.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Any(member => member.Name == columnMap.Binding.ToString()))
                        {
                            setter.SetValue(entityNew, currentValue);
                        }
                    }
                }
                // Only unmatched rows enter entriesHashcode, so a key repeated among them keeps
                // its last row; matched rows are updated immediately and never queued.
                if (bulkOperation.AllowDuplicateKeys)
                {
                    List<object> keyValues = [];
                    foreach (var item in bulkOperation.Context.PrimaryKeyColumns)
                    {
                        var currentValue = objectInfo.Destination.GetValue(item.Binding);
                        keyValues.Add(currentValue);
                    }

                    if (entriesHashcode.TryGetValue(HashCodeCombiner.CombineObjectHashList(keyValues), out object prevEntityNew))
                    {
                        entriesHashcode.Remove(HashCodeCombiner.CombineObjectHashList(keyValues));
                        entries.Remove(prevEntityNew);
                    }
                    entriesHashcode.Add(HashCodeCombiner.CombineObjectHashList(keyValues), entityNew);
                }

                // Entities are queued here and saved only after every row of the batch has been
                // examined.
                entries.Add(entityNew);
            }
        }

        // Queued entities are added and saved one at a time, mirroring the insert loop in
        // InsertEntities.
        foreach (var entry in entries)
        {
            inMemoryContext.Add(entry);
            inMemoryContext.SaveChanges();

            if (bulkOperation.UseBulkOptions)
            {
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                AuditEntry row = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                // Inserted entities from the upsert count toward Total and Inserted.
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);
                if (bulkOperation.UseAudit)
                {
                    bulkOperation.AuditBag.Add(row);
                }
                foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                {
                    object value1 = null;
                    if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                    {
                        var getter = new PropertyAccessor(propertyName);
                        value1 = getter.GetValue(entry);
                    }
                    else
                    {
                        PropertyInfo prop = entry.GetType().GetProperty(key.EscapedName);
                        if (prop != null) value1 = prop.GetValue(entry, null);
                    }

                    row.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, NewValue = value1 });
                }
            }
            // Values the context assigned on save, such as generated keys, are copied back into
            // the batch's Mappings for each inserted entity.
            if (bulkOperation.Context.AllPropertiesKeysReadOnly.Count > 0)
            {
                foreach (ColumnMapping2 key in bulkOperation.Context.AllPropertiesKeysReadOnly)
                {
                    object value1 = null;
                    if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                    {
                        var getter = new PropertyAccessor(propertyName);
                        value1 = getter.GetValue(entry);
                    }
                    else
                    {
                        PropertyInfo prop = entry.GetType().GetProperty(key.EscapedName);
                        if (prop != null) value1 = prop.GetValue(entry, null);
                    }

                    objectInfo.Mappings.SetValue(key.Binding, value1);
                }
            }
        }
    }

    /// <summary>
    /// Finds stored entities by key and copies update columns onto each match, saving after each
    /// one. Rows with no match are left alone, and nothing is inserted or removed.
    /// </summary>
    protected internal void DeleteEntities(BulkBatch objectInfo, DbCommand command)
    {
        var bulkOperation = objectInfo.Operation;
        var inMemoryContext = bulkOperation.InMemoryContext;
        var propertyMapping = bulkOperation._propertyMappings;
        var propertyMapping2 = propertyMapping.Where(keyValue => keyValue.Key.Contains("."))
            .GroupBy(k => k.Value.ColumnName).ToDictionary(g => g.Key, g => g.First().Key);

        // The same include-graph guard as UpdateEntities rejects the call before any work is done.
        if (bulkOperation.UseIncludeGraph || bulkOperation.IncludeGraph)
        {
            throw new Exception("Oops! The 'IncludeGraph' feature doesn't work with 'BulkUpdate' and 'BulkMerge' for InMemory provider.");
        }

        ConcurrentDictionary<Type, object> dbSetCache = new ConcurrentDictionary<Type, object>();

        // The row range is walked exactly as in the other routines, one MoveNext per position.
        for (int i = objectInfo.RowCount; i <= objectInfo.BatchNumber; i++)
        {
            objectInfo.Destination.MoveNext();
            var obj = objectInfo.Destination.GetObject(i);
            Type entityType = obj.GetType();

            object inMemoryContextEntity = null;
            if (!dbSetCache.TryGetValue(entityType, out inMemoryContextEntity))
            {
                // set read query
                MethodInfo methodRef = SetMethod.MakeGenericMethod(entityType);
                inMemoryContextEntity = ToListMethod.MakeGenericMethod(entityType).Invoke(null, [methodRef.Invoke(inMemoryContext, [])]);
                dbSetCache.TryAdd(entityType, inMemoryContextEntity);
            }

            // execute read query
            List<object> tableRow = GetAllByPrimaryKeys(objectInfo, inMemoryContext, obj.GetType(), inMemoryContextEntity);
            // Only matched rows are handled; an unmatched row produces no count, audit entry or
            // change.
            if (tableRow.Count > 0)
            {
                foreach (var tableRowGood in tableRow)
                {
                    AuditEntry row = null;
                    if (bulkOperation.UseBulkOptions)
                    {
                        bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                        // Each matched entity adds one to Total and one to Updated, and its audit
                        // entry is tagged as an update.
                        bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);
                        row = new AuditEntry
                        {
                            TableName = bulkOperation.Context.TableName,
                            RawTableName = bulkOperation.GetRawTableName(),
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };
                        if (bulkOperation.UseAudit)
                        {
                            bulkOperation.AuditBag.Add(row);
                        }
                        foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
                        {
                            object value1 = null;
                            if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                            {
                                var getter = new PropertyAccessor(propertyName);
                                value1 = getter.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(key.EscapedName);
                                if (prop != null) value1 = prop.GetValue(tableRowGood, null);
                            }

                            row.Values.Add(new AuditEntryItem { ColumnName = key.EscapedName, OldValue = value1 });
                        }
                    }
                    // Here the IgnoreOnUpdate flag decides which update columns are skipped, where
                    // UpdateEntities checks IgnoreOnMergeUpdate.
                    foreach (var columnMap in bulkOperation.Context.UpdateColumns)
                    {
                        if (!columnMap.IgnoreOnUpdate)
                        {
                            var currentValue = objectInfo.Destination.GetValue(columnMap.Binding);
                            var setter = new PropertyAccessor(columnMap.Binding.ToString());
                            setter.Initialize(tableRowGood);
                            if (tableRowGood.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Any(member => member.Name == columnMap.Binding.ToString()))
                            {
                                setter.SetValue(tableRowGood, currentValue);
                            }
                        }
                    }

                    // execute update
                    inMemoryContext.SaveChanges();

                    // The NewValue loop runs under UseBulkOptions, like the entry it fills.
                    if (bulkOperation.UseBulkOptions)
                    {
                        // Each audit item gets its NewValue by position, read from the entity
                        // after SaveChanges.
                        for (int entityIndex = 0; entityIndex < bulkOperation.Context.PrimaryKeyColumns.Count; entityIndex++)
                        {
                            var key = bulkOperation.Context.PrimaryKeyColumns[entityIndex];
                            object value2 = null;
                            if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                            {
                                var getter = new PropertyAccessor(propertyName);
                                value2 = getter.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(key.EscapedName);
                                if (prop != null) value2 = prop.GetValue(tableRowGood, null);
                            }

                            row.Values[entityIndex].NewValue = value2;
                        }
                    }
                    // Read-only key values are pushed back into Mappings after each entity's save.
                    if (bulkOperation.Context.AllPropertiesKeysReadOnly.Count > 0)
                    {
                        foreach (ColumnMapping2 key in bulkOperation.Context.AllPropertiesKeysReadOnly)
                        {
                            object value1 = null;
                            if (propertyMapping2.TryGetValue(key.EscapedName, out string propertyName))
                            {
                                var getter = new PropertyAccessor(propertyName);
                                value1 = getter.GetValue(tableRowGood);
                            }
                            else
                            {
                                PropertyInfo prop = tableRowGood.GetType().GetProperty(key.EscapedName);
                                if (prop != null) value1 = prop.GetValue(tableRowGood, null);
                            }

                            objectInfo.Mappings.SetValue(key.Binding, value1);
                        }
                    }
                }
            }
        }
    }
    #endregion

    #region Methods public

    /// <summary>
    /// Returns every entity in the given collection whose primary key values equal those in
    /// Destination's current row. It builds a chain of Where calls as an expression tree over a
    /// queryable wrapper of the collection, compiles it, runs it and copies the matches into a new
    /// list. With keys Id and Region, the chain is Where(x =&gt; x.Id == id).Where(x =&gt; x.Region
    /// == region).
    /// </summary>
    public static List<object> GetAllByPrimaryKeys(BulkBatch action, DbContext inMemoryContext, Type entityType, object entities)
    {
        ParameterExpression parameterX = default;
        Expression parameterExpression = default;
        string[] propertyOrFieldParts = null;
        int indexParameter = 0;
        string item = null;

        var bulkOperation = action.Operation;
        // Made generic for the runtime entity type once and reused for every key column's Where
        // call.
        MethodInfo methodRefWhere = AsQueryableMethod.MakeGenericMethod(entityType);
        ParameterExpression parameterObjectExpression = Expression.Parameter(typeof(object));
        // Wraps the in-memory list with the generic Queryable.AsQueryable overload, so the key
        // filters can be composed as a queryable expression over it.
        object entitiesMaps = typeof(Queryable).GetMethods().First(i => i.Name == "AsQueryable" && i.IsGenericMethod && i.GetParameters().Length == 1).MakeGenericMethod(entityType).Invoke(null, [entities]);

        // The wrapper's current expression is read from a non-public instance field, trying
        // "_expression" first and then "expression". If neither exists, the GetValue call below
        // fails on null.
        var fieldInform = entitiesMaps.GetType().GetField("_expression", BindingFlags.NonPublic | BindingFlags.Instance);
        if (fieldInform == null)
        {
            fieldInform = entitiesMaps.GetType().GetField("expression", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        // The wrapper's root expression seeds the chain, and each key column then wraps it in one
        // more Where call.
        Expression entityMapLambda = (Expression)fieldInform.GetValue(entitiesMaps);
        foreach (ColumnMapping2 key in bulkOperation.Context.PrimaryKeyColumns)
        {
            // The comparison value comes from Destination's current row, so the caller must have
            // advanced the cursor to the intended row first.
            object value2 = action.Destination.GetValue(key.Binding);

            // A dotted binding such as "Address.City" is split and walked member by member from
            // the parameter x, producing x.Address.City.
            propertyOrFieldParts = key.Binding.ToString().Split('.');
            parameterX = Expression.Parameter(entityType, "x");

            parameterExpression = parameterX;
            for (indexParameter = 0; indexParameter < propertyOrFieldParts.Length; indexParameter++)
            {
                item = propertyOrFieldParts[indexParameter];
                parameterExpression = Expression.PropertyOrField(parameterExpression, item);
            }

            // The constant is typed as the member's type. Expression.Constant throws if the value
            // cannot be assigned to that type, for example null against a non-nullable value type.
            ConstantExpression constant = Expression.Constant(value2, parameterExpression.Type);
            LambdaExpression like = Expression.Lambda(Expression.Equal(parameterExpression, constant), parameterX);

            // With zero key columns no Where is added, and the query returns every entity in the
            // collection.
            entityMapLambda = Expression.Call(null, methodRefWhere, entityMapLambda, like);
        }

        // execute query
        var entitiesMapsFounds = Expression.Lambda<Func<object, object>>(
                entityMapLambda,
                parameterObjectExpression)
            .Compile()
            .Invoke(entities);

        // refresh
        var result = new List<object>();
        // The compiled lambda takes an object parameter it never reads, and its result is treated
        // as an IQueryable and read out fully. The returned list is a new list holding the same
        // entity instances as the source collection.
        foreach (var item2 in ((IQueryable)entitiesMapsFounds).Cast<object>().ToList())
        {
            result.Add(item2);
        }
        return result;
    }
    #endregion

    #region Methods private

    /// <summary>
    /// Copies read-only key values from a result table back into the batch. Each row names its
    /// target entity by position in "ZZZ_Index", and each value comes from the column's escaped
    /// name plus "_zzzinserted".
    /// </summary>
    internal void ApplyInsertedValues(BulkBatch objectInfo, DataTable table)
    {
        var bulkOperation = objectInfo.Operation;

        // writeback
        foreach (DataRow row in table.Rows)
        {
            // Convert.ToInt32 accepts the column's numeric or string form; a DBNull value would
            // throw here.
            var indexEntity = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (ColumnMapping2 matchedProperty in bulkOperation.Context.AllPropertiesKeysReadOnly)
            {
                // For key "Id", the value is read from column "Id_zzzinserted" and written to
                // entity indexEntity under the column's binding.
                object newValue = row[matchedProperty.EscapedName + "_" + "zzzinserted"];
                objectInfo.Mappings.SetValue(indexEntity, matchedProperty.Binding, newValue);
            }
        }
    }
    #endregion
}
