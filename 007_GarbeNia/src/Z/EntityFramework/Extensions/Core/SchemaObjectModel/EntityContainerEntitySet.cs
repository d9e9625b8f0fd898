using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An entity set: the entities of one type, stored in one table of the store schema.</summary>
    public class EntityContainerEntitySet
    {
        [XmlAttribute("Name")] public string Name { get; set; }
        [XmlAttribute("EntityType")] public string EntityTypeName { get; set; }

        /// <summary>The database schema of the table (store sets only).</summary>
        [XmlAttribute("Schema")] public string Schema { get; set; }

        /// <summary>The table name; the set name when the attribute is missing.</summary>
        [XmlAttribute("Table")] public string Table { get; set; }

        [XmlIgnore] public SchemaEntityType EntityType { get; set; }
        [XmlIgnore] public EntitySetMapping EntitySetMapping { get; set; }

        /// <summary>The association set ends the set plays.</summary>
        [XmlIgnore] public List<EntityContainerAssociationSetEnd> AssociationSetEnds { get; set; } = new List<EntityContainerAssociationSetEnd>();

        /// <summary>The associations between the set's type and itself (or a type of its own hierarchy).</summary>
        [XmlIgnore] public List<Relationship> RelationShipEndMembers { get; set; } = new List<Relationship>();

        [XmlIgnore] public bool IsTPH { get; set; }
        [XmlIgnore] public bool IsTPT { get; set; }
        [XmlIgnore] public bool IsTPC { get; set; }

        /// <summary>
        /// The table of a store set as the provider of the context's connection writes it: the
        /// given database and schema (else the set's own schema) before the table, each part
        /// quoted. SQLite has no schemas, so only the table is given there.
        /// </summary>
        public string GetDestinationTableName(System.Data.Entity.DbContext context, string databaseName, string schemaName)
        {
            var connectionType = context.Database.Connection.GetType().FullName;
            var table = string.IsNullOrEmpty(Table) ? Name : Table;
            var schema = schemaName ?? Schema;

            string open = "\"", close = "\"";
            if (connectionType.Contains("SqlClient") || connectionType.Contains("SqlServerCe"))
            {
                open = "[";
                close = "]";
            }
            else if (connectionType.Contains("MySql"))
            {
                open = close = "`";
            }

            if (connectionType.Contains("SQLite"))
            {
                return open + table + close;
            }

            var parts = new List<string>();
            if (!string.IsNullOrEmpty(databaseName))
            {
                parts.Add(open + databaseName + close);
            }

            if (!string.IsNullOrEmpty(schema))
            {
                parts.Add(open + schema + close);
            }

            parts.Add(open + table + close);
            return string.Join(".", parts);
        }
    }
}
