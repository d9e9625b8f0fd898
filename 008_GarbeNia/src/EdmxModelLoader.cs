/*
 * Puts the store schema's entity sets in order, a pass at a time, and writes the resulting
 * conceptual sets into the model. Each pass takes the pending sets that the pruner's predicates
 * accept against a map built from the associations. If none qualify, it retries with narrower
 * association filters, and as a last resort it forces a pick of the set with the most association
 * ends. Chosen sets move from PendingEntitySets to ReferencedEntitySets, and the map is rebuilt
 * after every productive pass. When nothing is left pending, four filtered projections of the
 * chosen sets are stored on model.mpb.
 */
using System; using System.Collections.Generic; using System.Linq; using Z.EntityFramework.Extensions.Core; using Z.EntityFramework.Extensions.Core.Mapping; using Z.EntityFramework.Extensions.Core.SchemaObjectModel; using EntityContainerEntitySet = Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerEntitySet;

internal partial class EdmxModelLoader { public static void MapEntitySets(Z.EntityFramework.Extensions.Core.Infrastructure.DbModel model, Z.EntityFramework.Extensions.Core.Mapping.SchemaMapping mapping, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema conceptualSchema, Z.EntityFramework.Extensions.Core.SchemaObjectModel.Schema storeSchema) { bool changed = true, usedFallback = false, forcedPickDone = false;

			var pruner = new EntitySetPruner();
			pruner.ReferencedEntitySets = new List<EntityContainerEntitySet>();
			// Collects only the sets chosen in passes that needed a fallback; it feeds
			// model.mpb.epc at the end.
			var fallbackSets = new List<EntityContainerEntitySet>();
			// Each cached delegate is created on first use and stored in a static DelegateCache
			// field, so later calls reuse the same instance.
			pruner.PendingEntitySets = storeSchema.mos.EntitySets.Select(DelegateCache.EntitySetSelector ?? (DelegateCache.EntitySetSelector = DelegateCache.Instance.SelectSourceSet)).ToList();
			// ToDictionary throws if the key selector yields the same key twice, even after
			// Distinct, because Distinct compares the selected values and not the keys.
			pruner.ExistingEntitySetMap = storeSchema.Associations.Select(DelegateCache.RelationshipDependentSetSelector ?? (DelegateCache.RelationshipDependentSetSelector = DelegateCache.Instance.GetDependentEntitySet)).Distinct().ToDictionary(DelegateCache.EntitySetSelectorSecond ?? (DelegateCache.EntitySetSelectorSecond = DelegateCache.Instance.SelectTargetSet));

