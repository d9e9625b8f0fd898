using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The mapping of an entity type to a store table, or to the stored procedures that modify it.</summary>
    public class EntityTypeMapping
    {
        /// <summary>The type name, or IsTypeOf(name) for a type and its derived types.</summary>
        [XmlAttribute("TypeName")] public string TypeName { get; set; }
        [XmlElement("MappingFragment")] public MappingFragment MappingFragment { get; set; }
        [XmlElement("ModificationFunctionMapping")] public ModificationFunctionMapping ModificationFunctionMapping { get; set; }

        [XmlIgnore] public SchemaEntityType EntityType { get; set; }

        /// <summary>The entity type name without the IsTypeOf( ) wrapper and the namespace.</summary>
        [XmlIgnore] public string Name { get; set; }
    }
}
