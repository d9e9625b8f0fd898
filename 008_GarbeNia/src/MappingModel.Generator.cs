/*
 * Holds nine lists, four of association sets and five of entity sets, and has no logic of its own.
 * Each list is created empty with its field, so code can add to or loop over any of them without a
 * null check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

class CodeTable
{
    /// <summary>
    /// The fields come in association-set and entity-set pairs. EntitySetsWithConceptualComplexKeys
    /// is the one entity-set list with no association-set partner.
    /// </summary>
    internal List<EntityContainerAssociationSet> AssociationSetWithSourceStorageKeys = new List<EntityContainerAssociationSet>();
    internal List<EntityContainerEntitySet> EntitySets = new List<EntityContainerEntitySet>();

    internal List<EntityContainerAssociationSet> AssociationSetWithSourceConceptualKeys = new List<EntityContainerAssociationSet>();
    internal List<EntityContainerEntitySet> EntitySetsWithoutKeys = new List<EntityContainerEntitySet>();

    internal List<EntityContainerAssociationSet> AssociationSetWithSourceConceptualPrimitiveKeys = new List<EntityContainerAssociationSet>();
    internal List<EntityContainerEntitySet> EntitySetsWithConceptualPrimitiveKeys = new List<EntityContainerEntitySet>();

    internal List<EntityContainerAssociationSet> AssociationSetWithSourceConceptualComplexKeys = new List<EntityContainerAssociationSet>();
    internal List<EntityContainerEntitySet> EntitySetsWithConceptualKeys = new List<EntityContainerEntitySet>();
    internal List<EntityContainerEntitySet> EntitySetsWithConceptualComplexKeys = new List<EntityContainerEntitySet>();
}
