namespace GarbeNia
{
    /// <summary>
    /// A column mapping for the entity type TEntity, as BulkOperation&lt;TEntity&gt;.ColumnMappings holds them.
    /// </summary>
    public class ColumnMapping<TEntity> : ColumnMapping
    {
        public ColumnMapping()
        {
        }

        public ColumnMapping(string columnName) : base(columnName)
        {
        }
    }
}
