using System.Data;

namespace GarbeNia
{
    /// <summary>
    /// Internal reflection to access internal classes, methods and properties.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMember.Global")]
    public static class BulkOperationReflection
    {
        /// <summary>
        /// InternalColumnMapping.DestinationColumn.TemporaryName property accessor of an InternalColumnMapping object.
        /// </summary>
        /// <param name="internalColumnMapping">An instance of an InternalColumnMapping object on a BulkOperation object.</param>
        /// <returns>Value of the internal property.</returns>
        public static string Get_InternalColumnMapping_DestinationColumn_TemporaryName(object internalColumnMapping)
        {
            // Throws InvalidCastException when the argument is not an InternalColumnMapping, and
            // NullReferenceException when the argument or its Column is null.
            return ((InternalColumnMapping)internalColumnMapping).Column.InternalTemporaryName;
        }

        /// <summary>
        /// InternalColumnMapping.DestinationColumn.DbType property accessor of an InternalColumnMapping object.
        /// </summary>
        /// <param name="internalColumnMapping">An instance of an InternalColumnMapping object on a BulkOperation object.</param>
        /// <returns>Value of the internal property.</returns>
        public static object Get_InternalColumnMapping_DestinationColumn_DbType(object internalColumnMapping)
        {
            // Returned as object so that callers need no reference to the internal column type;
            // the same cast rules apply.
            return ((InternalColumnMapping)internalColumnMapping).Column.DbType;
        }

        /// <summary>
        /// InternalColumnMapping.DestinationColumn.Size property accessor of an InternalColumnMapping object.
        /// </summary>
        /// <param name="internalColumnMapping">An instance of an InternalColumnMapping object on a BulkOperation object.</param>
        /// <returns>Value of the internal property.</returns>
        public static int Get_InternalColumnMapping_DestinationColumn_Size(object internalColumnMapping)
        {
            // Returns the Size of the internal Column as stored; the argument must be an
            // InternalColumnMapping with a non-null Column.
            return ((InternalColumnMapping)internalColumnMapping).Column.Size;
        }
    }
}
