using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// The stored procedures mapped to an entity type's insert, update and delete. The three function
    /// elements come from XML; Insert, Update and Delete are the store functions they name, linked by the
    /// model loader.
    /// </summary>
    public class ModificationFunctionMapping
    {
        [XmlElement("InsertFunction")]
        public FunctionMapping InsertFunction { get; set; }

        [XmlElement("UpdateFunction")]
        public FunctionMapping UpdateFunction { get; set; }

        [XmlElement("DeleteFunction")]
        public FunctionMapping DeleteFunction { get; set; }

        [XmlIgnore]
        public Function Insert { get; set; }

        [XmlIgnore]
        public Function Update { get; set; }

        [XmlIgnore]
        public Function Delete { get; set; }
    }
}
