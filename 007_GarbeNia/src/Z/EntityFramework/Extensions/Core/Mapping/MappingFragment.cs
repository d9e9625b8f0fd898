using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The columns of one store table an entity type maps to.</summary>
    public class MappingFragment
    {
        [XmlAttribute("StoreEntitySet")] public string StoreEntitySetName { get; set; }
        [XmlElement("ScalarProperty")] public List<ScalarPropertyMapping> ScalarProperties { get; set; } = new List<ScalarPropertyMapping>();
        [XmlElement("ComplexProperty")] public List<ComplexPropertyMapping> ComplexProperties { get; set; } = new List<ComplexPropertyMapping>();
        [XmlElement("Condition")] public List<ConditionPropertyMapping> Conditions { get; set; } = new List<ConditionPropertyMapping>();

        [XmlIgnore] public EntityContainerEntitySet StoreEntitySet { get; set; }

        /// <summary>Every column the entity's values are read from, complex and foreign key ones included.</summary>
        [XmlIgnore] public List<ScalarAccessorMapping> ScalarAccessors { get; set; } = new List<ScalarAccessorMapping>();
    }
}
