using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Plus
{
    /// <summary>A table of a query's SQL, with the filter that rewrites its reads.</summary>
    public class QueryHookCommandTableBuilder
    {
        public string SchemaName { get; set; }

        public string TableName { get; set; }

        public SchemaEntityType SchemaEntityType { get; set; }

        public WhereBulkContainsBuilder WhereBulkContainsBuilder { get; set; }
    }
}
