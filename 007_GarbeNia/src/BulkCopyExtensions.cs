/*
 * Builds data for bulk copy from an Entity Framework model. It serializes a context's EDMX into an
 * XDocument, and it derives per-table SqlBulkCopy column mappings that are cached by connection
 * key and table name.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using Z.EntityFramework.Extensions.Core.Mapping;

internal static class BulkCopyExtensions
{
    /// <summary>
    ///     Writes the EDMX of this context into a new XDocument.
    /// </summary>
    /// <returns>A new instance of XDocument.</returns>
    internal static XDocument ToEdmxDocument(this DbContext context)
    {
        using (var ms = new MemoryStream())
        {
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings
            {
                Indent = true
            }))
            {
                // The writer is disposed before the stream is rewound so that its buffered output
                // is flushed into ms. Loading any earlier could read an incomplete document.
                EdmxWriter.WriteEdmx(context, writer);
            }
            // Writing left the position at the end, so without this rewind Load would read
            // nothing.
            ms.Position = 0;
            return XDocument.Load(ms);
        }
    }

    /// <summary>
    /// This cache is shared by all contexts and threads, and nothing here removes entries, so a
    /// mapping list is computed once per key and then reused.
    /// </summary>
    internal static ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>> MappingCache =
        new ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>>();

    internal static IEnumerable<SqlBulkCopyColumnMapping> GetColumnMappings(this DbContext context, string tableName)
    {
        // The connection key is part of the cache key, so the same table name under different
        // connections gets separate entries.
        var cacheKey = "Z.EntityFramework.Extensions.GetSqlBulkColumnMapping;" + DbContextExtensions.GetConnectionKey(context) + ";" + tableName;
        if (MappingCache.ContainsKey(cacheKey))
            return MappingCache[cacheKey];

        var entitySchemaType = context.GetModel().ConceptualModel.EntityTypes.Find(e => e.Name == tableName);
        var result = new List<SqlBulkCopyColumnMapping>();

        // Only accessors that are storage-mapped and not computed get a mapping; computed columns
        // are left out of the bulk copy.
        entitySchemaType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(e => e.IsStorageMapped && !e.IsComputed).ToList().ForEach(e =>
        {
            if (e.IsExternalKey)
            {
                // A foreign-key column reads from a source field named with a prefix, so column
                // CustomerId maps from "ZZZ_Association_CustomerId". The data source must expose
                // that name.
                result.Add(new SqlBulkCopyColumnMapping("ZZZ_Association_" + e.ColumnName, e.ColumnName));
            }
            else
            {
                result.Add(new SqlBulkCopyColumnMapping(e.AccessorPath, e.ColumnName));
            }
        });

        MappingCache[cacheKey] = result;
        return result;
    }
}
