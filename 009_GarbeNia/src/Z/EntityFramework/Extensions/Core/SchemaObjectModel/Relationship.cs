using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// An "Association" element: its two ends and, when it has one, its referential constraint. The
    /// association set that uses it is linked by the model loader.
    /// </summary>
    public class Relationship
    {
        public Relationship()
        {
            Ends = new List<RelationshipEnd>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlElement("End")]
        public List<RelationshipEnd> Ends { get; set; }

        [XmlElement("ReferentialConstraint")]
        public ReferentialConstraint ReferentialConstraint { get; set; }

        [XmlIgnore]
        public EntityContainerAssociationSet AssociationSet { get; set; }
    }
}
