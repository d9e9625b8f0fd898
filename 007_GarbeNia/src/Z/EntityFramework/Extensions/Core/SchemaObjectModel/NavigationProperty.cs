using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>A navigation property: the entities at the other end of an association.</summary>
    public class NavigationProperty
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("Relationship")] public string Relationship { get; set; }
        [XmlAttribute("FromRole")] public string FromRole { get; set; }
        [XmlAttribute("ToRole")] public string ToRole { get; set; }

        [XmlIgnore] public SchemaEntityType ParentEntity { get; set; }
        [XmlIgnore] public Relationship Association { get; set; }
        [XmlIgnore] public RelationshipEnd FromRoleEnd { get; set; }
        [XmlIgnore] public RelationshipEnd ToRoleEnd { get; set; }
    }
}
