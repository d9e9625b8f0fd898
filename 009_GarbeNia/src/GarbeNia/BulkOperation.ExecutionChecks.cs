/*
 * Logs the start and end of a bulk execution with optional stopwatch timing, keeps row counts per
 * mapped table and overall, and makes several decisions about how the operation runs: trigger
 * handling, which output columns to read back, validation of the parallel settings, whether bulk
 * update applies, and whether keys must be looked up. LogExecutionStart and LogExecutionEnd
 * bracket one execution. The start creates and starts the stopwatch and the end stops it, so the
 * end must follow a start. Both send the same text to the capture buffer, DebugWriter and
 * LogCallback. MatchPrimaryKeys and MatchIdentityRecords append to Context.Warnings, which
 * HasMatchedRecords, ValidatePrimaryKeys and PrepareOutputColumns then read.
 */
using System;
using System.Diagnostics;
using System.Text;
using GarbeNia.Internal.InformationSchema;
using System.Collections.Generic;
using GarbeNia.Internal;
using System.Linq;

namespace GarbeNia {
    /// <summary>
    /// Metadata and helper methods to execute bulk operation
    /// </summary>
    public partial class BulkOperation : IDisposable {
        /// <summary>
        /// Builds the start entry in order: formatter output, then the mapped name, then the local
        /// start time. It sends that entry to every sink that is enabled.
        /// </summary>
        internal void LogExecutionStart(dynamic command) {
            // Action
            string strLog = null;

            if (CaptureSql) {
                // The buffer is created only once, so captured text from later executions on this
                // instance is appended to it.
                if (_LogDump == null) {
                    _LogDump = new StringBuilder();
                }
            }
            if (UseStopwatchForSqlExecutingTime) {
                if (ExecutionTimer == null) {
                    ExecutionTimer = new Stopwatch();
                }
                // The stopwatch is reused between executions, so a start without a matching
                // LogExecutionEnd makes the next start throw here.
                if (ExecutionTimer.IsRunning) {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }
                ExecutionTimer.Start();
            }
            var timer = new StringBuilder();
            // The formatter writes into the same builder before the name lines are added, so its
            // text comes first in the entry.
            if (LogFormatter != null) {
                this.LogFormatter(command, timer);
            }

            // Name
            timer.AppendLine("Copy : " + Context.MappedName);

            // Result
            timer.AppendLine("Executing at " + DateTime.Now);
            strLog = timer.ToString();

            if (CaptureSql) {
                _LogDump.Append(strLog);
            }
            if (DebugWriter != null) {
                DebugWriter(strLog);
            }
            if (LogCallback != null) {
                LogCallback(strLog);
            }
        }

        /// <summary>
        /// Needs LogExecutionStart to have run first with the same flags, because ExecutionTimer
        /// and _LogDump are created there. Stop does not reset the Stopwatch, so if nothing else
        /// resets it, the elapsed time adds up across executions.
        /// </summary>
        internal void LogExecutionEnd() {
            if (UseStopwatchForSqlExecutingTime) {
                ExecutionTimer.Stop();
            }

            var strLogEnd = new StringBuilder();
            strLogEnd.AppendLine("Completed at " + DateTime.Now);
            // The two blank lines separate consecutive execution entries in the captured log and
            // in the callbacks.
            strLogEnd.AppendLine();
            strLogEnd.AppendLine();
            var getstrLogEnd = strLogEnd.ToString();
            if (CaptureSql) {
                _LogDump.Append(getstrLogEnd);
            }
            if (DebugWriter != null) {
                DebugWriter(getstrLogEnd);
            }
            if (LogCallback != null) {
                LogCallback(getstrLogEnd);
            }
        }

        /// <summary>
        /// Adds the count both to the entry for Context.MappedName and to the overall totals. The
        /// entry is created with EntityType the first time that name is seen. For example, Inserted
        /// 5 and then Updated 3 on table T gives T 5 inserted and 3 updated, and the totals grow by
        /// the same amounts.
        /// </summary>
        internal void AddRowsAffected(RowOperationKind i, int rowsAffected = 1) {
            ResultInfo tableInfo = null;

            if (ResultInfo.ResultByTableName.TryGetValue(Context.MappedName, out tableInfo) == false) {
                tableInfo = new ResultInfo { Type = EntityType };
                ResultInfo.ResultByTableName.Add(Context.MappedName, tableInfo);
            }

            // Each kind updates only its own counter, so Inserted does not also raise
            // RowsAffected. Total has to be reported separately. Kinds not listed here change
            // nothing, but the table entry has still been created.
            switch (i) {
                case RowOperationKind.Total:
                    tableInfo.RowsAffected += rowsAffected;
                    ResultInfo.RowsAffected += rowsAffected;
                    break;
                case RowOperationKind.Inserted:
                    tableInfo.RowsAffectedInserted += rowsAffected;
                    ResultInfo.RowsAffectedInserted += rowsAffected;
                    break;
                case RowOperationKind.Updated:
                    tableInfo.RowsAffectedUpdated += rowsAffected;
                    ResultInfo.RowsAffectedUpdated += rowsAffected;
                    break;
                case RowOperationKind.Deleted:
                    tableInfo.RowsAffectedDeleted += rowsAffected;
                    ResultInfo.RowsAffectedDeleted += rowsAffected;
                    break;
                case RowOperationKind.SoftDeleted:
                    tableInfo.RowsAffectedSoftDeleted += rowsAffected;
                    ResultInfo.RowsAffectedSoftDeleted += rowsAffected;
                    break;
            }
        }

