namespace GarbeNia
{
    /// <summary>
    /// Lets callers holding a column mapping only as object read its destination column details;
    /// each accessor requires a ColumnDescriptor instance.
    /// </summary>
    public static class BulkOperationReflection
    {
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            // A non-ColumnDescriptor argument throws InvalidCastException.
            return ((ColumnDescriptor)internalColumnMapping).destinationColumn.TemporaryName;
        }

        public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            return ((ColumnDescriptor)internalColumnMapping).destinationColumn.DbType;
        }

        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            return ((ColumnDescriptor)internalColumnMapping).destinationColumn.Size;
        }
    }
}
