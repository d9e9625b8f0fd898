using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>One end of an association set: a role and the entity set playing it.</summary>
    public class EntityContainerAssociationSetEnd
    {
        [XmlAttribute("Role")] public string Role { get; set; }
        [XmlAttribute("EntitySet")] public string EntitySetName { get; set; }

        [XmlIgnore] public EntityContainerEntitySet EntitySet { get; set; }
        [XmlIgnore] public RelationshipEnd AssociationEnd { get; set; }
        [XmlIgnore] public EndPropertyMapping AssociationEndMapping { get; set; }
    }
}