        /// <summary>
        /// Pairs each trigger with its actions: an insert trigger with Insert, Merge and
        /// Synchronize; an update trigger with Update, Merge and Synchronize; a delete trigger with
        /// Delete only. ForceTriggerResolution passes every trigger check.
        /// </summary>
        internal bool RequiresTriggerResolution() {
            if (Context.TargetTable.HasInsertTrigger || ForceTriggerResolution) {
                if (ActionType == BulkOperationActionType.Insert
                    || ActionType == BulkOperationActionType.Merge
                    || ActionType == BulkOperationActionType.Synchronize) {
                    return true;
                }
            }
            if (Context.TargetTable.HasUpdateTrigger || ForceTriggerResolution) {
                if (ActionType == BulkOperationActionType.Update
                    || ActionType == BulkOperationActionType.Merge
                    || ActionType == BulkOperationActionType.Synchronize) {
                    return true;
                }
            }
            // Reaching this check ends the decision. For example, Synchronize on a table with only
            // a delete trigger returns false.
            if (Context.TargetTable.HasDeleteTrigger || ForceTriggerResolution) {
                return ActionType == BulkOperationActionType.Delete;
            }
            return false;
        }

        /// <summary>
        /// Runs only when output is forced globally, requested for this operation, or required by
        /// trigger resolution, and only for the SQL Server provider types. It picks a single source
        /// for Context.Columns and marks the context as loaded.
        /// </summary>
        private void PrepareOutputColumns() {
            // RequiresTriggerResolution reads TargetTable, so the null check must come first and
            // short-circuit.
            bool hasTargetTable = (Context.TargetTable != null);
            var isTrigger = hasTargetTable && RequiresTriggerResolution();

            if (BulkOperationManager.ForceSelectOutput
                || ForceSelectRequested
                || isTrigger) {
                switch (this.Provider) {
                    case ProviderType.SqlServer:
                    case ProviderType.MiniProfilerSqlServer:
                    case ProviderType.GlimpseSqlServer:
                    case ProviderType.HibernatingRhinosAppenderSqlServer:
                        // When at least one identity has no schema column and the table has
                        // computed columns, the computed columns are read back instead of the
                        // identities.
                        if (Context.Identities.Count > 0
                            && Context.Identities.Any(x => x.SchemaColumn == null)
                            && Context.TargetTable.Columns.Any(x => x.isComputed)) {
                            Context.IsLoaded = true;
                            Context.Columns = Context.TargetTable.Columns.Where(x => x.isComputed).ToList();
                            return;
                        }
                        // Identities without a schema column are dropped here, and only the mapped
                        // ones become output columns.
                        if (Context.Identities.Count > 0
                            && Context.Identities.Any(x => x.SchemaColumn != null)) {
                            Context.IsLoaded = true;
                            Context.Columns = Context.Identities.Where(x => x.SchemaColumn != null)
                                                                .Select(x => x.SchemaColumn)
                                                                .ToList();
                            return;
                        }

                        // IsLoaded is set before the last fallbacks, so the context counts as
                        // loaded even if the resulting list is empty.
                        Context.IsLoaded = true;
                        // Key columns already matched into Warnings take priority over the table's
                        // computed columns.
                        if (Context.Warnings != null && Context.Warnings.Count > 0) {
                            Context.Columns = Context.Warnings.Select(x => x.SchemaColumn).ToList();
                            return;
                        }
                        Context.Columns = Context.TargetTable.Columns.Where(x => x.isComputed).ToList();
                        if (Context.Columns.Count == 0) {
                            if (Context.TargetTable.AllowIdentityFallback) {
                                // All is true for an empty identity list, so in that case Columns
                                // simply stays an empty list.
                                if (Context.Identities.All(x => x.SchemaColumn != null)) {
                                    Context.Columns = Context.Identities.Select(x => x.SchemaColumn).ToList();
                                }
                            }
                        }
                        break;
                }
            }
        }

        private bool IsParallelProcessing() {
            return UseParallelSetting;
        }

        private void ValidateParallelBatchByTask() {
            // Zero and negative values throw, so each batch gets at least one task.
            if (this.ParallelBatchTaskValue < 1) {
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
            }
        }

