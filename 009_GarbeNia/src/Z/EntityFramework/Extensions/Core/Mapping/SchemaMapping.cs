using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The "Mapping" element (MSL): its container mappings; the first is the one used.</summary>
    [XmlRoot("Mapping")]
    public class SchemaMapping
    {
        public SchemaMapping()
        {
            EntityContainerMappings = new List<EntityContainerMapping>();
        }

        [XmlElement("EntityContainerMapping")]
        public List<EntityContainerMapping> EntityContainerMappings { get; set; }

        [XmlIgnore]
        public EntityContainerMapping EntityContainerMapping { get; set; }
    }
}
