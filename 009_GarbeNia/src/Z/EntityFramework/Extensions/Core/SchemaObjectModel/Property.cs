using System;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// A scalar, enum or complex property of an entity or complex type. Name and the raw attributes come
    /// from XML; the resolved type and the flags are set by the model loader.
    /// </summary>
    public class Property
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>The type as written in the schema, e.g. "Int32", "Edm.String" or "Model.Address".</summary>
        [XmlAttribute("Type")]
        public string TypeName { get; set; }

        [XmlAttribute("Nullable")]
        public string Nullable { get; set; }

        [XmlAttribute("StoreGeneratedPattern")]
        public string StoreGeneratedPattern { get; set; }

        [XmlAttribute("ConcurrencyMode")]
        public string ConcurrencyMode { get; set; }

        [XmlIgnore]
        public Type Type { get; set; }

        [XmlIgnore]
        public bool IsPrimaryKey { get; set; }

        [XmlIgnore]
        public bool IsComputed { get; set; }

        [XmlIgnore]
        public bool IsConcurrency { get; set; }

        [XmlIgnore]
        public bool IsEnum { get; set; }

        [XmlIgnore]
        public bool IsComplex { get; set; }

        [XmlIgnore]
        public SchemaEnumType EnumType { get; set; }

        [XmlIgnore]
        public SchemaEntityType ComplexType { get; set; }

        [XmlIgnore]
        public SchemaEntityType ParentEntity { get; set; }
    }
}
