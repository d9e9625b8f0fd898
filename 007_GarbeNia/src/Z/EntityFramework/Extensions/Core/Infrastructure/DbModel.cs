using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Infrastructure
{
    /// <summary>The entity data model of a context: conceptual schema, store schema and the mapping between them.</summary>
    public class DbModel
    {
        public Schema ConceptualModel { get; set; }
        public Schema StoreModel { get; set; }
        public SchemaMapping MappingModel { get; set; }
        public DatabaseMapping DatabaseMapping { get; set; } = new DatabaseMapping();
    }
}
