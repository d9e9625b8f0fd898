using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>A stored procedure or function of a store schema.</summary>
    public class Function
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("Schema")] public string Schema { get; set; }
        [XmlAttribute("StoreFunctionName")] public string StoreFunctionName { get; set; }
    }
}
