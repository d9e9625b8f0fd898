using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data.Linq;

/// <summary>A basic data context class.</summary> ///
/// <seealso cref="System.Data.Linq.DataContext"/>
internal class ExecutionResult : DataContext
{
	/// <summary>Initializes a new instance of the data context class.</summary>
	///
	/// <param name="connection">The connection.</param>
	/// <param name="mapping">   The mapping.</param>
	internal ExecutionResult(DbConnection connection, MappingSource mapping) : base (connection, mapping)
	{
	}
}
