/*
 * Builds the concurrency exception for a bulk operation by working out which source items have no
 * index among the rows returned in dataTable. The missing indexes are mapped back to items, then
 * exposed through Entries or, for rows carrying an update command, through
 * UpdateValidationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace GarbeNia
{
	/// <summary>
	/// An exception that can be raised when a concurrency exception has occured.
	/// </summary>
	public class DbBulkOperationConcurrencyException : Exception
	{
		internal object UpdateValidationException;
		public IEnumerable<object> Entries;

		internal DbBulkOperationConcurrencyException(DataTable dataTable, IDataSource recordAffectedList, int mainOperationIndexOffset, int mainOperationIndexCount) : base(ExceptionMessage.DbBulkOperationConcurrencyException)
		{
			// A Count of -1 skips all the work below, so Entries and UpdateValidationException
			// stay null.
			if (recordAffectedList.Count != -1)
			{
				var existsRecordAffected = new HashSet<int>();

				for (int i = 0; i < dataTable.Rows.Count; i++)
				{
					existsRecordAffected.Add(Convert.ToInt32(dataTable.Rows[i]["ZZZ_Index"]));
				}

				var notExistsRecordAffected = new List<int>();

				// Example: returned indexes {0, 2} with offset 0 and count 3 visit 0 through 3 and
				// collect 1 and 3.
				for (int i = mainOperationIndexOffset; i <= mainOperationIndexCount; i++)
				{
					if (!existsRecordAffected.Contains(i))
					{
						notExistsRecordAffected.Add(i);
					}
				}

				var notExistsRecordAffectedList = notExistsRecordAffected.Select(x => recordAffectedList.GetItem(x)).ToList();

				// Only the first item decides the branch. An empty list falls to the else branch,
				// so Entries becomes an empty list.
				if (notExistsRecordAffectedList.Count > 0 && notExistsRecordAffectedList[0] is DataRow)
				{
					var dt = ((DataRow)notExistsRecordAffectedList[0]).Table;

					// Entries here is a deferred Select, so each row's zzz_entity cell is read
					// only when Entries is enumerated.
					if (dt.Columns.Contains("zzz_entity"))
					{
						// Entity Framework Extensions
						Entries =
							notExistsRecordAffectedList
								.Cast<DataRow>()
								.Select(x => x["zzz_entity"]);
					}
					else if (dt.Columns.Contains("zzz_UpdateCommand"))
					{
						var command = ((DataRow)notExistsRecordAffectedList[0])["zzz_UpdateCommand"];
						// Reaches the command's non-public Translator and its ValidateRowsAffected
						// by reflection and calls it with 0 rows affected so that it raises its
						// own error. Invoke wraps that error in TargetInvocationException, which
						// is why InnerException is kept.
						var translator = command.GetType().GetProperty("Translator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(command, null);
						var validateRowsAffected = translator.GetType().GetMethod("ValidateRowsAffected", BindingFlags.NonPublic | BindingFlags.Instance);
						try
						{
							validateRowsAffected.Invoke(translator, new object[] { 0, command });
						}
						catch (Exception ex)
						{
							this.UpdateValidationException = ex.InnerException;
						}
					}
				}
				else
				{
					Entries = notExistsRecordAffectedList;
				}
			}
		}
	}
}
