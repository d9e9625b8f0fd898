using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// An "EntityTypeMapping" element: the type name ("Model.Order" or "IsTypeOf(Model.Order)"), its
    /// mapping fragment and its stored procedures. EntityType is linked by the model loader.
    /// </summary>
    public class EntityTypeMapping
    {
        [XmlAttribute("TypeName")]
        public string TypeName { get; set; }

        [XmlElement("MappingFragment")]
        public MappingFragment MappingFragment { get; set; }

        [XmlElement("ModificationFunctionMapping")]
        public ModificationFunctionMapping ModificationFunctionMapping { get; set; }

        [XmlIgnore]
        public SchemaEntityType EntityType { get; set; }
    }
}
