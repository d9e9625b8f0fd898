using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>A conceptual (CSDL) or store (SSDL) schema of an entity data model.</summary>
    [XmlRoot("Schema")]
    public class Schema
    {
        [XmlAttribute("Namespace")] public string Namespace { get; set; }
        [XmlAttribute("Alias")] public string Alias { get; set; }

        [XmlElement("EntityContainer")] public List<EntityContainer> EntityContainers { get; set; } = new List<EntityContainer>();
        [XmlElement("EntityType")] public List<SchemaEntityType> EntityTypes { get; set; } = new List<SchemaEntityType>();
        [XmlElement("ComplexType")] public List<SchemaEntityType> ComplexTypes { get; set; } = new List<SchemaEntityType>();
        [XmlElement("EnumType")] public List<SchemaEnumType> EnumTypes { get; set; } = new List<SchemaEnumType>();
        [XmlElement("Association")] public List<Relationship> Associations { get; set; } = new List<Relationship>();
        [XmlElement("Function")] public List<Function> Functions { get; set; } = new List<Function>();

        /// <summary>The container the model works with: the first one, holding the sets of the others.</summary>
        [XmlIgnore] public EntityContainer EntityContainer { get; set; }

        [XmlIgnore] public Dictionary<string, Relationship> AssociationsDictionary { get; set; }
        [XmlIgnore] public Dictionary<string, SchemaEntityType> ComplexTypesDictionary { get; set; }
        [XmlIgnore] public Dictionary<string, SchemaEnumType> EnumTypesDictionary { get; set; }
        [XmlIgnore] public Dictionary<string, SchemaEntityType> EntityTypesDictionary { get; set; }
    }
}
