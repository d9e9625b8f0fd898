using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An association set: the links of one association between two entity sets.</summary>
    public class EntityContainerAssociationSet
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("Association")] public string AssociationName { get; set; }
        [XmlElement("End")] public List<EntityContainerAssociationSetEnd> Ends { get; set; } = new List<EntityContainerAssociationSetEnd>();

        [XmlIgnore] public Relationship Association { get; set; }
        [XmlIgnore] public AssociationSetMapping AssociationSetMapping { get; set; }

        /// <summary>The kind of the association, set when the model links its associations.</summary>
        [XmlIgnore] public bool IsManyToMany { get; set; }
        [XmlIgnore] public bool HasLinkTable { get; set; }
        [XmlIgnore] public bool IsOneToMany { get; set; }
        [XmlIgnore] public bool HasOptionalForeignKey { get; set; }
        [XmlIgnore] public bool HasRequiredForeignKey { get; set; }
    }
}
