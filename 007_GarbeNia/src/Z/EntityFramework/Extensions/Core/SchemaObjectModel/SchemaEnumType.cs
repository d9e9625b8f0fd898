using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An enum type of a conceptual schema.</summary>
    public class SchemaEnumType
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("UnderlyingType")] public string UnderlyingTypeName { get; set; }

        [XmlIgnore] public Type Type { get; set; }
    }
}
