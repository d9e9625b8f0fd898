/*
 * Reads one column from an IDataReader, identified either by name or by ordinal, as a
 * MemberAccessor whose ToString override supplies the description and cache key. ResolveOrdinal
 * looks a name up and stores the reader, ordinal and flag together, while GetValue reuses that
 * stored ordinal only when handed the same reader again and otherwise looks the name up without
 * storing anything. An accessor built from an ordinal alone indexes whatever reader it is given
 * directly. ToString prefers the column name, then the ordinal, then the member-path description.
 */
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

internal class ColumnAccessor : MemberAccessor
{
    internal IDataReader? Reader;
    internal string? ColumnName;
    internal int Ordinal;
    internal bool HasOrdinal;

    public ColumnAccessor(string name) : base(Array.Empty<MemberInfo>())
    {
        ColumnName = name;
    }

    public ColumnAccessor(int ordinal) : base(Array.Empty<MemberInfo>())
    {
        Ordinal = ordinal;
        HasOrdinal = true;
    }

    public object GetValue(IDataReader reader)
    {
        var ordinal = Ordinal;
        // A name-built accessor looks the name up on every call until ResolveOrdinal has run;
        // after that it looks it up only when the reader is not the cached one.
        if (!HasOrdinal || (Reader != reader && ColumnName != null))
        {
            ordinal = reader.GetOrdinal(ColumnName!);
        }

        return reader[ordinal];
    }

    public int ResolveOrdinal(IDataReader reader)
    {
        if (!HasOrdinal || (Reader != reader && ColumnName != null))
        {
            Reader = reader;
            Ordinal = reader.GetOrdinal(ColumnName!);
            HasOrdinal = true;
        }

        return Ordinal;
    }

    public override string ToString()
    {
        if (DisplayText == null)
        {
            if (ColumnName != null)
            {
                return ColumnName;
            }

            if (HasOrdinal)
            {
                return Ordinal.ToString();
            }

            if (Path != null)
            {
                int num;
                if (PathTypes != null)
                {
                    num = 0;
                }
                else
                {
                    num = 1;
                }

                DisplayText = num != 0 ? Path : Path + string.Join(".", PathTypes.AsEnumerable());
            }
            else
            {
                if (Expression != null)
                {
                    DisplayText = Expression.ToString();
                }
                else
                {
                    if (Members != null)
                    {
                        DisplayText = string.Join(".", Members.Select((MemberInfo x) => x.Name));
                    }
                    else
                    {
                        throw new Exception("An unknow error occured.");
                    }
                }
            }
        }

        return DisplayText;
    }
}
