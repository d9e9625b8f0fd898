using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>The stored procedures that insert, update and delete an entity type.</summary>
    public class ModificationFunctionMapping
    {
        [XmlElement("InsertFunction")] public FunctionMapping InsertFunction { get; set; }
        [XmlElement("UpdateFunction")] public FunctionMapping UpdateFunction { get; set; }
        [XmlElement("DeleteFunction")] public FunctionMapping DeleteFunction { get; set; }

        /// <summary>The store functions the mappings name, bound after the store schema is read.</summary>
        [XmlIgnore] public Function Insert { get; set; }
        [XmlIgnore] public Function Update { get; set; }
        [XmlIgnore] public Function Delete { get; set; }
    }
}
