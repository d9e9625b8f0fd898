/*
 * Holds ownership and table-splitting flags for an entity entry and derives from them whether the
 * entity is basic.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;

namespace Z.EntityFramework.Extensions
{
	public class InternalEntityEntryZInfo
	{
		public bool IsOwner = false;
		public bool IsTableSplitting = false;
		public bool IsOwnedInDifferentTable = false;

		/// <summary>
		/// True only when IsOwner and IsTableSplitting are both false; IsOwnedInDifferentTable does
		/// not affect it.
		/// </summary>
		public bool IsBasicEntity
		{
			get
			{
				return !IsOwner && !IsTableSplitting;
			}
		}
		/// <summary>
		/// Sets no flags from the entry, so a new instance reports IsBasicEntity as true.
		/// </summary>
		public InternalEntityEntryZInfo(InternalEntityEntry internalEntityEntry)
		{
		}
	}
}
