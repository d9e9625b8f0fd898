using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An entity type or a complex type of a schema.</summary>
    public class SchemaEntityType
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("BaseType")] public string BaseTypeName { get; set; }
        [XmlElement("Key")] public SchemaEntityKey Key { get; set; }
        [XmlElement("Property")] public List<Property> Properties { get; set; } = new List<Property>();
        [XmlElement("NavigationProperty")] public List<NavigationProperty> NavigationProperties { get; set; } = new List<NavigationProperty>();

        [XmlIgnore] public SchemaEntityType BaseType { get; set; }
        [XmlIgnore] public EntityContainerEntitySet EntitySet { get; set; }
        [XmlIgnore] public EntityTypeMapping EntityTypeMapping { get; set; }
        /// <summary>The IsTypeOf mapping of the type, which also covers its derived types.</summary>
        [XmlIgnore] public EntityTypeMapping GenericEntitySetMapping { get; set; }
        [XmlIgnore] public ModificationFunctionMapping FunctionMapping { get; set; }
        [XmlIgnore] public Dictionary<string, Property> PropertiesByName { get; set; }
        [XmlIgnore] public Dictionary<string, NavigationProperty> NavigationPropertiesByName { get; set; }

        /// <summary>The inheritance the type takes part in: table per hierarchy, per type or per concrete type.</summary>
        [XmlIgnore] public bool IsTPH { get; set; }
        [XmlIgnore] public bool IsTPT { get; set; }
        [XmlIgnore] public bool IsTPC { get; set; }

        /// <summary>
        /// Indexes the properties and the navigation properties by name. With a label, a name
        /// standing twice is reported under that label instead of failing on the first duplicate.
        /// </summary>
        public void BuildIndex(string label = null)
        {
            if (label == null)
            {
                PropertiesByName = Properties.ToDictionary(x => x.Name);
                NavigationPropertiesByName = NavigationProperties.ToDictionary(x => x.Name);
            }
            else
            {
                PropertiesByName = CollectionExtensions.ToDictionaryUnique(Properties, x => x.Name, label);
                NavigationPropertiesByName = CollectionExtensions.ToDictionaryUnique(NavigationProperties, x => x.Name, label + "_Navigation");
            }
        }
    }
}
