/*
 * Reads the destination column of a column mapping passed in as an untyped object, casting it to
 * ColumnMapping2 on every call.
 */
namespace GarbeNia
{
    public static class BulkOperationReflection
    {
        /// <summary>
        /// This returns the escaped name. An argument of another type throws InvalidCastException,
        /// and null throws NullReferenceException.
        /// </summary>
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).DestinationColumn.EscapedName;
        }

        public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).DestinationColumn.DbType;
        }

        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).DestinationColumn.Size;
        }
    }
}
