/*
 * String comparison modes; the last two treat only one side as insensitive.
 */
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
