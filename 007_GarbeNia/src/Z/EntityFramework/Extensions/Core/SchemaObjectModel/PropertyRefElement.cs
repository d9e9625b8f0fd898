using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>A reference to a property by name, in a key or a referential constraint.</summary>
    public class PropertyRefElement
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlIgnore] public Property Property { get; set; }
    }
}
