using System;
using System.Collections.Generic;

using System.Data.SqlTypes;

/// <summary>
/// Represents the SpatialDataReader.
/// </summary>
internal class SpatialDataReader : AccessorDataReader
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SpatialDataReader"/> class.
	/// </summary>
	public SpatialDataReader(DataSource2 source) : base(source)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="SpatialDataReader"/> class.
	/// </summary>
	public SpatialDataReader(DataSource2 source, IEnumerable<Accessor> accessors) : base(source, accessors)
	{
	}

	/// <summary>
	/// Returns the value of a column.
	/// </summary>
	public override object GetValue(int i)
	{
		var value = _source.GetValue(_accessors[i]);

		if (value != null)
		{
			// The type is matched by namespace name, so no reference to the spatial library is
			// needed here.
			if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
			{
				value = SqlServerBytesConverter.ToSqlServerBytes(value, _accessors[i].IsGeography);
			}
		}

		if (value != null)
		{
			// A SqlBytes with a null buffer is passed through unchanged; otherwise its byte array
			// is returned.
			var sqlBytesTemp = value as SqlBytes;
			if (sqlBytesTemp != null)
			{
				if (sqlBytesTemp.Buffer != null)
				{
					value = sqlBytesTemp.Buffer;
				}
			}
		}
		return value;
	}
}
