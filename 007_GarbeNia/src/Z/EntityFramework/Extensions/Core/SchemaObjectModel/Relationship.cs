using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An association between two entity types, with its referential constraint.</summary>
    public class Relationship
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlElement("End")] public List<RelationshipEnd> Ends { get; set; } = new List<RelationshipEnd>();
        [XmlElement("ReferentialConstraint")] public ReferentialConstraint ReferentialConstraint { get; set; }

        [XmlIgnore] public EntityContainerAssociationSet AssociationSet { get; set; }
    }
}
