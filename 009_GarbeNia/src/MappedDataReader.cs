using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// The reader of a DataTable source: a column accessor reads its DataRow column by ordinal, a
/// root accessor gives the row position, and a column with a length is cut to it.
/// </summary>
internal class MappedDataReader : AccessorDataReader
{
    private readonly int[] ordinals;

    public MappedDataReader(GarbeNia.DataTableReader parent, List<Accessor> accessors) : base(parent, accessors)
    {
        ordinals = new int[accessors.Count];
        for (var i = 0; i < accessors.Count; i++)
        {
            var column = accessors[i] as ColumnAccessor;
            ordinals[i] = column != null ? column.ResolveTableOrdinal(parent.SourceTable) : -1;
        }
    }

    public override object GetValue(int i)
    {
        var accessor = _accessors[i];
        if (ordinals[i] < 0)
            return base.GetValue(i);

        var value = ((DataRow)_source.Current)[ordinals[i]];
        if (accessor.IsOptional && accessor.Precision > 0 && value != null && value != DBNull.Value)
        {
            var text = value.ToString();
            return text.Substring(0, Math.Min(text.Length, accessor.Precision));
        }

        return value;
    }
}
