/*
 * Handles the bookkeeping around a bulk operation: it logs and times each SQL execution, adds up
 * affected rows, decides whether triggers or output keys need handling, and works out the
 * primary-key mappings used to read results back. BeginSqlExecution and EndSqlExecution bracket
 * one execution. Both build a text block and send it to the same three sinks: LogDump, AttachedLog
 * and Log. ResolveKeyColumns calls NeedsTriggerHandling to decide whether output key columns must
 * be chosen at all. MatchPrimaryKeys and MarkMatchedColumns fill Context.PrimaryKeyMappings, which
 * HasOutputColumns and ValidatePrimaryKeys later read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Transactions;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation
    {

        /// <summary>
        /// Starts timing and writes a header for one execution. Each call must be matched by
        /// EndSqlExecution before the next one, because a second call while the stopwatch is still
        /// running throws.
        /// </summary>
        internal void BeginSqlExecution(object o)
        {
            string text;
            if (UseLogDump)
            {
                // LogDump is created here and nowhere else in this code, so EndSqlExecution can
                // only append to it once this has run with UseLogDump on.
                if (LogDump == null) { LogDump = new StringBuilder(); }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (StopwatchForSqlExecutingTime == null)
                {
                    StopwatchForSqlExecutingTime = new Stopwatch();
                }
                // A running stopwatch means the previous execution was never closed by
                // EndSqlExecution. The code throws rather than restarting the stopwatch, which
                // would mix two timings.
                if (StopwatchForSqlExecutingTime.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }
                else
                {
                    StopwatchForSqlExecutingTime.Start();
                }
            }

            var dbQuery = new StringBuilder();

            // The callback gets the same builder before the copy and time lines are added, so
            // anything it writes appears at the top of the block.
            if (AddLogExecuting != null)
            {
                AddLogExecuting(o, dbQuery);
            }

            dbQuery.AppendLine("Copy : " + Context.DestinationTableName);
            dbQuery.AppendLine("Executing at " + DateTime.Now.ToString());
            // The text is built once and the same string goes to every enabled sink.
            text = dbQuery.ToString();

            if (UseLogDump)
            {
                LogDump.Append(text);
            }

            if (AttachedLog != null)
            {
                AttachedLog(text);
            }

            if (Log != null)
            {
                Log(text);
            }

        }

        /// <summary>
        /// Stops the stopwatch without checking it. If UseStopwatchForSqlExecutingTime is turned on
        /// after BeginSqlExecution ran, StopwatchForSqlExecutingTime may be null or not running here.
        /// </summary>
        internal void EndSqlExecution()
        {
            if (UseStopwatchForSqlExecutingTime)
            {
                StopwatchForSqlExecutingTime.Stop();
            }

            var dbQuery = new StringBuilder();

            dbQuery.AppendLine("Completed at " + DateTime.Now.ToString());
            // The two blank lines separate one execution's block from the next one in the dump.
            dbQuery.AppendLine();
            dbQuery.AppendLine();

            var text = dbQuery.ToString();
            if (UseLogDump)
            {
                LogDump.Append(text);
            }

            if (AttachedLog != null)
            {
                AttachedLog(text);
            }

            if (Log != null)
            {
                Log(text);
            }
        }

        /// <summary>
        /// Adds the count both to the entry for Context.DestinationTableName and to the overall totals, so each
        /// total equals the sum over the entries. For example, Insert with 3 and then with 2 gives
        /// 5 in both places. An entry is created on first use with the current ElementType. Kinds
        /// that are not listed still create the entry but add nothing.
        /// </summary>
        internal void AddRowsAffected(OperationKind resultType, int rowsAffected = 1)
        {
            var resultInfo = default(ResultInfo);
            // The per-table entry is keyed by Context.DestinationTableName, so this must point at
            // the table being processed before the call.
            if (!ResultInfo.ResultByTableName.TryGetValue(Context.DestinationTableName, out resultInfo))
            {
                // Type is taken from ElementType only when the entry is first created. Later calls
                // for the same table leave it unchanged.
                resultInfo = new ResultInfo { Type = ElementType };
                ResultInfo.ResultByTableName.Add(Context.DestinationTableName, resultInfo);
            }

            // Each kind has its own counter, and Total is not derived from the others. For
            // example, Inserted with 3 and Updated with 2 leaves RowsAffected at 0 unless Total is
            // also reported.
            switch (resultType)
            {
                case OperationKind.Total:
                    resultInfo.RowsAffected += rowsAffected;
                    ResultInfo.RowsAffected += rowsAffected;
                    break;

                case OperationKind.Inserted:
                    resultInfo.RowsAffectedInserted += rowsAffected;
                    ResultInfo.RowsAffectedInserted += rowsAffected;
                    break;

                case OperationKind.Updated:
                    resultInfo.RowsAffectedUpdated += rowsAffected;
                    ResultInfo.RowsAffectedUpdated += rowsAffected;
                    break;

                case OperationKind.Deleted:
                    resultInfo.RowsAffectedDeleted += rowsAffected;
                    ResultInfo.RowsAffectedDeleted += rowsAffected;
                    break;

                case OperationKind.SoftDeleted:
                    resultInfo.RowsAffectedSoftDeleted += rowsAffected;
                    ResultInfo.RowsAffectedSoftDeleted += rowsAffected;
                    break;
            }
        }

        /// <summary>
        /// Returns true when the action can fire a trigger that the table has, or when
        /// ForceTriggerResolution is set. Merge and Synchronize count for both insert and update
        /// triggers, but Delete only for delete triggers. For example, a table with only a delete
        /// trigger under Merge gives false. Any other action, such as DeleteFromQuery, gives false.
        /// </summary>
        internal bool NeedsTriggerHandling()
        {
            if ((Context.Table.HasInsertTrigger || ForceTriggerResolution)
                && (Action == BulkOperationActionType.Insert || Action == BulkOperationActionType.Merge || Action == BulkOperationActionType.Synchronize))
            {
                return true;
            }

            if ((Context.Table.HasUpdateTrigger || ForceTriggerResolution)
                && (Action == BulkOperationActionType.Update || Action == BulkOperationActionType.Merge || Action == BulkOperationActionType.Synchronize))
            {
                return true;
            }

            if ((Context.Table.HasDeleteTrigger || ForceTriggerResolution)
                && Action == BulkOperationActionType.Delete)
            {
                return true;
            }

            return false;
        }

        void ResolveKeyColumns()
        {
            // The null check keeps NeedsTriggerHandling from reading the triggers of a missing
            // table.
            var hasTrigger = Context.Table != null && NeedsTriggerHandling();
            if (BulkOperationManager.ForceSelectOutput || outputRequested || hasTrigger)
            {
                // For any other provider the method returns early, and IsOutputKeyResolved and
                // OutputKeyColumns are left as they were.
                if (Provider != ProviderType.SqlServer
                    && Provider != ProviderType.GlimpseSqlServer
                    && Provider != ProviderType.MiniProfilerSqlServer
                    && Provider != ProviderType.HibernatingRhinosAppenderSqlServer)
                {
                    return;
                }

                // The first matching rule wins. A mapping that targets a key column makes the
                // table's full primary key the output key.
                if (Context.Mappings.Count > 0
                    && Context.Mappings.Any(e => e.DestinationColumn.IsPrimaryKey)
                    && Context.Table.Columns.Any(e => e.IsPrimaryKey))
                {
                    Context.IsOutputKeyResolved = true;
                    Context.OutputKeyColumns = Context.Table.Columns.Where(e => e.IsPrimaryKey).ToList();
                    return;
                }

                // Next come identity mappings, and only their destination columns are used.
                if (Context.Mappings.Count > 0 && Context.Mappings.Any(e => e.IsIdentity))
                {
                    Context.IsOutputKeyResolved = true;
                    Context.OutputKeyColumns = Context.Mappings.Where(e => e.IsIdentity).Select(e => e.DestinationColumn).ToList();
                    return;
                }

                // From here the key counts as resolved even if OutputKeyColumns ends up empty.
                Context.IsOutputKeyResolved = true;
                // Primary-key mappings already collected, for example by MatchPrimaryKeys or
                // MarkMatchedColumns, come before the table's own key.
                if (Context.PrimaryKeyMappings != null && Context.PrimaryKeyMappings.Count > 0)
                {
                    Context.OutputKeyColumns = Context.PrimaryKeyMappings.Select(e => e.DestinationColumn).ToList();
                    return;
                }

                Context.OutputKeyColumns = Context.Table.Columns.Where(e => e.IsPrimaryKey).ToList();

                if (Context.OutputKeyColumns.Count == 0)
                {
                    // A view has no primary key of its own. When no mapping is flagged as a key,
                    // every mapped destination column together serves as the key. Otherwise the
                    // list stays empty.
                    if (Context.Table.IsView && Context.Mappings.All(e => e.IsPrimaryKey == false))
                    {
                        Context.OutputKeyColumns = Context.Mappings.Select(e => e.DestinationColumn).ToList();
                    }
                }
            }
        }

        #region bulk preparation

        /// <summary>
        /// The output flag follows UseParallel directly.
        /// </summary>
        private bool GetOutputFlag()
        {
            return UseParallel;
        }

        void ValidateParallelBatchByTask()
        {
            // At least one batch per task is required, while the two settings below also accept
            // zero.
            if (ParallelBatchByTask < 1)
            {
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
            }
        }
        void ValidateParallelMinBatch()
        {
            if (ParallelMinBatch < 0)
            {
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
            }
        }
        void ValidateParallelMinRecord()
        {
            if (ParallelMinRecord < 0)
            {
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
            }
        }
        /// <summary>
        /// Only an Update with no IsUpdateByColumn mapping (nothing to set) outside a soft-delete sync
        /// depends on the internal option. Every other case returns true.
        /// </summary>
        private bool CanBulkUpdate()
        {
            // All returns true for an empty InputMappings, so having no mappings counts the same
            // as having no columns to update.
            if (Action == BulkOperationActionType.Update && Context.InputMappings.All(e => e.IsUpdateByColumn == false))
            {
                if (!isSoftDeleteSync)
                {
                    return InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete;
                }
            }

            return true;
        }

        private bool ShouldSelectIdentity()
        {
            bool setColumnMappingFunction;

            // A plain Insert is the only listed case left out, unless InsertIfNotExists or
            // IsReadOnly is set. Every other listed action always turns the flag on.
            setColumnMappingFunction = (Action == BulkOperationActionType.Insert && InsertIfNotExists)
                || (Action == BulkOperationActionType.Insert && IsReadOnly)
                || Action == BulkOperationActionType.Update
                || Action == BulkOperationActionType.Delete
                || Action == BulkOperationActionType.Merge
                || Action == BulkOperationActionType.Synchronize
                || Action == BulkOperationActionType.DeleteFromQuery
                || Action == BulkOperationActionType.UpdateFromQuery;

            if (setColumnMappingFunction == false)
            {
                // For a plain Insert on a MySQL provider, the flag turns on only in one case.
                // Update columns must be requested, there must be no identity column or an
                // identity check must be required, and the primary-key join must come back empty.
                if (Provider == ProviderType.MySql || Provider == ProviderType.MySqlDevArt || Provider == ProviderType.MySqlConnector)
                {
                    if (Action == BulkOperationActionType.Insert)
                    {
                        var hasUpdateColumns = updateColumnsRequested || Context.UpdateColumns.Count > 0;
                        // The join and the identity check are built here even when no update
                        // columns are requested, although the result only matters inside the
                        // branch below.
                        var sqlCommand = BulkSqlBuilder.BuildPrimaryKeyJoin(this);
                        var requiresIdentityCheck = BulkSqlBuilder.RequiresIdentityCheck(this, sqlCommand);

                        if (hasUpdateColumns)
                        {
                            if (Context.Table.IdentityColumn == null || requiresIdentityCheck)
                            {
                                if (string.IsNullOrEmpty(sqlCommand))
                                    setColumnMappingFunction = true;
                            }
                        }
                    }
                }
            }
            return setColumnMappingFunction;
        }

        private bool HasOutputColumns()
        {
            // This is only true after one of the methods below has added to PrimaryKeyMappings.
            return Context.PrimaryKeyMappings.Count > 0;
        }

        /// <summary>
        /// Succeeds only when every primary-key column of the table has a mapping with that
        /// destination, and only the first such mapping counts for each column. For example, with
        /// key (A, B) and only A mapped, it returns false and marks nothing. A table with no
        /// primary keys also returns false.
        /// </summary>
        private bool MatchPrimaryKeys()
        {
            var loadInsert = false;
            var setPrimaryKey = new List<ColumnMapping2>();
            var isPresent = true;
            foreach (var icolumn in Context.Table.PrimaryKeys)
            {
                var isVisited = false;
                foreach (var columnMap in Context.Mappings)
                {
                    if (columnMap.DestinationColumn == icolumn)
                    {
                        setPrimaryKey.Add(columnMap);
                        isVisited = true;
                        break;
                    }
                }
                if (!isVisited)
                {
                    isPresent = false;
                    // One missing key column stops the search, so a partial key is never recorded.
                    break;
                }
            }
            if (isPresent && setPrimaryKey.Count > 0)
            {
                setPrimaryKey.ForEach(colMapEntity => colMapEntity.IsPrimaryKey = true);
                // The mappings are appended without checking for duplicates, so running this twice
                // adds the same mappings again.
                Context.PrimaryKeyMappings.AddRange(setPrimaryKey);
                loadInsert = true;
            }
            return loadInsert;
        }

        private bool MarkMatchedColumns()
        {
            var loadIdentityNeeded = false;
            var identityCol = Context.Table.IdentityColumn;
            // Only the first mapping that targets the identity column or is flagged IsIdentity is
            // marked and added, because the loop breaks right after it.
            if (identityCol != null || Context.Mappings.Exists(colMapEntity => colMapEntity.IsIdentity))
            {
                foreach (var columnMap in Context.Mappings)
                {
                    if (columnMap.DestinationColumn != identityCol)
                    {
                        if (!columnMap.IsIdentity)
                        {
                            continue;
                        }
                    }
                    columnMap.IsPrimaryKey = true;
                    Context.PrimaryKeyMappings.Add(columnMap);
                    loadIdentityNeeded = true;
                    break;
                }
            }
            return loadIdentityNeeded;
        }

        /// <summary>
        /// This relies on MatchPrimaryKeys or MarkMatchedColumns having filled PrimaryKeyMappings
        /// beforehand. An empty list throws instead of going on with no key to match rows by.
        /// </summary>
        private void ValidatePrimaryKeys()
        {
            if (Context.PrimaryKeyMappings.Count <= 0)
            {
                throw new Exception("An error occured, no primary key could be found or resolved.");
            }
        }

        #endregion
    }
}
