/*
 * Turns user-supplied column-name lists into per-column flags and per-action column lists on the
 * shared Context. Each name is matched to Context.SizedColumns by exact, case-sensitive string
 * equality on SchemaColumn.Name, so unmatched names change nothing. Ignore methods either set a
 * flag on matching columns or rebuild a Context list as every non-primary-key sized column minus
 * the named ones; the other Resolve methods append matches. The IsPrimaryKey filter only sees key
 * flags already set, so ResolvePrimaryKeyMappings decides which columns those rebuilt lists leave
 * out if it runs first. Validate methods wrap column-mapping calls and rethrow any failure with a
 * fixed message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	/// <summary>
	/// BulkOperation. Provides methods that only operate on the Database Server alone.
	/// </summary>
	public partial class BulkOperation: IDisposable
	{
		/// <summary>
		/// Flags every sized column whose schema name equals a listed name; several columns sharing
		/// that name are all flagged. The name list must not be null, since foreach over null
		/// throws NullReferenceException.
		/// </summary>
		private void ApplyIgnoreOnSynchronizeInsert()
		{
			foreach (string name in this.IgnoreOnSynchronizeInsertNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					tableColumn.IgnoreOnSynchronizeInsert = true;
		}

		/// <summary>
		/// Starts from every sized column that is not a primary key, then takes out the named
		/// ones. Names that match nothing leave the list unchanged.
		/// </summary>
		private void ResolveIgnoreOnSynchronizeMatchedAndCondition()
		{
			// Copies only the list reference, so the loop below still reads the caller's list.
			List<string> onSynchronizeMatchedAndConditionNames = this.IgnoreOnSynchronizeMatchedAndConditionNames;

			// Clearing first makes repeated calls give the same list instead of piling up
			// duplicates.
			this.Context.SynchronizeMatchedAndConditionColumns.Clear();
			// Example: sized columns Id (key), Name and Price with names ["Price"] end as [Name];
			// an empty name list leaves [Name, Price].
			this.Context.SynchronizeMatchedAndConditionColumns.AddRange(this.Context.SizedColumns.Where(q => !q.IsPrimaryKey));

			foreach (string name in onSynchronizeMatchedAndConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.SynchronizeMatchedAndConditionColumns.Remove(tableColumn);
		}

		/// <summary>
		/// Same rebuild as ResolveIgnoreOnSynchronizeMatchedAndCondition, but for the
		/// one-not-condition list: all non-key sized columns, minus each column whose schema name
		/// is listed.
		/// </summary>
		private void ResolveIgnoreOnSynchronizeMatchedAndOneNotCondition()
		{
			List<string> onSynchronizeMatchedAndOneNotConditionNames = this.IgnoreOnSynchronizeMatchedAndOneNotConditionNames;

			this.Context.SynchronizeMatchedAndOneNotConditionColumns.Clear();
			this.Context.SynchronizeMatchedAndOneNotConditionColumns.AddRange(this.Context.SizedColumns.Where(q => !q.IsPrimaryKey));

			foreach (string name in onSynchronizeMatchedAndOneNotConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.SynchronizeMatchedAndOneNotConditionColumns.Remove(tableColumn);
		}

		/// <summary>
		/// Sets IgnoreOnSynchronizeUpdate on each sized column matched by name; flags are only ever
		/// set to true here, never cleared.
		/// </summary>
		private void ApplyIgnoreOnSynchronizeUpdate()
		{
			foreach (string name in this.IgnoreOnSynchronizeUpdateNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					tableColumn.IgnoreOnSynchronizeUpdate = true;
		}

		/// <summary>
		/// Sets IgnoreOnUpdate on each matching sized column; listing a name twice just sets the
		/// same flag again.
		/// </summary>
		private void ApplyIgnoreOnUpdate()
		{
			foreach (string name in this.IgnoreOnUpdateNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					tableColumn.IgnoreOnUpdate = true;
		}

		/// <summary>
		/// Rebuilds UpdateMatchedAndConditionColumns as all non-key sized columns minus the listed
		/// names, discarding whatever the list held before.
		/// </summary>
		private void ResolveIgnoreOnUpdateMatchedAndCondition()
		{
			List<string> onUpdateMatchedAndConditionNames = this.IgnoreOnUpdateMatchedAndConditionNames;

			this.Context.UpdateMatchedAndConditionColumns.Clear();
			this.Context.UpdateMatchedAndConditionColumns.AddRange(this.Context.SizedColumns.Where(q => !q.IsPrimaryKey));

			foreach (string name in onUpdateMatchedAndConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.UpdateMatchedAndConditionColumns.Remove(tableColumn);
		}

		/// <summary>
		/// Same rebuild for UpdateMatchedAndOneNotConditionColumns; the list is cleared first, so
		/// earlier entries are lost.
		/// </summary>
		private void ResolveIgnoreOnUpdateMatchedAndOneNotCondition()
		{
			List<string> updateMatchedAndOneNotConditionNames = this.IgnoreOnUpdateMatchedAndOneNotConditionNames;

			this.Context.UpdateMatchedAndOneNotConditionColumns.Clear();
			this.Context.UpdateMatchedAndOneNotConditionColumns.AddRange(this.Context.SizedColumns.Where(q => !q.IsPrimaryKey));

			foreach (string name in updateMatchedAndOneNotConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.UpdateMatchedAndOneNotConditionColumns.Remove(tableColumn);
		}

		/// <summary>
		/// Appends without clearing, so a name listed twice, or a second call, adds the same column
		/// again.
		/// </summary>
		private void ResolveMergeMatchedAndCondition()
		{
			foreach (string name in this.MergeMatchedAndConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.MergeMatchedAndConditionColumns.Add(tableColumn);
		}

		/// <summary>
		/// Appends each sized column matching a listed name to
		/// MergeMatchedAndOneNotConditionColumns; no clearing and no duplicate check.
		/// </summary>
		private void ResolveMergeMatchedAndOneNotCondition()
		{
			foreach (string name in this.MergeMatchedAndOneNotConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.MergeMatchedAndOneNotConditionColumns.Add(tableColumn);
		}

		/// <summary>
		/// success starts false, so both a thrown exception and a false return from
		/// BuildColumnMappings end in the wrapped exception; after a false return the inner
		/// exception is null.
		/// </summary>
		private void ValidateColumnInput()
		{
			bool success = false;
			Exception innerException = null;

			try
			{
				List<string> columnInputNames = this.ColumnInputNames;
				success = BuildColumnMappings(columnInputNames);
			}
			catch (Exception ex)
			{
				innerException = ex;
			}

			if (!success)
				throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", innerException);
		}

		/// <summary>
		/// Runs two phases over the same name list: input columns first, then output columns. The
		/// output phase runs only when the input phase succeeded.
		/// </summary>
		private void ValidateColumnInputOutput()
		{
			bool success = false;
			Exception innerException = null;

			try
			{
				List<string> columnInputOutputName = this.ColumnInputOutputNames;
				success = AddInputColumns(columnInputOutputName);
			}
			catch (Exception ex)
			{
				innerException = ex;
			}

			// Both phases throw the same message, so only the inner exception, or its absence
			// after a false return, shows which phase failed.
			if (!success)
				throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", innerException);

			bool outputSuccess = false;
			Exception outputInnerException = null;

			try
			{
				List<string> columnInputOutputName = this.ColumnInputOutputNames;
				outputSuccess = AddOutputColumnsFromNames(columnInputOutputName);
			}
			catch (Exception ex)
			{
				outputInnerException = ex;
			}

			if (!outputSuccess)
				throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", outputInnerException);
		}

		/// <summary>
		/// Wraps AddOutputColumns the same way: a false return or any exception becomes one
		/// exception with the original as inner exception.
		/// </summary>
		private void ValidateColumnOutput()
		{
			bool success = false;
			Exception innerException = null;

			try
			{
				List<string> columnOutputNames = this.ColumnOutputNames;
				success = AddOutputColumns(columnOutputNames);
			}
			catch (Exception ex)
			{
				innerException = ex;
			}

			if (!success)
				throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", innerException);
		}

		/// <summary>
		/// Appends without clearing, so a name listed twice adds its column twice.
		/// ResolveIgnoreOnSynchronizeMatchedAndCondition clears SynchronizeMatchedAndConditionColumns, so calling
		/// it after this method discards these entries.
		/// </summary>
		private void ResolveSynchronizeMatchedAndCondition()
		{
			foreach (string name in this.SynchronizeMatchedAndConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.SynchronizeMatchedAndConditionColumns.Add(tableColumn);
		}

		/// <summary>
		/// Appends without clearing. ResolveIgnoreOnSynchronizeMatchedAndOneNotCondition clears
		/// SynchronizeMatchedAndOneNotConditionColumns, so calling it after this method discards these entries.
		/// </summary>
		private void ResolveSynchronizeMatchedAndOneNotCondition()
		{
			foreach (string name in this.SynchronizeMatchedAndOneNotConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.SynchronizeMatchedAndOneNotConditionColumns.Add(tableColumn);
		}

		/// <summary>
		/// Appends without clearing. ResolveIgnoreOnUpdateMatchedAndCondition clears
		/// UpdateMatchedAndConditionColumns, so calling it after this method discards these entries.
		/// </summary>
		private void ResolveUpdateMatchedAndCondition()
		{
			foreach (string name in this.UpdateMatchedAndConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.UpdateMatchedAndConditionColumns.Add(tableColumn);
		}

		/// <summary>
		/// Appends without clearing. ResolveIgnoreOnUpdateMatchedAndOneNotCondition clears
		/// UpdateMatchedAndOneNotConditionColumns, so calling it after this method discards these entries.
		/// </summary>
		private void ResolveUpdateMatchedAndOneNotCondition()
		{
			foreach (string name in this.UpdateMatchedAndOneNotConditionNames)
				foreach (ColumnMappingState tableColumn in this.Context.SizedColumns.Where(q => q.SchemaColumn.Name == name))
					this.Context.UpdateMatchedAndOneNotConditionColumns.Add(tableColumn);
		}

		/// <summary>
		/// Null and empty lists both count as no primary keys; only a list with at least one entry
		/// returns true.
		/// </summary>
		internal bool HasColumnPrimaryKeys()
		{
			return ((this.ColumnPrimaryKeyNames != null) && (this.ColumnPrimaryKeyNames.Count > 0));
		}

		/// <summary>
		/// Like every Has predicate here, it reports true only for a non-null list with one or more
		/// names, so a caller can test before iterating.
		/// </summary>
		private bool HasCoalesceDestinationOnMergeUpdate()
		{
			return ((this.CoalesceDestinationOnMergeUpdateNames != null) && (this.CoalesceDestinationOnMergeUpdateNames.Count > 0));
		}

		private bool HasCoalesceDestinationOnUpdate()
		{
			return ((this.CoalesceDestinationOnUpdateNames != null) && (this.CoalesceDestinationOnUpdateNames.Count > 0));
		}

		private bool HasCoalesceOnMergeUpdate()
		{
			return ((this.CoalesceOnMergeUpdateNames != null) && (this.CoalesceOnMergeUpdateNames.Count > 0));
		}

		private bool HasCoalesceOnUpdate()
		{
			return ((this.CoalesceOnUpdateNames != null) && (this.CoalesceOnUpdateNames.Count > 0));
		}

		private bool HasDeleteMatchedAndCondition()
		{
			return ((this.DeleteMatchedAndConditionNames != null) && (this.DeleteMatchedAndConditionNames.Count > 0));
		}

		private bool HasDeleteMatchedAndOneNotCondition()
		{
			return ((this.DeleteMatchedAndOneNotConditionNames != null) && (this.DeleteMatchedAndOneNotConditionNames.Count > 0));
		}

		private bool HasIgnoreOnInsert()
		{
			return ((this.IgnoreOnInsertNames != null) && (this.IgnoreOnInsertNames.Count > 0));
		}

		private bool HasIgnoreOnMergeInsert()
		{
			return ((this.IgnoreOnMergeInsertNames != null) && (this.IgnoreOnMergeInsertNames.Count > 0));
		}

		private bool HasIgnoreOnMergeMatchedAndCondition()
		{
			return ((this.IgnoreOnMergeMatchedAndConditionNames != null) && (this.IgnoreOnMergeMatchedAndConditionNames.Count > 0));
		}

		private bool HasIgnoreOnMergeMatchedAndOneNotCondition()
		{
			return ((this.IgnoreOnMergeMatchedAndOneNotConditionNames != null) && (this.IgnoreOnMergeMatchedAndOneNotConditionNames.Count > 0));
		}

		private bool HasIgnoreOnMergeUpdate()
		{
			return ((this.IgnoreOnMergeUpdateNames != null) && (this.IgnoreOnMergeUpdateNames.Count > 0));
		}

		private bool HasIgnoreOnSynchronizeInsert()
		{
			return ((this.IgnoreOnSynchronizeInsertNames != null) && (this.IgnoreOnSynchronizeInsertNames.Count > 0));
		}

		private bool HasIgnoreOnSynchronizeMatchedAndCondition()
		{
			return ((this.IgnoreOnSynchronizeMatchedAndConditionNames != null) && (this.IgnoreOnSynchronizeMatchedAndConditionNames.Count > 0));
		}

		private bool HasIgnoreOnSynchronizeMatchedAndOneNotCondition()
		{
			return ((this.IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null) && (this.IgnoreOnSynchronizeMatchedAndOneNotConditionNames.Count > 0));
		}

		private bool HasIgnoreOnSynchronizeUpdate()
		{
			return ((this.IgnoreOnSynchronizeUpdateNames != null) && (this.IgnoreOnSynchronizeUpdateNames.Count > 0));
		}

		private bool HasIgnoreOnUpdate()
		{
			return ((this.IgnoreOnUpdateNames != null) && (this.IgnoreOnUpdateNames.Count > 0));
		}

		private bool HasIgnoreOnUpdateMatchedAndCondition()
		{
			return ((this.IgnoreOnUpdateMatchedAndConditionNames != null) && (this.IgnoreOnUpdateMatchedAndConditionNames.Count > 0));
		}

		private bool HasIgnoreOnUpdateMatchedAndOneNotCondition()
		{
			return ((this.IgnoreOnUpdateMatchedAndOneNotConditionNames != null) && (this.IgnoreOnUpdateMatchedAndOneNotConditionNames.Count > 0));
		}

		private bool HasColumnInputNames()
		{
			return ((this.ColumnInputNames != null) && (this.ColumnInputNames.Count > 0));
		}

		private bool HasColumnInputOutput()
		{
			return ((this.ColumnInputOutputNames != null) && (this.ColumnInputOutputNames.Count > 0));
		}

		private bool HasMergeMatchedAndCondition()
		{
			return ((this.MergeMatchedAndConditionNames != null) && (this.MergeMatchedAndConditionNames.Count > 0));
		}

		private bool HasMergeMatchedAndOneNotCondition()
		{
			return ((this.MergeMatchedAndOneNotConditionNames != null) && (this.MergeMatchedAndOneNotConditionNames.Count > 0));
		}

		private bool HasColumnOutput()
		{
			return ((this.ColumnOutputNames != null) && (this.ColumnOutputNames.Count > 0));
		}

		private bool HasSynchronizeMatchedAndCondition()
		{
			return ((this.SynchronizeMatchedAndConditionNames != null) && (this.SynchronizeMatchedAndConditionNames.Count > 0));
		}

		private bool HasSynchronizeMatchedAndOneNotCondition()
		{
			return ((this.SynchronizeMatchedAndOneNotConditionNames != null) && (this.SynchronizeMatchedAndOneNotConditionNames.Count > 0));
		}

		private bool HasUpdateMatchedAndCondition()
		{
			return ((this.UpdateMatchedAndConditionNames != null) && (this.UpdateMatchedAndConditionNames.Count > 0));
		}

		private bool HasUpdateMatchedAndOneNotCondition()
		{
			return ((this.UpdateMatchedAndOneNotConditionNames != null) && (this.UpdateMatchedAndOneNotConditionNames.Count > 0));
		}

		/// <summary>
		/// For each key name, finds the schema column and either marks a matching existing
		/// read-only column as key or creates a new key column. The accessor is built from the
		/// original name, while the schema lookup uses the override name when one exists.
		/// </summary>
		private void ResolvePrimaryKeyMappings()
		{
			try
			{
				foreach (string name in this.ColumnPrimaryKeyNames)
				{
					string propertyName = name;
					{
						// Example: overrides {"CustomerId" → "CustId"} makes FindColumn look up
						// "CustId", while CreateAccessor below still gets "CustomerId".
						if ((this.ColumnNameOverrides != null)
							&& (this.ColumnNameOverrides.ContainsKey(propertyName)))
							propertyName = this.ColumnNameOverrides[propertyName];
					}

					bool found = false;

					ColumnValue primaryKeyColumn = this.Context.Metadata.CreateAccessor(name);

					// Passes the temp-table flag and CaseSensitive2 as they stand; the trailing
					// false is passed unchanged.
					GarbeNia.Internal.InformationSchema.Column col = FindColumn(propertyName, this.Context.IsTempTable, this.CaseSensitive2, false);

					foreach (ColumnMappingState sourceColumn in this.Context.ReadOnlyColumns)
					{
						// The schema column must be the same object, not just an equal name, and
						// the accessor text must match too; either difference sends the name to
						// the new-column branch.
						if (object.ReferenceEquals(sourceColumn.SchemaColumn, col)
							&& (sourceColumn.Reference.ToString() == primaryKeyColumn.ToString()))
						{
							found = true;

							// The guard keeps ConvertedColumns free of repeats: if a key name is
							// listed twice, the second pass finds the column already marked and
							// adds nothing.
							if (!sourceColumn.IsPrimaryKey)
							{
								sourceColumn.IsPrimaryKey = true;
								this.Context.ConvertedColumns.Add(sourceColumn);
							}

							// Stops at the first match, so at most one existing column is marked
							// per key name.
							break;
						}
					}

					if (!found)
					{
						ColumnMappingState keyTableColumn =
							new ColumnMappingState
							{
								Reference = primaryKeyColumn,
								SchemaColumn = col,
								Direction = ColumnMappingDirectionType.None,
								CollationName = col.Name,
								DbTypeName = col.EscapedName,
								ColumnName = col.EscapedName
							};

						keyTableColumn.DataTypeName = col.Alias;

						// Adding to SizedColumns lets the name-based lookups in the other methods
						// of this class find the new key column if they run afterwards.
						this.Context.SizedColumns.Add(keyTableColumn);

						// With merge enabled the new column goes only to SizedColumns and
						// ConvertedColumns, not to ReadOnlyColumns.
						if (!this.isMergeEnabled)
							this.Context.ReadOnlyColumns.Add(keyTableColumn);

						this.Context.ConvertedColumns.Add(keyTableColumn);
					}
				}
			}
			catch (Exception ex)
			{
				// Wraps any failure, including a null ColumnPrimaryKeyNames, but keys already
				// processed in earlier passes keep the changes made to them.
				throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", ex);
			}
		}

		/// <summary>
		/// Returns true only when the delete key-subset list exists and names at least one column.
		/// </summary>
		private bool HasColumnSynchronizeDeleteKeySubset()
		{
			return ((this.ColumnSynchronizeDeleteKeySubsetNames != null) && (this.ColumnSynchronizeDeleteKeySubsetNames.Count > 0));
		}
	}
}