        private void ValidateParallelMinBatch() {
            // Zero is allowed here; only negative values are rejected.
            if (this.ParallelMinBatchValue < 0) {
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateParallelMinRecord() {
            if (this.ParallelMinRecordValue < 0) {
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Returns false only for Update when every parent table is marked IsComputed, updating
        /// primary keys is not allowed, and the soft-delete option is off. All is true for an empty
        /// ParentTables list.
        /// </summary>
        private bool CanUseBulkUpdate() {
            if (this.ActionType == BulkOperationActionType.Update) {
                if (Context.ParentTables.All(x => x.IsComputed)) {
                    if (this.AllowUpdatePrimaryKeysSetting == false) {
                        return InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete;
                    }
                }
            }
            return true;
        }

        private bool RequiresKeyLookup() {
            // A plain Insert needs a lookup only when InsertIfNotExists or IsReadOnly is set.
            // Every other action listed here always needs one.
            bool result = (this.ActionType == BulkOperationActionType.Insert && (this.InsertIfNotExists || this.IsReadOnly))
                || this.ActionType == BulkOperationActionType.Update
                || this.ActionType == BulkOperationActionType.Synchronize
                || this.ActionType == BulkOperationActionType.Merge
                || this.ActionType == BulkOperationActionType.Delete
                || this.ActionType == BulkOperationActionType.DeleteFromQuery
                || this.ActionType == BulkOperationActionType.UpdateFromQuery;

            if (result == false) {
                // For a MySQL-family Insert that needs no lookup yet, a lookup is added when rows
                // affected are required or filters exist, and either there is no identity column
                // or NeedsExistenceCheck says so, and the key condition built for this operation
                // is empty.
                if (Provider2 == ProviderType.MySql
                    || Provider2 == ProviderType.MySqlDevArt
                    || Provider2 == ProviderType.MySqlConnector) {
                    if (ActionType == BulkOperationActionType.Insert) {
                        bool hasFromQuery = RequiresRowsAffected || Context.Filters.Count > 0;
                        // Both builder calls run for every MySQL insert that reaches this point,
                        // even when hasFromQuery turns out false.
                        var defaultValue = SqlStatementBuilder2.BuildKeyConditionFor(this);
                        var isColumnDefaultValueUsingFunctionInOriginalQuery = SqlStatementBuilder2.NeedsExistenceCheck(this, defaultValue);
                        if (hasFromQuery) {
                            if (Context.TargetTable.IdentityColumn == null || isColumnDefaultValueUsingFunctionInOriginalQuery) {
                                if (string.IsNullOrEmpty(defaultValue)) {
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        private bool HasMatchedRecords() {
            // Reflects only what the match methods have added to Warnings so far.
            return Context.Warnings.Count > 0;
        }

        /// <summary>
        /// Succeeds only if every primary key of the target table has a chunk whose SchemaColumn
        /// equals it; the first such chunk is taken for each key. For example, with primary key (A,
        /// B) and chunks mapping both, two chunks are marked IsComputed and added. If B is
        /// unmapped, Warnings stays unchanged and the result is false.
        /// </summary>
        private bool MatchPrimaryKeys() {
            bool matched = false;
            var propertyPrimaryKeys = new List<BulkColumnInfo>();
            bool columnPrimaryKeyExists = true;

            // Try to find the entity PK from model
            foreach (var columnPrimaryKey in Context.TargetTable.PrimaryKeys) {
                bool find = false;
                foreach (var propertyPrimaryKey in Context.Chunks) {
                    if (propertyPrimaryKey.SchemaColumn == columnPrimaryKey) {
                        propertyPrimaryKeys.Add(propertyPrimaryKey);
                        find = true;
                        break;
                    }
                }
                if (find == false) {
                    columnPrimaryKeyExists = false;
                    break;
                }
            }

            // A table with no primary keys leaves the list empty, so this returns false and
            // nothing is added.
            if (columnPrimaryKeyExists && propertyPrimaryKeys.Count > 0) {
                propertyPrimaryKeys.ForEach(x => x.IsComputed = true);
                Context.Warnings.AddRange(propertyPrimaryKeys);
                matched = true;
            }
            return matched;
        }

        private bool MatchIdentityRecords() {
            bool read = false;
            // Is Identity
            Column identity = Context.TargetTable.IdentityColumn;
            // Marks and adds only the first chunk that is either the identity column or ignored,
            // so at most one chunk is added per call.
            if (identity != null || Context.Chunks.Exists(x => x.IsIgnored)) {
                foreach (var propertyMapping in Context.Chunks) {
                    if (propertyMapping.SchemaColumn == identity || propertyMapping.IsIgnored) {
                        propertyMapping.IsComputed = true;
                        Context.Warnings.Add(propertyMapping);
                        read = true;
                        break;
                    }
                }
            }
            return read;
        }

        /// <summary>
        /// Call after the match methods. It throws when none of them added any key column to
        /// Warnings.
        /// </summary>
        private void ValidatePrimaryKeys() {
            // No primary key
            if (Context.Warnings.Count <= 0) {
                throw new Exception("An error occured, no primary key could be found or resolved.");
            }
        }
    }
}
