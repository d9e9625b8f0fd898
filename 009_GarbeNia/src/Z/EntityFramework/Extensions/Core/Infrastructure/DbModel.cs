using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Infrastructure
{
    /// <summary>
    /// A context's model read from its EDMX or csdl/ssdl/msl: the conceptual and store schemas, the
    /// mapping between them, and the order in which entity and association sets are saved.
    /// </summary>
    public class DbModel
    {
        public Schema ConceptualModel { get; set; }

        public Schema StoreModel { get; set; }

        public SchemaMapping MappingModel { get; set; }

        public ModelContext SaveOrder { get; set; }
    }
}
