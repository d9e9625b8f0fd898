using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

/// <summary>SQL bulk copy column mappings of a context.</summary>
internal static class SqlColumnMappings
{
    /// <summary>
    /// An EF DbContext extension method that gets the EDMX associated with a context.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <returns>
    /// The XDocument that contains the EDMX as XML content.
    /// </returns>
    internal static XDocument GetEdmxDocument(this DbContext context)
    {
        // The EDMX is written to memory first and then parsed, because EdmxWriter only writes to
        // an XmlWriter.
        XDocument xDocument;
        using (var stream = new MemoryStream())
        {
            using (var xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                System.Data.Entity.Infrastructure.EdmxWriter.WriteEdmx(context, xmlWriter);
            }
            // Rewind after writing, or Load would start at the end of the stream and find no root
            // element.
            stream.Position = 0;
            xDocument = XDocument.Load(stream);
        }
        return xDocument;
    }

    /// <summary>Gets the list of <see cref="SqlBulkCopyColumnMapping"/>.</summary>
    /// <param name="context">The context.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <returns>The list of <see cref="SqlBulkCopyColumnMapping"/>.</returns>
    internal static IEnumerable<SqlBulkCopyColumnMapping> GetColumnMappings(this DbContext context, string tableName)
    {
        string contextType = DbContextExtensions.GetContextTypeName(context);
        // The key joins the context type and the table name, so two contexts that map the same
        // table name keep separate mappings.
        string key = "Z.EntityFramework.Extensions.GetSqlBulkColumnMapping;" + contextType + ";" + tableName;
        // The check and the read are two lookups, and two threads may both miss and build the
        // list. The later write simply replaces the earlier one with an equal list.
        if (ColumnMappingCache.ContainsKey(key)) return ColumnMappingCache[key];

        var columnMapping = new List<SqlBulkCopyColumnMapping>();
        // Find returns null when no entity type has this name, and the next statement would then
        // throw a NullReferenceException.
        var entityType =
            context.GetModel().ConceptualModel.EntityTypes.Find(m => m.Name == tableName);


        // Columns that are not stored, and computed columns, are left out so that bulk copy never
        // writes to them.
        entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(m => m.IsStorageMapped && !m.IsComputed).ToList()
            .ForEach(m =>
            {
                if (m.IsNavigation)
                {
                    // A navigation column reads from a source column named with this prefix, so
                    // the data source must expose the foreign key under that name.
                    columnMapping.Add(new SqlBulkCopyColumnMapping(
                        "ZZZ_Association_" + m.ColumnName, m.ColumnName));
                }
                else
                {
                    columnMapping.Add(new SqlBulkCopyColumnMapping(m.AccessorPath, m.ColumnName));
                }
            });
        ColumnMappingCache[key] = columnMapping;
        return columnMapping;
    }

    /// <summary>
    /// Shared by all contexts for the life of the process. Nothing here removes entries, so a
    /// changed model keeps its old mapping.
    /// </summary>
    internal static ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>> ColumnMappingCache = new ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>>();
}
