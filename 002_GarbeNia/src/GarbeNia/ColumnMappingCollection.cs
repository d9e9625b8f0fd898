namespace GarbeNia
{
    /// <summary>The column mappings given to a BulkOperation.</summary>
    public class ColumnMappingCollection : List<ColumnMapping>
    {
        /// <summary>Maps the source member or column of that name to the destination column of the same name.</summary>
        public ColumnMapping Add(string name, bool isPrimaryKey)
        {
            var mapping = new ColumnMapping(name) { IsPrimaryKey = isPrimaryKey };
            Add(mapping);
            return mapping;
        }
    }
}
