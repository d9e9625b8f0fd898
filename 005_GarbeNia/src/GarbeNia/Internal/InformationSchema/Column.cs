using System;
using System.Linq.Expressions;

namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>A column information schema.</summary>
    public class Column
    {
        internal bool IsNullable;

        internal string ClientName;

        /// <summary>Get or sets the column's DB type.</summary>
        /// <value>The type of the database.</value>
        public object DbType;

        /// <summary>Gets or sets the column's escaped name.</summary>
        /// <value>The name of the escaped.</value>
        public string EscapedName;

        /// <summary>Gets or sets a value indicating whether this instance is identity.</summary>
        /// <value><c>true</c> if this instance is identity; otherwise, <c>false</c>.</value>
        public bool IsIdentity;

        /// <summary>Gets or sets a value indicating whether this instance is primary key.</summary>
        /// <value><c>true</c> if this instance is primary key; otherwise, <c>false</c>.</value>
        public bool IsPrimaryKey;

        /// <summary>Gets or sets the column's name.</summary>
        /// <value>The column's name.</value>
        public string Name;

        /// <summary>Gets or sets the column's ordinal.</summary>
        /// <value>The column's ordinal.</value>
        public int Ordinal;

        /// <summary>Gets or sets the column's size.</summary>
        /// <value>The column's size.</value>
        public int Size;

        /// <summary>Get or sets the column's UDT name.</summary>
        /// <value>Name of the udt type.</value>
        public string UdtTypeName;

        /// <summary>Gets or sets the column's data type name.</summary>
        /// <value>The SQL column type declaration.</value>
        public string DataTypeName;

        internal string Collation;

        /// <summary>Gets or sets the column's precision.</summary>
        /// <value>The column's precision.</value>
        public int Precision;

        /// <summary>Gets or sets the column's scale.</summary>
        /// <value>The column's scale.</value>
        public int Scale;

        internal Type ClrType;

        /// <summary>Gets or sets a column's value default SQL.</summary>
        /// <value>A column's default SQL.</value>
        public string DefaultValueSql;

        /// <summary>Gets or sets a value indicating whether this instance is jsonb.</summary>
        /// <value><c>true</c> if this instance is JSONB; otherwise, <c>false</c>.</value>
        public bool IsJsonB;

        /// <summary>True when both columns have the same name, compared ignoring case.</summary>
        internal bool IsSameNameAs(Column other)
        {
            return other != null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The SQL Server schema read marks a default it could not read (no VIEW DEFINITION right).</summary>
        internal bool IsDefaultValueUnreadable
        {
            get { return DefaultValueSql == "ZZZ_ERROR_DEFAULT_ZZZ"; }
        }

        /// <summary>The schema came from a result set, which says nothing about defaults.</summary>
        internal bool IsDefaultValueUnknown
        {
            get { return DefaultValueSql == "ZZZ_ERROR_DEFAULT_UNKNOWN_ZZZ"; }
        }

        /// <summary>Clones.</summary>
        /// <returns>A <see cref="Column"/>.</returns>
        internal Column Clone()
        {
            // Copies every field except NpgsqlDbType and IsJsonB, so a clone has NpgsqlDbType
            // int.MinValue and IsJsonB false.
            var clone = new Column
            {
                IsNullable = IsNullable,
                ClientName = ClientName,
                DbType = DbType,
                EscapedName = EscapedName,
                IsIdentity = IsIdentity,
                IsPrimaryKey = IsPrimaryKey,
                Name = Name,
                Ordinal = Ordinal,
                Size = Size,
                UdtTypeName = UdtTypeName,
                IsUpdatable = IsUpdatable,
                DataTypeName = DataTypeName,
                Collation = Collation,
                Precision = Precision,
                Scale = Scale,
                ClrType = ClrType,
                DefaultValueSql = DefaultValueSql,
                IsSearchable = IsSearchable
            };
            // All copied fields are strings, value types or shared references, so the clone shares
            // DbType and ClrType with the source.
            return clone;
        }

        /// <summary>
        /// Get or sets the column's type.
        /// Useful when using Npgsql to cast the input type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public int NpgsqlDbType = int.MinValue;

        /// <summary>
        /// Columns count as updatable unless cleared.
        /// </summary>
        internal bool IsUpdatable = true;

        /// <summary>
        /// Columns count as searchable unless cleared.
        /// </summary>
        internal bool IsSearchable = true;
    }
}
