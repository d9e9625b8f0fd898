using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmMappingRules
{
    /// <summary>
    /// Orders the store schema's entity sets in repeated passes, moving the sets each pass finds
    /// ready from PendingSets to IncludedSets, then writes conceptual-set lists built from that
    /// order onto model.DatabaseMapping. The schemaMapping and conceptualSchema parameters are not
    /// read here.
    /// </summary>
    public static void MapEntitySets(DbModel model, SchemaMapping schemaMapping, Schema conceptualSchema, Schema storeSchema)
    {
        var cache = DelegateCache.SharedInstance;
        var filter = new EntitySetFilter();
        filter.IncludedSets = new List<EntityContainerEntitySet>();
        var dependentSets = new List<EntityContainerEntitySet>();

        // Every store entity set starts out pending, and SetLookup is first keyed by the dependent
        // set of every association; Distinct drops repeated sets so that ToDictionary gets each
        // key once.
        filter.PendingSets = storeSchema.EntityContainer.EntitySets
            .Select(cache.KeepEntitySet)
            .ToList();
        filter.SetLookup = storeSchema.Associations
            .Select(cache.GetDependentEntitySet)
            .Distinct()
            .ToDictionary(cache.KeepEntitySet);

        bool hasChanges = true;
        bool resolvedByRelationship = false;

        while (hasChanges)
        {
            hasChanges = false;

            // The first strategy in each pass takes the pending sets that IsSetUnmapped accepts
            // against the current SetLookup.
            List<EntityContainerEntitySet> readySets = filter.PendingSets.Where(filter.IsSetUnmapped).ToList();
            if (readySets.Count == 0)
            {
                // When a pass stalls, this flag marks its picks as coming from relationship rules.
                // SetLookup is then rebuilt only from associations whose ends have different types
                // and that pass IsRelationshipOutsideSets.
                resolvedByRelationship = true;
                filter.SetLookup = storeSchema.Associations
                    .Where(cache.HasDifferentEndTypes)
                    .Where(filter.IsRelationshipOutsideSets)
                    .Select(cache.GetDependentEntitySet)
                    .Distinct()
                    .ToDictionary(cache.KeepEntitySet);
                readySets = filter.PendingSets.Where(filter.IsSetNotInLookup).ToList();

                if (!readySets.Any())
                {
                    // As a last relationship rule, only zero-or-one-to-many associations that pass
                    // IsRelationshipBetweenExcludedSets are used to rebuild the lookup.
                    List<Relationship> relationships = storeSchema.Associations
                        .Where(cache.HasDifferentEndTypes)
                        .Where(filter.IsRelationshipBetweenExcludedSets)
                        .Where(cache.IsZeroOrOneToMany)
                        .ToList();
                    filter.SetLookup = relationships
                        .Select(cache.GetDependentEntitySet)
                        .Distinct()
                        .ToDictionary(cache.KeepEntitySet);
                    readySets = filter.PendingSets.Where(filter.IsSetNotMapped).ToList();
                }
            }

            // The fallback may fire whenever a pass stalls. Each pick removes one pending set,
            // so the loop still ends.
            if (readySets.Count == 0 && filter.PendingSets.Count > 0)
            {
                // Takes the pending set with the highest association-set end count. On a tie the
                // earlier set wins, because OrderByDescending is a stable sort.
                EntityContainerEntitySet fallbackSet = filter.PendingSets
                    .OrderByDescending(cache.GetAssociationSetEndCount)
                    .First();
                readySets = new List<EntityContainerEntitySet> { fallbackSet };
            }

            if (readySets.Count > 0)
            {
                hasChanges = true;
                // Only sets picked while the flag is set go into dependentSets, which later feeds
                // RelatedEntitySets. The flag is cleared after every pass that picks something.
                if (resolvedByRelationship)
                {
                    dependentSets.AddRange(readySets);
                }
                filter.IncludedSets.AddRange(readySets);
                readySets.ForEach(filter.RemovePendingSet);
                resolvedByRelationship = false;
                // The lookup is rebuilt against the enlarged IncludedSets, so the next pass's
                // first strategy sees the sets just added.
                filter.SetLookup = storeSchema.Associations
                    .Where(cache.HasDifferentEndTypes)
                    .Where(filter.IsRelationshipOutsideIncludedSets)
                    .Select(cache.GetDependentEntitySet)
                    .Distinct()
                    .ToDictionary(cache.KeepEntitySet);
            }
        }

        if (filter.PendingSets.Count > 0)
        {
            throw new Exception(string.Format("Some EntitySet has not beed mapped: {0}", filter.PendingSets.Count));
        }

        // Each list keeps only included sets that have an entity-set mapping, projected to their
        // conceptual set with duplicates removed, in the order they were included.
        model.DatabaseMapping.EntitySets = filter.IncludedSets
            .Where(cache.HasEntitySetMapping)
            .Select(cache.GetConceptualSet)
            .Distinct()
            .ToList();
        model.DatabaseMapping.RelatedEntitySets = dependentSets
            .Where(cache.HasEntitySetMapping)
            .Select(cache.GetConceptualSet)
            .Distinct()
            .ToList();
        model.DatabaseMapping.MappedEntitySets = filter.IncludedSets
            .Where(cache.HasEntitySetMapping)
            .Select(cache.GetConceptualSet)
            .Distinct()
            .ToList();
        model.DatabaseMapping.OrderedEntitySets = filter.IncludedSets
            .Where(cache.HasEntitySetMapping)
            .Select(cache.GetConceptualSet)
            .Distinct()
            .ToList();
        // Reverse works in place, so OrderedEntitySets starts with the last set included, while
        // the other lists keep inclusion order.
        model.DatabaseMapping.OrderedEntitySets.Reverse();
    }
}
