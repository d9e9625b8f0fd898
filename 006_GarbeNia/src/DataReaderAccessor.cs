/*
 * Reads a column from an IDataReader by name or by index. It caches the resolved ordinal and the
 * reader it came from, so a name lookup is repeated only when a different reader arrives.
 */
using System;
using System.Data;
using System.Linq;

internal class DataReaderAccessor : Accessor
{
    internal IDataReader Reader;
    internal string ColumnName;
    internal int Ordinal;
    /// <summary>
    /// True once Ordinal holds a usable index; the index constructor sets it up front, and such
    /// accessors never look up a name.
    /// </summary>
    internal bool OrdinalResolved;

    public DataReaderAccessor(string name) : base()
    {
        ColumnName = name;
    }

    public DataReaderAccessor(int index) : base()
    {
        Ordinal = index;
        OrdinalResolved = true;
    }

    public object ReadValue(IDataReader dataReader)
    {
        // This path looks up the name but stores neither Reader nor OrdinalResolved, so a
        // name-based accessor calls GetOrdinal on every read until ResolveOrdinal has run.
        if (!OrdinalResolved || (Reader != dataReader && ColumnName != null))
        {
            Ordinal = dataReader.GetOrdinal(ColumnName);
        }

        return dataReader[Ordinal];
    }

    public int ResolveOrdinal(IDataReader dataReader)
    {
        if (!OrdinalResolved || (Reader != dataReader && ColumnName != null))
        {
            Reader = dataReader;
            Ordinal = dataReader.GetOrdinal(ColumnName);
            OrdinalResolved = true;
        }

        return Ordinal;
    }

    public override string ToString()
    {
        // Returns the column name, else the index, without storing either; the later branches run
        // only when neither is set.
        if (DescriptionCache == null)
        {
            if (ColumnName != null)
            {
                return ColumnName;
            }
            else if (OrdinalResolved)
            {
                return Ordinal.ToString();

            }
            else if (Name != null)
            {
                DescriptionCache = TypeArguments == null ? Name : Name + string.Join(".", TypeArguments.AsEnumerable());
            }
            else if (Expression != null)
            {
                DescriptionCache = Expression.ToString();
            }
            else if (Members != null)
            {
                DescriptionCache = string.Join(".", Members.Select(i => i.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return DescriptionCache;
    }
}
