using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// Represents the MappedDataReader2.
/// </summary>
internal class MappedDataReader2 : IDataReader
{
	/// <summary>
	/// A map used to find the source position.
	/// -1 = current position
	/// -1,000,000 to -1,999,999 = constant value
	/// -2,000,000 and below = accessors
	/// 0 to number of source columns = Source column value
	/// </summary>
	public int[] OrdinalMap;
	
	/// <summary>
	/// The index of the column that returns the current position.
	/// </summary>
	public int PositionColumn = -1;
	
	/// <summary>
	/// Stores constant values.
	/// </summary>
	public List<object> Constants = new List<object>();
	
	/// <summary>
	/// Stores the accessors that compute their value from the reader.
	/// </summary>
	public List<object> NestedAccessors = new List<object>();
	
	/// <summary>
	/// The inner data reader.
	/// </summary>
	public IDataReader InnerReader;
	
	/// <summary>
	/// The parent iterator.
	/// </summary>
	public DataReaderWrapper Source;
	
	/// <summary>
	/// Tells whether any accessor requires its value to be post-processed.
	/// </summary>
	public bool HasMemberAccessors;
	
	/// <summary>
	/// Stores the accessors that require their value to be post-processed.
	/// </summary>
	public Accessor[] Accessors;
	
	/// <summary>
	/// Initializes a new instance of the <see cref="MappedDataReader2"/> class.
	/// </summary>
	public MappedDataReader2(DataReaderWrapper parent, List<Accessor> accessors)
	{
		Source = parent;
		InnerReader = parent.Reader;
		Accessors = new Accessor[accessors.Count];
		OrdinalMap = new int[accessors.Count];
		int i = 0;
		while (i < accessors.Count)
		{
			var accessor = accessors[i];
			switch (accessor)
			{
				case ColumnAccessor c0:
					OrdinalMap[i] = c0.ResolveReaderOrdinal(InnerReader);
					break;
				case RootAccessor c1:
					// Only one position column is tracked; a second RootAccessor replaces the
					// first.
					OrdinalMap[i] = -1; PositionColumn = i;
					break;
				case ConstantAccessor c2:
					// Constants are encoded as -1,000,000 minus their index, for example the third
					// constant becomes -1,000,002.
					OrdinalMap[i] = -1000000 - Constants.Count; Constants.Add(c2.Value);
					break;
				case DelegateAccessor c3:
					// Delegate accessors use -2,000,000 minus their index, so the two encoded
					// ranges never overlap while fewer than 1,000,000 constants exist.
					OrdinalMap[i] = -2000000 - NestedAccessors.Count; NestedAccessors.Add(accessor);
					break;
				default:
				
					// Tested after the typed cases, so a DataReaderAccessor that is also one of
					// those types takes the earlier branch.
					if (accessor is DataReaderAccessor c4)
					{
						OrdinalMap[i] = c4.ResolveOrdinal(InnerReader);
					}
					else
					{
						throw new Exception("Invalid accessor");
					}
					break;
			}
			// Accessors stays null at positions whose accessor needs no post-processing, so
			// GetValue can skip them.
			if (accessor.IsOptional)
			{
				HasMemberAccessors = true;
				Accessors[i] = accessor;
			}
			i++;
		}
	}
	
	/// <summary>
	/// Returns the value of a column.
	/// </summary>
	public object GetValue(int i)
	{
		// Checked first because the position column also holds -1, which is not a valid inner
		// ordinal.
		if (i == PositionColumn)
		{
			return Source.CurrentPosition;
		}

		var position = OrdinalMap[i];
		
		// The range checks must go from lowest to highest: every delegate code is also at or below
		// -1,000,000.
		if (position <= -2000000)
		{
			var pos = -position - 2000000;
			return ((DelegateAccessor) NestedAccessors[pos]).GetValue(InnerReader);
		}

		if (position <= -1000000)
		{
			var pos = -position - 1000000;
			return Constants[pos];
		}

