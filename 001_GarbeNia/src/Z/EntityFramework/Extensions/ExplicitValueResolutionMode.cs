namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Whether a value the entity holds for a database-generated column is kept and sent on insert,
    /// on update, or on both. None leaves generated columns to the database.
    /// </summary>
    public enum ExplicitValueResolutionMode
    {
        None,
        AlwaysKeepValueOnInsert,
        AlwaysKeepValueOnUpdate,
        AlwaysKeepValueOnInsertOrUpdate,
    }
}
