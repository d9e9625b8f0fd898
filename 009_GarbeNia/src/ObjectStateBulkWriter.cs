/*
 * Writes pending changes tracked by an Entity Framework ObjectStateManager to the database through
 * bulk operations, one phase per method. Each method groups the given entries by entity set name,
 * walks one ordered list taken from the model's SaveOrder, and handles only the sets found in
 * both, so the database order comes from that list and not from the input order. Association sets
 * go through a DataTable built by EntityBulkTableBuilder and a BulkOperation configured here.
 * Entity sets go through the DbContextExtensions bulk helpers. Several methods remove the entries
 * they handled from the shared list so later phases skip them, and the methods that take
 * acceptChangesAfterwards call AcceptChanges only when it is false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Saves tracked object state entries with bulk operations.
/// </summary>
internal class ObjectStateBulkWriter
{
    /// <summary>
    /// Inserts or merges link rows for association sets in SaveOrder.AssociationSetsIndex0 that are
    /// flagged IsFirstStateSet. It reads entries from the dictionary the caller already grouped by
    /// set name.
    /// </summary>
    internal static void BulkSaveAssociationSets(DbContext context, Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        // The model's save order sets the sequence of association sets. A set name in the
        // dictionary that is not in this list is never written here.
        List<EntityContainerAssociationSet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.AssociationSetsIndex0;

        foreach (EntityContainerAssociationSet entityContainer in entitiesContainer)
        {
            if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
            {
                // The group is materialized once because it is enumerated twice: once to fill the
                // table rows and again to accept changes.
                List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                if (entityContainer.IsFirstStateSet)
                {
                    // The table's columns and rows come from the set's two ends and the
                    // relationship entries. The column mappings below must use the same source
                    // names as these columns.
                    DataTable dataTable = new DataTable();
                    EntityBulkTableBuilder.AddAssociationColumns(dataTable, entityContainer);
                    EntityBulkTableBuilder.FillAssociationRows(dataTable, entityContainer, objectStateEntryList);

                    using (BulkOperation bulkOperation = new BulkOperation())
                    {
                        // The caller's action runs before the mappings and the four settings
                        // below. Those settings therefore overwrite anything the action set for
                        // DestinationTableName, DataSource, SuppressErrors or CaseSensitiveLookup.
                        if (action != null)
                        {
                            action(bulkOperation);
                        }

                        // Each key accessor of the first end is mapped from a source column named
                        // by its plain accessor path.
                        foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[0].AssociationEndMapping.ScalarAccessors)
                        {
                            bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                        }

                        // When both ends use the same accessor path, the second end's copy is
                        // mapped from a source column named with the end name as a prefix. For
                        // example, if both ends are keyed by Id and end 1 is named Course, end 0
                        // maps Id and end 1 maps Course.Id.
                        foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[1].AssociationEndMapping.ScalarAccessors)
                        {
                            if (!bulkOperation.ColumnMappings.Exists(i => i.SourceName == scalarAccessor.AccessorPath))
                            {
                                bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                            else
                            {
                                bulkOperation.ColumnMappings.Add(entityContainer.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                        }

                        // The target is the store table behind the association set mapping, not
                        // the table of either end entity.
                        bulkOperation.DestinationTableName = entityContainer.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                        bulkOperation.DataSource = dataTable;
                        bulkOperation.SuppressErrors = true;
                        bulkOperation.CaseSensitiveLookup = true;

                        // Batch mode merges the rows. Otherwise the rows are inserted, unless the
                        // operation is streaming; in that case neither call runs here.
                        if (bulkOperation.IsBatchMode)
                        {
                            bulkOperation.BulkMerge();
                        }
                        else if (!bulkOperation.IsStreaming)
                        {
                            bulkOperation.BulkInsert();
                        }
                    }

                    // AcceptChanges moves the inserted relationship entries to Unchanged. When
                    // acceptChangesAfterwards is true, the entries are left as they are for the
                    // caller to accept.
                    if (!acceptChangesAfterwards)
                    {
                        objectStateEntryList.ForEach(i => i.AcceptChanges());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts Added entity entries set by set, in SaveOrder.InsertEntitySets order. A set with
    /// relationships is inserted in passes: each pass inserts the entries that have no pending
    /// Added parent, and the loop repeats until a pass inserts nothing. A set without relationships
    /// is inserted in one call, and entries whose entity is reported back by the insert are
    /// appended to identityEntries for the caller.
    /// </summary>
    internal static void SaveEntitySetEntries(DbContext context, List<ObjectStateEntry> objectStateEntries, List<ObjectStateEntry> identityEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        // The reflected EntityKey constructor is looked up only when the first key conflict
        // happens, then reused for every later entry in this call.
        ConstructorInfo entityKeyConstructor = null;

        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerEntitySet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.InsertEntitySets;
            // Keys are entity set names, so every entry of one set lands in one group, whatever
            // its entity type.
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerEntitySet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    // Only sets with relationships need dependency ordering. Every other set goes
                    // straight to a single bulk insert in the else branch.
                    if (entityContainer.Relationships != null && entityContainer.Relationships.Count > 0)
                    {
                        List<ObjectStateEntry> remainingEntries = objectStateEntryList;
                        // Starting at true makes the loop run at least one pass.
                        bool hasProgress = true;

                        while (hasProgress)
                        {
                            hasProgress = false;
                            List<ObjectStateEntry> readyEntries = new List<ObjectStateEntry>();

                            foreach (ObjectStateEntry objectStateEntry in remainingEntries)
                            {
                                bool hasAddedParent = false;

                                foreach (Relationship relationship in entityContainer.Relationships)
                                {
                                    RelationshipEnd firstEnd = relationship.Ends[0];
                                    RelationshipEnd secondEnd = relationship.Ends[1];
                                    // The parent is the end with multiplicity 0..1. The check
                                    // looks at the first end only and otherwise takes the second
                                    // end. For example, with Ends[0] = Customer (0..1) and Ends[1]
                                    // = Order (*), Customer is the parent; with Ends[0] = Order
                                    // (*), Ends[1] is taken without checking it.
                                    RelationshipEnd parentEnd = firstEnd.Multiplicity == "0..1" ? firstEnd : secondEnd;

                                    try
                                    {
                                        foreach (object relatedEntity in objectStateEntry.RelationshipManager.GetRelatedEnd(relationship.Name, parentEnd.Role))
                                        {
                                            // Only an Added parent not inserted yet blocks the child.
                                            // A parent that is Unchanged or Modified already has
                                            // its row, so the child can go in this pass.
                                            ObjectStateEntry parentEntry = DbContextExtensions.GetObjectContext(context).ObjectStateManager.GetObjectStateEntry(relatedEntity);
                                            // The remainingEntries test matters only when
                                            // acceptChangesAfterwards is true. In that case
                                            // inserted parents stay Added, so a parent blocks only
                                            // while it still waits in this set. An Added parent
                                            // from another entity set is never in
                                            // remainingEntries, so it does not block in that mode.
                                            if (parentEntry.State == EntityState.Added && (!acceptChangesAfterwards || remainingEntries.Contains(parentEntry)))
                                            {
                                                hasAddedParent = true;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // An entry with no blocking parent in any relationship is ready
                                // for this pass.
                                if (!hasAddedParent)
                                {
                                    readyEntries.Add(objectStateEntry);
                                }
                            }

                            if (readyEntries.Count > 0)
                            {
                                // All entries ready in this pass go to the database in one bulk
                                // insert.
                                DbContextExtensions.BulkInsert<object>(context, readyEntries.Select(i => i.Entity), action);

                                foreach (ObjectStateEntry readyEntry in readyEntries)
                                {
                                    // Accepting here turns inserted parents into Unchanged, so
                                    // their children pass the parent check on the next pass.
                                    if (!acceptChangesAfterwards)
                                    {
                                        readyEntry.AcceptChanges();
                                    }
                                }

                                // The remaining set is rebuilt from entries still in the Added
                                // state and not inserted in this pass, so no entry is inserted
                                // again.
                                remainingEntries = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(remainingEntries.Where(i => i.State == EntityState.Added && !readyEntries.Contains(i)), 0);
                                // Any insert in this pass triggers another pass. An empty
                                // remaining list ends the loop on the next pass because nothing is
                                // ready.
                                hasProgress = true;
                            }
                        }

                        // The loop stops only when a pass finds no ready entry, so anything left
                        // could not be ordered. For example, two Added entries that are each
                        // other's parent are never ready, and this exception is thrown.
                        if (remainingEntries.Count > 0)
                        {
                            throw new Exception("A general error occured!");
                        }
                    }
                    else
                    {
                        // insertedEntities is filled by the insert with the entities it reports
                        // back. Only entries whose entity appears there are added to
                        // identityEntries.
                        List<object> insertedEntities = new List<object>();
                        DbContextExtensions.BulkInsertInternal<object>(context, objectStateEntryList.Select(i => i.Entity), action, insertedEntities);

                        if (insertedEntities.Count > 0)
                        {
                            // Keying the dictionary by the entity object itself lets each entry be
                            // matched by reference to what the insert returned.
                            Dictionary<object, object> insertedEntitiesByEntity = insertedEntities.ToDictionary(i => i);
                            identityEntries.AddRange(objectStateEntryList.Where(i => insertedEntitiesByEntity.ContainsKey(i.Entity)));
                        }

                        foreach (ObjectStateEntry objectStateEntry in objectStateEntryList)
                        {
                            if (!acceptChangesAfterwards)
                            {
                                try
                                {
                                    // AcceptChanges can fail with InvalidOperationException when
                                    // another tracked entry already holds the key this entry now
                                    // has.
                                    objectStateEntry.AcceptChanges();
                                }
                                catch (InvalidOperationException ex)
                                {
                                    // A multiplicity violation is rethrown unchanged. Every other
                                    // InvalidOperationException is handled as a key conflict
                                    // below.
                                    if (ex.Message.StartsWith("Multiplicity constraint violated. The role "))
                                    {
                                        throw;
                                    }

                                    if (entityKeyConstructor == null)
                                    {
                                        // The EntityKey constructor that takes an entity set and a
                                        // data record is looked up among non-public members as
                                        // well as public ones.
                                        entityKeyConstructor = typeof(EntityKey).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(System.Data.Metadata.Edm.EntitySet), typeof(IExtendedDataRecord) }, null);
                                    }

                                    // The key is built from the entry's current values, so it
                                    // reflects the key the entity holds at this point.
                                    EntityKey entityKey = (EntityKey)entityKeyConstructor.Invoke(new object[] { (System.Data.Metadata.Edm.EntitySet)objectStateEntry.EntitySet, objectStateEntry.CurrentValues });
                                    ObjectStateEntry existingEntry = null;
                                    bool isMissing = false;

                                    try
                                    {
                                        existingEntry = objectStateEntry.ObjectStateManager.GetObjectStateEntry(entityKey);
                                    }
                                    catch
                                    {
                                        isMissing = true;
                                    }

                                    // If no entry holds that key, the original
                                    // InvalidOperationException is rethrown, because the outer
                                    // catch is still active.
                                    if (isMissing)
                                    {
                                        throw;
                                    }

                                    // The other entry holding the key is detached so the retried
                                    // AcceptChanges can take the key. A second failure in that
                                    // retry propagates to the caller.
                                    existingEntry.ChangeState(EntityState.Detached);
                                    objectStateEntry.AcceptChanges();
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// For relationship entries in association sets from SaveOrder.AssociationSetsFkIndex0 that are
    /// flagged IsThirdStateSet, marks the entity at each end as Modified. No database call is made
    /// here.
    /// </summary>
    internal static void UpdateForeignKeyValues(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action)
    {
        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerAssociationSet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.AssociationSetsFkIndex0;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerAssociationSet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    if (entityContainer.IsThirdStateSet)
                    {
                        foreach (ObjectStateEntry objectStateEntry in objectStateEntryList)
                        {
                            // A relationship entry's record holds the EntityKey of one end at
                            // ordinal 0 and the other end at ordinal 1. They are read through
                            // dynamic.
                            dynamic sourceKey = objectStateEntry.CurrentValues.GetValue(0);
                            dynamic targetKey = objectStateEntry.CurrentValues.GetValue(1);

                            MarkKeyEntryModified(objectStateEntry, sourceKey);
                            MarkKeyEntryModified(objectStateEntry, targetKey);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds the tracked entry for a key taken from a relationship record and marks it Modified. A
    /// key with null EntityKeyValues is skipped, and an entry that KeyEntryExtensions reports as a
    /// key entry is left as it is.
    /// </summary>
    private static void MarkKeyEntryModified(ObjectStateEntry objectStateEntry, dynamic key)
    {
        dynamic entityContainerName = key.EntityContainerName;
        dynamic entitySetName = key.EntitySetName;
        EntityKeyMember[] entityKeyValues = key.EntityKeyValues;

        if (entityKeyValues != null)
        {
            // The qualified set name joins container and set. For example, container Ctx and set
            // Orders give Ctx.Orders.
            EntityKey entityKey = new EntityKey(entityContainerName + "." + entitySetName, entityKeyValues);
            // GetObjectStateEntry throws InvalidOperationException when no entry with this key is
            // tracked.
            ObjectStateEntry relatedEntry = objectStateEntry.ObjectStateManager.GetObjectStateEntry(entityKey);

            if (!KeyEntryExtensions.IsKeyEntry(relatedEntry))
            {
                relatedEntry.ChangeState(EntityState.Modified);
            }
        }
    }

    /// <summary>
    /// Bulk-updates entities set by set in SaveOrder.CyclicEntitySets order. The entries are
    /// neither accepted nor removed from objectStateEntries.
    /// </summary>
    internal static void BulkUpdateEntitySets(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action)
    {
        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerEntitySet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.CyclicEntitySets;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerEntitySet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    // BulkUpdate
                    DbContextExtensions.BulkUpdate<object>(context, objectStateEntryList.Select(i => i.Entity), action);
                }
            }
        }
    }

    /// <summary>
    /// For association sets from SaveOrder.AssociationSetsIndex1 that are flagged IsSecondStateSet,
    /// deletes the matching link rows with BulkDelete. It then removes those entries from the
    /// caller's list.
    /// </summary>
    internal static void BulkMergeAssociationSets(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerAssociationSet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.AssociationSetsIndex1;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerAssociationSet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    if (entityContainer.IsSecondStateSet)
                    {
                        DataTable dataTable = new DataTable();
                        EntityBulkTableBuilder.AddAssociationColumns(dataTable, entityContainer);
                        EntityBulkTableBuilder.FillAssociationRows(dataTable, entityContainer, objectStateEntryList);

                        using (BulkOperation bulkOperation = new BulkOperation())
                        {
                            if (action != null)
                            {
                                action(bulkOperation);
                            }

                            // The mapping rules match those in BulkSaveAssociationSets: plain
                            // accessor paths for end 0, and an end-name prefix for end 1 when a
                            // path repeats.
                            foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[0].AssociationEndMapping.ScalarAccessors)
                            {
                                bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }

                            foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[1].AssociationEndMapping.ScalarAccessors)
                            {
                                if (!bulkOperation.ColumnMappings.Exists(i => i.SourceName == scalarAccessor.AccessorPath))
                                {
                                    bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                                }
                                else
                                {
                                    bulkOperation.ColumnMappings.Add(entityContainer.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                                }
                            }

                            bulkOperation.DestinationTableName = entityContainer.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                            bulkOperation.DataSource = dataTable;
                            bulkOperation.SuppressErrors = true;
                            bulkOperation.CaseSensitiveLookup = true;
                            // The rows in the table identify the link rows to delete through the
                            // mapped key columns.
                            bulkOperation.BulkDelete();
                        }

                        // Removing the handled entries from the shared list keeps later phases in
                        // the same save from processing them again.
                        objectStateEntryList.ForEach(i => objectStateEntries.Remove(i));

                        if (!acceptChangesAfterwards)
                        {
                            objectStateEntryList.ForEach(i => i.AcceptChanges());
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bulk-deletes entities set by set in SaveOrder.ReverseDeleteEntitySet order, then removes
    /// them from the caller's list and accepts them when allowed.
    /// </summary>
    internal static void BulkDeleteAssociationSets(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerEntitySet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.ReverseDeleteEntitySet;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerEntitySet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    // The deleted rows are identified from the entity objects of the entries.
                    DbContextExtensions.BulkDelete<object>(context, objectStateEntryList.Select(i => i.Entity), action);

                    objectStateEntryList.ForEach(i => objectStateEntries.Remove(i));
                    objectStateEntryList.ForEach(i =>
                    {
                        if (!acceptChangesAfterwards)
                        {
                            i.AcceptChanges();
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Handles association sets from SaveOrder.AssociationSetsFkIndex1 in three ways.
    /// IsSecondStateSet sets have their link rows bulk-deleted and their entries removed from the
    /// list. IsFourthStateSet sets have their rows bulk-updated instead. Independently of both,
    /// IsFifthStateSet sets have the foreign-key side of each relationship marked Modified.
    /// </summary>
    internal static void SaveRelatedEntities(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        if (objectStateEntries.Count > 0)
        {
            Z.EntityFramework.Extensions.Core.Infrastructure.DbModel model = DbContextExtensions.GetModel(context);
            List<EntityContainerAssociationSet> entitiesContainer = model.SaveOrder.AssociationSetsFkIndex1;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerAssociationSet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    if (entityContainer.IsSecondStateSet)
                    {
                        DataTable dataTable = new DataTable();
                        EntityBulkTableBuilder.AddAssociationColumns(dataTable, entityContainer);
                        EntityBulkTableBuilder.FillAssociationRows(dataTable, entityContainer, objectStateEntryList);

                        using (BulkOperation bulkOperation = new BulkOperation())
                        {
                            if (action != null)
                            {
                                action(bulkOperation);
                            }

                            foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[0].AssociationEndMapping.ScalarAccessors)
                            {
                                bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }

                            foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[1].AssociationEndMapping.ScalarAccessors)
                            {
                                if (!bulkOperation.ColumnMappings.Exists(i => i.SourceName == scalarAccessor.AccessorPath))
                                {
                                    bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                                }
                                else
                                {
                                    bulkOperation.ColumnMappings.Add(entityContainer.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                                }
                            }

                            bulkOperation.DestinationTableName = entityContainer.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                            bulkOperation.DataSource = dataTable;
                            bulkOperation.SuppressErrors = true;
                            bulkOperation.CaseSensitiveLookup = true;
                            // Unlike the other association deletes, this call passes the caller's
                            // action to BulkDelete as well as running it on the operation above.
                            bulkOperation.BulkDelete(action);
                        }

                        objectStateEntryList.ForEach(i => objectStateEntries.Remove(i));

                        if (!acceptChangesAfterwards)
                        {
                            objectStateEntryList.ForEach(i => i.AcceptChanges());
                        }
                    }
                    else if (entityContainer.IsFourthStateSet)
                    {
                        // The table is built the same way as in the delete branch. Only the end-1
                        // mapping and the final call differ.
                        DataTable dataTable = new DataTable();
                        EntityBulkTableBuilder.AddAssociationColumns(dataTable, entityContainer);
                        EntityBulkTableBuilder.FillAssociationRows(dataTable, entityContainer, objectStateEntryList);

                        using (BulkOperation bulkOperation = new BulkOperation())
                        {
                            if (action != null)
                            {
                                action(bulkOperation);
                            }

                            foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[0].AssociationEndMapping.ScalarAccessors)
                            {
                                bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }

                            foreach (ScalarAccessorMapping scalarAccessor in entityContainer.Ends[1].AssociationEndMapping.ScalarAccessors)
                            {
                                // Here the choice depends on the table's columns rather than on
                                // earlier mappings. For example, if the table has a column
                                // Course.Id, end 1 maps from it; otherwise end 1 maps from Id.
                                string prefixedPath = entityContainer.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath;

                                if (dataTable.Columns.Contains(prefixedPath))
                                {
                                    bulkOperation.ColumnMappings.Add(prefixedPath, scalarAccessor.ColumnName);
                                }
                                else
                                {
                                    bulkOperation.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                                }
                            }

                            bulkOperation.DestinationTableName = entityContainer.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                            bulkOperation.DataSource = dataTable;
                            bulkOperation.SuppressErrors = true;
                            bulkOperation.CaseSensitiveLookup = true;
                            bulkOperation.BulkUpdate();
                        }

                        // Updated entries are accepted but stay in objectStateEntries, unlike the
                        // delete branch.
                        if (!acceptChangesAfterwards)
                        {
                            objectStateEntryList.ForEach(i => i.AcceptChanges());
                        }
                    }

                    if (entityContainer.IsFifthStateSet)
                    {
                        foreach (ObjectStateEntry objectStateEntry in objectStateEntryList)
                        {
                            // The end keys come from OriginalValues. On a Deleted relationship
                            // entry, current values cannot be read.
                            dynamic sourceKey = objectStateEntry.OriginalValues.GetValue(0);
                            dynamic targetKey = objectStateEntry.OriginalValues.GetValue(1);

                            // First throws if the model has no entity set with the key's set name.
                            EntityContainerEntitySet sourceEntitySet = model.ConceptualModel.EntityContainer.EntitySets.First(i => i.Name == sourceKey.EntitySetName);
                            EntityContainerEntitySet targetEntitySet = model.ConceptualModel.EntityContainer.EntitySets.First(i => i.Name == targetKey.EntitySetName);

                            NavigationProperty sourceNavigation = sourceEntitySet.EntityType.NavigationProperties.Find(n => n.Association == entityContainer.Association);
                            NavigationProperty targetNavigation = targetEntitySet.EntityType.NavigationProperties.Find(n => n.Association == entityContainer.Association);

                            // Only an end whose navigation property for this association is a
                            // foreign key carries a column to update, so only that end's entity is
                            // marked.
                            if (sourceNavigation.IsForeignKey)
                            {
                                MarkEntityModified(context, sourceKey);
                            }

                            if (targetNavigation.IsForeignKey)
                            {
                                MarkEntityModified(context, targetKey);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fetches the entity by key through the ObjectContext and marks it Modified only when it is
    /// Unchanged. Added, Deleted and Modified entities keep their state.
    /// </summary>
    private static void MarkEntityModified(DbContext context, dynamic entityKey)
    {
        // GetObjectByKey returns the tracked object for the key, or loads it from the store if it
        // is not tracked.
        dynamic entity = DbContextExtensions.GetObjectContext(context).GetObjectByKey(entityKey);
        DbEntityEntry dbEntityEntry = context.Entry(entity);

        if (dbEntityEntry != null && dbEntityEntry.State == EntityState.Unchanged)
        {
            dbEntityEntry.State = EntityState.Modified;
        }
    }

    /// <summary>
    /// Bulk-deletes entities set by set in SaveOrder.EntityTypesFkIndex order, then removes them
    /// from the caller's list and accepts them when allowed.
    /// </summary>
    internal static void BulkDeleteEntitySets(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerEntitySet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.EntityTypesFkIndex;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerEntitySet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    DbContextExtensions.BulkDelete<object>(context, objectStateEntryList.Select(i => i.Entity), action);

                    // Removal lets the caller see which entries still have to be written after
                    // this phase.
                    objectStateEntryList.ForEach(i => objectStateEntries.Remove(i));

                    if (!acceptChangesAfterwards)
                    {
                        objectStateEntryList.ForEach(i => i.AcceptChanges());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bulk-updates entities in SaveOrder.OrderedEntitySets order and, unlike BulkUpdateEntitySets,
    /// accepts them when acceptChangesAfterwards is false. The entries stay in objectStateEntries.
    /// </summary>
    internal static void BulkUpdateEntitySetsWithAccept(DbContext context, List<ObjectStateEntry> objectStateEntries, Action<BulkOperation> action, bool acceptChangesAfterwards)
    {
        if (objectStateEntries.Count > 0)
        {
            List<EntityContainerEntitySet> entitiesContainer = DbContextExtensions.GetModel(context).SaveOrder.OrderedEntitySets;
            Dictionary<string, IGrouping<string, ObjectStateEntry>> objectStateEntriesByEntitySetName = objectStateEntries.GroupBy(i => i.EntitySet.Name).ToDictionary(i => i.Key);

            foreach (EntityContainerEntitySet entityContainer in entitiesContainer)
            {
                if (objectStateEntriesByEntitySetName.ContainsKey(entityContainer.Name))
                {
                    List<ObjectStateEntry> objectStateEntryList = ObjectExtensions.ToOptimizedList<ObjectStateEntry>(objectStateEntriesByEntitySetName[entityContainer.Name], 0);

                    // BulkUpdate
                    DbContextExtensions.BulkUpdate<object>(context, objectStateEntryList.Select(i => i.Entity), action);

                    // Accepting moves Modified entries to Unchanged, so a later SaveChanges does
                    // not send these updates again.
                    objectStateEntryList.ForEach(i =>
                    {
                        if (!acceptChangesAfterwards)
                        {
                            i.AcceptChanges();
                        }
                    });
                }
            }
        }
    }
}
