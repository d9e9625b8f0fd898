using System.Collections.Generic;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// How the entity sets and associations of a model reach the database: the sets in the order
    /// their rows can be saved, and the associations by the kind of key that holds them.
    /// </summary>
    public class DatabaseMapping
    {
        /// <summary>The mapped entity sets, principal sets before the sets that depend on them.</summary>
        public List<EntityContainerEntitySet> EntitySets { get; set; } = new List<EntityContainerEntitySet>();

        /// <summary>The sets placed after a set they depend on.</summary>
        public List<EntityContainerEntitySet> RelatedEntitySets { get; set; } = new List<EntityContainerEntitySet>();

        public List<EntityContainerEntitySet> MappedEntitySets { get; set; } = new List<EntityContainerEntitySet>();

        /// <summary>The mapped entity sets, dependent sets first: the order rows are deleted in.</summary>
        public List<EntityContainerEntitySet> OrderedEntitySets { get; set; } = new List<EntityContainerEntitySet>();

        public List<EntityContainerAssociationSet> ForeignKeyAssociations { get; set; } = new List<EntityContainerAssociationSet>();
        public List<EntityContainerAssociationSet> OneToManyAssociations { get; set; } = new List<EntityContainerAssociationSet>();
        public List<EntityContainerAssociationSet> ManyToManyAssociations { get; set; } = new List<EntityContainerAssociationSet>();
        public List<EntityContainerAssociationSet> LinkTableAssociations { get; set; } = new List<EntityContainerAssociationSet>();
        public List<EntityContainerEntitySet> OneToOneStructuralAssociations { get; set; } = new List<EntityContainerEntitySet>();
    }
}
