/*
 * Reads a column mapping's staging name and its destination column's database type and size from a
 * value passed as a plain object, by casting it to ColumnMapping2.
 */
using System;
using System.Transactions;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.SqlTypes;
namespace GarbeNia
{
    public static class BulkOperationReflection
    {
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            // Each accessor casts the same way: any other type throws InvalidCastException, and
            // null ends in NullReferenceException.
            return ((ColumnMapping2)internalColumnMapping).StagingName;
        }
        public static Object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).DestinationColumn.DbType;
        }
        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            return ((ColumnMapping2)internalColumnMapping).DestinationColumn.Size;
        }
    }

}
