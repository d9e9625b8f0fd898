using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Lets callers that hold a column mapping only as object read its destination column's
    /// temporary name, database type and size, without referencing ColumnMappingState directly.
    /// </summary>
    public static class BulkOperationReflection
    {
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            // The direct cast throws InvalidCastException unless the argument is a ColumnMappingState.
            var internalColumn = (ColumnMappingState)internalColumnMapping;
            return internalColumn.SchemaColumn.Alias;
        }
        
        public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            var internalColumn = (ColumnMappingState)internalColumnMapping;
            return internalColumn.SchemaColumn.DbType;
        }

        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            var internalColumn = (ColumnMappingState)internalColumnMapping;
            return internalColumn.SchemaColumn.Size;
        }
    }
}
