/*
 * Converts loosely typed values, such as those read from a database, to a requested type, and
 * materializes sequences into lists. ConvertValue and ConvertToType share one fallback chain, in
 * generic and Type-based forms. ToOptimizedList may preallocate capacity when the
 * EntityFrameworkManager memory option is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Serialization;
using System.Linq.Expressions;
internal static class ObjectExtensions
{
  internal static T0 CastTo<T0>(this object @this)
  {
    return (T0)@this;
  }

  internal static T0 ConvertValue<T0>(this object @this)
  {
    if (@this != default(object))
    {
      var targetType = typeof(T0);
      if (@this.GetType() == targetType)
      {
        return (T0)@this;
      }

      // The value's own converter is asked first, then the target type's converter. For example,
      // the string "42" with an int target is parsed by the int converter.
      var converter = TypeDescriptor.GetConverter(@this);
      if (converter != default(object))
      {
        if (converter.CanConvertTo(targetType))
        {
          return (T0)converter.ConvertTo(@this, targetType);
        }
      }

      converter = TypeDescriptor.GetConverter(targetType);
      if (converter != default(object))
      {
        if (converter.CanConvertFrom(@this.GetType()))
        {
          return (T0)converter.ConvertFrom(@this);
        }
      }

      // DBNull becomes null only after both converters have declined it.
      if (@this == DBNull.Value)
      {
        return (T0)(object)null;
      }
    }

    return (T0)@this;
  }

  internal static object ConvertToType(this object @this, Type type)
  {
    if (@this != default(object))
    {
      var targetType = type;
      if (@this.GetType() == targetType)
      {
        return @this;
      }

      var converter = TypeDescriptor.GetConverter(@this);
      if (converter != default(object))
      {
        if (converter.CanConvertTo(targetType))
        {
          return converter.ConvertTo(@this, targetType);
        }
      }

      converter = TypeDescriptor.GetConverter(targetType);
      if (converter != default(object))
      {
        if (converter.CanConvertFrom(@this.GetType()))
        {
          return converter.ConvertFrom(@this);
        }
      }

      if (@this == DBNull.Value)
      {
        return default(object);
      }
    }

    return @this;
  }

  public static List<T0> ToOptimizedList<T0>(this IEnumerable<T0> @this, int capacity = 0)
  {
    // An existing List is returned itself, not copied, so the caller shares the source list.
    var list = @this as List<T0>;
    if (list != default(object))
    {
      return list;
    }

    if (EntityFrameworkManager.UseToListMemoryOptimized)
    {
      var size = capacity;
      var collection = @this as ICollection;
      if (collection != default(object))
      {
        // Collections above 20000 items round the capacity up to a multiple of 1000, so 20001
        // becomes 21000; smaller counts are used exactly.
        const int roundTo = 1000;
        var threshold = 20000;
        size = collection.Count;
        if (size > threshold)
        {
          size = roundTo * (int)Math.Ceiling(size / (double)roundTo);
        }
      }

      // Preallocation happens only at 1000 or more; a sequence that is not an ICollection relies
      // on the capacity argument, whose default of 0 falls through to ToList.
      if (size >= 1000)
      {
        list = new List<T0>(size);
        list.AddRange(@this);
        return list;
      }
    }

    return @this.ToList();
  }
}
