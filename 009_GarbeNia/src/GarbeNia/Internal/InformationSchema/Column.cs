using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>
    /// Schema description of one database column; fields are public or internal and set directly,
    /// with no validation, so callers must keep them consistent.
    /// </summary>
    public class Column
    {
        internal bool isComputed;

        internal string tableSchema;

        /// <summary>
        /// Database type (enum value).
        /// </summary>
        public object DbType;

        /// <summary>
        /// Name of the column escaped.
        /// </summary>
        public string EscapedName;

        /// <summary>
        /// Identify if this column is the identification.
        /// </summary>
        public bool IsIdentity;

        /// <summary>
        /// Identity if this column is the primary key.
        /// </summary>
        public bool IsPrimaryKey;

        /// <summary>
        /// Name of the column.
        /// </summary>
        public string Name;

        /// <summary>
        /// The order of the column.
        /// </summary>
        public int Ordinal;

        /// <summary>
        /// The size of the column.
        /// </summary>
        public int Size;

        /// <summary>
        /// Type of the object (.net type name).
        /// </summary>
        public string UdtTypeName;

        /// <summary>
        /// Database type name.
        /// </summary>
        public string DataTypeName;

        /// <summary>
        /// Held alongside clrType; nothing here keeps the two in step, so whoever sets one must set
        /// the other.
        /// </summary>
        internal string clrTypeName;

        /// <summary>
        /// Precision.
        /// </summary>
        public int Precision;

        /// <summary>
        /// Scale.
        /// </summary>
        public int Scale;

        /// <summary>
        /// Type of the object.
        /// </summary>
        internal Type clrType;

        /// <summary>
        /// Get the default value SQL.
        /// </summary>
        public string DefaultValueSql;

        /// <summary>
        /// Identity if this column updatable.
        /// </summary>
        internal bool isUpdatable = true;

        /// <summary>
        /// Identity if this column is nullable.
        /// </summary>
        internal bool isNullable = true;

        /// <summary>
        /// False when the server hid the default value definition from the current user (the
        /// schema query then answers DRALAVEL_ERROR_DEFAULT_DRALAVEL).
        /// </summary>
        internal bool RightToViewDefinition => DefaultValueSql != "DRALAVEL_ERROR_DEFAULT_DRALAVEL";

        /// <summary>True when the schema query told whether the column has a default value.</summary>
        internal bool HasResultForDefaultValueOption => DefaultValueSql != null;
    }
}
