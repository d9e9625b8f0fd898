using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>One stored procedure of a modification function mapping, with its parameters.</summary>
    public class FunctionMapping
    {
        [XmlAttribute("FunctionName")] public string FunctionName { get; set; }
        [XmlElement("ScalarProperty")] public List<ScalarPropertyMapping> ScalarProperties { get; set; } = new List<ScalarPropertyMapping>();
    }
}
