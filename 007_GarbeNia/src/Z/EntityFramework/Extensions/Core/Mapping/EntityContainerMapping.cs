using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The mapping of a conceptual container to a store container.</summary>
    public class EntityContainerMapping
    {
        [XmlElement("EntitySetMapping")] public List<EntitySetMapping> EntitySetMappings { get; set; } = new List<EntitySetMapping>();
        [XmlElement("AssociationSetMapping")] public List<AssociationSetMapping> AssociationSetMappings { get; set; } = new List<AssociationSetMapping>();
    }
}
