/*
 * Writes Entity Framework tracked changes to the database in bulk, with one routine for each kind
 * of change: merging, inserting, updating and deleting entity sets and association sets. Each
 * routine reads the model from context.GetModel() and walks one of its SaveOrder lists, so sets
 * are handled in the order that list gives, and only entries whose set name matches a listed set
 * are touched. Entity sets go through the context's BulkInsert, BulkUpdate and BulkDelete
 * extensions. Association sets with their own table are copied into a DataTable by
 * DataTableBuilder and sent through a BulkOperation with explicit column mappings. Unless
 * skipAcceptChanges is true, the writing routines call AcceptChanges on the entries they handled,
 * except BulkUpdateEntitySets, which does not. The delete routines and the many-to-many branch of
 * BulkUpdateAssociationSets also remove handled entries from the list they were given, so that
 * list shrinks from call to call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>Bulk operations used to save the tracked changes.</summary>
internal class BulkSaveHelper
{
    #region SaveChanges

    /// <summary>Bulk merges the association sets stored in their own table.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="entitySetsWithItems">The entries grouped per entity set name.</param>
    /// <param name="autoAdded">      The auto added entries.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkMergeAssociationSets(DbContext context, Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems, List<ObjectStateEntry> autoAdded, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // The dictionary passed in is looked up by association set name, and the model's
        // SaveOrder.AssociationSetsForMerge decides the order in which those sets are written.
        var model = context.GetModel();

        // Each association set in the merge order is visited once, whatever order its entries were
        // grouped in.
        foreach (EntityContainerAssociationSet associationSetMapping in model.SaveOrder.AssociationSetsForMerge)
        {
            // A set with no entries is skipped. Entries whose set name never appears in
            // AssociationSetsForMerge are not written by this method at all.
            if (!entitySetsWithItems.ContainsKey(associationSetMapping.Name)) continue;

            // The group for this set is turned into a list, which is used both as the row source
            // and for AcceptChanges below.
            List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[associationSetMapping.Name], 0);

            // Only association sets mapped to a store table of their own are written. For any
            // other set, nothing is done here, not even AcceptChanges.
            if (associationSetMapping.IsStoreEntity)
            {
                // DataTableBuilder first creates the columns from the association mapping and then
                // fills rows from the entries, and this table becomes the bulk operation's source.
                DataTable dataTable = new DataTable();

                DataTableBuilder.CreateColumns(dataTable, associationSetMapping);
                DataTableBuilder.FillDataRows(dataTable, associationSetMapping, items);

                // The operation is disposed when the block ends, before any entry is accepted.
                using (var bulk = new BulkOperation())
                {
                    // The caller's action runs before the mappings and targets below are set.
                    // Column mappings it adds are kept, but its values for DestinationTableName,
                    // DataSource, IncludeGraph and MatchCase are overwritten.
                    if (bulkOperationAction != null)
                    {
                        bulkOperationAction(bulk);
                    }

                    // Each key accessor of the first end is mapped from its accessor path to its
                    // store column name.
                    foreach (var scalarAccessor in associationSetMapping.Ends[0].AssociationEndMapping.ScalarAccessors)
                    {
                        bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                    }

                    // A second-end accessor whose path the first end already mapped is mapped
                    // under the end's name as a prefix. For example, if both ends expose "Id", the
                    // first maps "Id" and the second maps "EndName.Id", which has to be the name
                    // of a column in dataTable.
                    foreach (var scalarAccessor in associationSetMapping.Ends[1].AssociationEndMapping.ScalarAccessors)
                    {
                        if (!bulk.ColumnMappings.Exists(x => x.SourceName == scalarAccessor.AccessorPath))
                        {
                            bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                        }
                        else
                        {
                            bulk.ColumnMappings.Add(associationSetMapping.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                        }
                    }

                    // The target is the table name of the association's store entity set as
                    // resolved for this context.
                    bulk.DestinationTableName = associationSetMapping.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                    bulk.DataSource = dataTable;
                    bulk.IncludeGraph = true;
                    bulk.MatchCase = true;

                    // The write depends on the operation's flags, which only the caller's action
                    // could have set here. IsOrdered leads to a merge. Otherwise the rows are
                    // inserted, unless IsSerialized is set, in which case neither call is made.
                    if (bulk.IsOrdered)
                        bulk.BulkMerge();
                    else if (!bulk.IsSerialized)
                        bulk.BulkInsert();
                }

                // Entries are accepted only after the write has completed without throwing. A
                // failed write leaves every entry in its tracked state.
                if (!skipAcceptChanges)
                {
                    // Accept changes
                    items.ForEach(x => x.AcceptChanges());
                }
            }
        }
    }

    /// <summary>Bulk inserts the added entities per entity set.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="inserted">       The inserted.</param>
    /// <param name="autoAdded">      Receives the entries inserted by the bulk insert.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkInsertEntitySets(DbContext context, List<ObjectStateEntry> inserted, List<ObjectStateEntry> autoAdded, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // Holds the EntityKey constructor found by reflection. It is shared by every entry of
        // every set in this call, so the lookup runs at most once.
        ConstructorInfo entityKeyConstructor = null;

        // An empty list returns at once, without loading the model.
        if (inserted.Count > 0)
        {
            // The model's SaveOrder.EntitySetsForInsert, not the order of the inserted list,
            // decides which set is written first.
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = inserted.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Each set in the insert order is inserted completely, including all of its passes,
            // before the next set starts.
            foreach (EntityContainerEntitySet item in model.SaveOrder.EntitySetsForInsert)
            {
                // Sets with no added entries are skipped. Entries of sets missing from
                // EntitySetsForInsert are never inserted here.
                if (!entitySetsWithItems.ContainsKey(item.Name)) continue;

                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[item.Name], 0);

                // Sets with relationships are inserted in passes, so an entry is written only once
                // the Added entities in its related end are no longer blocking it. Sets without
                // relationships are inserted in a single call in the else branch.
                if (item.Relationships != null && item.Relationships.Count > 0)
                {
                    // insert first the entities whose related entities are no longer added
                    List<ObjectStateEntry> pending = items;
                    bool hasInserted;

                    // Each pass collects the pending entries with nothing blocking them, inserts
                    // them, and repeats while a pass inserted something. Example: entries A and B
                    // of this set are both Added, and B's related end holds A. Pass one inserts A
                    // only, and AcceptChanges makes A Unchanged. Pass two finds B free and inserts
                    // it. Pass three finds nothing pending and the loop stops.
                    do
                    {
                        hasInserted = false;
                        var ready = new List<ObjectStateEntry>();

                        foreach (var entry in pending)
                        {
                            // The flag starts false for each entry and is set true by any related
                            // entity that blocks it, across all of the set's relationships.
                            bool hasAddedRelated = false;

                            foreach (Relationship relationship in item.Relationships)
                            {
                                RelationshipEnd firstEnd = relationship.Ends[0];
                                RelationshipEnd secondEnd = relationship.Ends[1];
                                // The role looked up is the first end when its multiplicity is
                                // exactly the string "0..1", and the second end otherwise.
                                RelationshipEnd relatedEnd = firstEnd.Multiplicity == "0..1" ? firstEnd : secondEnd;

                                // Any exception while resolving the related end or its state entry
                                // is ignored. Related objects checked before the exception still
                                // count, and the rest of that relationship counts as not blocking.
                                try
                                {
                                    foreach (object related in entry.RelationshipManager.GetRelatedEnd(relationship.Name, relatedEnd.Role))
                                    {
                                        var relatedEntry = context.GetObjectContext().ObjectStateManager.GetObjectStateEntry(related);
                                        // With AcceptChanges on, any related entry still Added
                                        // blocks the entry. With skipAcceptChanges, inserted
                                        // entries stay Added, so only related entries still in
                                        // pending block it. Without that check, a related entry
                                        // inserted in an earlier pass would block its dependents
                                        // in every later pass.
                                        if (relatedEntry.State == EntityState.Added && (!skipAcceptChanges || pending.Contains(relatedEntry)))
                                        {
                                            hasAddedRelated = true;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // Only entries with no blocking related entity go into this pass.
                            if (!hasAddedRelated)
                            {
                                ready.Add(entry);
                            }
                        }

                        // A pass with no ready entries ends the loop, because hasInserted stays
                        // false.
                        if (ready.Count > 0)
                        {
                            // The entity objects, not their state entries, are handed to the
                            // context's bulk insert together with the caller's action.
                            context.BulkInsert(ready.Select(x => x.Entity), bulkOperationAction);

                            foreach (var entry in ready)
                            {
                                // With skipAcceptChanges, inserted entries stay Added. The rebuild
                                // of pending below then excludes them through ready instead of
                                // through their state.
                                if (!skipAcceptChanges)
                                {
                                    entry.AcceptChanges();
                                }
                            }

                            // Pending is rebuilt from the entries still in the Added state that
                            // were not inserted in this pass, so no entry is inserted again.
                            pending = ObjectConversionExtensions.ToListOptimized(pending.Where(x => x.State == EntityState.Added && !ready.Contains(x)), 0);
                            // The flag is set only after a non-empty pass, so every further pass
                            // has to shrink pending by at least one entry, and the loop always
                            // ends.
                            hasInserted = true;
                        }
                    } while (hasInserted);

                    // Entries left at this point are still blocked by each other, for instance in
                    // a cycle, or by Added entries that are never inserted here. The call then
                    // aborts with a generic exception. Entries from earlier passes and earlier
                    // sets have already been written by then.
                    if (pending.Count > 0)
                    {
                        throw new Exception("A general error occured!");
                    }
                }
                else
                {
                    // BulkInsertCore fills this list with entity objects. The entries holding
                    // those objects are appended to autoAdded, found through a dictionary keyed by
                    // the objects themselves.
                    var entities = new List<object>();
                    DbContextExtensions.BulkInsertCore(context, items.Select(x => x.Entity), bulkOperationAction, entities);

                    if (entities.Count > 0)
                    {
                        var entitiesDictionary = entities.ToDictionary(x => x);
                        autoAdded.AddRange(items.Where(x => entitiesDictionary.ContainsKey(x.Entity)));
                    }

                    // Each entry is accepted one at a time, so a failure can be handled for that
                    // entry alone.
                    foreach (var ose in items)
                    {
                        if (!skipAcceptChanges)
                        {
                            // An InvalidOperationException from AcceptChanges is handled as a
                            // clash with another entry already tracked under this entry's key.
                            // That entry is detached, and this entry is accepted again.
                            try
                            {
                                ose.AcceptChanges();
                            }
                            catch (InvalidOperationException ex)
                            {
                                // A multiplicity violation, recognized by the start of its
                                // message, is rethrown unchanged instead of being handled as a key
                                // clash.
                                if (ex.Message.StartsWith("Multiplicity constraint violated. The role "))
                                    throw;

                                // get and detach the entry already tracked with the same key
                                if (entityKeyConstructor == null)
                                {
                                    // The constructor taking an EntitySet and an
                                    // IExtendedDataRecord is looked up with public and non-public
                                    // binding. It is called below with the entry's set and its
                                    // current values.
                                    entityKeyConstructor = typeof(EntityKey).GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(EntitySet), typeof(IExtendedDataRecord) }, null);
                                }
                                // The key is built from the entry's current values, which hold the
                                // values written by the insert.
                                var key = (EntityKey)entityKeyConstructor.Invoke(new object[] { ose.EntitySet, ose.CurrentValues });
                                ObjectStateEntry entryToDelete = null;
                                var error = false;
                                // If no entry is tracked under that key, the inner catch only
                                // records the failure. The throw below then rethrows the original
                                // InvalidOperationException, not the lookup error.
                                try
                                {
                                    entryToDelete = ose.ObjectStateManager.GetObjectStateEntry(key);
                                }
                                catch
                                {
                                    error = true;
                                }
                                if (error)
                                    throw;

                                // Detaching the clashing entry frees the key for the retried
                                // AcceptChanges. If that retry fails, the exception propagates out
                                // of this catch.
                                entryToDelete.ChangeState(EntityState.Detached);
                                ose.AcceptChanges();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>Marks the entities referenced by the inserted associations as modified.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="inserted">       The inserted.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    internal static void FixUpAssociationKeys(DbContext context, List<ObjectStateEntry> inserted, Action<BulkOperation> bulkOperationAction)
    {
        // An empty list does nothing. This method never writes to the database and only changes
        // entry states.
        if (inserted.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = inserted.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Association sets are visited in SaveOrder.AssociationSetsForInsert order, matched by
            // name against the grouped inserted entries, so relationship entries are found under
            // their association set name.
            foreach (EntityContainerAssociationSet associationSetMapping in model.SaveOrder.AssociationSetsForInsert)
            {
                if (!entitySetsWithItems.ContainsKey(associationSetMapping.Name)) continue;

                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[associationSetMapping.Name], 0);

                // Only association sets flagged RequiresKeyFixUp are touched. Entries of other
                // sets are left exactly as they are.
                if (associationSetMapping.RequiresKeyFixUp)
                {
                    foreach (var entry in items)
                    {
                        // The record of a relationship entry holds the EntityKey of each end at
                        // ordinals 0 and 1. They are read dynamically to get their container name,
                        // set name and key members.
                        dynamic secondKey = entry.CurrentValues.GetValue(1);
                        dynamic firstKey = entry.CurrentValues.GetValue(0);

                        var firstContainerName = firstKey.EntityContainerName;
                        var firstEntitySetName = firstKey.EntitySetName;
                        EntityKeyMember[] firstKeyMembers = firstKey.EntityKeyValues;

                        // A null EntityKeyValues, as a temporary key has, leaves that end
                        // untouched.
                        if (firstKeyMembers != null)
                        {
                            // The entity set name is qualified as container name, a dot and set
                            // name, as in "Container.Set". An end whose entry is a key entry
                            // according to IsKeyEntry keeps its state, and any other entry is set
                            // to Modified.
                            EntityKey firstEntityKey = new EntityKey(firstContainerName + "." + firstEntitySetName, firstKeyMembers);
                            ObjectStateEntry firstEntry = entry.ObjectStateManager.GetObjectStateEntry(firstEntityKey);
                            if (!ObjectStateExtensions.IsKeyEntry(firstEntry))
                            {
                                firstEntry.ChangeState(EntityState.Modified);
                            }
                        }

                        // The second end is handled the same way, independently of whether the
                        // first end changed anything.
                        var secondContainerName = secondKey.EntityContainerName;
                        var secondEntitySetName = secondKey.EntitySetName;
                        EntityKeyMember[] secondKeyMembers = secondKey.EntityKeyValues;

                        if (secondKeyMembers != null)
                        {
                            EntityKey secondEntityKey = new EntityKey(secondContainerName + "." + secondEntitySetName, secondKeyMembers);
                            ObjectStateEntry secondEntry = entry.ObjectStateManager.GetObjectStateEntry(secondEntityKey);
                            if (!ObjectStateExtensions.IsKeyEntry(secondEntry))
                            {
                                secondEntry.ChangeState(EntityState.Modified);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>Bulk updates the modified entities per entity set.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="modified">       The modified.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    internal static void BulkUpdateEntitySets(DbContext context, List<ObjectStateEntry> modified, Action<BulkOperation> bulkOperationAction)
    {
        // An empty list does nothing.
        if (modified.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = modified.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Each set in SaveOrder.EntitySetsForUpdate is bulk updated from its entity objects.
            // Unlike in BulkUpdateEntitySetsKeepingState, the entries are neither accepted nor
            // removed from modified here.
            foreach (EntityContainerEntitySet item in model.SaveOrder.EntitySetsForUpdate)
            {
                if (!entitySetsWithItems.ContainsKey(item.Name)) continue;

                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[item.Name], 0);

                context.BulkUpdate(items.Select(x => x.Entity), bulkOperationAction);
            }
        }
    }

    /// <summary>Bulk deletes the rows of the association sets stored in their own table.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="deleted">       The deleted.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkDeleteAssociationSets(DbContext context, List<ObjectStateEntry> deleted, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // An empty list does nothing.
        if (deleted.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = deleted.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Association sets are visited in SaveOrder.AssociationSetsForDelete order and matched
            // by name against the grouped deleted entries.
            foreach (EntityContainerAssociationSet associationSetMapping in model.SaveOrder.AssociationSetsForDelete)
            {
                if (!entitySetsWithItems.ContainsKey(associationSetMapping.Name)) continue;

                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[associationSetMapping.Name], 0);

                // Only many-to-many association sets are deleted here. Entries of other
                // association sets stay in deleted.
                if (associationSetMapping.IsManyToMany)
                {
                    // The rows to delete are built the same way as in BulkMergeAssociationSets:
                    // DataTableBuilder creates the columns and then the rows from the entries.
                    DataTable dataTable = new DataTable();

                    DataTableBuilder.CreateColumns(dataTable, associationSetMapping);
                    DataTableBuilder.FillDataRows(dataTable, associationSetMapping, items);

                    using (var bulk = new BulkOperation())
                    {
                        // The caller's action runs first, so the destination, source and flags set
                        // below override whatever it set for those properties.
                        if (bulkOperationAction != null)
                        {
                            bulkOperationAction(bulk);
                        }

                        foreach (var scalarAccessor in associationSetMapping.Ends[0].AssociationEndMapping.ScalarAccessors)
                        {
                            bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                        }

                        // The same prefixing rule as in BulkMergeAssociationSets applies: a
                        // second-end path that is already mapped gets the end name as its prefix.
                        foreach (var scalarAccessor in associationSetMapping.Ends[1].AssociationEndMapping.ScalarAccessors)
                        {
                            if (!bulk.ColumnMappings.Exists(x => x.SourceName == scalarAccessor.AccessorPath))
                            {
                                bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                            else
                            {
                                bulk.ColumnMappings.Add(associationSetMapping.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                        }

                        // The delete targets the association's own store table.
                        bulk.DestinationTableName = associationSetMapping.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                        bulk.DataSource = dataTable;
                        bulk.IncludeGraph = true;
                        bulk.MatchCase = true;
                        bulk.BulkDelete();
                    }

                    // Handled entries are removed from the caller's list before acceptance, so
                    // anything that later reads the same list no longer sees them.
                    items.ForEach(x => deleted.Remove(x));

                    // With skipAcceptChanges, the entries stay Deleted even though their rows are
                    // gone and they have left the list.
                    if (!skipAcceptChanges)
                    {
                        // Accept changes
                        items.ForEach(x => x.AcceptChanges());
                    }
                }
            }
        }
    }

    /// <summary>Bulk deletes the deleted entities per entity set before the other deletes.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="deleted">       The deleted.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkDeleteAssociationEntries(DbContext context, List<ObjectStateEntry> deleted, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // An empty list does nothing.
        if (deleted.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = deleted.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Sets come from SaveOrder.EntitySetsForDeleteEntries, a list separate from the
            // EntitySetsForDelete used by BulkDeleteEntitySets. An entry deleted here leaves the
            // deleted list, so a later call given that same list does not delete it again.
            foreach (EntityContainerEntitySet item in model.SaveOrder.EntitySetsForDeleteEntries)
            {
                // Sets without deleted entries are skipped.
                if (!entitySetsWithItems.ContainsKey(item.Name)) continue;

                // get entities to Delete
                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[item.Name], 0);

                // bulk delete
                context.BulkDelete(items.Select(x => x.Entity), bulkOperationAction);

                // Removal from the list happens whether or not changes are accepted.
                items.ForEach(x => deleted.Remove(x));

                // Accept changes
                items.ForEach(x =>
                {
                    // The skipAcceptChanges check runs once per entry, with the same result for
                    // every entry.
                    if (!skipAcceptChanges)
                    {
                        x.AcceptChanges();
                    }
                });
            }
        }
    }

    /// <summary>Bulk updates the association sets and marks the related entities as modified.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="modified">       The modified.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkUpdateAssociationSets(DbContext context, List<ObjectStateEntry> modified, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // An empty list does nothing.
        if (modified.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = modified.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Association sets are visited in SaveOrder.AssociationSetsForUpdate order and matched
            // by name against the grouped modified entries.
            foreach (EntityContainerAssociationSet associationSetMapping in model.SaveOrder.AssociationSetsForUpdate)
            {
                if (!entitySetsWithItems.ContainsKey(associationSetMapping.Name)) continue;

                // get entities 
                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[associationSetMapping.Name], 0);

                // For many-to-many sets, the modified association entries are written as a delete
                // against the join table.
                if (associationSetMapping.IsManyToMany)
                {
                    DataTable dataTable = new DataTable();

                    DataTableBuilder.CreateColumns(dataTable, associationSetMapping);
                    DataTableBuilder.FillDataRows(dataTable, associationSetMapping, items);

                    using (var bulk = new BulkOperation())
                    {
                        // The caller's action runs here to configure the operation, and it is
                        // passed again to BulkDelete below.
                        if (bulkOperationAction != null)
                        {
                            bulkOperationAction(bulk);
                        }

                        foreach (var scalarAccessor in associationSetMapping.Ends[0].AssociationEndMapping.ScalarAccessors)
                        {
                            bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                        }

                        // The same prefixing rule as in the other association writes applies: an
                        // already mapped path gets the second end's name as its prefix.
                        foreach (var scalarAccessor in associationSetMapping.Ends[1].AssociationEndMapping.ScalarAccessors)
                        {
                            if (!bulk.ColumnMappings.Exists(x => x.SourceName == scalarAccessor.AccessorPath))
                            {
                                bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                            else
                            {
                                bulk.ColumnMappings.Add(associationSetMapping.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                        }

                        bulk.DestinationTableName = associationSetMapping.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                        bulk.DataSource = dataTable;
                        bulk.IncludeGraph = true;
                        bulk.MatchCase = true;
                        bulk.BulkDelete(bulkOperationAction);
                    }

                    // Handled many-to-many entries leave the modified list, so a later call given
                    // that list skips them.
                    items.ForEach(x => modified.Remove(x));

                    if (!skipAcceptChanges)
                    {
                        // Accept changes
                        items.ForEach(x => x.AcceptChanges());
                    }
                }
                else if (associationSetMapping.IsUpdatableStoreEntity)
                {
                    // Association sets with an updatable store table of their own are bulk updated
                    // instead. These entries stay in the modified list.
                    DataTable dataTable = new DataTable();

                    DataTableBuilder.CreateColumns(dataTable, associationSetMapping);
                    DataTableBuilder.FillDataRows(dataTable, associationSetMapping, items);

                    using (var bulk = new BulkOperation())
                    {
                        if (bulkOperationAction != null)
                        {
                            bulkOperationAction(bulk);
                        }

                        foreach (var scalarAccessor in associationSetMapping.Ends[0].AssociationEndMapping.ScalarAccessors)
                        {
                            bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                        }

                        // Here the second end's source column is chosen by checking the table
                        // itself: the prefixed "EndName.path" column if dataTable has one, and the
                        // bare path otherwise.
                        foreach (var scalarAccessor in associationSetMapping.Ends[1].AssociationEndMapping.ScalarAccessors)
                        {
                            if (dataTable.Columns.Contains(associationSetMapping.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath))
                            {
                                bulk.ColumnMappings.Add(associationSetMapping.Ends[1].AssociationEndMapping.Name + "." + scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                            else
                            {
                                bulk.ColumnMappings.Add(scalarAccessor.AccessorPath, scalarAccessor.ColumnName);
                            }
                        }

                        bulk.DestinationTableName = associationSetMapping.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context, null, null);
                        bulk.DataSource = dataTable;
                        bulk.IncludeGraph = true;
                        bulk.MatchCase = true;
                        // The update uses the options set by the caller's action together with the
                        // mappings above.
                        bulk.BulkUpdate();
                    }

                    if (!skipAcceptChanges)
                    {
                        // Accept changes
                        items.ForEach(x => x.AcceptChanges());
                    }
                }

                // This step runs after either branch above, and also for association sets that
                // matched neither. It writes nothing and only changes the states of the end
                // entities.
                if (associationSetMapping.IsIndependentAssociation)
                {
                    // for each item, mark the related entities as modified
                    foreach (var item in items)
                    {
                        // Both end keys are read dynamically from OriginalValues, at ordinals 0
                        // and 1.
                        dynamic firstKey = item.OriginalValues.GetValue(0);
                        dynamic secondKey = item.OriginalValues.GetValue(1);

                        // Each end's conceptual entity set is found by name, and its navigation
                        // property by reference equality with this association. First throws when
                        // no set has the name.
                        EntityContainerEntitySet firstEntitySet = model.ConceptualModel.EntityContainer.EntitySets.First(x => x.Name == firstKey.EntitySetName);
                        EntityContainerEntitySet secondEntitySet = model.ConceptualModel.EntityContainer.EntitySets.First(x => x.Name == secondKey.EntitySetName);
                        var firstNavigation = firstEntitySet.EntityType.NavigationProperties.Find(x => ReferenceEquals(x.Association, associationSetMapping.Association));
                        var secondNavigation = secondEntitySet.EntityType.NavigationProperties.Find(x => ReferenceEquals(x.Association, associationSetMapping.Association));

                        // Only an end whose navigation property is a foreign key is touched. The
                        // entity is fetched by key, and only an Unchanged entity becomes Modified,
                        // so Added, Deleted and Modified entities keep their state.
                        if (firstNavigation.IsForeignKey)
                        {
                            var firstEntity = context.GetObjectContext().GetObjectByKey(firstKey);
                            DbEntityEntry firstEntry = context.Entry(firstEntity);
                            if (firstEntry != null && firstEntry.State == EntityState.Unchanged)
                            {
                                firstEntry.State = EntityState.Modified;
                            }
                        }

                        // The second end follows the same rule, independently of the first.
                        if (secondNavigation.IsForeignKey)
                        {
                            var secondEntity = context.GetObjectContext().GetObjectByKey(secondKey);
                            DbEntityEntry secondEntry = context.Entry(secondEntity);
                            if (secondEntry != null && secondEntry.State == EntityState.Unchanged)
                            {
                                secondEntry.State = EntityState.Modified;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>Bulk deletes the deleted entities per entity set.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="deleted">       The deleted.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkDeleteEntitySets(DbContext context, List<ObjectStateEntry> deleted, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // An empty list does nothing.
        if (deleted.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = deleted.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Sets are visited in SaveOrder.EntitySetsForDelete order, and each set's entity
            // objects are deleted with the context's bulk delete.
            foreach (EntityContainerEntitySet item in model.SaveOrder.EntitySetsForDelete)
            {
                // Sets without deleted entries are skipped.
                if (!entitySetsWithItems.ContainsKey(item.Name)) continue;

                // get entities to Delete
                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[item.Name], 0);

                // bulk delete
                context.BulkDelete(items.Select(x => x.Entity), bulkOperationAction);

                // Deleted entries are removed from the caller's list, so anything reading that
                // list afterwards no longer sees them.
                items.ForEach(x => deleted.Remove(x));

                // With skipAcceptChanges, the entries stay in the Deleted state even though their
                // rows have been deleted.
                if (!skipAcceptChanges)
                {
                    // Accept changes
                    items.ForEach(x => x.AcceptChanges());
                }
            }
        }
    }

    /// <summary>Bulk updates the modified entities per entity set and accepts them.</summary>
    /// <param name="context">        The context to act on.</param>
    /// <param name="modified">       The modified.</param>
    /// <param name="bulkOperationAction">    The bulk operation action.</param>
    /// <param name="skipAcceptChanges">True to leave the entries unaccepted.</param>
    internal static void BulkUpdateEntitySetsKeepingState(DbContext context, List<ObjectStateEntry> modified, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges)
    {
        // An empty list does nothing.
        if (modified.Count > 0)
        {
            var model = context.GetModel();

            // group entities per entitySet
            Dictionary<string, IGrouping<string, ObjectStateEntry>> entitySetsWithItems = modified.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key);

            // Sets come from SaveOrder.EntitySetsForUpdateKeepingState, which is separate from the
            // EntitySetsForUpdate list used by BulkUpdateEntitySets.
            foreach (EntityContainerEntitySet item in model.SaveOrder.EntitySetsForUpdateKeepingState)
            {
                if (!entitySetsWithItems.ContainsKey(item.Name)) continue;

                List<ObjectStateEntry> items = ObjectConversionExtensions.ToListOptimized(entitySetsWithItems[item.Name], 0);

                // Each set is bulk updated and then accepted, so its entries become Unchanged
                // unless skipAcceptChanges is true. Either way, they stay in the modified list.
                context.BulkUpdate(items.Select(x => x.Entity), bulkOperationAction);

                // Accept changes
                items.ForEach(x =>
                {
                    // The same skipAcceptChanges value is checked for every entry, so either all
                    // entries of the set are accepted or none are.
                    if (!skipAcceptChanges)
                    {
                        x.AcceptChanges();
                    }
                });
            }
        }
    }
    #endregion
}
