namespace GarbeNia
{
    public enum ColumnMappingCaseSensitiveType
    {
        Default,
        Sensitive,
        SourceInsensitive,
        DestinationInsensitive,
    }
}
