using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>The entity and association sets of a schema.</summary>
    public class EntityContainer
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlElement("EntitySet")] public List<EntityContainerEntitySet> EntitySets { get; set; } = new List<EntityContainerEntitySet>();
        [XmlElement("AssociationSet")] public List<EntityContainerAssociationSet> AssociationSets { get; set; } = new List<EntityContainerAssociationSet>();

        [XmlIgnore] public Dictionary<string, EntityContainerEntitySet> EntitySetsDictionary { get; set; }
        [XmlIgnore] public Dictionary<string, EntityContainerAssociationSet> AssociationSetsDictionary { get; set; }
        [XmlIgnore] public Dictionary<string, EntityContainerAssociationSet> AssociationSetsAssociationDictionary { get; set; }
    }
}
