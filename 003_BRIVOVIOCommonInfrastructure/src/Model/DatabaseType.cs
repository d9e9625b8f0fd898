namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// The SQL dialects GetWhereSql writes.
    /// </summary>
    public enum DatabaseType
    {
        Oracle,
        MySql,
        SqlServer,
    }
}
