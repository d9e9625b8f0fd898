using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>The principal or dependent side of a referential constraint.</summary>
    public class ReferentialConstraintRole
    {
        [XmlAttribute("Role")] public string Role { get; set; }
        [XmlElement("PropertyRef")] public List<PropertyRefElement> PropertyRefs { get; set; } = new List<PropertyRefElement>();

        [XmlIgnore] public SchemaEntityType EntityType { get; set; }
    }
}
