using System.Collections.Concurrent;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>The destination tables already read from the databases, by cache key.</summary>
    internal static class InformationSchemaManager
    {
        internal static ConcurrentDictionary<string, Table> Current = new ConcurrentDictionary<string, Table>();
    }
}
