using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>The foreign key of an association: the principal role's keys and the dependent role's properties.</summary>
    public class ReferentialConstraint
    {
        [XmlElement("Principal")] public ReferentialConstraintRole Principal { get; set; }
        [XmlElement("Dependent")] public ReferentialConstraintRole Dependent { get; set; }
    }
}
