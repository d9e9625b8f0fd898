using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// An "EntityType" or "ComplexType" element: its key, properties and navigation properties from XML;
    /// the base type, entity set, mappings, inheritance flags and lookups are linked by the model loader.
    /// </summary>
    public class SchemaEntityType
    {
        public SchemaEntityType()
        {
            Properties = new List<Property>();
            NavigationProperties = new List<NavigationProperty>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("BaseType")]
        public string BaseTypeName { get; set; }

        [XmlElement("Key")]
        public EntityKeyElement Key { get; set; }

        [XmlElement("Property")]
        public List<Property> Properties { get; set; }

        [XmlElement("NavigationProperty")]
        public List<NavigationProperty> NavigationProperties { get; set; }

        [XmlIgnore]
        public SchemaEntityType BaseType { get; set; }

        [XmlIgnore]
        public EntityContainerEntitySet EntitySet { get; set; }

        [XmlIgnore]
        public EntityTypeMapping EntityTypeMapping { get; set; }

        [XmlIgnore]
        public ModificationFunctionMapping FunctionMapping { get; set; }

        [XmlIgnore]
        public EntityTypeMapping GenericEntitySetMapping { get; set; }

        [XmlIgnore]
        public bool IsTPC { get; set; }

        [XmlIgnore]
        public bool IsTPH { get; set; }

        [XmlIgnore]
        public bool IsTPT { get; set; }

        [XmlIgnore]
        internal Dictionary<string, Property> Index_Properties_Name { get; set; }

        [XmlIgnore]
        internal Dictionary<string, NavigationProperty> Index_NavigationProperties_Name { get; set; }

        /// <summary>
        /// Whether this conceptual type is the one mapped to the CLR type: the names match, as the
        /// object layer of a Database-First model maps types by name.
        /// </summary>
        public bool ClrTypeAvailable(Type type)
        {
            return type.Name == Name;
        }
    }
}
