using System;
using System.Diagnostics;

namespace GarbeNia
{
    /// <summary>
    /// All the options for a Bulk Operation like <see cref="BulkOperation"/>.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// These fields are the backing store for the properties below. Writing a field directly
        /// skips the BulkOperationActions.Add call in its setter, so the change is stored here but never recorded
        /// for replay.
        /// </summary>
        internal string insertNotMatchedFilter;
        internal string mergeNotMatchedFilter;
        internal string synchronizeNotMatchedFilter;
        internal string mergeMatchedFilter;
        internal string synchronizeMatchedFilter;
        internal string updateMatchedFilter;
        internal string deleteMatchedFilter;
        internal string updatePrimaryKeyFilter;
        internal string mergePrimaryKeyFilter;
        internal string insertPrimaryKeyFilter;
        internal string deletePrimaryKeyFilter;
        internal string synchronizePrimaryKeyDeleteFilter;
        internal string synchronizePrimaryKeyMergeFilter;
        internal string columnSynchronizeDeleteKeySubsetFilter;
        internal string mergeStagingFilter;
        internal string insertStagingFilter;
        internal string updateStagingFilter;
        internal string deleteStagingFilter;
        internal string synchronizeDeleteDestinationFilter;
        internal string synchronizeSoftDeleteFilter;
        internal Action<string> logAction;
        internal Stopwatch sqlStopwatch;
        internal bool useStopwatch;

        /// <summary>
        /// Represents any additional filter condition used to filter the staging table before processing the <c>MERGE</c>
        /// query in the database table.
        /// </summary>
        public string MergeStagingTableFilterFormula
        {
            // Returns null until a value is set, because no default is assigned.
            get => mergeStagingFilter;
            // Each setter stores the value first and then records a lambda that repeats the same
            // property assignment on x. Because that assignment goes through x's own setter,
            // replaying it also records the value on x.
            set
            {
                mergeStagingFilter = value;
                // The lambda captures this assignment's value, not the field, so a later set or a
                // direct write to the field leaves this entry unchanged. Every assignment adds a
                // new entry, even a repeated value or null.
                BulkOperationActions.Add(x => x.MergeStagingTableFilterFormula = value);
            }
        }

        /// <summary>
        /// Represents any additional filter condition used to filter the staging table before processing the <c>INSERT</c>
        /// query in the database table.
        /// </summary>
        public string InsertStagingTableFilterFormula
        {
            get => insertStagingFilter;
            set
            {
                insertStagingFilter = value;
                BulkOperationActions.Add(x => x.InsertStagingTableFilterFormula = value);
            }
        }

        /// <summary>
        /// Represents any additional filter condition used to filter the staging table before processing the <c>UPDATE</c>
        /// query in the database table.
        /// </summary>
        public string UpdateStagingTableFilterFormula
        {
            get => updateStagingFilter;
            set
            {
                updateStagingFilter = value;
                BulkOperationActions.Add(x => x.UpdateStagingTableFilterFormula = value);
            }
        }

        /// <summary>
        /// Represents any additional filter condition used to filter the staging table before processing the <c>DELETE</c> query
        /// in the database table.
        /// </summary>
        public string DeleteStagingTableFilterFormula
        {
            get => deleteStagingFilter;
            set
            {
                deleteStagingFilter = value;
                BulkOperationActions.Add(x => x.DeleteStagingTableFilterFormula = value);
            }
        }

        /// <summary>
        /// Represents any additional filter condition used to check in the database destination table the row already deleted.
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula
        {
            get => synchronizeDeleteDestinationFilter;
            // Works like the staging filters: the value is stored, then queued with one entry for
            // each assignment.
            set
            {
                synchronizeDeleteDestinationFilter = value;
                BulkOperationActions.Add(x => x.SynchronizeDeleteDestinationTableFilterFormula = value);
            }
        }

