using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// One "End" of an association: its role, the entity type name and the multiplicity ("1", "0..1", "*").
    /// EntityType and ParentRelationship are linked by the model loader.
    /// </summary>
    public class RelationshipEnd
    {
        [XmlAttribute("Role")]
        public string Role { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("Multiplicity")]
        public string Multiplicity { get; set; }

        [XmlIgnore]
        public SchemaEntityType EntityType { get; set; }

        [XmlIgnore]
        public Relationship ParentRelationship { get; set; }

        [XmlIgnore]
        public EntityContainerAssociationSetEnd AssociationSetEnd { get; set; }
    }
}
