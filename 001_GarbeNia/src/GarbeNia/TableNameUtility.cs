namespace GarbeNia
{
    /// <summary>Table name text helpers.</summary>
    internal static class TableNameUtility
    {
        /// <summary>
        /// The name as written without its identifier quotes ([ ], " and `), so "[dbo].[Order]"
        /// gives "dbo.Order"; with trim, surrounding spaces go too.
        /// </summary>
        public static string FormatTableName(string tableName, bool trim)
        {
            var name = tableName.Replace("[", "").Replace("]", "").Replace("\"", "").Replace("`", "");
            return trim ? name.Trim() : name;
        }
    }
}
