namespace GarbeNia
{
    /// <summary>
    /// How names are compared. Default compares both source and destination names without case.
    /// </summary>
    public enum CaseSensitiveType
    {
        Default,
        Sensitive,
        SourceInsensitive,
        DestinationInsensitive,
    }
}
