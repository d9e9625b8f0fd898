using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>A property mapped to a column, or to a stored procedure parameter.</summary>
    public class ScalarPropertyMapping
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("ColumnName")] public string ColumnName { get; set; }
        [XmlAttribute("ParameterName")] public string ParameterName { get; set; }
        [XmlAttribute("Version")] public string Version { get; set; }
    }
}
