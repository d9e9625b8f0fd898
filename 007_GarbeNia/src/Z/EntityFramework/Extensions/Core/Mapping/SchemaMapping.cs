using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The mapping (MSL) between the conceptual and the store schema of a model.</summary>
    [XmlRoot("Mapping")]
    public class SchemaMapping
    {
        [XmlElement("EntityContainerMapping")] public List<EntityContainerMapping> EntityContainerMappings { get; set; } = new List<EntityContainerMapping>();

        /// <summary>The container mapping the model works with: the first one, holding the set mappings of the others.</summary>
        [XmlIgnore] public EntityContainerMapping EntityContainerMapping { get; set; }
    }
}
