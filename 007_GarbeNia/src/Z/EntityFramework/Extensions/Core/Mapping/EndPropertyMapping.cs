using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>One end of an association set mapping: the key columns of that end.</summary>
    public class EndPropertyMapping
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlElement("ScalarProperty")] public List<ScalarPropertyMapping> ScalarProperties { get; set; } = new List<ScalarPropertyMapping>();

        [XmlIgnore] public EntityContainerAssociationSetEnd ConceptualAssociationSetEnd { get; set; }

        /// <summary>The key columns of the end with the member paths of the entity they are read from.</summary>
        [XmlIgnore] public List<ScalarAccessorMapping> ScalarAccessors { get; set; } = new List<ScalarAccessorMapping>();
    }
}
