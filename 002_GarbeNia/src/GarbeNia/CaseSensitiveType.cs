namespace GarbeNia
{
    public enum CaseSensitiveType
    {
        Sensitive,
        Insensitive,
        SourceInsensitive,
        DestinationInsensitive,
    }
}
