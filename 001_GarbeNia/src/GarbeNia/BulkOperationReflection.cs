namespace GarbeNia
{
    /// <summary>
    /// Lets callers holding a column mapping only as object read its destination column details;
    /// each accessor requires a ColumnMapping2 instance.
    /// </summary>
    public static class BulkOperationReflection
    {
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            // A non-ColumnMapping2 argument throws InvalidCastException.
            return ((ColumnMapping2)internalColumnMapping).Column.Alias;
        }

        public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).Column.DbType;
        }

        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).Column.Size;
        }
    }
}
