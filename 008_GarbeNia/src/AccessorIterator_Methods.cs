using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal.Accessors;

internal partial class AccessorIterator
{
	/// <summary>
    /// Create a new iterator from dataSource.
    /// </summary>
    /// <param name="dataSource">The data source.</param>
    /// <returns>BulkDataReaderFactory.</returns>
    public static BulkDataReaderFactory FromDataRowList(List<System.Data.DataRow> dataSource)
    {
        return new DataRowReader(dataSource);
    }

    /// <summary>
    /// Create a new iterator from dataSource.
    /// </summary>
    /// <param name="data">The data source.</param>
    /// <returns>BulkDataReaderFactory.</returns>
    public static BulkDataReaderFactory FromList<T>(IList<T> data) where T : class
    {
        return new CollectionReader<T>(data);
    }

    /// <summary>
    /// Create a new iterator from dataSource.
    /// </summary>
    /// <param name="data">The data source.</param>
    /// <returns>BulkDataReaderFactory.</returns>
    public static BulkDataReaderFactory FromEnumerable<T>(IEnumerable<T> data) where T : class
    {
        return new CollectionReader<T>(data);
    }
    
    /// <summary>
    /// Create a new iterator from dataSource.
    /// </summary>
    /// <param name="data">The data source.</param>
    /// <returns>BulkDataReaderFactory.</returns>
    public static BulkDataReaderFactory FromDataTable(DataTable data)
    {
        return new DataTableReader(data);
    }
	
	
	/// <summary>
    /// Create a new accessor that create accessor for properties.
    /// </summary>
    /// <param name="propertyName">Name of a top-level property or field.</param>
    /// <returns>Accessor to the requested property. Cannot be null</returns>
    public virtual ValueAccessor GetAccessor(string propertyName)
    {
        return new MemberAccessor(propertyName);
    }

    /// <summary>
    /// Create a new accessor that create accessor for properties.
    /// </summary>
    /// <param name="propertyInfo">The property info.</param>
    /// <returns>ValueAccessor.</returns>
    public virtual ValueAccessor GetAccessor(params MemberInfo[] propertyInfo)
    {
        return new MemberAccessor(propertyInfo);
    }

    /// <summary>
    /// Create a new accessor that create accessor for properties.
    /// </summary>
    /// <param name="accessor">The accessor.</param>
    /// <returns>ValueAccessor.</returns>
    public virtual ValueAccessor GetAccessor(MemberAccessor accessor)
    {
        return accessor;
    }

    /// <summary>
    /// Gets the accessor.
    /// </summary>
    /// <param name="ordinal">The ordinal.</param>
    /// <returns>ValueAccessor.</returns>
    public virtual ValueAccessor ForIndex(int ordinal)
    {
        return new MemberAccessor("[" + ordinal + "]");
    }

    /// <summary>
    /// Gets the accessor.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>ValueAccessor.</returns>
    public virtual ValueAccessor ForIndex(string name)
    {
        return new MemberAccessor("[" + name + "]");
    }
    
    /// <summary>
    /// Returns the value of the requested accessor for the current Row/Entity.
    /// </summary>
    /// <param name="accessor">Accessor of the requested property.</param>
    /// <returns>Value. Can be null.</returns>
    /// <exception cref="System.Exception"></exception>
    public virtual object GetValue(ValueAccessor accessor)
    {
        if (accessor.IsIdentifier)
        {
            // The row-index column needs no current item, so it works before the null check below.
            if (accessor is DefaultAccessor)
            {
                return currentIndex;
            }
        }

        if (current == null)
        {
            throw new System.Exception(string.Format("The item at position {0} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValue)." + ExceptionMessage.ContactUsForMoreInformation(), Position));
        }
        
        // Trimming applies only to non-null, non-DBNull values and only when TrimLength is
        // positive.
        if (accessor.IsTrim)
        {
            var value = accessor.GetValue(current);
            if (value != null)
            {
                if (value != System.DBNull.Value)
                {
                    if (accessor.TrimLength > 0)
                    {
                        var text = value.ToString();
                        // Example: with TrimLength 5, "abcdefgh" becomes "abcde" and "abc" is
                        // returned unchanged.
                        return text.Substring(0, Math.Min(text.Length, accessor.TrimLength));
                    }
                }
            }
            
            return value;
        }

        return accessor.GetValue(current);
    }

