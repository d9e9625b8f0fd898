namespace GarbeNia
{
    /// <summary>
    /// How a column's default value is resolved when the source gives none.
    /// </summary>
    public enum DefaultValueResolutionType
    {
        None,
        Null,
    }
}
