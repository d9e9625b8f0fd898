using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;

/// <summary>
/// Represents an accessor to an IDataReader.
/// </summary>
/// <seealso cref="IteratorDataReader" />
internal class SpatialValueAccessor : IteratorDataReader
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SpatialValueAccessor"/> class.
    /// </summary>
    /// <param name="source">The source.</param>
    public SpatialValueAccessor(BulkDataReaderFactory source) : base(source)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SpatialValueAccessor"/> class.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="accessors">The accessors.</param>
    public SpatialValueAccessor(BulkDataReaderFactory source, IEnumerable<ValueAccessor> accessors) : base(source, accessors)
    {
        
    }

    /// <summary>Gets the value of the specified column in its native format given the column ordinal.</summary>
    /// <returns>The value of the specified column in its native format.</returns>
    /// <param name="i">The zero-based column ordinal. </param>
    /// <filterpriority>2</filterpriority>
    public override object GetValue(int i)
    {
        // Values come from the iterator, not from an underlying reader, so trimming and the row
        // index are already applied.
        var value = iterator.GetValue(accessors[i]);

        if (value != null)
        {
            // Geometry objects are matched by namespace name rather than by type, so no reference
            // to that spatial library is needed here.
            if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
            {
                // The spatial object is turned into the server's binary form; the accessor flag
                // picks geography rather than geometry encoding.
                value = GeometryBytesConverter.ToSqlServerBytes(value, accessors[i].IsGeography);
            }
        }

        if (value != null)
        {
            // SqlBytes is unwrapped to its byte array when it has one; a SqlBytes with no buffer
            // is passed through as is.
            if (value is SqlBytes sqlBytes)
            {
                if (sqlBytes.Buffer != null)
                {
                    value = sqlBytes.Buffer;    
                }
            }
        }
        
        return value;
    }
}

/// <summary>
/// Represents an accessor to an IDataReader.
/// </summary>
/// <seealso cref="DataReaderAdapter" />
[SuppressMessage("ReSharper", "InconsistentNaming")]
internal class AccessorDataReader : IDataReader
{
    /// <summary>
    /// Per column, either a reader ordinal or a negative code: -1 for the row index, -1000000 minus
    /// n for the n-th constant, -2000000 minus n for the n-th delegate.
    /// </summary>
    public int[] ordinals;
    public IDataReader reader;
    public DataReaderAdapter iterator;
    /// <summary>
    /// Set when at least one column trims text, so the trim check in GetValue is skipped entirely
    /// otherwise.
    /// </summary>
    public bool hasAccessorFlag;
    /// <summary>
    /// Holds an entry only for trimming columns; other slots stay null.
    /// </summary>
    public ValueAccessor[] accessors;
    /// <summary>
    /// Stays -1 when no column is the row index; if several are, only the last one is kept.
    /// </summary>
    public int currentIndexOrdinal = -1;
    public List<object> accessorObjects = new List<object>();
    public List<object> constantValues = new List<object>();

    /// <summary>
    /// Initializes a new instance of the <see cref="AccessorDataReader" /> class.
    /// </summary>
    /// <param name="source">The data.</param>
    /// <param name="accessors">The accessors.</param>
    public AccessorDataReader(DataReaderAdapter source, List<ValueAccessor> accessors)
    {
        iterator = source;
        reader = source.reader;

        this.accessors = new ValueAccessor[accessors.Count];
        ordinals = new int[accessors.Count];

        var i = 0;
        while (i < accessors.Count)
        {
            var elem = accessors[i];

            var accessor = elem as DataColumnAccessor;
            if (accessor != null)
            {
                // Reader ordinals are resolved once here so each row read is a plain array lookup.
                ordinals[i] = accessor.ResolveReaderOrdinal(reader);
            }
            else
            {
                if (elem is DefaultAccessor)
                {
                    ordinals[i] = -1;
                    currentIndexOrdinal = i;
                }
                else
                {
                    if (elem is ConstantAccessor)
                    {
                        // Example: the third constant (n = 2) is stored as -1000002 and decoded
                        // back to 2 in GetValue.
                        ordinals[i] = -1000000 - constantValues.Count;
                        constantValues.Add(((ConstantAccessor) elem).Value);
                    }
                    else
                    {
                        if (elem is DelegateAccessor)
                        {
                            // Delegate codes start at -2000000, below every constant code, so
                            // GetValue must test this range first.
                            ordinals[i] = -2000000 - accessorObjects.Count;
                            accessorObjects.Add(elem);
                        }
                        else
                        {
                            if (elem is DataReaderAccessor c)
                            {
                                ordinals[i] = c.ResolveOrdinal(reader);
                            }
                            else
                            {
                                // Any other accessor kind cannot be mapped to a column and stops
                                // construction.
                                throw new Exception("Invalid accessor");
                            }
                        }
                    }
                }
            }

            // Only trimming accessors are kept; every column still gets an ordinal above.
            if (elem.IsTrim)
            {
                hasAccessorFlag = true;
                this.accessors[i] = elem;
            }

            i++;
        }
    }

