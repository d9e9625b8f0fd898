using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>The key of an entity type: the names of its key properties.</summary>
    public class SchemaEntityKey
    {
        [XmlElement("PropertyRef")] public List<PropertyRefElement> PropertyRefs { get; set; } = new List<PropertyRefElement>();
    }
}
