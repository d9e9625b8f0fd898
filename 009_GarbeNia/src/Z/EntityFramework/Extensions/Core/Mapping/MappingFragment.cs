using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// A "MappingFragment" element: the store entity set a type maps to and its scalar, complex and
    /// condition properties. ScalarAccessors and StoreEntitySet are built by the model loader.
    /// </summary>
    public class MappingFragment
    {
        public MappingFragment()
        {
            ScalarProperties = new List<ScalarPropertyMapping>();
            ComplexProperties = new List<ComplexPropertyMapping>();
            Conditions = new List<ConditionPropertyMapping>();
            ScalarAccessors = new List<ScalarAccessorMapping>();
        }

        [XmlAttribute("StoreEntitySet")]
        public string StoreEntitySetName { get; set; }

        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties { get; set; }

        [XmlElement("ComplexProperty")]
        public List<ComplexPropertyMapping> ComplexProperties { get; set; }

        [XmlElement("Condition")]
        public List<ConditionPropertyMapping> Conditions { get; set; }

        [XmlIgnore]
        public List<ScalarAccessorMapping> ScalarAccessors { get; set; }

        [XmlIgnore]
        public EntityContainerEntitySet StoreEntitySet { get; set; }
    }
}
