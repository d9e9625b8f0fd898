namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>A column of a destination table as the provider's schema query describes it.</summary>
    public class Column
    {
        public string Name;
        public string EscapedName;
        public string Alias;
        public string SourceName;
        public int Ordinal;

        /// <summary>The provider's type code (SqlDbType, NpgsqlDbType, MySqlDbType... as an int or enum).</summary>
        public object DbType;
        public int NpgsqlDbType;
        public string DataTypeName;
        public string UdtTypeName;
        public Type ClrType;
        public int Size;
        public int Precision;
        public int Scale;
        public string DefaultValueSql;

        public bool IsIdentity;
        public bool IsPrimaryKey;
        public bool IsNullable;
        public bool IsJsonB;

        public string guid;
        public string hnx;
        public bool hnu;
        public bool hnw;
    }
}