			while(changed)
			{
				changed = false;
				forcedPickDone = false;

				// Candidates are taken from a snapshot list, so removing them from
				// PendingEntitySets later in the pass does not disturb the enumeration.
				var candidates = pruner.PendingEntitySets.Where(pruner.UnmappedEntitySetSelector ?? (pruner.UnmappedEntitySetSelector = new Func<EntityContainerEntitySet, bool>(pruner.IsEntitySetUnmapped))).ToList();
				if(candidates.Count == 0)
				{
					usedFallback = true;

					// First fallback: the map is rebuilt only from associations that pass both
					// filters, and the pending sets are tested again with a different predicate.
					pruner.ExistingEntitySetMap = storeSchema.Associations.Where(DelegateCache.RelationshipFilter ?? (DelegateCache.RelationshipFilter = DelegateCache.Instance.HasDistinctEndTypes)).Where(pruner.RelationshipSelector ?? (pruner.RelationshipSelector = new Func<Relationship, bool>(pruner.IsRelationshipWithoutReferencedSets))).Select(DelegateCache.RelationshipDependentSetSelectorSecond ?? (DelegateCache.RelationshipDependentSetSelectorSecond = DelegateCache.Instance.GetDependentEntitySetOfPair)).Distinct().ToDictionary(DelegateCache.EntitySetSelectorThird ?? (DelegateCache.EntitySetSelectorThird = DelegateCache.Instance.SelectDependentSet));

					candidates = pruner.PendingEntitySets.Where(pruner.UnmappedEntitySetSelectorAlt ?? (pruner.UnmappedEntitySetSelectorAlt = new Func<EntityContainerEntitySet, bool>(pruner.IsEntitySetAbsentFromMap))).ToList();
					if(!candidates.Any())
					{
						// Second fallback adds a third filter to the first one's two, with a
						// different predicate for each, so fewer associations shape the map.
						pruner.ExistingEntitySetMap = storeSchema.Associations.Where(DelegateCache.RelationshipDistinctEndsFilter ?? (DelegateCache.RelationshipDistinctEndsFilter = DelegateCache.Instance.AreEndTypesDifferent)).Where(pruner.RelationshipSelectorAlt ?? (pruner.RelationshipSelectorAlt = new Func<Relationship, bool>(pruner.IsRelationshipNotInReferencedSets))).Where(DelegateCache.RelationshipFilterSecond ?? (DelegateCache.RelationshipFilterSecond = DelegateCache.Instance.IsManyToZeroOrOne)).ToList().Select(DelegateCache.RelationshipDependentSetSelectorThird ?? (DelegateCache.RelationshipDependentSetSelectorThird = DelegateCache.Instance.GetDependentSetForRelation)).Distinct().ToDictionary(DelegateCache.EntitySetSelectorFourth ?? (DelegateCache.EntitySetSelectorFourth = DelegateCache.Instance.SelectPrincipalSet));

						candidates = pruner.PendingEntitySets.Where(pruner.UnmappedEntitySetSelectorLast ?? (pruner.UnmappedEntitySetSelectorLast = new Func<EntityContainerEntitySet, bool>(pruner.IsEntitySetMissingFromMap))).ToList();
					}
				}

				if(candidates.Count == 0 && pruner.PendingEntitySets.Count > 0)
				{
					// Only one forced pick is allowed per pass. Each pick removes a pending set, so
					// the loop still ends.
					if(!forcedPickDone)
					{
						// OrderByDescending is stable, so on a tie the earlier pending set wins:
						// with end counts 3, 5, 5 the first set with 5 is picked. First() cannot
						// fail here because the enclosing check ensures something is still
						// pending.
						var mostConnected = pruner.PendingEntitySets.OrderByDescending(DelegateCache.EntitySetEndCounter ?? (DelegateCache.EntitySetEndCounter = DelegateCache.Instance.CountAssociationSetEnds)).First();
						candidates = new List<EntityContainerEntitySet> { mostConnected };
						forcedPickDone = true;
					}
				}

				if(candidates.Count > 0)
				{
					changed = true;
					// A forced pick also lands here, because usedFallback is still true from the
					// empty first query in the same pass.
					if(usedFallback) fallbackSets.AddRange(candidates);
					pruner.ReferencedEntitySets.AddRange(candidates);
					// Runs after the sets are added to ReferencedEntitySets, so a chosen set is
					// never missing from both lists.
					candidates.ForEach(pruner.RemoveEntitySetAction ?? (pruner.RemoveEntitySetAction = new Action<EntityContainerEntitySet>(pruner.RemovePendingEntitySet)));
					usedFallback = false;
					// The map is rebuilt only after a pass that picked something, so the next pass
					// is judged against the updated referenced sets.
					pruner.ExistingEntitySetMap = storeSchema.Associations.Where(DelegateCache.RelationshipFilterThird ?? (DelegateCache.RelationshipFilterThird = DelegateCache.Instance.AreEndTypesUnequal)).Where(pruner.RelationshipSelectorLast ?? (pruner.RelationshipSelectorLast = new Func<Relationship, bool>(pruner.IsRelationshipUnreferenced))).Select(DelegateCache.RelationshipDependentSetSelectorFourth ?? (DelegateCache.RelationshipDependentSetSelectorFourth = DelegateCache.Instance.GetDependentSetOfRelation)).Distinct().ToDictionary(DelegateCache.EntitySetSelectorFifth ?? (DelegateCache.EntitySetSelectorFifth = DelegateCache.Instance.SelectAssociationSet));
				}
			}

			if(pruner.PendingEntitySets.Count > 0)
			{
				// The message reports how many store sets were left without a place in the order.
				throw new Exception(string.Format("Some EntitySet has not beed mapped: {0}", pruner.PendingEntitySets.Count));
			}

			// Distinct keeps the first occurrence, so each list follows the order in which the
			// sets were chosen.
			model.mpb.eox = pruner.ReferencedEntitySets.Where(DelegateCache.EntitySetFilter ?? (DelegateCache.EntitySetFilter = DelegateCache.Instance.HasEntitySetMapping)).Select(DelegateCache.EntitySetSelectorSixth ?? (DelegateCache.EntitySetSelectorSixth = DelegateCache.Instance.ResolveConceptualSet)).Distinct().ToList();
			model.mpb.epc = fallbackSets.Where(DelegateCache.EntitySetFilterSecond ?? (DelegateCache.EntitySetFilterSecond = DelegateCache.Instance.HasMappedEntitySet)).Select(DelegateCache.EntitySetSelectorSeventh ?? (DelegateCache.EntitySetSelectorSeventh = DelegateCache.Instance.ResolveConceptualSetLink)).Distinct().ToList();

			model.mpb.epb = pruner.ReferencedEntitySets.Where(DelegateCache.EntitySetFilterThird ?? (DelegateCache.EntitySetFilterThird = DelegateCache.Instance.HasSetMapping)).Select(DelegateCache.EntitySetSelectorEighth ?? (DelegateCache.EntitySetSelectorEighth = DelegateCache.Instance.ResolveConceptualSetRef)).Distinct().ToList();
			model.mpb.eov = pruner.ReferencedEntitySets.Where(DelegateCache.EntitySetFilterFourth ?? (DelegateCache.EntitySetFilterFourth = DelegateCache.Instance.HasSetMappingLink)).Select(DelegateCache.EntitySetSelectorNinth ?? (DelegateCache.EntitySetSelectorNinth = DelegateCache.Instance.ResolveConceptualSetTarget)).Distinct().ToList();
			// eov is reversed in place, so it holds its sets from the last chosen to the first.
			model.mpb.eov.Reverse(); }}
