using System;

namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>
    /// One column of a destination table as read from the database schema by a provider's
    /// information-schema reader.
    /// </summary>
    public class Column
    {
        internal string Name;

        /// <summary>The name quoted for the provider, for example [Name] or "Name".</summary>
        internal string EscapedName;

        /// <summary>
        /// A short name (COL_1, COL_2...) that stands for the column in a temporary table, where
        /// the provider limits name length; null when the column keeps its own name.
        /// </summary>
        internal string Alias;

        /// <summary>The provider's type name, for example integer or character varying.</summary>
        internal string DataTypeName;

        /// <summary>The column type as written in a CREATE TABLE of the temporary table.</summary>
        internal string TypeDefinition;

        /// <summary>The provider's type code (SqlDbType, DbType or the provider's own enum).</summary>
        internal object DbType;

        internal string UdtTypeName;
        internal string DefaultValueSql;
        internal Type ClrType;
        internal int Ordinal;
        internal int Size;
        internal int Precision;
        internal int Scale;
        internal bool IsIdentity;
        internal bool IsPrimaryKey;
        internal bool IsNullable;
        internal bool IsNullableTypeDefined;
        internal bool HasEmptyCollation;
        internal bool IsGeographyColumn;
    }
}