    /// <summary>
    /// Gets the type of the value.
    /// </summary>
    /// <param name="accessor">The accessor.</param>
    /// <returns>The requested value type.</returns>
    /// <exception cref="System.Exception"></exception>
    public virtual System.Type GetAccessorType(ValueAccessor accessor)
    {
        if (accessor.IsIdentifier)
        {
            if (accessor is DefaultAccessor)
            {
                return typeof (int);
            }
        }

        if (current == null)
        {
            // With no current row yet, the first row is read ahead to learn its type;
            // rewindPending makes the next MoveNext return that same row.
            MoveNext();
            rewindPending = true;
        }

        if (current == null)
        {
            throw new System.Exception(string.Format("The item at position {0} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValueType)." + ExceptionMessage.ContactUsForMoreInformation(), Position));
        }
        
        // The type comes from the actual value; a null member value in the first row gives
        // object.
        var firstValue = accessor.GetValue(current);
        return firstValue == null ? typeof(object) : firstValue.GetType();
    }

    /// <summary>
    /// Sets the value.
    /// </summary>
    /// <param name="accessor">The accessor.</param>
    /// <param name="value">The value.</param>
    /// <exception cref="System.Exception"></exception>
    public virtual void SetValue(ValueAccessor accessor, object value)
    {
        if (current == null)
        {
            throw new System.Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }
        
        accessor.SetValue(current, value);
    }

    /// <summary>
    /// Sets the value.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <param name="accessor">The accessor.</param>
    /// <param name="value">The value.</param>
    /// <exception cref="System.Exception"></exception>
    public virtual void SetValue(int position, ValueAccessor accessor, object value)
    {
        // Writes to a list item by position, bypassing the current row; only works for list
        // sources.
        var listAccess = list[position];
        if (listAccess == null)
        {
            throw new System.Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
        }
        
        accessor.SetValue(listAccess, value);
    }
    
    /// <summary>
    /// Not supported without accessors.
    /// </summary>
    /// <returns>IDataReader.</returns>
    /// <exception cref="System.Exception">
    /// </exception>
    public virtual IDataReader ToDataReader()
    {
        throw new System.Exception("ToDataReader require accessors. " + ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Returns a Data Reader based on the iterator. Stops when writing to server.
    /// </summary>
    /// <param name="accessors">The accessors selected from entity columns.</param>
    /// <param name="cancellationToken">Allows the operation to be canceled.</param>
    /// <returns>IDataReader.</returns>
    public virtual IDataReader ToDataReader(IEnumerable<ValueAccessor> accessors, CancellationToken cancellationToken)
    {
        // The token is stored on the iterator because MoveNext, driven by the reader, is where
        // cancellation is checked.
        this.cancellationToken = cancellationToken;
        return new IteratorDataReader(this, accessors);
    }
    
    /// <summary>
    /// Returns a Data Reader based on the iterator. Stops when writing to server.
    /// </summary>
    /// <param name="accessors">The accessors selected from entity columns.</param>
    /// <param name="includeSpatialAndFileStream">if set to <c>true</c> [include spatial and file stream].</param>
    /// <param name="cancellationToken">Allows the operation to be canceled.</param>
    /// <returns>IDataReader.</returns>
    public virtual IDataReader ToDataReader(IEnumerable<ValueAccessor> accessors, bool includeSpatialAndFileStream, CancellationToken cancellationToken)
    {
        this.cancellationToken = cancellationToken;
        if (includeSpatialAndFileStream == false)
        {
            return new IteratorDataReader(this, accessors);
        }

        // The spatial reader converts geometry values and unwraps SqlBytes; the plain reader
        // returns values unchanged.
        return new SpatialValueAccessor(this, accessors);
    }
}
