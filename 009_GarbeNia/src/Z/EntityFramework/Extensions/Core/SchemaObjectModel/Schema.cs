using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// One conceptual (CSDL) or store (SSDL) schema, filled by XmlSerializer from its "Schema" element.
    /// The Index_ lookups and EntityContainer are XmlIgnore and are set by the model loader afterwards.
    /// </summary>
    [XmlRoot("Schema")]
    public class Schema
    {
        public Schema()
        {
            EntityContainers = new List<EntityContainer>();
            EntityTypes = new List<SchemaEntityType>();
            ComplexTypes = new List<SchemaEntityType>();
            EnumTypes = new List<SchemaEnumType>();
            Associations = new List<Relationship>();
            Functions = new List<Function>();
        }

        [XmlAttribute("Namespace")]
        public string Namespace { get; set; }

        [XmlAttribute("Alias")]
        public string Alias { get; set; }

        [XmlElement("EntityContainer")]
        public List<EntityContainer> EntityContainers { get; set; }

        [XmlElement("EntityType")]
        public List<SchemaEntityType> EntityTypes { get; set; }

        [XmlElement("ComplexType")]
        public List<SchemaEntityType> ComplexTypes { get; set; }

        [XmlElement("EnumType")]
        public List<SchemaEnumType> EnumTypes { get; set; }

        [XmlElement("Association")]
        public List<Relationship> Associations { get; set; }

        [XmlElement("Function")]
        public List<Function> Functions { get; set; }

        [XmlIgnore]
        public EntityContainer EntityContainer { get; set; }

        [XmlIgnore]
        internal Dictionary<string, SchemaEntityType> Index_EntityTypes_Name { get; set; }

        [XmlIgnore]
        internal Dictionary<string, SchemaEntityType> Index_ComplexTypes_Name { get; set; }

        [XmlIgnore]
        internal Dictionary<string, SchemaEnumType> Index_EnumTypes_Name { get; set; }

        [XmlIgnore]
        internal Dictionary<string, Relationship> Index_Associations_Name { get; set; }
    }
}
