/*
 * Models an entity container's schema for XmlSerializer: entity sets, entity keys, functions,
 * navigation properties, delete actions and referential constraints. Properties marked
 * XmlAttribute or XmlElement are read from the XML, while XmlIgnore properties are not read and
 * stay at their defaults until code assigns them. EntityContainerEntitySet also builds a qualified
 * destination table name from its Schema and Table attributes. The quoting style is chosen from
 * the runtime type name of the context's connection, or from the custom provider when one is set.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;



// ReSharper disable once CheckNamespace
namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    public class EntityContainerEntitySet 
    {
        public EntityContainerEntitySet()
        {
            // AssociationSetEnds starts as an empty list so callers can add to it right away;
            // XmlSerializer never replaces it because it is XmlIgnore. Relationships has no such
            // initialization and stays null until assigned.
            AssociationSetEnds = new List<EntityContainerAssociationSetEnd>();
        }

        /// <summary>
        ///     This method return the final destination table with the database and the schema
        /// </summary>
        public string GetDestinationTableName(DbContext context, string databaseName = null, string schemaName = null)
        {
            // A configured custom provider takes priority and the connection is never inspected.
            // Only the three Oracle provider types get a name; every other provider throws.
            if (EntityFrameworkManager.CustomProvider != null)
            {
                if (EntityFrameworkManager.CustomProvider.Provider != GarbeNia.ProviderType.Oracle &&
                    EntityFrameworkManager.CustomProvider.Provider != GarbeNia.ProviderType.OracleManaged &&
                    EntityFrameworkManager.CustomProvider.Provider != GarbeNia.ProviderType.OracleDevArt)
                {
                    throw new Exception(ErrorMessages.DestinationTableNotFoundMessage);
                }

                // Do not make a difference for oracle overall it's is one time the schema name and one time database name + schema name
                var destinationTable = "";
                // Explicit arguments win over the Schema property. For example, schemaName "HR",
                // databaseName null and Table "EMP" give "HR.EMP". A databaseName passed without a
                // schemaName is ignored.
                if ((schemaName != null))
                {
                    if ((databaseName != null))
                    {
                        destinationTable = databaseName + "." + schemaName + "." + Table;
                    }
                    else
                    {
                        destinationTable = schemaName + "." + Table;
                    }
                }
                else
                {
                    // Without a schemaName, a Schema of "dbo" or "[dbo]" is dropped, so Schema
                    // "dbo" with Table "Orders" gives "Orders".
                    destinationTable = (!string.IsNullOrEmpty(Schema) && Schema != "dbo" && Schema != "[dbo]" ? Schema + "." : "") + Table;
                }
                return destinationTable;
            }


            // Providers are recognised by the connection's type name rather than by type checks,
            // so wrapped connections have to be detected by their wrapper names and unwrapped.
            var connectionTypeName = context.Database.Connection.GetType().Name;
            var connectionFullName = context.Database.Connection.GetType().FullName;
            object innerConnection = null;

            // A ProfiledDbConnection is unwrapped once here. Its inner connection is matched below
            // as System.Data.SqlClient.SqlConnection or by the full name of
            // Microsoft.Data.SqlClient.SqlConnection.
            if (connectionTypeName == "ProfiledDbConnection")
            {
                innerConnection = context.Database.Connection.UnwrapConnection();
            }



            // SQL Server covers four cases: a direct SqlConnection, a Glimpse wrapper around one,
            // a HibernatingRhinos profiler wrapper around one, or a profiled connection whose
            // inner connection is SQL Server.
            if (connectionTypeName == "SqlConnection" ||
                (connectionTypeName == "GlimpseDbConnection" && context.Database.Connection.UnwrapConnection() is System.Data.SqlClient.SqlConnection) ||
                (connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && context.Database.Connection.UnwrapConnection() is System.Data.SqlClient.SqlConnection) ||
                (innerConnection != null && (innerConnection is System.Data.SqlClient.SqlConnection || innerConnection.GetType().FullName.Equals("Microsoft.Data.SqlClient.SqlConnection", StringComparison.OrdinalIgnoreCase))))
            {
                // SQL server
                var destinationTable = "";
                // Only Table is bracketed; a caller-supplied schema or database is inserted as
                // given. For example, databaseName "Db", schemaName "sales" and Table "Order" give
                // "Db.sales.[Order]".
                if ((schemaName != null))
                {
                    if ((databaseName != null))
                    {
                        destinationTable = databaseName + "." + schemaName + ".[" + Table + "]";
                    }
                    else
                    {
                        destinationTable = schemaName + ".[" + Table + "]";
                    }
                }
                else
                {
                    // Here Schema is bracketed and "dbo" is kept. Schema "dbo" with Table "Order"
                    // gives "[dbo].[Order]", and an empty Schema gives "[Order]".
                    destinationTable = (!string.IsNullOrEmpty(Schema) ? "[" + Schema + "]." : "") + "[" + Table + "]";
                }
                return destinationTable;
            }



            // SQL Server CE, MySQL, the "DevArt" type name and SQLite all return the bare Table,
            // ignoring both arguments and the Schema property.
            if (connectionTypeName == "SqlCeConnection")
            {
                // SQL server CE
                return Table;
            }



            if (connectionTypeName == "MySqlConnection" || connectionTypeName == "DevArt")
            {
                return Table;
            }



            if (connectionTypeName == "SQLiteConnection")
            {
                // SQLite
                return Table;
            }



            // For Npgsql the table is always double-quoted. Schema is quoted only when it comes
            // from the property, so Schema "public" with Table "Users" gives "public"."Users" in
            // quotes, while schemaName public stays unquoted.
            if (connectionTypeName == "NpgsqlConnection")
            {
                // Postgre SQL
                var destinationTable = "";
                if ((schemaName != null))
                {
                    if ((databaseName != null))
                    {
                        destinationTable = databaseName + "." + schemaName + ".\"" + Table + "\"";
                    }
                    else
                    {
                        destinationTable = schemaName + ".\"" + Table + "\"";
                    }
                }
                else
                {
                    destinationTable = (!string.IsNullOrEmpty(Schema) ? "\"" + Schema + "\"." : "") + "\"" + Table + "\"";
                }
                return destinationTable;
            }



            // This branch matches the Npgsql one, except that a Schema of "dbo" is dropped. Schema
            // "dbo" with Table "Users" gives only the quoted "Users".
            if (connectionTypeName == "PgSqlConnection")
            {
                // PostgreSQL
                var destinationTable = "";
                if ((schemaName != null))
                {
                    if ((databaseName != null))
                    {
                        destinationTable = databaseName + "." + schemaName + ".\"" + Table + "\"";
                    }
                    else
                    {
                        destinationTable = schemaName + ".\"" + Table + "\"";
                    }
                }
                else
                {
                    destinationTable = (!string.IsNullOrEmpty(Schema) && Schema != "dbo" ? "\"" + Schema + "\"." : "") + "\"" + Table + "\"";
                }
                return destinationTable;
            }



            // Oracle is matched either directly or through the profiler wrapper whose inner
            // connection type is named OracleConnection. The names are built unquoted, with the
            // same rules as the custom-provider branch.
            if ((connectionTypeName == "OracleConnection")
                || (context.Database.Connection.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture)
                    && context.Database.Connection.UnwrapConnection().GetType().Name == "OracleConnection"))
            {
                // Oracle EF + Code First or
                // Oracle + EF Code First + Glimpse

                var destinationTable = "";
                if ((schemaName != null))
                {
                    if ((databaseName != null))
                    {
                        destinationTable = databaseName + "." + schemaName + "." + Table;
                    }
                    else
                    {
                        destinationTable = schemaName + "." + Table;
                    }
                }
                else
                {
                    destinationTable = (!string.IsNullOrEmpty(Schema) && Schema != "dbo" && Schema != "[dbo]" ? Schema + "." : "") + Table;
                }
                return destinationTable;
            }


            // Effort always prefixes a schema and ignores databaseName. For example, Schema "app"
            // with Table "Users" gives "app.Users".
            if (connectionTypeName == "EffortConnection")
            {
                // Effort
                if ((schemaName != null))
                {
                    return schemaName + "." + Table;
                }
                else
                {
                    return Schema + "." + Table;
                }
            }



            // Any connection type not matched above throws the same exception as a non-Oracle
            // custom provider.
            throw new Exception(ErrorMessages.DestinationTableNotFoundMessage);
        }



        #region Property
        [XmlIgnore]
        internal List<Relationship> Relationships { get; set; }

        /// <summary>
        /// These inheritance flags are not read from the XML and default to false.
        /// </summary>
        [XmlIgnore]
        public bool IsTPC { get; set; }

        [XmlIgnore]
        public bool IsTPH { get; set; }

        [XmlIgnore]
        public bool IsTPT { get; set; }

        [XmlIgnore]
        public EntitySetMapping EntitySetMapping { get; set; }

        [XmlIgnore]
        public SchemaEntityType EntityType { get; set; }

        [XmlIgnore]
        public List<EntityContainerAssociationSetEnd> AssociationSetEnds { get; set; }

        /// <summary>
        ///     Name
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        ///     Entity Type Name
        /// </summary>
        [XmlAttribute("EntityType")]
        public string EntityTypeName { get; set; }

        /// <summary>
        /// Schema and Table come from the XML attributes. GetDestinationTableName uses Schema only
        /// when no schemaName argument is passed, and uses Table in every branch.
        /// </summary>
        [XmlAttribute("Schema")]
        public string Schema { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("Table")]
        public string Table { get; set; }
        #endregion
    }

    /// <summary>
    /// Lists the key properties as PropertyRef child elements. Each entry carries only a Name until
    /// its Property is resolved.
    /// </summary>
    public class EntityKeyElement 
    {
        [XmlElement("PropertyRef")]
        public List<PropertyRefElement> PropertyRefs { get; set; }
    }

    /// <summary>
    /// Pairs the function's Name attribute with its StoreFunctionName attribute.
    /// </summary>
    public class Function 
    {
        #region Property
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("StoreFunctionName")]
        public string StoreFunctionName { get; set; }
        #endregion
    }

    /// <summary>
    /// The role and relationship strings come from the XML. The XmlIgnore members hold the matching
    /// resolved objects and are empty until code assigns them.
    /// </summary>
    public class NavigationProperty 
    {
        #region Property
        [XmlIgnore]
        public SchemaEntityType ParentEntity { get; set; }

        [XmlIgnore]
        public Relationship Association { get; set; }

        [XmlIgnore]
        public RelationshipEnd FromRoleEnd { get; set; }

        [XmlIgnore]
        public RelationshipEnd ToRoleEnd { get; set; }

        [XmlIgnore]
        public bool IsForeignKey { get; set; }

        [XmlAttribute("FromRole")]
        public string FromRole { get; set; }

         [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Relationship")]
        public string Relationship { get; set; }

        [XmlAttribute("ToRole")]
        public string ToRole { get; set; }
        #endregion
    }

    /// <summary>
    /// Holds the Action attribute of an operation element.
    /// </summary>
    public class OnOperation 
    {
        #region Property
        [XmlAttribute("Action")]
        public string Action { get; set; }
        #endregion
    }

    public class PropertyRefElement 
    {
        #region Property
        /// <summary>
        /// This is the resolved counterpart of Name; it is not read from the XML.
        /// </summary>
        [XmlIgnore]
        public Property Property { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }
        #endregion
    }

    /// <summary>
    /// Principal and Dependent each come from a child element. Each names a role and lists the
    /// property refs on its side of the constraint.
    /// </summary>
    public class ReferentialConstraint
    {
        #region Property
        [XmlElement("Principal")]
        public ReferencialConstraintRoleElement Principal { get; set; }

        [XmlElement("Dependent")]
        public ReferencialConstraintRoleElement Dependent { get; set; }
        #endregion
    }

    public class ReferencialConstraintRoleElement 
    {
        #region Property
        /// <summary>
        /// This is the resolved type for Role; it is not read from the XML and stays null until
        /// assigned.
        /// </summary>
        [XmlIgnore]
        public SchemaEntityType EntityType { get; set; }

        [XmlAttribute("Role")]
        public string Role { get; set; }

        [XmlElement("PropertyRef")]
        public List<PropertyRefElement> PropertyRefs { get; set; }
        #endregion
    }
}
