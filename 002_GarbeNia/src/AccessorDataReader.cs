/*
 * Presents the rows of a DataReaderSource as an IDataReader whose columns are picked by a list of
 * accessors rather than by the wrapped reader's own layout. The constructor turns each accessor
 * into one entry of an ordinal table: a real column ordinal, the row-number slot, or a negative
 * code pointing into a constant list or a per-row delegate list. GetValue decodes that table on
 * every call, and Read advances the shared owner, whose CurrentIndex is the row number reported.
 * SpatialAccessorDataReader instead reads through an iterator and converts geometry and SqlBytes
 * values before returning them.
 */
using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// Represent a row of DataReaderSource
/// A read-only, forward-only redirected row will all the applied accessors
/// </summary>
internal class AccessorDataReader : IDataReader
{
    /// <summary>
    /// One entry per output column; non-negative values are ordinals in Reader, while the
    /// constructor writes negative codes for constant and delegate slots.
    /// </summary>
    public int[] Ordinals;
    public IDataReader Reader;
    public DataReaderSource Owner;

    /// <summary>
    /// Output column that returns the owner's row number; stays -1 when no EmptyAccessor was given.
    /// </summary>
    public int SelfIndex = -1;
    /// <summary>
    /// Delegate-backed accessors, indexed by the code stored in Ordinals and evaluated against
    /// Reader on each read.
    /// </summary>
    public List<object> ReaderAccessors = new List<object>();
    public List<object> Constants = new List<object>();
    /// <summary>
    /// Set when any accessor has a length limit, so GetValue can skip the Accessors lookup in the
    /// common case.
    /// </summary>
    public bool HasCustomAccessors;
    public Accessor[] Accessors;

    public AccessorDataReader(DataReaderSource root, List<Accessor> accessors)
    {
        this.Owner = root;
        this.Reader = root.Reader;
        this.Ordinals = new int[accessors.Count];
        this.Accessors = new Accessor[accessors.Count];

        for (int i = 0; i < accessors.Count; i++)
        {
            Accessor accessor = accessors[i];

            // Branches use IsAssignableFrom, so an accessor whose type derives from more than one
            // of these classes takes the first matching branch.
            if (typeof(ColumnValueAccessor).IsAssignableFrom(accessor.GetType()))
                this.Ordinals[i] = ((ColumnValueAccessor)accessor).ResolveOrdinal(this.Reader);
            else if (typeof(EmptyAccessor).IsAssignableFrom(accessor.GetType()))
            {
                this.Ordinals[i] = -1;
                this.SelfIndex = i;
            }
            else if (typeof(ConstantAccessor).IsAssignableFrom(accessor.GetType()))
            {
                // store accessor as a constant
                this.Ordinals[i] = -1000000 - this.Constants.Count;
                // The index in Constants equals the count before this Add, matching the code just
                // written: the first constant is coded -1000000, the fourth -1000003, and GetValue
                // turns 1000003 - 1000000 back into 3.
                this.Constants.Add(((ConstantAccessor)accessor).Value);
            }
            else if (typeof(ConstantOrDelegateAccessor).IsAssignableFrom(accessor.GetType()))
            {
                // store accessor as a dynamic constant
                this.Ordinals[i] = -2000000 - this.ReaderAccessors.Count;
                // Same scheme offset by two million: the third delegate accessor is coded -2000002
                // and read back as index 2.
                this.ReaderAccessors.Add(accessor);
            }
            else if (typeof(ColumnAccessor).IsAssignableFrom(accessor.GetType()))
            {
                var columnAccessor = accessor as ColumnAccessor;
                this.Ordinals[i] = columnAccessor.ResolveOrdinal(this.Reader);
            }
            else
            {
                throw new Exception("Invalid accessor");
            }

            // A length limit is recorded for any accessor kind, but GetValue applies it only to
            // column slots, because constant and delegate codes return before that check.
            if (accessor.HasLength)
            {
                this.HasCustomAccessors = true;
                this.Accessors[i] = accessor;
            }
        }
    }

    public object GetValue(int i)
    {
        // Checked before the ordinal table because this slot's ordinal is -1, which is not a valid
        // reader ordinal.
        if (i == this.SelfIndex)
            return this.Owner.CurrentIndex;

        int fieldOrdinal = this.Ordinals[i];

