/*
 * Presents the rows of a DataTable held by a DataTableSource as an IDataReader whose fields are
 * the given column bindings. The constructor turns each binding into an entry in Ordinals: a real
 * table column index, or a negative code pointing at the expando slot, a constant or a nested
 * value. Read advances the shared source, and GetValue and GetFieldType then decode the code for
 * field i against the source's current row. Because every row access goes through Source, Read
 * must return true before values are read, and Dispose drops the source and table.
 */
using Microsoft.CSharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
#region enumerator
#pragma warning disable CS1591

#nullable disable 

internal class DataRowReader:System.Data.IDataReader, System.Data.IDataRecord, System.IDisposable{ 
    /// <summary>
    /// Field positions follow the order of the columns list, so field i of the reader always
    /// corresponds to columns[i].
    /// </summary>
    public DataRowReader(DataTableSource source, System.Collections.Generic.List<ColumnBinding> columns) 
    {
        this.Source=source;
        Table=source.Table;
        Ordinals =new int[columns.Count]; 
        Columns =new ColumnBinding[columns.Count]; 
        for(int index=0;index<columns.Count;index++) 
        { 
            var column=columns[index]; 
            var tableColumn=column as TableColumnBinding; 
            if(tableColumn!=null){ 
                Ordinals[index]=tableColumn.GetOrdinal(Table); 
                // Columns keeps only table columns that carry a length limit; other slots stay
                // null, so GetValue checks for null before truncating.
                if(column.HasMaxLength){ 
                    HasLengthLimits=true; 
                    Columns[index]=column; 
                }} 
            else 
            { 
                if(column is ExpandoIndexBinding) 
                {
                    // Only the last expando binding is remembered, and that field returns the
                    // source's current row position instead of a cell.
                    Ordinals[index]=-1; 
                    ExpandoIndex=index; 
                } 
                else if(column is ConstantValue constant) 
                {
                    // Constants are coded below -1000000 by list position, so the first constant
                    // gets -1000000 and the second -1000001.
                    Ordinals[index] =-1000000 -ConstantValues.Count; 
                    ConstantValues.Add(constant.Value); 
                } 
                else if(column is ColumnValueWrapper) 
                {
                    // Nested values are coded below -2000000 the same way, which keeps them apart
                    // from constant codes and from valid column ordinals of zero or more.
                    Ordinals[index] =-2000000 -NestedValues.Count; 
                    NestedValues.Add(column); 
                } 
                else 
                    throw new System.Exception("Invalid Column"); 
            } 
        } 
    } 
    /// <summary>
    /// Holds, per field, a table column index of zero or more, -1 for the expando field, or a coded
    /// index into ConstantValues or NestedValues.
    /// </summary>
    public int[]Ordinals; 
    public System.Data.DataTable Table; 
    public DataTableSource Source; 
    public bool HasLengthLimits; 
    public ColumnBinding[]Columns; 
    public int ExpandoIndex=-1; 
    public System.Collections.Generic.List<System.Object>ConstantValues=new System.Collections.Generic.List<System.Object>(); 
    public System.Collections.Generic.List<System.Object>NestedValues=new System.Collections.Generic.List<System.Object>(); 
    /// <summary>
    /// The expando test comes first because its ordinal is -1, which none of the range checks below
    /// would catch.
    /// </summary>
    public object GetValue(int i) 
    { 
        if(i==ExpandoIndex) 
            return Source.CurrentIndex; 
        int ordinal=Ordinals[i]; 
        // Nested codes are tested before constant codes because a value of -2000000 or less also
        // passes the -1000000 test; -2000001 decodes to NestedValues[1].
        if(ordinal<=-2000000) 
        {
            int index=-ordinal-2000000; 
            return((ColumnValueWrapper)NestedValues[index]).GetValue((System.Data.DataRow)Source.CurrentItem); 
        } 
        // Decodes back to a list position; -1000001 gives -(-1000001)-1000000 = 1, the second
        // constant.
        if(ordinal<=-1000000) 
        { 
            int index=-ordinal-1000000; 
            return ConstantValues[index]; 
        } 
        // Truncation applies only when some bound column has a length limit, so readers without
        // limits skip the per-field checks.
        if(HasLengthLimits) 
            if(Columns[i]!=null) 
                if(Columns[i].HasMaxLength) 
                { 
                    var column=Columns[i]; 
                    var value=((System.Data.DataRow)Source.CurrentItem)[Ordinals[i]]; 
                    // Null, DBNull and a MaxLength of zero or less pass the value through
                    // untouched; otherwise it becomes text, so with MaxLength 5 the value
                    // "abcdefgh" comes out as "abcde" and a short value stays whole.
                    if(value!=null&&(value!=System.DBNull.Value)&&column.MaxLength>0) 
                    { 
                        var text=value.ToString(); 
                        return text.Substring(0,System.Math.Min(text.Length,column.MaxLength)); 
                    } 
                    return value; 
                } 
        return((System.Data.DataRow)Source.CurrentItem)[Ordinals[i]]; 
    } 
    public void Close() 
    { 
    } 
    public int Depth 
    { 
        get 
        { 
            throw(new System.NotImplementedException()); 
        } 
    } 
    System.Data.DataTable System.Data.IDataReader.GetSchemaTable() 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public bool IsClosed 
    { 
        get 
        { 
            throw(new System.NotImplementedException()); 
        } 
    } 
    public bool NextResult() 
    { 
        throw(new System.NotImplementedException()); 
    } 
    /// <summary>
    /// Row advancement is delegated entirely to the source, whose current item becomes the row read
    /// by GetValue.
    /// </summary>
    public bool Read() 
    { 
        return Source.MoveNext(); 
    } 
    public int RecordsAffected 
    { 
        get 
        { 
            throw(new System.NotImplementedException()); 
        } 
    } 
    /// <summary>
    /// Only clears references; the table and source themselves are left to their owner.
    /// </summary>
    public void Dispose() 
    { 
        Source=null; 
        Table=null; 
    } 
    public int FieldCount 
    { 
        get 
        { 
            return Ordinals.Length; 
        } 
    } 
    public bool GetBoolean(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public byte GetByte(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public long GetBytes(int i, long fieldOffset, byte[]buffer, int bufferOffset, int length) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public char GetChar(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public long GetChars(int i, long fieldOffset, char[]buffer, int bufferOffset, int length) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public System.Data.IDataReader GetData(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public string GetDataTypeName(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public System.DateTime GetDateTime(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public decimal GetDecimal(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public double GetDouble(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    /// <summary>
    /// Mirrors the decoding in GetValue, reporting int for the expando field because it returns the
    /// source's current index.
    /// </summary>
    public System.Type GetFieldType(int i) 
    { 
        if(i==ExpandoIndex) 
            return typeof(int); 
        if(Ordinals[i]<=-2000000) 
            return typeof(object); 
        // A null constant has no runtime type, so object is reported for it.
        if(Ordinals[i]<=-1000000) 
            return ConstantValues[-Ordinals[i]-1000000]?.GetType()??typeof(object); 
        return Table.Columns[Ordinals[i]].DataType; 
    } 
    public float GetFloat(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public System.Guid GetGuid(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public short GetInt16(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public int GetInt32(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public long GetInt64(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public string GetName(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public int GetOrdinal(string name) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public string GetString(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public int GetValues(object[]values) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public bool IsDBNull(int i) 
    { 
        throw(new System.NotImplementedException()); 
    } 
    public object this[string name] 
    {
        get
        {
            throw new System.NotImplementedException();
        }
    } 
    public object this[int i] 
    {
        get
        {
            throw new System.NotImplementedException();
        }
    }
}

#pragma warning restore CS1591

#nullable restore
#endregion
