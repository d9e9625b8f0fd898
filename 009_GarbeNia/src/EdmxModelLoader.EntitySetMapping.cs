/*
 * Orders the entity sets of schema2's entity container and stores the results in model.SaveOrder.
 * A loop moves sets from fc.RemovableEntitySets into fc.AllowedEntitySets. Each pass takes the
 * sets that fc's predicates accept against fc.ExistingSetMap, and that map is rebuilt from
 * schema2.Associations after every pass that moves sets. When a pass finds nothing, two looser
 * rebuilds of the map are tried, and sets taken that way are also kept in possibleFound. The final
 * order feeds four lists, each turned into conceptual sets through DelegateCache selectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal partial class EdmxModelLoader
{
    public static void MapEntitySets(DbModel model, SchemaMapping mapping, Schema schema1, Schema schema2)
    {
        // Starts true so the first pass runs, and every pass that moves at least one set sets it
        // again.
        bool mapped = true;
        // Marks a pass that needed the fallback maps, so the sets it moves are also recorded in
        // possibleFound.
        bool hasPossibleGroup = false;

        var fc = new EntitySetFilterState();
        fc.AllowedEntitySets = new List<EntityContainerEntitySet>();
        var possibleFound = new List<EntityContainerEntitySet>();

        // Working list of every set in schema2's container; sets leave it only once they have been
        // placed in the order.
        fc.RemovableEntitySets = schema2.EntityContainer.EntitySets.Select(DelegateCache.Instance.SelectEntitySetIdentity).ToList();
        // This first map is replaced after every pass that moves sets.
        fc.ExistingSetMap = schema2.Associations.Select(DelegateCache.Instance.GetDependentEntitySet).Distinct().ToDictionary(DelegateCache.Instance.SelectEntitySetIdentityForAssociation);

        while (mapped)
        {
            mapped = false;

            var entitySets = fc.RemovableEntitySets.Where(fc.IsNotInExistingMap).ToList();
            // No set passed the normal check, so the map is rebuilt from associations filtered by
            // HasDifferentEndTypes and by the sets already allowed.
            if (entitySets.Count == 0)
            {
                hasPossibleGroup = true;
                fc.ExistingSetMap = schema2.Associations.Where(DelegateCache.Instance.HasDifferentEndTypes).Where(fc.IsRelationshipInAllowedSets).Select(DelegateCache.Instance.GetDependentEntitySetForBinding).Distinct().ToDictionary(DelegateCache.Instance.SelectEntitySetIdentityForBinding);

                entitySets = fc.RemovableEntitySets.Where(fc.IsNotInExistingMapAlt).ToList();

                // The second fallback also filters with IsZeroOrOneToMany, and the ToList
                // materializes those associations before the projection.
                if (!entitySets.Any())
                {
                    fc.ExistingSetMap = schema2.Associations.Where(DelegateCache.Instance.HasDifferentEndTypesForBinding).Where(fc.IsRelationshipInAllowedSetsAlt).Where(DelegateCache.Instance.IsZeroOrOneToMany).ToList().Select(DelegateCache.Instance.GetDependentEntitySetForCheck).Distinct().ToDictionary(DelegateCache.Instance.SelectEntitySetIdentityForCheck);

                    entitySets = fc.RemovableEntitySets.Where(fc.IsNotInExistingMapSecond).ToList();
                }
            }

            if (entitySets.Count == 0 && fc.RemovableEntitySets.Count > 0)
            {
                // A set is forced through whenever a pass stalls; each forced pick removes one set,
                // so the loop still ends. This picks the set with the highest
                // GetAssociationSetEndCount. OrderByDescending is stable, so a tie goes to the
                // earliest set in the list. First() cannot throw here because the list is known to
                // be non-empty.
                var entitySet = fc.RemovableEntitySets.OrderByDescending(DelegateCache.Instance.GetAssociationSetEndCount).First();
                entitySets = new List<EntityContainerEntitySet> { entitySet };
            }

            if (entitySets.Count > 0)
            {
                mapped = true;

                // This includes a set forced through after both fallbacks found nothing, because
                // the flag is still true at that point.
                if (hasPossibleGroup)
                {
                    possibleFound.AddRange(entitySets);
                }

                fc.AllowedEntitySets.AddRange(entitySets);
                // Sets are appended before they are removed, so AllowedEntitySets keeps the order
                // in which the passes chose them.
                entitySets.ForEach(fc.RemoveFromRemovableSets);

                hasPossibleGroup = false;
                // The map is rebuilt against the grown AllowedEntitySets, so the next pass checks
                // against the sets placed so far.
                fc.ExistingSetMap = schema2.Associations.Where(DelegateCache.Instance.HasDifferentEndTypesForCheck).Where(fc.IsRelationshipInAllowedSetsSecond).Select(DelegateCache.Instance.GetDependentEntitySetForScan).Distinct().ToDictionary(DelegateCache.Instance.SelectEntitySetIdentityForScan);
            }
        }

        // If any set is left after the loop, an exception is raised whose message reports how many
        // remain.
        if (fc.RemovableEntitySets.Count > 0)
        {
            throw new Exception(string.Format("Some EntitySet has not beed mapped: {0}", fc.RemovableEntitySets.Count));
        }

        // These lists come from AllowedEntitySets in pass order, and Distinct keeps a conceptual
        // set at its first position.
        model.SaveOrder.OrderedEntitySets = fc.AllowedEntitySets.Where(DelegateCache.Instance.HasEntitySetMapping).Select(DelegateCache.Instance.GetConceptualSet).Distinct().ToList();
        // Only sets taken through a fallback or a forced pick end up in this list.
        model.SaveOrder.CyclicEntitySets = possibleFound.Where(DelegateCache.Instance.HasEntitySetMappingForCheck).Select(DelegateCache.Instance.GetConceptualSetForCheck).Distinct().ToList();
        model.SaveOrder.InsertEntitySets = fc.AllowedEntitySets.Where(DelegateCache.Instance.HasEntitySetMappingForScan).Select(DelegateCache.Instance.GetConceptualSetForScan).Distinct().ToList();
        model.SaveOrder.ReverseDeleteEntitySet = fc.AllowedEntitySets.Where(DelegateCache.Instance.HasEntitySetMappingForLookup).Select(DelegateCache.Instance.GetConceptualSetForLookup).Distinct().ToList();

        // Reverse is called on the stored list itself. On a List<T> this reverses it in place, so
        // it runs opposite to the pass order.
        model.SaveOrder.ReverseDeleteEntitySet.Reverse();
    }
}
