/*
 * Casts a column mapping passed as object to BulkColumnInfo and returns its schema column's name,
 * database type or size.
 */
namespace GarbeNia
{

public static class BulkOperationReflection
{
    /// <summary>
    /// Any argument that isn't a BulkColumnInfo throws InvalidCastException, and null throws
    /// NullReferenceException.
    /// </summary>
    public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
    {
        return ((BulkColumnInfo) internalColumnMapping).SchemaColumn.Name;
    }

    public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
    {
        return ((BulkColumnInfo) internalColumnMapping).SchemaColumn.DbType;
    }

    public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
    {
        return ((BulkColumnInfo) internalColumnMapping).SchemaColumn.Size;
    }
}

}
