using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>One insert, update or delete function of a modification function mapping: the function's
    /// name and the parameters its scalar properties feed.</summary>
    public class FunctionMapping
    {
        public FunctionMapping()
        {
            ScalarProperties = new List<ScalarPropertyMapping>();
        }

        [XmlAttribute("FunctionName")]
        public string FunctionName { get; set; }

        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties { get; set; }
    }
}