        /// <summary>
        /// Represents the formula used to soft delete rows in the database destination table when synchronizing.
        /// </summary>
        public string SynchronizeSoftDeleteFormula
        {
            get => synchronizeSoftDeleteFilter;
            // Stored and queued like the filter properties, with one entry for each assignment.
            set
            {
                synchronizeSoftDeleteFilter = value;
                BulkOperationActions.Add(x => x.SynchronizeSoftDeleteFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN NOT MATCHED</c> if not empty.
        /// </summary>
        public string InsertNotMatchedAndFormula
        {
            get => insertNotMatchedFilter;
            // The getter returns whatever was last assigned through this setter or written to the
            // field. An empty string is stored and queued like any other value.
            set
            {
                insertNotMatchedFilter = value;
                BulkOperationActions.Add(x => x.InsertNotMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN NOT MATCHED</c> if not empty.
        /// </summary>
        public string MergeNotMatchedAndFormula
        {
            get => mergeNotMatchedFilter;
            set
            {
                mergeNotMatchedFilter = value;
                BulkOperationActions.Add(x => x.MergeNotMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN NOT MATCHED</c> if not empty.
        /// </summary>
        public string SynchronizeNotMatchedAndFormula
        {
            get => synchronizeNotMatchedFilter;
            set
            {
                synchronizeNotMatchedFilter = value;
                BulkOperationActions.Add(x => x.SynchronizeNotMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN MATCHED</c> if not empty.
        /// </summary>
        public string MergeMatchedAndFormula
        {
            get => mergeMatchedFilter;
            set
            {
                mergeMatchedFilter = value;
                BulkOperationActions.Add(x => x.MergeMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN MATCHED</c> if not empty.
        /// </summary>
        public string SynchronizeMatchedAndFormula
        {
            get => synchronizeMatchedFilter;
            set
            {
                synchronizeMatchedFilter = value;
                BulkOperationActions.Add(x => x.SynchronizeMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN MATCHED</c> if not empty.
        /// </summary>
        public string UpdateMatchedAndFormula
        {
            get => updateMatchedFilter;
            set
            {
                updateMatchedFilter = value;
                BulkOperationActions.Add(x => x.UpdateMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED> WHEN MATCHED</c> if not empty.
        /// </summary>
        public string DeleteMatchedAndFormula
        {
            get => deleteMatchedFilter;
            set
            {
                deleteMatchedFilter = value;
                BulkOperationActions.Add(x => x.DeleteMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <PRIMARY KEY COLUMNS>=<STAGING PRIMARY KEY COLUMNS></c> if not empty.
        /// </summary>
        public string UpdatePrimaryKeyAndFormula
        {
            get => updatePrimaryKeyFilter;
            // Same pattern as the other formula setters: the field is updated before the entry is
            // queued, so the getter already returns the new value when BulkOperationActions.Add runs.
            set
            {
                updatePrimaryKeyFilter = value;
                BulkOperationActions.Add(x => x.UpdatePrimaryKeyAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <PRIMARY KEY COLUMNS>=<STAGING PRIMARY KEY COLUMNS></c> if not empty.
        /// </summary>
        public string MergePrimaryKeyAndFormula
        {
            get => mergePrimaryKeyFilter;
            set
            {
                mergePrimaryKeyFilter = value;
                BulkOperationActions.Add(x => x.MergePrimaryKeyAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED></c> if not empty.
        /// </summary>
        public string InsertPrimaryKeyAndFormula
        {
            get => insertPrimaryKeyFilter;
            set
            {
                insertPrimaryKeyFilter = value;
                BulkOperationActions.Add(x => x.InsertPrimaryKeyAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND <SPECIFIED></c> if not empty.
        /// </summary>
        public string DeletePrimaryKeyAndFormula
        {
            get => deletePrimaryKeyFilter;
            set
            {
                deletePrimaryKeyFilter = value;
                BulkOperationActions.Add(x => x.DeletePrimaryKeyAndFormula = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND DestinationTable.<KEY COLUMNS>=StagingTable.<KEY COLUMNS></c> if not empty.
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaDelete
        {
            get => synchronizePrimaryKeyDeleteFilter;
            // This property and SynchronizePrimaryKeyAndFormulaMerge use separate fields and
            // separate entries. Setting one never changes the other.
            set
            {
                synchronizePrimaryKeyDeleteFilter = value;
                BulkOperationActions.Add(x => x.SynchronizePrimaryKeyAndFormulaDelete = value);
            }
        }

        /// <summary>
        /// Represents column that must be set as <c>AND DestinationTable.<KEY COLUMNS>=StagingTable.<KEY COLUMNS></c> if not empty.
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaMerge
        {
            get => synchronizePrimaryKeyMergeFilter;
            set
            {
                synchronizePrimaryKeyMergeFilter = value;
                BulkOperationActions.Add(x => x.SynchronizePrimaryKeyAndFormulaMerge = value);
            }
        }

        /// <summary>
        /// Represents sub set column that must be used when the application delete the row in the destination table with
        /// the primary key set in the staging table.
        /// </summary>
        public string ColumnSynchronizeDeleteKeySubsetFormula
        {
            get => columnSynchronizeDeleteKeySubsetFilter;
            // Stored and queued in the same way as the other synchronize formulas, with one entry
            // for each assignment.
            set
            {
                columnSynchronizeDeleteKeySubsetFilter = value;
                BulkOperationActions.Add(x => x.ColumnSynchronizeDeleteKeySubsetFormula = value);
            }
        }

        /// <summary>
        /// Indicates if a <c>Stopwatch</c> must be used to measure the SQL executing time.
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime
        {
            get => useStopwatch;
            // Like the other setters, this records the flag even when it is false, so replaying
            // the entry can clear a flag set earlier.
            set
            {
                useStopwatch = value;
                BulkOperationActions.Add(x => x.UseStopwatchForSqlExecutingTime = value);
            }
        }

        /// <summary>
        /// Instance object for <c>Stopwatch</c>.
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime
        {
            get => sqlStopwatch;
            // This entry holds a reference to the same Stopwatch instance. Any object this
            // assignment is replayed on shares one timer with this one, and each sees the other's
            // starts, stops and resets.
            set
            {
                sqlStopwatch = value;
                BulkOperationActions.Add(x => x.StopwatchForSqlExecutingTime = value);
            }
        }

        /// <summary>
        /// Invokes this method if present to log information via SQL Query, constants, time information ...
        /// </summary>
        public Action<string> Log
        {
            get => logAction;
            // This entry holds the same delegate instance, and null is recorded like any other
            // value. Replaying it can replace a logger that was set earlier.
            set
            {
                logAction = value;
                BulkOperationActions.Add(x => x.ProgressHandler = value);
            }
        }
    }
}