		if (HasMemberAccessors)
		{
			if (Accessors[i] != null)
			{
				if (Accessors[i].IsOptional)
				{
					var accessor = Accessors[i];
					var value = InnerReader.GetValue(OrdinalMap[i]);
					// Values are truncated to Length characters as strings; for example "abcdef"
					// with Length 4 becomes "abcd". DBNull and null pass through.
					if (value != null && value != DBNull.Value && accessor.Precision > 0)
					{
						var str = value.ToString();
						return str.Substring(0, Math.Min(str.Length, accessor.Precision));
					}

					return value;
				}
			}
		}

		// Only reached for non-negative ordinals that map straight to inner reader columns.
		return InnerReader.GetValue(OrdinalMap[i]);
	}

	#region IDataReader Implementation

	/// <summary>
	/// Close.
	/// </summary>
	public void Close()
	{
	}

	/// <summary>
	/// Returns Depth.
	/// </summary>
	public int Depth => throw new NotSupportedException();

	/// <summary>
	/// Returns GetSchemaTable.
	/// </summary>
	public DataTable GetSchemaTable() => throw new NotSupportedException();

	/// <summary>
	/// Returns IsClosed.
	/// </summary>
	public bool IsClosed => throw new NotSupportedException();

	/// <summary>
	/// Returns NextResult.
	/// </summary>
	public bool NextResult() => throw new NotSupportedException();

	/// <summary>
	/// Returns Read.
	/// </summary>
	public bool Read() => Source.MoveNext();

	/// <summary>
	/// Returns RecordsAffected.
	/// </summary>
	public int RecordsAffected => throw new NotSupportedException();

	/// <summary>
	/// Dispose the object.
	/// </summary>
	public void Dispose()
	{
		// Close and Dispose do not close the inner reader; this reader only drops its references
		// to it.
		Source = null;
		InnerReader = null;
	}

	/// <summary>
	/// Returns FieldCount.
	/// </summary>
	public int FieldCount => OrdinalMap.Length;

	/// <summary>
	/// Returns GetBoolean.
	/// </summary>
	public bool GetBoolean(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetByte.
	/// </summary>
	public byte GetByte(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetBytes.
	/// </summary>
	public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetChar.
	/// </summary>
	public char GetChar(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetChars.
	/// </summary>
	public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetData.
	/// </summary>
	public IDataReader GetData(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetDataTypeName.
	/// </summary>
	public string GetDataTypeName(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetDateTime.
	/// </summary>
	public DateTime GetDateTime(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetDecimal.
	/// </summary>
	public decimal GetDecimal(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetDouble.
	/// </summary>
	public double GetDouble(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetFieldType.
	/// </summary>
	public Type GetFieldType(int i)
	{
		// Constant and delegate columns hold negative codes, so their type is answered here.
		if (i == PositionColumn) return typeof(int);
		if (OrdinalMap[i] <= -2000000) return typeof(object);
		if (OrdinalMap[i] <= -1000000) return Constants[-OrdinalMap[i] - 1000000]?.GetType() ?? typeof(object);
		return InnerReader.GetFieldType(OrdinalMap[i]);
	}

	/// <summary>
	/// Returns GetFloat.
	/// </summary>
	public float GetFloat(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetGuid.
	/// </summary>
	public Guid GetGuid(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetInt16.
	/// </summary>
	public short GetInt16(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetInt32.
	/// </summary>
	public int GetInt32(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetInt64.
	/// </summary>
	public long GetInt64(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetName.
	/// </summary>
	public string GetName(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetOrdinal.
	/// </summary>
	public int GetOrdinal(string name) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetString.
	/// </summary>
	public string GetString(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns GetValues.
	/// </summary>
	public int GetValues(object[] values)
	{
		// Fills as many values as the array holds, so the array length must not exceed FieldCount.
		for (int i = 0; i < values.Length; i++)
		{
			values[i] = GetValue(i);
		}
		return values.Length;
	}

	/// <summary>
	/// Returns IsDBNull.
	/// </summary>
	public bool IsDBNull(int i) => throw new NotSupportedException();

	/// <summary>
	/// Returns this[name].
	/// </summary>
	public object this[string name] => throw new NotSupportedException();
	
	/// <summary>
	/// Returns this[i].
	/// </summary>
	public object this[int i] => throw new NotSupportedException();

	#endregion
}
