/*
 * Holds the schema facts for one database column: its name and position, provider and CLR types,
 * size, precision, scale, and its key, identity, nullability, computed and update flags. Nullable
 * and updatable start true, identity false.
 */
using System;
using System.Data;

namespace GarbeNia.Internal.InformationSchema
{
    public class Column
    {
        #region Fields

        internal bool IsComputed;
        internal bool IsNullable = true;
        internal string ClrName;
        internal bool IsUpdatable = true;
        internal string ProviderTypeName;
        internal Type ClrType;

        public string Name;

        public int Ordinal;

        public object DbType;

        public string EscapedName;

        public bool IsPrimaryKey;

        public int Size;

        public string UdtTypeName;

        public string DataTypeName;

        public int Precision;

        public int Scale;

        public bool IsIdentity = false;

        public string DefaultValueSql;

        #endregion
    }
}
