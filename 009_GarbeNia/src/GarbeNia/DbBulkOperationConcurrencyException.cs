/*
 * Builds the concurrency exception with its standard message and works out which source items in
 * an index range are absent from the ZZZ_Index column of the returned table. For DataRow sources,
 * Entries comes from a zzz_entity column. A zzz_UpdateCommand column instead triggers a reflective
 * call whose thrown error is kept in RowsAffectedError. Other sources expose the missing items
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace GarbeNia
{
    public class DbBulkOperationConcurrencyException : Exception
    {
        public IEnumerable<object> Entries;
        internal object RowsAffectedError;

        internal DbBulkOperationConcurrencyException(DataTable table, DataSource2 notAffectedBy, int min, int max) : base(ExceptionMessage.DbBulkOperationConcurrencyException)
        {
            // A Count of -1 skips all work, leaving both Entries and RowsAffectedError null.
            if (notAffectedBy.Count != -1)
            {
                HashSet<int> hashedAffectedBy = new HashSet<int>();

                for (int i = 0; i < table.Rows.Count; i++)
                {
                    // The HashSet collapses repeated index values, so a row reported twice still
                    // counts once.
                    hashedAffectedBy.Add(Convert.ToInt32(table.Rows[i]["ZZZ_Index"]));
                }

                List<int> notAffectedByIndexList = new List<int>();
                // Scans min through max inclusive; e.g. min 5 and max 8 with ZZZ_Index values 5
                // and 7 yields 6 and 8. If min is above max, nothing is added.
                for (int zzz_index = min; zzz_index <= max; zzz_index++)
                {
                    if (!hashedAffectedBy.Contains(zzz_index)) notAffectedByIndexList.Add(zzz_index);
                }

                // Each missing index is turned into its source item through GetItemAt, in
                // ascending index order.
                List<object> notAffectedByRowList = notAffectedByIndexList.Select(i => notAffectedBy.GetItemAt(i)).ToList();

                // If every index in the range is present, the list is empty and no entry is kept.
                if (notAffectedByRowList.Count > 0 && notAffectedByRowList[0] is DataRow)
                {

                    DataTable tableNotAffected = ((DataRow)notAffectedByRowList[0]).Table;

                    // EF
                    if (tableNotAffected.Columns.Contains("zzz_entity"))
                    {
                        // Select is deferred, so the zzz_entity values are read each time Entries
                        // is enumerated, not here.
                        Entries = notAffectedByRowList.Cast<DataRow>().Select(i => i["zzz_entity"]);
                    }
                    else if (tableNotAffected.Columns.Contains("zzz_UpdateCommand"))
                    {
                        var command = ((DataRow)notAffectedByRowList[0])["zzz_UpdateCommand"];

                        // Reads the non-public Translator property of the first row's command,
                        // then looks up its non-public ValidateRowsAffected method.
                        object translator = command.GetType().GetProperty("Translator", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(command, null);
                        var methodInfo = translator.GetType().GetMethod("ValidateRowsAffected", BindingFlags.Instance | BindingFlags.NonPublic);

                        try
                        {
                            // Passes 0 and the command as arguments; the result is discarded, and
                            // only a thrown exception is kept.
                            methodInfo.Invoke(translator, new[] { 0, command });
                        }
                        catch (Exception ex)
                        {
                            // MethodInfo.Invoke wraps a thrown exception in
                            // TargetInvocationException, so InnerException is the one the invoked
                            // method raised. If nothing is thrown, the field stays null.
                            RowsAffectedError = ex.InnerException;
                        }
                    }
                }
                else
                {
                    // Also reached when the list is empty, so Entries becomes an empty list rather
                    // than null.
                    Entries = notAffectedByRowList;
                }
            }
        }
    }
}
