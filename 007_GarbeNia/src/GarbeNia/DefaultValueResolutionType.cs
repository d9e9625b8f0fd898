namespace GarbeNia
{
    /// <summary>
    /// How a database default value is used for a column. Default (zero) on a column mapping
    /// inherits the operation's setting; Null sends the database default instead of a null value.
    /// </summary>
    public enum DefaultValueResolutionType
    {
        Default,
        None,
        Null
    }
}
