/// <summary>
/// Holds conversion helpers and a list builder. ConvertTo and ConvertToType share one strategy: a
/// value that is null or already of the target type passes through unchanged. Otherwise the
/// source's TypeConverter is tried, then the target's, then DBNull maps to null, and anything left
/// falls to a plain cast. ToListOptimized avoids copying when the input is already a List and can
/// preallocate capacity for large collections.
/// </summary>
internal static class ObjectExtensions
{
	internal static T0 CastTo<T0>(this object @this)
	{
		return (T0)@this;
	}

	internal static T0 ConvertTo<T0>(this object @this)
	{
		if ((@this == null ? false : true))
		{
			global::System.Type targetType = typeof(T0);
			if (!(@this.GetType() == targetType))
			{
				global::System.ComponentModel.TypeConverter converter = global::System.ComponentModel.TypeDescriptor.GetConverter(@this);
				if (converter != null)
				{
					if ((converter.CanConvertTo(targetType) ? true : false))
					{
						return (T0)converter.ConvertTo(@this, targetType);
					}
				}
				// For ConvertTo<int>("42"), the string's converter cannot convert to int, so
				// Int32Converter's ConvertFrom yields 42 here.
				converter = global::System.ComponentModel.TypeDescriptor.GetConverter(targetType);
				if (converter != null)
				{
					if ((converter.CanConvertFrom(@this.GetType()) ? true : false))
					{
						return (T0)converter.ConvertFrom(@this);
					}
				}
				if (@this == global::System.DBNull.Value)
				{
					return (T0)(object)null;
				}
			}
		}
		// A value that no converter handles reaches this cast and throws InvalidCastException if
		// it is not compatible with T0.
		return (T0)@this;
	}

	internal static object ConvertToType(this object @this, global::System.Type type)
	{
		if ((@this == null ? false : true))
		{
			global::System.Type targetType = type;
			if (!(@this.GetType() == targetType))
			{
				global::System.ComponentModel.TypeConverter converter = global::System.ComponentModel.TypeDescriptor.GetConverter(@this);
				if (converter != null)
				{
					if ((converter.CanConvertTo(targetType) ? true : false))
					{
						return converter.ConvertTo(@this, targetType);
					}
				}
				converter = global::System.ComponentModel.TypeDescriptor.GetConverter(targetType);
				if (converter != null)
				{
					if ((converter.CanConvertFrom(@this.GetType()) ? true : false))
					{
						return converter.ConvertFrom(@this);
					}
				}
				if (@this == global::System.DBNull.Value)
				{
					return null;
				}
			}
		}
		return @this;
	}

	public static global::System.Collections.Generic.List<T0> ToListOptimized<T0>(this global::System.Collections.Generic.IEnumerable<T0> @this, int capacity = 0)
	{
		global::System.Collections.Generic.List<T0> list = @this as global::System.Collections.Generic.List<T0>;
		if (list != null)
		{
			// The same instance is returned, so later changes to the result also change the
			// caller's list.
			return list;
		}
		if (global::Z.EntityFramework.Extensions.EntityFrameworkManager.UseToListMemoryOptimized)
		{
			int size = capacity;
			global::System.Collections.ICollection collection = @this as global::System.Collections.ICollection;
			if (collection != null)
			{
				int roundTo = 1000;
				int exactSizeLimit = 20000;
				// A non-generic collection's Count replaces the capacity argument; above 20000 it
				// rounds up to a multiple of 1000, so 20001 becomes 21000 while 20000 stays
				// unchanged.
				size = collection.Count;
				if (size > exactSizeLimit)
				{
					size = roundTo * (int)global::System.Math.Ceiling((double)size / roundTo);
				}
			}
			if (size >= 1000)
			{
				list = new global::System.Collections.Generic.List<T0>(size);
				list.AddRange(@this);
				return list;
			}
		}
		return global::System.Linq.Enumerable.ToList<T0>(@this);
	}
}
