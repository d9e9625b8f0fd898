/*
 * Three automatic mapping rules: by name, by ordinal or by indexer name.
 */
namespace GarbeNia
{
    public enum AutoMapType
    {
        ByName,
        ByOrdinal,
        ByIndexerName,
    }
}
