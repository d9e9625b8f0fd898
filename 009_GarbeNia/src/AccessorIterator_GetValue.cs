/*
 * Reads and writes member values of the iterator's items through accessors. A computed root
 * accessor stands for the row number. An optional accessor with a positive `Precision` returns its
 * value as text cut to that length. `GetValueType` samples the first item when none is loaded,
 * flagging it so the following `MoveNext` replays it.
 */
using System;
using GarbeNia;

/// <summary>
/// Represents the AccessorIterator.
/// </summary>
internal partial class AccessorIterator 
{
	/// <summary>
	/// GetValue.
	/// </summary>
	public virtual object GetValue(Accessor accessor)
	{
		if (accessor.IsComputed && accessor is RootAccessor)
		{
			// The first item therefore reports 0, the second 1.
			return CurrentPosition;
		}
		else if (Current != null)
		{
			if (accessor.IsOptional)
			{
				var value = accessor.GetValue(Current);
				if (value != null && value != DBNull.Value)
				{
					// Gives text, not the original type: value 12345 with `Precision` 3 returns
					// "123", while "ab" stays "ab".
					if (accessor.Precision > 0)
					{
						var str = value.ToString();
						return str.Substring(0, Math.Min(str.Length, accessor.Precision));
					}
				}
				return value;
			}
			else
			{
				return accessor.GetValue(Current);
			}
		}
		else
		{
			throw new Exception(string.Format($"The item at position {{0}} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValue)." + ExceptionMessage.ContactUsForMoreInformation(), Position));
		}
	}

	/// <summary>
	/// GetValueType.
	/// </summary>
	public virtual Type GetValueType(Accessor accessor)
	{
		if (accessor.IsComputed && accessor is RootAccessor)
		{
			return typeof(int);
		}
		else if (Current == null)
		{
			// Reads one item ahead to sample a value; the flag makes the next `MoveNext` return
			// this item again. If the source is empty, `Current` stays null and the method throws
			// below.
			MoveNext();
			ResetPending = true;
		}
		if (Current != null)
		{
			// A null accessor value of the sample item gives object.
			return accessor.GetValue(Current)?.GetType() ?? typeof(object);
		}
		else
		{
			throw new Exception(string.Format($"The item at position {{0}} is null. The DataSource cannot contains null DataRow/Entity (AccessorIterator.GetValueType)." + ExceptionMessage.ContactUsForMoreInformation(), Position));
		}
	}

	/// <summary>
	/// SetValue.
	/// </summary>
	public virtual void SetValue(Accessor accessor, object value)
	{
		if (Current != null)
		{
			accessor.SetValue(Current, value);
		}
		else
		{
			throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
		}
	}

	/// <summary>
	/// SetValue.
	/// </summary>
	public virtual void SetValue(int position, Accessor accessor, object value)
	{
		// Writes by index into `Items` without moving `Current` or the position.
		var ent = Items[position];
		if (ent != null)
		{
			accessor.SetValue(ent, value);
		}
		else
		{
			throw new Exception("Value cannot be set on null object. " + ExceptionMessage.GeneralException);
		}
	}
}