    /// <summary>
    /// Gets the value of the specified column in its native format given the column ordinal.
    /// </summary>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column in its native format.
    /// </returns>
    public object GetValue(int i)
    {
        // Checked before the ordinal table because the row-index column holds -1, which is not a
        // readable reader ordinal.
        if (i == currentIndexOrdinal)
        {
            return iterator.currentIndex;
        }
        
        int index = ordinals[i];
        
        // The delegate range must be tested before the constant range, since every delegate code
        // is also at or below -1000000.
        if (index <= -2000000)
        {
            // Example: code -2000003 gives delegate slot 3.
            int ordinal = -index - 2000000;
            return ((DelegateAccessor)accessorObjects[ordinal]).GetValue(reader);
        }
        if (index <= -1000000)
        {
            int ordinal = -index - 1000000;
            return constantValues[ordinal];
        }

        if (hasAccessorFlag)
        {
            if (accessors[i] != null)
            {
                // Null and DBNull pass through untrimmed, as does any value when the trim length
                // is zero or less.
                if (accessors[i].IsTrim)
                {
                  var value = reader.GetValue(ordinals[i]);
                  if (value != null)
                  {
                    if (value != System.DBNull.Value)
                    {
                      if (accessors[i].TrimLength > 0)
                      {
                        var text = value.ToString();
                        // Text longer than the limit is cut to TrimLength characters; shorter text
                        // is returned whole.
                        return text.Substring(0, Math.Min(text.Length, accessors[i].TrimLength));
                      }
                    }
                  }
              
                  return value;
                }
            }    
        }

        return reader.GetValue(ordinals[i]);
    }

    /// <summary>Closes the <see cref="T:System.Data.IDataReader" /> Object.</summary>
    /// <filterpriority>2</filterpriority>
    public void Close()
    {
    }

    /// <summary>
    /// Gets the depth.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    public int Depth
    {
        get { throw new System.NotImplementedException(); }
    }

