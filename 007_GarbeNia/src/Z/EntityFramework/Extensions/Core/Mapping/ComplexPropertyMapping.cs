using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>A complex property: the columns of its own properties, nested complex ones included.</summary>
    public class ComplexPropertyMapping
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("TypeName")] public string TypeName { get; set; }
        [XmlElement("ScalarProperty")] public List<ScalarPropertyMapping> ScalarProperties { get; set; } = new List<ScalarPropertyMapping>();
        [XmlElement("ComplexProperty")] public List<ComplexPropertyMapping> ComplexProperties { get; set; } = new List<ComplexPropertyMapping>();

        [XmlIgnore] public SchemaEntityType ComplexEntityType { get; set; }
    }
}
