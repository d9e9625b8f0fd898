using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

internal partial class DataSourceBase
{
    #region CreateAccessor
    /// <summary>
    /// Creates an Accessor according to the source type.
    /// Implicit Accessor is the generic way to create any kind of accessor.
    /// </summary>
    /// <param name="accessorExpresionPath">Path of the accessor expression</param>
    /// <returns>The created accessor expression</returns>
    public virtual IAccessor CreateAccessor(string accessorExpresionPath)
    {
        return new Accessor(accessorExpresionPath);
    }
    #endregion
    
    #region CreateAccessor
    /// <summary>
    /// Creates an Accessor according to the source type.
    /// Implicit Accessor is the generic way to create any kind of accessor.
    /// </summary>
    /// <param name="members">Members of the accessor expression</param>
    /// <returns>The created accessor expression</returns>
    public virtual IAccessor CreateAccessor(params System.Reflection.MemberInfo[] members)
    {
        return new Accessor(members);
    }
    #endregion
    
    #region CreateAccessor
    /// <summary>
    /// Creates an Accessor according to the source type.
    /// Implicit Accessor is the generic way to create any kind of accessor.
    /// </summary>
    /// <param name="accessor">Accessor </param>
    /// <returns>The created accessor expression</returns>
    public virtual IAccessor CreateAccessor(Accessor accessor)
    {
        // The given accessor is returned unchanged; subclasses override this to turn it into a
        // source-specific accessor.
        return accessor;
    }
    #endregion

    #region CreateIndexerAccessor
    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="ordinal">The Ordinal</param>
    /// <returns>The created accessor</returns>
    public virtual IAccessor CreateIndexerAccessor(int ordinal)
    {
        // The ordinal is wrapped in brackets to form an indexer path; for example, 2 gives "[2]".
        return new Accessor("[" + ordinal + "]");
    }
    #endregion

    #region CreateIndexerAccessor
    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="name">The Name</param>
    /// <returns>The created accessor</returns>
    public virtual IAccessor CreateIndexerAccessor(string name)
    {
        return new Accessor("[" + name + "]");
    }
    #endregion

    #region GetValue
    /// <summary>
    /// Return the value of the accessor for the current item in the data source.
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <returns>The value of the accessor</returns>
    public virtual object GetValue(IAccessor accessor)
    {
        // A special accessor that is not a SpecialAccessor falls through and is read from the
        // current item like any other accessor.
        if (accessor.IsSpecial)
        {
            if (accessor is SpecialAccessor) return CurrentPosition;
        }

        if (CurrentItem != null)
        {
            if (accessor.AutoTruncate)
            {
                var value = accessor.GetValue(CurrentItem);

                // Truncation applies only to non-null values when a positive size is set; a size
                // of zero or less returns the value unchanged.
                if (value != null && value != DBNull.Value && accessor.AutoTruncateSize > 0)
                {
                    string stringValue = value.ToString();
                    // The value is cut to at most AutoTruncateSize characters, so "abcdef" with
                    // size 4 gives "abcd" and "ab" stays "ab". The result is always a string, even
                    // if the value was not.
                    return stringValue.Substring(0, Math.Min(stringValue.Length, accessor.AutoTruncateSize));
                }            
                return value;
            }

            return accessor.GetValue(CurrentItem);
        }

        // A null current item is rejected, either because nothing has been read yet or because the
        // source holds a null element.
        throw new Exception(String.Format("The item at position {0} is null. The DataSource cannot contains null DataRow/Entity. For more information, contact us: info@vendor.example", Position));
    }
    #endregion

    #region GetValueType
    /// <summary>
    /// Return the type of the value returned by the accessor.
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <returns>The type of the value</returns>
    public virtual Type GetValueType(IAccessor accessor)
    {
        if (accessor.IsSpecial)
        {
            if (accessor is SpecialAccessor) return typeof(int);
        }

        // Before the first read there is no item to inspect, so one item is fetched ahead.
        // MovePending makes the next MoveNext return that item instead of skipping past it.
        if (CurrentItem == null)
        {
            MoveNext();
            MovePending = true;
        }

        if (CurrentItem != null)
        {
            // The type comes from the current value; a null value carries no type, so object is
            // returned for it.
            var value = accessor.GetValue(CurrentItem);
            return value == null || value == DBNull.Value ? typeof(object) : value.GetType();
        }

        throw new Exception(String.Format("The item at position {0} is null. The DataSource cannot contains null DataRow/Entity. For more information, contact us: info@vendor.example", Position));
    }
    #endregion

    #region SetValue
    /// <summary>
    /// Set the value on the accessor on the current item in the data source. 
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <param name="value">The value to be set</param>
    public virtual void SetValue(IAccessor accessor, object value)
    {
        if (CurrentItem != null)
        {
            accessor.SetValue(CurrentItem, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
        }
    }
    #endregion

    #region SetValue
    /// <summary>
    /// Set the value on the accessor at the specified position in the data source. 
    /// </summary>
    /// <param name="position">The begining position to begin the operation. The value is calculated from zero.</param>
    /// <param name="accessor">The accessor</param>
    /// <param name="value">The value to be set</param>
    public virtual void SetValue(int position, IAccessor accessor, object value)
    {
        // Reading by position needs ItemList, which only the IList constructor sets; other sources
        // throw unless they override this method.
        object obj = ItemList[position];

        if (obj != null)
        {
            accessor.SetValue(obj, value);
        }
        else
        {
            throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
        }
    }
    #endregion

    #region ToDataReader
    /// <summary>
    /// Converts the source to a data reader.
    /// </summary>
    /// <returns>The created IDataReader</returns>
    public virtual IDataReader ToDataReader()
    {
        throw new Exception("ToDataReader require accessors. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
    }
    #endregion

    #region ToDataReader
    /// <summary>
    /// Converts the source to a data reader.
    /// </summary>
    /// <param name="acessors">Specified the accessors to used</param>
    /// <returns>The created IDataReader</returns>
    public virtual IDataReader ToDataReader(IEnumerable<IAccessor> acessors)
    {
        return new DataSourceReader(this, acessors);
    }
    #endregion
}
