using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>A scalar, complex or enum property of an entity type.</summary>
    public class Property
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("Type")] public string TypeName { get; set; }
        [XmlAttribute("Nullable")] public string Nullable { get; set; }
        [XmlAttribute("MaxLength")] public string MaxLength { get; set; }
        [XmlAttribute("ConcurrencyMode")] public string ConcurrencyMode { get; set; }
        [XmlAttribute("StoreGeneratedPattern")] public string StoreGeneratedPattern { get; set; }

        [XmlIgnore] public Type Type { get; set; }
        [XmlIgnore] public SchemaEntityType ParentEntity { get; set; }
        [XmlIgnore] public SchemaEntityType ComplexType { get; set; }
        [XmlIgnore] public SchemaEnumType EnumType { get; set; }
        [XmlIgnore] public bool IsComplex { get; set; }
        [XmlIgnore] public bool IsEnum { get; set; }
        [XmlIgnore] public bool IsPrimaryKey { get; set; }
        [XmlIgnore] public bool IsConcurrency { get; set; }
        [XmlIgnore] public bool IsIdentity { get; set; }
        [XmlIgnore] public bool IsComputed { get; set; }
    }
}
