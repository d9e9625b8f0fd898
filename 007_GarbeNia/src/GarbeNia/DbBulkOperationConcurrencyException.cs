using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace GarbeNia
{
    /// <summary>
    /// Thrown when rows of a batch were not affected: they were modified or deleted since they were
    /// read. Entries holds the items of those rows.
    /// </summary>
    public class DbBulkOperationConcurrencyException : Exception
    {
        internal object UpdateValidationException;
        public IEnumerable<object> Entries;

        /// <summary>
        /// The rows of dataTable name, in their ZZZ_Index column, the items of the batch (from
        /// startIndex to endIndex in source) that were affected; the others are the entries.
        /// </summary>
        internal DbBulkOperationConcurrencyException(DataTable dataTable, BulkDataWriter source, int startIndex, int endIndex) : base(ExceptionMessage.DbBulkOperationConcurrencyException)
        {
            if (source.Count == -1)
            {
                return;
            }

            var affected = new HashSet<int>();
            foreach (DataRow row in dataTable.Rows)
            {
                affected.Add(Convert.ToInt32(row["ZZZ_Index"]));
            }

            var notAffected = new List<object>();
            for (var i = startIndex; i <= endIndex; i++)
            {
                if (!affected.Contains(i))
                {
                    notAffected.Add(source.GetItemAt(i));
                }
            }

            if (notAffected.Count > 0 && notAffected[0] is DataRow firstRow)
            {
                if (firstRow.Table.Columns.Contains("zzz_entity"))
                {
                    Entries = notAffected.Cast<DataRow>().Select(x => x["zzz_entity"]).ToList();
                }
                else if (firstRow.Table.Columns.Contains("zzz_UpdateCommand"))
                {
                    // A row of Entity Framework's own update command: its translator reports the
                    // concurrency failure in Entity Framework's own exception.
                    var command = firstRow["zzz_UpdateCommand"];
                    var translator = command.GetType().GetProperty("Translator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(command, null);
                    var validateRowsAffected = translator.GetType().GetMethod("ValidateRowsAffected", BindingFlags.NonPublic | BindingFlags.Instance);
                    try
                    {
                        validateRowsAffected.Invoke(translator, new object[] { 0L, command });
                    }
                    catch (TargetInvocationException ex)
                    {
                        UpdateValidationException = ex.InnerException;
                    }
                }
            }
            else
            {
                Entries = notAffected;
            }
        }
    }
}