        // This test must come first: a delegate code such as -2000002 also satisfies <= -1000000
        // and would otherwise be read as constant 1000002.
        if (fieldOrdinal <= -2000000)
        {
            // dynamic constant

            int dynamicConstantId = -fieldOrdinal - 2000000;
            return ((ConstantOrDelegateAccessor)this.ReaderAccessors[dynamicConstantId]).GetValue(this.Reader);
        }
        else if (fieldOrdinal <= -1000000)
        {
            // constant

            int stringConstantId = -fieldOrdinal - 1000000;
            return this.Constants[stringConstantId];
        }
        else
        {
            // property/object

            if (this.HasCustomAccessors && this.Accessors[i] != null && this.Accessors[i].HasLength)
            {
                var accessor = this.Accessors[i];
                var value = this.Reader.GetValue(this.Ordinals[i]);

                // Non-null values are cut to MaxLength characters via ToString, so a limit of 3
                // turns 12345 into the string "123"; DBNull, and any limit of 0 or less, leave the
                // value untouched.
                if (value != null && value != DBNull.Value && accessor.MaxLength > 0)
                {
                    string valueAsString = value.ToString();
                    return valueAsString.Substring(0, Math.Min(valueAsString.Length, accessor.MaxLength));
                }
                return value;
            }

            return this.Reader.GetValue(fieldOrdinal);
        }
    }

    public void Close()
    {
    }

    public int Depth => throw new NotImplementedException();

    public DataTable GetSchemaTable()
    {
        throw new NotImplementedException();
    }

    public bool IsClosed => throw new NotImplementedException();

    public bool NextResult()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Advances the shared DataReaderSource; this reader keeps no position of its own, so slot
    /// values and the row number follow the owner.
    /// </summary>
    public bool Read()
    {
        return this.Owner.MoveNext();
    }

    public int RecordsAffected => throw new NotImplementedException();

    /// <summary>
    /// Only drops the two references; nothing is closed or disposed here.
    /// </summary>
    public void Dispose()
    {
        this.Owner = null;
        this.Reader = null;
    }

    public int FieldCount => this.Ordinals.Length;

    public bool GetBoolean(int i)
    {
        throw new NotImplementedException();
    }

    public byte GetByte(int i)
    {
        throw new NotImplementedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    public char GetChar(int i)
    {
        throw new NotImplementedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        throw new NotImplementedException();
    }

    public IDataReader GetData(int i)
    {
        throw new NotImplementedException();
    }

    public string GetDataTypeName(int i)
    {
        throw new NotImplementedException();
    }

    public DateTime GetDateTime(int i)
    {
        throw new NotImplementedException();
    }

    public decimal GetDecimal(int i)
    {
        throw new NotImplementedException();
    }

    public double GetDouble(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Constant and dynamic slots hold negative ordinals, so their type is taken from their value
    /// rather than from the wrapped reader.
    /// </summary>
    public Type GetFieldType(int i)
    {
        if (i == this.SelfIndex)
            return typeof(int);

        // Covers both constant and delegate codes; a delegate slot is evaluated on the current
        // row, and a null value yields typeof(object).
        if (this.Ordinals[i] <= -1000000)
        {
            var value = this.GetValue(i);
            return value != null ? value.GetType() : typeof(object);
        }

        return this.Reader.GetFieldType(this.Ordinals[i]);
    }

    public float GetFloat(int i)
    {
        throw new NotImplementedException();
    }

    public Guid GetGuid(int i)
    {
        throw new NotImplementedException();
    }

    public short GetInt16(int i)
    {
        throw new NotImplementedException();
    }

    public int GetInt32(int i)
    {
        throw new NotImplementedException();
    }

    public long GetInt64(int i)
    {
        throw new NotImplementedException();
    }

    public string GetName(int i)
    {
        throw new NotImplementedException();
    }

    public int GetOrdinal(string name)
    {
        throw new NotImplementedException();
    }

    public string GetString(int i)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reads as many slots as the array holds, so the array must not be longer than FieldCount,
    /// since each index goes straight into Ordinals.
    /// </summary>
    public int GetValues(object[] values)
    {
        for (int i = 0; i < values.Length; i++)
            values[i] = this.GetValue(i);

        return values.Length;
    }

    public bool IsDBNull(int i)
    {
        throw new NotImplementedException();
    }

    public object this[string name] => throw new NotImplementedException();

    public object this[int i] => throw new NotImplementedException();
}

internal class SpatialAccessorDataReader : EnumerableDataReader
{
    public SpatialAccessorDataReader(AccessorIteratorBase root) : base(root)
    {
    }

    public SpatialAccessorDataReader(AccessorIteratorBase root, IEnumerable<Accessor> accessors) : base(root,
        accessors)
    {
    }

    /// <summary>
    /// The value comes from the iterator's current item through the accessor. Geometry types are
    /// recognised by their namespace string and converted using the accessor's IsGeography flag, a
    /// SqlBytes with a buffer is replaced by that byte array, and null passes through.
    /// </summary>
    public override object GetValue(int i)
    {
        var value = this.Iterator.GetValue(this.Accessors[i]);

        if (value != null)
        {
            if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
            {
                value = GeographyConverter.ConvertGeometry(value, this.Accessors[i].IsGeography);
            }
        }

        if (value != null)
        {
            if (value is System.Data.SqlTypes.SqlBytes sqlBytes
                && sqlBytes.Buffer != null)
            {
                value = sqlBytes.Buffer;
            }
        }

        return value;
    }
}
