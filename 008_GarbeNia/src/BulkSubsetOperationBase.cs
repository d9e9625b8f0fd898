/// <summary>
/// Declares the contract for a bulk operation on a subset table: subclasses supply the source
/// table, the column mappings, subset-table naming and quoting, and the Execute step, while the
/// Operation field holds the GarbeNia.BulkOperation they act on.
/// </summary>
internal abstract class BulkSubsetOperationBase
{
	internal GarbeNia.BulkOperation Operation;

	internal abstract BulkExecutor Mapping { get; }

	internal abstract GarbeNia.Internal.InformationSchema.Table GetTable();

	internal abstract string GetSubsetTableName();

	internal abstract System.Collections.Generic.List<BulkContext> GetColumnMappings();

	internal abstract void SetColumnMappings(System.Collections.Generic.List<BulkContext> mappingInfoList);

	internal abstract string BuildSubsetTableName(string tableName);

	internal abstract string QuoteName(string tableName);

	internal abstract void Execute();

	internal abstract string ComposeSubsetName(string fieldName, string fieldDbName);

	protected BulkSubsetOperationBase()
	{
	}

	/// <summary>
	/// Static and not readonly, so every instance shares one value, and assigning it anywhere
	/// changes it for all of them.
	/// </summary>
	internal static string SubsetPrefix = "ZZZSUBSET_";
}
