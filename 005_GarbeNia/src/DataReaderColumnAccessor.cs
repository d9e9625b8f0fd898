/*
 * Reads one column of an IDataReader, addressed either by name or by zero-based ordinal.
 * ResolveOrdinal turns a name into an ordinal and remembers the reader it came from. GetValue
 * looks the name up on every call until that has happened, and it never stores what it finds.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

internal class DataReaderColumnAccessor : MemberAccessor
{
    internal IDataReader Reader;
    internal string ColumnName;
    internal int Ordinal;
    internal bool UseOrdinal;

    public DataReaderColumnAccessor(string fieldName) : base(new MemberInfo[0])
    {
        this.ColumnName = fieldName;
    }

    public DataReaderColumnAccessor(int index) : base(new MemberInfo[0])
    {
        this.Ordinal = index;
        UseOrdinal = true;
    }

    public object GetValue(IDataReader reader)
    {
        var ordinal = Ordinal;
        // The name is looked up when no ordinal is fixed yet, or when a name-based accessor meets
        // a reader other than the one its ordinal was resolved for. An accessor built from an
        // index has a null ColumnName, so it always uses Ordinal.
        if (!UseOrdinal || (Reader != reader && ColumnName != null))
        {
            ordinal = reader.GetOrdinal(ColumnName);
        }

        return reader[ordinal];
    }

    public int ResolveOrdinal(IDataReader reader)
    {
        // This is the same test as in GetValue, but here the result is stored, so later calls with
        // the same reader skip GetOrdinal.
        if (!UseOrdinal || (Reader != reader && ColumnName != null))
        {
            Reader = reader;

            Ordinal = reader.GetOrdinal(ColumnName);

            UseOrdinal = true;
        }
        return Ordinal;
    }

    public override string ToString()
    {
        // The column name, or else the ordinal, is returned directly without being stored in
        // CachedName. The remaining branches follow the base class.
        if (CachedName == null)
        {
            if (ColumnName != null)
            {
                return ColumnName;
            }
            else if (UseOrdinal)
            {
                return Ordinal.ToString();
            }
            else if (PathText != null)
            {
                CachedName = TypeArguments == null ? PathText : PathText + string.Join(".", TypeArguments.AsEnumerable());
            }
            else if (Lambda != null)
            {
                CachedName = Lambda.ToString();
            }
            else if (Members != null)
            {
                CachedName = string.Join(".", Members.Select(it => it.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }
        return CachedName;
    }
}
