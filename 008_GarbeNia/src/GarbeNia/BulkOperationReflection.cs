/*
 * Three static accessors each take a column mapping typed as object, cast it to ColumnMapping2 and
 * return one property of its DestinationColumn.
 */
namespace GarbeNia
{

    public static class BulkOperationReflection
    {
        #region Custom EF4


        #region public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            // The cast throws InvalidCastException for any other type, and a null argument casts
            // to null and then throws on the member access.
            var item = (ColumnMapping2)internalColumnMapping;

            return item.DestinationColumn.TemporaryName;
        }
        #endregion
        #region public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            var item = (ColumnMapping2)internalColumnMapping;

            // The return type is object, so a value-type DbType would come back boxed.
            return item.DestinationColumn.DbType;
        }
        #endregion
        #region public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            // Same cast rules as above.
            var item = (ColumnMapping2)internalColumnMapping;

            return item.DestinationColumn.Size;
        }
        #endregion


        #endregion
    }
}
