/*
 * Converts loosely typed values to a requested type and turns sequences into lists. ConvertValue
 * and ConvertToType follow the same order. A value whose runtime type already matches is returned
 * as is. Otherwise the TypeDescriptor converter of the value's type is tried, then the converter
 * of the target type, then DBNull is mapped to null. When nothing applies, the value is cast or,
 * untyped, returned unchanged. ToListOptimized reuses an existing List<T> and can presize large
 * lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Schema;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions;

internal static class ObjectConversionExtensions
{
    internal static T CastTo< T >(this object @this)
    {
        return (T)@this;
    }

    // Convert
    internal static T ConvertValue< T >(this object @this)
    {
        if (@this is not null)
        {
            var targetType = typeof(T);
            // Only an exact runtime type match short-circuits. A derived type still goes through
            // the converters.
            if (@this.GetType() == targetType)
            {
                return (T)@this;
            }
            else
            {
                // Native
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(@this);
                if (converter is not null)
                {
                    // The value's own converter is asked first. For example,
                    // ConvertValue<string>(5) uses the int converter's ConvertTo and yields "5".
                    if (converter.CanConvertTo(targetType))
                    {
                        return (T)converter.ConvertTo(@this, targetType);
                    }
                }

                // Foreign
                converter = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
                if (converter is not null)
                {
                    // This is reached only when the source converter declines. For example, "42"
                    // to int is refused by the string converter but accepted by the int
                    // converter's ConvertFrom, giving 42.
                    if (converter.CanConvertFrom(@this.GetType()))
                    {
                        return (T)converter.ConvertFrom(@this);
                    }
                }

                // DBNull
                if (@this == (object)DBNull.Value)
                {
                    // Unboxing null works for reference and nullable T, but throws for a
                    // non-nullable value type.
                    return (T)(object)null;
                }
            }
        }

        // A null input, or a value no converter handled, ends in a plain cast. An incompatible
        // type throws InvalidCastException here.
        return (T)@this;
    }


    // Convert
    internal static object ConvertToType(this object @this, Type type)
    {
        if (@this is not null)
        {
            var targetType = type;
            if (@this.GetType() == targetType)
            {
                return @this;
            }
            else
            {
                // Native
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(@this);
                if (converter is not null)
                {
                    if (converter.CanConvertTo(targetType))
                    {
                        return converter.ConvertTo(@this, targetType);
                    }
                }

                // Foreign
                converter = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
                if (converter is not null)
                {
                    if (converter.CanConvertFrom(@this.GetType()))
                    {
                        return converter.ConvertFrom(@this);
                    }
                }

                // DBNull
                if (@this == (object)DBNull.Value)
                {
                    return null;
                }
            }
        }

        return @this;
    }
    public static List< T > ToListOptimized< T >(this IEnumerable< T > @this, int capacity = 0)
    {
        // An existing list is returned as the same instance, not a copy, so later changes to the
        // result also change the source.
        List< T > list = @this as List< T >;
        if (list is not null)
        {
            return list;
        }

        if (EntityFrameworkManager.UseToListMemoryOptimized)
        {
            var size = capacity;
            var collection = @this as ICollection;
            if (collection is not null)
            {
                var roundTo = 1000;
                var threshold = 20000;
                // For an ICollection, its Count replaces the capacity argument. For any other
                // sequence, the capacity argument is used.
                size = collection.Count;
                if (size > threshold)
                {
                    // Above 20000 the size is rounded up to a multiple of 1000: a Count of 20500
                    // gives ceil(20.5) = 21, so 21000. A Count of 15000 is kept as is.
                    size = roundTo * (int)Math.Ceiling((double)size / roundTo);
                }
            }

            // Sizes below 1000, including the default capacity of 0 for a plain sequence, fall
            // through to the ordinary ToList.
            if (size >= 1000)
            {
                list = new List<T>(size);
                list.AddRange(@this);
                return list;
            }
        }

        return @this.ToList();
    }
}
