using System.Collections.Generic;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Infrastructure
{
    /// <summary>
    /// The save order of a model: entity sets in dependency order (and reversed for deletes), and the
    /// association sets grouped by how their keys are saved.
    /// </summary>
    public class ModelContext
    {
        public ModelContext()
        {
            OrderedEntitySets = new List<EntityContainerEntitySet>();
            CyclicEntitySets = new List<EntityContainerEntitySet>();
            InsertEntitySets = new List<EntityContainerEntitySet>();
            ReverseDeleteEntitySet = new List<EntityContainerEntitySet>();
            EntityTypesFkIndex = new List<EntityContainerEntitySet>();
            AssociationSetsIndex0 = new List<EntityContainerAssociationSet>();
            AssociationSetsIndex1 = new List<EntityContainerAssociationSet>();
            AssociationSetsFkIndex0 = new List<EntityContainerAssociationSet>();
            AssociationSetsFkIndex1 = new List<EntityContainerAssociationSet>();
        }

        public List<EntityContainerEntitySet> OrderedEntitySets { get; set; }

        public List<EntityContainerEntitySet> CyclicEntitySets { get; set; }

        public List<EntityContainerEntitySet> InsertEntitySets { get; set; }

        public List<EntityContainerEntitySet> ReverseDeleteEntitySet { get; set; }

        public List<EntityContainerEntitySet> EntityTypesFkIndex { get; set; }

        public List<EntityContainerAssociationSet> AssociationSetsIndex0 { get; set; }

        public List<EntityContainerAssociationSet> AssociationSetsIndex1 { get; set; }

        public List<EntityContainerAssociationSet> AssociationSetsFkIndex0 { get; set; }

        public List<EntityContainerAssociationSet> AssociationSetsFkIndex1 { get; set; }
    }
}
