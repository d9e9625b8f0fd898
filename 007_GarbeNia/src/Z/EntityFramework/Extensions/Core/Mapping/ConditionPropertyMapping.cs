using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>A condition of a mapping fragment: the column value that tells the entity type (TPH).</summary>
    public class ConditionPropertyMapping
    {
        [XmlAttribute("ColumnName")] public string ColumnName { get; set; }
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("Value")] public string Value { get; set; }
        [XmlAttribute("IsNull")] public string IsNull { get; set; }
    }
}
