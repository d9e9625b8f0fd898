using System;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// One column of a mapping fragment, resolved: the member path on the entity ("Id", "Address.City",
    /// or "Set.Key" for an association end), its column, its CLR type and the flags the bulk operation
    /// reads. Built by the model loader, never read from XML.
    /// </summary>
    public class ScalarAccessorMapping
    {
        public string AccessorPath { get; set; }

        public string ColumnName { get; set; }

        public Type Type { get; set; }

        public bool IsStorageMapped { get; set; }

        public bool IsComputed { get; set; }

        public bool IsIdentity { get; set; }

        public bool IsPartOfConcurrency { get; set; }

        public bool IsExternalKey { get; set; }

        /// <summary>The value of a condition column (TPH discriminator), or null.</summary>
        public string ConstantValue { get; set; }
    }
}
