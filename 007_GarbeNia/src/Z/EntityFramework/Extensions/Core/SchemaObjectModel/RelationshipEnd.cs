using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>One end of an association: a role, its entity type and how many entities play it.</summary>
    public class RelationshipEnd
    {
        [XmlAttribute("Role")] public string Role { get; set; }
        [XmlAttribute("Type")] public string Type { get; set; }
        [XmlAttribute("Multiplicity")] public string Multiplicity { get; set; }

        [XmlIgnore] public SchemaEntityType EntityType { get; set; }
        [XmlIgnore] public Relationship ParentRelationship { get; set; }
        [XmlIgnore] public EntityContainerAssociationSetEnd AssociationSetEnd { get; set; }
    }
}