    /// <summary>
    /// Returns a DataTable that describes the column metadata of the <see cref="T:System.Data.IDataReader" />.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.Data.DataTable" /> that describes the column metadata.
    /// </returns>
    /// <exception cref="System.NotImplementedException"></exception>
    public DataTable GetSchemaTable()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets a value indicating whether this instance is closed.
    /// </summary>
    /// <value><c>true</c> if this instance is closed; otherwise, <c>false</c>.</value>
    /// <exception cref="System.NotImplementedException"></exception>
    public bool IsClosed
    {
        get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Advances the data reader to the next result, when reading the results of batch Transact-SQL statements.
    /// </summary>
    /// <returns><c>true</c> if there are more result sets; otherwise, <c>false</c>.</returns>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <filterpriority>1</filterpriority>
    public bool NextResult()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Advances the <see cref="T:System.Data.IDataReader" /> to the next record.
    /// </summary>
    /// <returns>
    /// true if there are more rows; otherwise, false.
    /// </returns>
    /// <filterpriority>1</filterpriority>
    public bool Read()
    {
        // Advancing the wrapped iterator is what moves the reader; this class keeps no row
        // position of its own.
        return iterator.MoveNext();
    }

    /// <summary>
    /// Gets a value indicating the number of rows.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    public int RecordsAffected
    {
        get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        // Only references are dropped; the underlying reader is not closed here.
        iterator = null;
        reader = null;
    }

    /// <summary>
    /// Gets a value indicating the number of fields in the current <see cref="T:System.Data.IDataReader" />.
    /// </summary>
    /// <returns>
    /// The number of fields in the current <see cref="T:System.Data.IDataReader" />.
    /// </returns>
    /// <value>The field count.</value>
    public int FieldCount
    {
        get { return ordinals.Length; }
    }

    /// <summary>
    /// Gets the value of the specified column as a Boolean.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column as a Boolean.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public bool GetBoolean(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a byte.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column as a byte.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public byte GetByte(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reads a stream of bytes from the specified column offset into the buffer as an array, starting at the given buffer offset.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <param name="fieldOffset">The index within the field from which to begin the read operation.</param>
    /// <param name="buffer">The buffer into which to read the stream of bytes.</param>
    /// <param name="bufferoffset">The index for <paramref name="buffer" /> to begin the read operation.</param>
    /// <param name="length">The maximum length to copy into the buffer.</param>
    /// <returns>
    /// The actual number of bytes read.
    /// </returns>
    /// <filterpriority>1</filterpriority>
    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a single character.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column as a character.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public char GetChar(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reads a stream of characters from the specified column offset into the buffer as an array, starting at the given buffer offset.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <param name="fieldoffset">The index within the row from which to begin the read operation.</param>
    /// <param name="buffer">The buffer into which to read the stream of bytes.</param>
    /// <param name="bufferoffset">The index for <paramref name="buffer" /> to begin the read operation.</param>
    /// <param name="length">The maximum length to copy into the buffer.</param>
    /// <returns>
    /// The actual number of characters read.
    /// </returns>
    /// <filterpriority>1</filterpriority>
    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Returns an <see cref="T:System.Data.IDataReader" /> for the specified column ordinal.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// An <see cref="T:System.Data.IDataReader" />.
    /// </returns>
    /// <filterpriority>1</filterpriority>
    public IDataReader GetData(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the data type information for the specified field.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The index of the field to find.</param>
    /// <returns>
    /// The data type information for the specified field.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public string GetDataTypeName(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a <see cref="T:System.DateTime" /> object.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public DateTime GetDateTime(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a <see cref="T:System.Decimal" /> object.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public decimal GetDecimal(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a double-precision floating-point number.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public double GetDouble(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the <see cref="T:System.Type" /> information corresponding to the type of <see cref="T:System.Object" /> that would be returned from <see cref="M:System.Data.IDataRecord.GetValue(System.Int32)" />.
    /// </summary>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The <see cref="T:System.Type" /> information corresponding to the type of <see cref="T:System.Object" /> that would be returned from <see cref="M:System.Data.IDataRecord.GetValue(System.Int32)" />.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public Type GetFieldType(int i)
    {
        // The row-index, constant and delegate columns are answered here; only reader columns
        // go to the reader.
        if (i == currentIndexOrdinal)
        {
            return typeof (int);
        }

        int index = ordinals[i];
        if (index <= -2000000)
        {
            return typeof (object);
        }
        if (index <= -1000000)
        {
            var constant = constantValues[-index - 1000000];
            return constant != null ? constant.GetType() : typeof (object);
        }

        return reader.GetFieldType(ordinals[i]);
    }

    /// <summary>
    /// Gets the value of the specified column as a single-precision floating-point number.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public float GetFloat(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Returns the GUID value of the specified field.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The index of the field to find.</param>
    /// <returns>
    /// The GUID value of the specified field.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public Guid GetGuid(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a 16-bit signed integer.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public short GetInt16(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a 32-bit signed integer.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public int GetInt32(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a 64-bit signed integer.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public long GetInt64(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the name for the field to find.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The index of the field to find.</param>
    /// <returns>
    /// The name of the field or the empty string (""), if there is no value to return.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public string GetName(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Return the index of the named field.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">name.</param>
    /// <returns>The index of the named field.</returns>
    /// <filterpriority>2</filterpriority>
    public int GetOrdinal(string i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the value of the specified column as a string.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The zero-based column ordinal.</param>
    /// <returns>
    /// The value of the specified column.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public string GetString(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Populates an array of objects with the column values of the current row.
    /// </summary>
    /// <param name="i">The array into which to copy the attribute columns.</param>
    /// <returns>
    /// The number of instances of <see cref="T:System.Object" /> in the array.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public int GetValues(object[] i)
    {
        // Fills as many slots as the array holds, whatever FieldCount is, and returns the array
        // length.
        int x = 0;
        
        while (x < i.Length)
        {
            i[x] = GetValue(x);
            x++;
        }

        return i.Length;
    }

    /// <summary>
    /// Return whether the specified field is set to null.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <param name="i">The index of the field to find.</param>
    /// <returns>
    /// true if the specified field is set to null; otherwise, false.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public bool IsDBNull(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets the <see cref="System.Object" /> with the specified name.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <returns><see cref="System.Object" />.</returns>
    public object this[string name]
    {
        get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Gets the <see cref="System.Object" /> with the specified i.
    /// </summary>
    /// <exception cref="System.NotImplementedException"></exception>
    /// <returns><see cref="System.Object" />.</returns>
    public object this[int i]
    {
        get { throw new NotImplementedException(); }
    }
}
