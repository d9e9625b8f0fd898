using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using GarbeNia;

/// <summary>
/// Represents the AccessorIterator.
/// </summary>
internal partial class AccessorIterator
{
	/// <summary>
	/// Returns a data reader; accessors are required.
	/// </summary>
	public virtual IDataReader ToDataReader()
	{
		throw new Exception("ToDataReader require accessors. " + ExceptionMessage.GeneralException);
	}

	/// <summary>
	/// Returns a data reader that reads the values of the accessors.
	/// </summary>
	public virtual IDataReader ToDataReader(IEnumerable<Accessor> accessors, CancellationToken cancellationToken)
	{
		CancellationToken = cancellationToken;
		return new AccessorDataReader(this, accessors);
	}

	/// <summary>
	/// Returns a data reader that reads the values of the accessors.
	/// </summary>
	public virtual IDataReader ToDataReader(IEnumerable<Accessor> accessors, bool returnValue, CancellationToken cancellationToken)
	{
		CancellationToken = cancellationToken;
		// With returnValue, spatial values are converted to SQL Server bytes for the bulk copy.
		if (!returnValue)
		{
			return new AccessorDataReader(this, accessors);
		}
		return new SpatialDataReader(this, accessors);
	}
}
