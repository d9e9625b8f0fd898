namespace GarbeNia
{
    /// <summary>Default keeps the operation's own setting for this column.</summary>
    public enum ColumnMappingCaseSensitiveType
    {
        Default,
        Sensitive,
        SourceInsensitive,
        DestinationInsensitive,
    }
}
