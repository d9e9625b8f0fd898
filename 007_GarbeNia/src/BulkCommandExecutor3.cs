/*
 * Applies bulk delete, insert, merge and update by opening the target table directly as a
 * TableDirect command and walking the current batch of source rows through a result-set reader.
 * Delete, merge and update seek each row by its key values, then change the matched row in place.
 * Insert adds a new record for every row. The four Finish*Command overrides pass their work to the
 * matching ExecuteInputFor* method. When RequiresRowsAffectedValidation is set, each changed row
 * bumps the affected counters and builds an audit entry, which goes into AuditBag only if
 * IsAuditEnabled; DefaultColumns values are read back into the source data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Threading;
using GarbeNia;

internal class BulkCommandExecutor3 : BulkExecutor
{
	public void ExecuteInput(BulkOperation bulkOperation)
	{
	}

	/// <summary>
	/// Blocks the calling thread for bulkOperation.DelayIntervalValue; the context argument is not
	/// read.
	/// </summary>
	public void WaitDelayInterval(BulkContext context, BulkOperation bulkOperation)
	{
		Thread.Sleep(bulkOperation.DelayIntervalValue);
	}

	/// <summary>
	/// Builds one audit entry per output row, chosen by a case-sensitive match of the "$action"
	/// column against INSERT, UPDATE or DELETE. For example, for an UPDATE row and column Name,
	/// OldValue comes from "Name_zzzdeleted" and NewValue from "Name_zzzinserted". INSERT reads
	/// only "_zzzinserted" columns and DELETE reads only "_zzzdeleted" columns.
	/// </summary>
	public void AddAuditEntries(BulkOperation bulkOperation, DataTable dtOutput)
	{
		foreach (DataRow row in dtOutput.Rows)
		{
			AuditEntry auditEntry = null;

			if (row["$action"].ToString() == "INSERT")
			{
				auditEntry = new AuditEntry()
				{
					TableName = bulkOperation.Context.TargetName,
					Date = DateTime.Now,
					Action = AuditActionType.Insert,
					Values = new List<AuditEntryItem>()
				};

				// Insert entries cover InputColumns, while the update and delete branches below
				// cover OutputColumns, so the output table must carry the suffixed columns for
				// whichever set applies.
				foreach (var column in bulkOperation.Context.InputColumns)
				{
					var value = row[column.CollationName + "_zzzinserted"];
					auditEntry.Values.Add(new AuditEntryItem()
					{
						ColumnName = column.CollationName,
						NewValue = value
					});
				}
			}
			else if (row["$action"].ToString() == "UPDATE")
			{
				auditEntry = new AuditEntry()
				{
					TableName = bulkOperation.Context.TargetName,
					Date = DateTime.Now,
					Action = AuditActionType.Update,
					Values = new List<AuditEntryItem>()
				};

				foreach (var column in bulkOperation.Context.OutputColumns)
				{
					var newValue = row[column.CollationName + "_zzzinserted"];
					var oldValue = row[column.CollationName + "_zzzdeleted"];
					auditEntry.Values.Add(new AuditEntryItem()
					{
						ColumnName = column.CollationName,
						OldValue = oldValue,
						NewValue = newValue
					});
				}
			}
			else if (row["$action"].ToString() == "DELETE")
			{
				auditEntry = new AuditEntry()
				{
					TableName = bulkOperation.Context.TargetName,
					Date = DateTime.Now,
					Action = AuditActionType.Delete,
					Values = new List<AuditEntryItem>()
				};

				foreach (var column in bulkOperation.Context.OutputColumns)
				{
					var value = row[column.CollationName + "_zzzdeleted"];
					auditEntry.Values.Add(new AuditEntryItem()
					{
						ColumnName = column.CollationName,
						OldValue = value
					});
				}
			}

			bulkOperation.AuditBag.Add(auditEntry);
		}
	}

	public override ConnectionHolder CreateConnectionHandle(BulkContext context)
	{
		return new TimedConnectionOpener(context.Operation);
	}

	/// <summary>
	/// For each source row, fills keyValues from ConvertedColumns, seeks that key in the table and
	/// deletes the row if found. A row with no match is passed over: it is not counted and gets no
	/// audit entry.
	/// </summary>
	protected internal void ExecuteInputForBulkDelete(BulkContext context, DbCommand command)
	{
		// A command that already has text is used as given. Only a blank one is pointed at the
		// target table and given a timeout.
		if (string.IsNullOrEmpty(command.CommandText))
		{
			command.CommandText = context.Operation.Context.TargetName;
			command.CommandType = System.Data.CommandType.TableDirect;
			CommandCloner.AddCommandTimeout(command, context.Operation.Context.ProviderInfo.Prefix);
		}

		var bulkOperation = context.Operation;

		// The array is allocated once and reused for every row. Each ConvertedColumn writes into
		// the slot at its OrdinalPosition, so these positions must lie in 0..Count-1.
		var keyValues = new object[bulkOperation.Context.ConvertedColumns.Count];

		using (var reader = CommandCloner.ExecuteReader(command, 1))
		{
			// Both bounds are inclusive. With CurrentIndex 0 and MaxIndex 2, three rows are
			// processed and MoveNext is called three times, so CurrentData must sit just before
			// the batch's first row.
			for (var pos = context.CurrentIndex; pos <= context.MaxIndex; pos++)
			{
				context.CurrentData.MoveNext();

				foreach (var column in bulkOperation.Context.ConvertedColumns)
				{
					keyValues[column.OrdinalPosition] = context.CurrentData.GetValue(column.Reference);
				}

				if (SqlCeResultSetAccessors.Seek(reader, 1, keyValues))
				{
					// Read after a successful Seek makes the matched row current, so the GetValue
					// and Delete calls below act on it.
					reader.Read();

					if (bulkOperation.RequiresRowsAffectedValidation)
					{
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Deleted, 1);

						var auditEntry = new AuditEntry()
						{
							TableName = bulkOperation.Context.TargetName,
							Date = DateTime.Now,
							Action = AuditActionType.Delete,
							Values = new List<AuditEntryItem>()
						};

						if (bulkOperation.IsAuditEnabled)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}

						// Old values are taken from the reader before the Delete call below
						// removes the row.
						foreach (var column in bulkOperation.Context.OutputColumns)
						{
							auditEntry.Values.Add(new AuditEntryItem()
							{
							    ColumnName = column.CollationName,
							    OldValue = reader.GetValue(column.SchemaColumn.Ordinal),
							});
						}
					}
					SqlCeResultSetAccessors.Delete(reader);
				}
			}
		}
	}

	/// <summary>
	/// Performs no key lookup. For each source row it creates a record, copies the SkippedColumns
	/// values to their schema ordinals and inserts it.
	/// </summary>
	protected internal void ExecuteInputForBulkInsert(BulkContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(command.CommandText))
		{
			command.CommandText = context.Operation.Context.TargetName;
			command.CommandType = System.Data.CommandType.TableDirect;
		}

		var bulkOperation = context.Operation;

		using (var reader = CommandCloner.ExecuteReader(command, 1))
		{
			for (var pos = context.CurrentIndex; pos <= context.MaxIndex; pos++)
			{
				context.CurrentData.MoveNext();

				var output = SqlCeResultSetAccessors.CreateRecord(reader);

				foreach (var column in bulkOperation.Context.SkippedColumns)
				{
					var ordinal = column.SchemaColumn.Ordinal;
					SqlCeRecordAccessors.SetRecordValue(output, ordinal, context.CurrentData.GetValue(column.Reference));
				}

				// The call with 2 is used exactly when the code below reads values back from the
				// reader after the insert, for counting and auditing or for DefaultColumns.
				// Otherwise the call with 1 is used.
				if (bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.DefaultColumns.Count > 0)
					SqlCeResultSetAccessors.Insert(reader, output, 2);
				else
					SqlCeResultSetAccessors.Insert(reader, output, 1);

				if (bulkOperation.RequiresRowsAffectedValidation)
				{
					bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
					bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);

					var auditEntry = new AuditEntry()
					{
						TableName = bulkOperation.Context.TargetName,
						Date = DateTime.Now,
						Action = AuditActionType.Insert,
						Values = new List<AuditEntryItem>()
					};

					if (bulkOperation.IsAuditEnabled)
					{
						bulkOperation.AuditBag.Add(auditEntry);
					}

					// NewValue is read from the reader after the insert, so it holds what the
					// reader reports for the stored row rather than the source value.
					foreach (var column in bulkOperation.Context.OutputColumns)
					{
						auditEntry.Values.Add(new AuditEntryItem()
						{
						    ColumnName = column.CollationName,
						    NewValue = reader.GetValue(column.SchemaColumn.Ordinal),
						});
					}
				}

				// Writes the reader's values for DefaultColumns back into the current source row,
				// so the caller's data matches what the table now holds.
				if (bulkOperation.Context.DefaultColumns.Count > 0)
				{
					foreach (var column in bulkOperation.Context.DefaultColumns)
					{
						var value = reader.GetValue(column.SchemaColumn.Ordinal);
						context.CurrentData.SetValue(column.Reference, value);
					}
				}
			}
		}
	}

	/// <summary>
	/// Seeks each row by key. A match follows the update path, with columns filtered by
	/// IgnoreOnMergeUpdate. No match follows the insert path, with SkippedColumns filtered by
	/// IgnoreOnMergeInsert. The counters record Updated or Inserted to match.
	/// </summary>
	protected internal void ExecuteInputForBulkMerge(BulkContext context, DbCommand command)
	{
		AuditEntry auditEntry = null;

		if (string.IsNullOrEmpty(command.CommandText))
		{
			command.CommandText = context.Operation.Context.TargetName;
			command.CommandType = System.Data.CommandType.TableDirect;
			CommandCloner.AddCommandTimeout(command, context.Operation.Context.ProviderInfo.Prefix);
		}

		var bulkOperation = context.Operation;

		var keyValues = new object[bulkOperation.Context.ConvertedColumns.Count];

		using (var reader = CommandCloner.ExecuteReader(command, 1))
		{
			for (var pos = context.CurrentIndex; pos <= context.MaxIndex; pos++)
			{
				context.CurrentData.MoveNext();

				foreach (var column in bulkOperation.Context.ConvertedColumns)
				{
					keyValues[column.OrdinalPosition] = context.CurrentData.GetValue(column.Reference);
				}

				if (SqlCeResultSetAccessors.Seek(reader, 1, keyValues))
				{
					reader.Read();

					// Clears any entry left over from the previous source row, because auditEntry
					// is declared outside the loop.
					auditEntry = null;

					if (bulkOperation.RequiresRowsAffectedValidation)
					{
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);

						auditEntry = new AuditEntry()
						{
							TableName = bulkOperation.Context.TargetName,
							Date = DateTime.Now,
							Action = AuditActionType.Update,
							Values = new List<AuditEntryItem>()
						};

						if (bulkOperation.IsAuditEnabled)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}

						foreach (var column in bulkOperation.Context.OutputColumns)
						{
							auditEntry.Values.Add(new AuditEntryItem()
							{
							    ColumnName = column.CollationName,
							    OldValue = reader.GetValue(column.SchemaColumn.Ordinal),
							});
						}
					}

					// Keeps every TypedColumn unless ActionType is Merge. For Merge, it drops a
					// column flagged IgnoreOnMergeUpdate on itself or on its Mapping, so that
					// table value stays unchanged. The list is rebuilt for every matched row.
					var updateColumns = bulkOperation.Context.TypedColumns
						.Where(x => context.Operation.ActionType != BulkOperationActionType.Merge
							|| (!x.IgnoreOnMergeUpdate && (x.Mapping == null || !x.Mapping.IgnoreOnMergeUpdate)))
						.ToList();

					foreach (var column in updateColumns)
					{
						var ordinal = column.SchemaColumn.Ordinal;
						SqlCeResultSetAccessors.SetValue(reader, ordinal, context.CurrentData.GetValue(column.Reference));
					}

					SqlCeResultSetAccessors.Update(reader);

					// Values were added in OutputColumns order, so index i pairs with column i.
					// This is the same condition that created auditEntry above, so the entry is
					// never null here.
					if (bulkOperation.RequiresRowsAffectedValidation)
					{
						for (var index = 0; index < bulkOperation.Context.OutputColumns.Count; index++)
						{
							var column = bulkOperation.Context.OutputColumns[index];
							auditEntry.Values[index].NewValue = reader.GetValue(column.SchemaColumn.Ordinal);
						}
					}

					if (bulkOperation.Context.DefaultColumns.Count > 0)
					{
						foreach (var column in bulkOperation.Context.DefaultColumns)
						{
							context.CurrentData.SetValue(column.Reference, reader.GetValue(column.SchemaColumn.Ordinal));
						}
					}
				}
				else
				{
					var output = SqlCeResultSetAccessors.CreateRecord(reader);

					// Uses the same rule as the update filter, but with IgnoreOnMergeInsert. A
					// dropped column is left unset in the new record.
					var insertColumns = bulkOperation.Context.SkippedColumns
						.Where(x => context.Operation.ActionType != BulkOperationActionType.Merge
							|| (!x.IgnoreOnMergeInsert && (x.Mapping == null || !x.Mapping.IgnoreOnMergeInsert)))
						.ToList();

					foreach (var column in insertColumns)
					{
						var ordinal = column.SchemaColumn.Ordinal;
						SqlCeRecordAccessors.SetRecordValue(output, ordinal, context.CurrentData.GetValue(column.Reference));
					}

					if (bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.DefaultColumns.Count > 0)
						SqlCeResultSetAccessors.Insert(reader, output, 2);
					else
						SqlCeResultSetAccessors.Insert(reader, output, 1);

					if (bulkOperation.RequiresRowsAffectedValidation)
					{
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);

						auditEntry = new AuditEntry()
						{
							TableName = bulkOperation.Context.TargetName,
							Date = DateTime.Now,
							Action = AuditActionType.Insert,
							Values = new List<AuditEntryItem>()
						};

						if (bulkOperation.IsAuditEnabled)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}

						foreach (var column in bulkOperation.Context.OutputColumns)
						{
							auditEntry.Values.Add(new AuditEntryItem()
							{
							    ColumnName = column.CollationName,
							    NewValue = reader.GetValue(column.SchemaColumn.Ordinal),
							});
						}
					}

					if (bulkOperation.Context.DefaultColumns.Count > 0)
					{
						foreach (var column in bulkOperation.Context.DefaultColumns)
						{
							context.CurrentData.SetValue(column.Reference, reader.GetValue(column.SchemaColumn.Ordinal));
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Works like the matched branch of merge, but uses all TypedColumns. Rows whose key is not
	/// found are passed over, with no insert and no count.
	/// </summary>
	protected internal void ExecuteInputForBulkUpdate(BulkContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(command.CommandText))
		{
			command.CommandText = context.Operation.Context.TargetName;
			command.CommandType = System.Data.CommandType.TableDirect;
			CommandCloner.AddCommandTimeout(command, context.Operation.Context.ProviderInfo.Prefix);
		}
		var bulkOperation = context.Operation;

		var keyValues = new object[bulkOperation.Context.ConvertedColumns.Count];

		using (var reader = CommandCloner.ExecuteReader(command, 1))
		{
			for (var pos = context.CurrentIndex; pos <= context.MaxIndex; pos++)
			{
				context.CurrentData.MoveNext();

				foreach (var column in bulkOperation.Context.ConvertedColumns)
				{
					keyValues[column.OrdinalPosition] = context.CurrentData.GetValue(column.Reference);
				}

				if (SqlCeResultSetAccessors.Seek(reader, 1, keyValues))
				{
					reader.Read();

					AuditEntry auditEntry = null;

					if (bulkOperation.RequiresRowsAffectedValidation)
					{
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);
						bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);

						auditEntry = new AuditEntry()
						{
							TableName = bulkOperation.Context.TargetName,
							Date = DateTime.Now,
							Action = AuditActionType.Update,
							Values = new List<AuditEntryItem>()
						};

						if (bulkOperation.IsAuditEnabled)
						{
							bulkOperation.AuditBag.Add(auditEntry);
						}

						foreach (var column in bulkOperation.Context.OutputColumns)
						{
							auditEntry.Values.Add(new AuditEntryItem()
							{
							    ColumnName = column.CollationName,
							    OldValue = reader.GetValue(column.SchemaColumn.Ordinal),
							});
						}
					}

					foreach (var column in bulkOperation.Context.TypedColumns)
					{
						var ordinal = column.SchemaColumn.Ordinal;

						// With UpdateIfNotNull, a source value of null or DBNull leaves the
						// existing table value in place. Every other column is always overwritten,
						// even with null.
						if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
						{
							var value = context.CurrentData.GetValue(column.Reference);

							if (value != DBNull.Value)
							{
								if (value != null)
									SqlCeResultSetAccessors.SetValue(reader, ordinal, context.CurrentData.GetValue(column.Reference));
							}
						}
						else
						{
							SqlCeResultSetAccessors.SetValue(reader, ordinal, context.CurrentData.GetValue(column.Reference));
						}
					}

					// Update runs before the NewValue and default reads below, so those reads see
					// the values after the write.
					SqlCeResultSetAccessors.Update(reader);

					if (bulkOperation.RequiresRowsAffectedValidation)
					{
						for (var index = 0; index < bulkOperation.Context.OutputColumns.Count; index++)
						{
							var column = bulkOperation.Context.OutputColumns[index];
							auditEntry.Values[index].NewValue = reader.GetValue(column.SchemaColumn.Ordinal);
						}
					}

					if (bulkOperation.Context.DefaultColumns.Count > 0)
					{
						foreach (var column in bulkOperation.Context.DefaultColumns)
						{
							context.CurrentData.SetValue(column.Reference, reader.GetValue(column.SchemaColumn.Ordinal));
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first index in SchemaTable.Indexes whose Names include every ConvertedColumn's
	/// CollationName; extra columns in the index are allowed. It throws if that index has
	/// CaseSensitive false, or if no index qualifies. With zero ConvertedColumns, containsAllKeys
	/// stays true, so the first index is chosen.
	/// </summary>
	protected internal LoadOptions GetUniqueIndexForKeys(BulkContext context)
	{
		foreach (var index in context.Operation.Context.SchemaTable.Indexes)
		{
			var containsAllKeys = true;

			foreach (var column in context.Operation.Context.ConvertedColumns)
			{
				// Each key column overwrites the flag, and the break stops at the first name that
				// is missing.
				containsAllKeys = index.Names.Contains(column.CollationName);

				if (!containsAllKeys)
					break;
			}

			if (containsAllKeys)
			{
				if (!index.CaseSensitive)
					throw new Exception("Only unique index are supported at this moment.");

				return index;
			}
		}

		throw new Exception("No index found for the primary keys.");
	}

	/// <summary>
	/// Each output row's "ZZZ_Index" selects which source row to update. For example, ZZZ_Index 4
	/// with default column Id writes row["Id_zzzinserted"] into source row 4's Id.
	/// </summary>
	internal void SetIdentityValues(BulkContext context, DataTable dtOutput)
	{
		var bulkOperation = context.Operation;

		foreach (DataRow row in dtOutput.Rows)
		{
			int index = Convert.ToInt32(row["ZZZ_Index"]);
			foreach (var column in bulkOperation.Context.DefaultColumns)
			{
				var value = row[column.CollationName + "_zzzinserted"];
				context.CurrentData.SetValue(index, column.Reference, value);
			}
		}
	}

	/// <summary>
	/// Each of the four Finish*Command overrides forwards its context and command unchanged to the
	/// matching ExecuteInputFor* method.
	/// </summary>
	public override void FinishDeleteCommand(BulkContext context, DbCommand command)
	{
		ExecuteInputForBulkDelete(context, command);
	}

	public override void FinishInsertCommand(BulkContext context, DbCommand command)
	{
		ExecuteInputForBulkInsert(context, command);
	}

	public override void FinishMergeCommand(BulkContext context, DbCommand command)
	{
		ExecuteInputForBulkMerge(context, command);
	}

	public override void FinishUpdateCommand(BulkContext context, DbCommand command)
	{
		ExecuteInputForBulkUpdate(context, command);
	}
}
