/*
 * Holds options that are both stored on this object and recorded for later replay onto a
 * BulkOperation. Each setter captures the assigned value and adds a delegate to PendingCallbacks
 * that assigns the same-named property on a given BulkOperation. It then writes the value to a
 * backing field, which the getter reads. Nothing is applied to a BulkOperation here, so values
 * reach an operation only when the queued delegates are run elsewhere. CustomProvider also differs
 * in its getter, which falls back to BulkOperationManager.CustomProvider when no value is stored.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Transactions;
namespace GarbeNia;
public partial class BulkOperationOptions : IDisposable
{
	/// <summary>
	/// The list reference itself is queued and stored, not a copy. Items added to the caller's list
	/// after this assignment are seen when the callback later runs.
	/// </summary>
	public List<string> OnMergeUpdateInputNames { get => ColumnFilter34; set {
			var value2 = value;
			// Each assignment adds another delegate rather than replacing an earlier one, so
			// setting the property twice queues two assignments. If they are replayed in order,
			// the later value wins.
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.OnMergeUpdateInputNames = value2;
			});
			// The getter returns this field, so reading the property back gives the last value set
			// even before any replay.
			ColumnFilter34 = value2;
		} }
	public List<string> OnMergeInsertInputNames { get => ColumnFilter35; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.OnMergeInsertInputNames = value2;
			});
			ColumnFilter35 = value2;
		} }
	public List<string> OnSynchronizeUpdateInputNames { get => ColumnFilter36; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.OnSynchronizeUpdateInputNames = value2;
			});
			ColumnFilter36 = value2;
		} }
	public List<string> OnSynchronizeInsertInputNames { get => ColumnFilter37; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.OnSynchronizeInsertInputNames = value2;
			});
			ColumnFilter37 = value2;
		} }
	public List<string> ColumnStagingTableFormulaNames { get => ColumnFilter38; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.ColumnStagingTableFormulaNames = value2;
			});
			ColumnFilter38 = value2;
		} }
	public List<string> IgnoreColumnOutputNames { get => ColumnFilter39; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.IgnoreColumnOutputNames = value2;
			});
			ColumnFilter39 = value2;
		} }
	public bool CommandParameterAddRowIndex { get => TrackChanges; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.CommandParameterAddRowIndex = value2;
			});
			TrackChanges = value2;
		} }
	public string CommandParameterPrefix { get => DestinationSchema; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.CommandParameterPrefix = value2;
			});
			DestinationSchema = value2;
		} }
	public string CommandParameterSuffix { get => DestinationTable; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.CommandParameterSuffix = value2;
			});
			DestinationTable = value2;
		} }
	public bool UseCompile { get => UseTempTable; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.UseCompile = value2;
			});
			UseTempTable = value2;
		} }
	/// <summary>
	/// The callback hands the BulkOperation this same connection instance; no new connection is
	/// created here.
	/// </summary>
	public virtual DbConnection Connection { get => Connection3; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.Connection = value2;
			});
			Connection3 = value2;
		} }
	public string ConnectionName { get => ConnectionString2; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.ConnectionName = value2;
			});
			ConnectionString2 = value2;
		} }
	public string ConnectionString { get => ProviderInvariantName; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.ConnectionString = value2;
			});
			ProviderInvariantName = value2;
		} }
	/// <summary>
	/// The factory is stored and queued as is and is not invoked here.
	/// </summary>
	public Func<DbConnection> ConnectionFactory { get => ConnectionFactory3; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.ConnectionFactory = value2;
			});
			ConnectionFactory3 = value2;
		} }
	/// <summary>
	/// Assigning null still queues a null for the BulkOperation. The getter here then falls back to
	/// BulkOperationManager.CustomProvider.
	/// </summary>
	public CustomProvider CustomProvider { get => CustomProviderInstance ?? BulkOperationManager.CustomProvider; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.CustomProvider = value2;
			});
			CustomProviderInstance = value2;
		} }
	/// <summary>
	/// Typed as object, so any value is accepted and passed through unchecked.
	/// </summary>
	public object DataSource { get => ResourceHandle; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.DataSource = value2;
			});
			ResourceHandle = value2;
		} }
	public bool Debug1 { get => DetectChangesEnabled; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.Debug1 = value2;
			});
			DetectChangesEnabled = value2;
		} }
	public string DestinationTableName { get => TargetName; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.DestinationTableName = value2;
			});
			TargetName = value2;
		} }
	public string DestinationSchemaName { get => SourceName; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.DestinationSchemaName = value2;
			});
			SourceName = value2;
		} }
	public bool DisableDotCheckForEscapeTableName { get => PreserveOrder; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.DisableDotCheckForEscapeTableName = value2;
			});
			PreserveOrder = value2;
		} }
	public bool IncludeGraph { get => StrictMode; set {
			var value2 = value;
			PendingCallbacks.Add(delegate(BulkOperation x)
			{
				x.IncludeGraph = value2;
			});
			StrictMode = value2;
		} }
}
