using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// A "ScalarProperty" element: a conceptual property name with its store column (in a mapping
    /// fragment) or its parameter (in a function mapping).
    /// </summary>
    public class ScalarPropertyMapping
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("ColumnName")]
        public string ColumnName { get; set; }

        [XmlAttribute("ParameterName")]
        public string ParameterName { get; set; }
    }
}
