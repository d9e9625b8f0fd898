using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The mapping of a conceptual entity set, one entity type mapping per type of the set.</summary>
    public class EntitySetMapping
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlElement("EntityTypeMapping")] public List<EntityTypeMapping> EntityTypeMappings { get; set; } = new List<EntityTypeMapping>();

        [XmlIgnore] public EntityContainerEntitySet ConceptualSet { get; set; }
    }
}
