using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The mapping of an association set to the store table holding its links.</summary>
    public class AssociationSetMapping
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("TypeName")] public string TypeName { get; set; }
        [XmlAttribute("StoreEntitySet")] public string StoreEntitySetName { get; set; }
        [XmlElement("EndProperty")] public List<EndPropertyMapping> EndProperties { get; set; } = new List<EndPropertyMapping>();

        [XmlIgnore] public EntityContainerAssociationSet ConceptualAssociationSet { get; set; }
        [XmlIgnore] public EntityContainerEntitySet StoreEntitySet { get; set; }
    }
}
