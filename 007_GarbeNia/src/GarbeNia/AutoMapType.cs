/*
 * Three column auto-mapping modes: by name, ordinal or indexer name.
 */
namespace GarbeNia
{
         public enum AutoMapType
        {
            ByName = 0,
            ByOrdinal = 1,
            ByIndexerName = 2
        }
}
