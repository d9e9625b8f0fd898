/*
 * Writes start and completion log entries and can time SQL execution with a reused stopwatch. It
 * also adds row counts to per-label and overall totals in ResultInfo, decides whether triggers or
 * settings require output columns, and chooses which columns go into Context.Columns. Keys are
 * resolved into Context.Grants from the table's primary keys or its concurrency column, and
 * EnsurePrimaryKeyExists throws when none were added. CompleteExecutionLog depends on the
 * stopwatch that StartExecutionLog creates, so the two calls run as a pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Protected

        /// <summary>
        /// Builds one header text and sends it to up to three places: SqlBuilder when buffering,
        /// ErrorWriter, and LogWriter. Throws if the stopwatch is still running, so each start
        /// needs a CompleteExecutionLog before the next start.
        /// </summary>
        internal void StartExecutionLog(dynamic state)
        {
            if (this.IsBuffering)
            {
                // SqlBuilder is created only once and then reused, so buffered text from every
                // execution collects in the same builder.
                if (this.SqlBuilder == null)
                {
                    this.SqlBuilder = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (this.SqlStopwatch == null)
                {
                    this.SqlStopwatch = new Stopwatch();
                }

                // Start on a stopped Stopwatch resumes without resetting, so the elapsed time adds
                // up across executions.
                if (this.SqlStopwatch.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }

                this.SqlStopwatch.Start();
            }

            var result = new StringBuilder();
            if (this.CommandLogWriter != null)
            {
                // CommandLogWriter writes into the same builder first, so its text comes before
                // the label and time lines.
                this.CommandLogWriter(state, result);
            }

            result.AppendLine("Copy : " + this.Context.Label);
            result.AppendLine("Executing at " + DateTime.Now);

            string text = result.ToString();

            if (this.IsBuffering)
            {
                this.SqlBuilder.Append(text);
            }

            if (this.ErrorWriter != null)
            {
                this.ErrorWriter(text);
            }

            if (this.LogWriter != null)
            {
                this.LogWriter(text);
            }
        }

        /// <summary>
        /// Stops the stopwatch without a null check, so StartExecutionLog must already have run
        /// while UseStopwatchForSqlExecutingTime was true. The two blank lines after the completion
        /// time separate one log entry from the next.
        /// </summary>
        internal void CompleteExecutionLog()
        {
            if (UseStopwatchForSqlExecutingTime)
            {
                this.SqlStopwatch.Stop();
            }

            var result = new StringBuilder();
            result.AppendLine("Completed at " + DateTime.Now);
            result.AppendLine();
            result.AppendLine();

            var text = result.ToString();

            if (this.IsBuffering)
            {
                this.SqlBuilder.Append(text);
            }

            if (this.ErrorWriter != null)
            {
                this.ErrorWriter(text);
            }

            if (this.LogWriter != null)
            {
                this.LogWriter(text);
            }
        }

        /// <summary>
        /// Adds count to both the entry for this label and the static overall total. For example,
        /// Inserted calls with 3 and then 2 for one label give 5 for that label and 5 more overall.
        /// The entry is created with EntityType on first use, and any kind not listed is ignored.
        /// </summary>
        internal void AddRowsAffected(RowCountKind informationType, int count = 1)
        {
            ResultInfo item;
            if (!ResultInfo.ResultByTableName.TryGetValue(this.Context.Label, out item))
            {
                item = new ResultInfo { Type = this.EntityType };
                ResultInfo.ResultByTableName.Add(this.Context.Label, item);
            }

            switch (informationType)
            {
                case RowCountKind.RowsAffected:
                    item.RowsAffected += count;
                    ResultInfo.RowsAffected += count;
                    break;
                case RowCountKind.RowsAffectedInserted:
                    item.RowsAffectedInserted += count;
                    ResultInfo.RowsAffectedInserted += count;
                    break;
                case RowCountKind.RowsAffectedUpdated:
                    item.RowsAffectedUpdated += count;
                    ResultInfo.RowsAffectedUpdated += count;
                    break;
                case RowCountKind.RowsAffectedDeleted:
                    item.RowsAffectedDeleted += count;
                    ResultInfo.RowsAffectedDeleted += count;
                    break;
                case RowCountKind.RowsAffectedSoftDeleted:
                    item.RowsAffectedSoftDeleted += count;
                    ResultInfo.RowsAffectedSoftDeleted += count;
                    break;
            }
        }

        /// <summary>
        /// ForceTriggerResolution makes every trigger check pass. An insert trigger counts for
        /// Insert, Merge and Synchronize, and an update trigger for Update, Merge and Synchronize.
        /// </summary>
        internal bool NeedsTriggerHandling()
        {
            if (this.Context.Table.HasInsertTrigger || ForceTriggerResolution)
            {
                if (this.ActionType == BulkOperationActionType.Insert || this.ActionType == BulkOperationActionType.Merge ||
                    this.ActionType == BulkOperationActionType.Synchronize)
                {
                    return true;
                }
            }

            if (this.Context.Table.HasUpdateTrigger || ForceTriggerResolution)
            {
                if (this.ActionType == BulkOperationActionType.Update || this.ActionType == BulkOperationActionType.Merge ||
                    this.ActionType == BulkOperationActionType.Synchronize)
                {
                    return true;
                }
            }

            // Reached only when no earlier check returned. For example, a table whose only trigger
            // is a delete trigger returns false for Merge.
            if (this.Context.Table.HasDeleteTrigger || ForceTriggerResolution)
            {
                return this.ActionType == BulkOperationActionType.Delete;
            }

            return false;
        }

        /// <summary>
        /// Acts only when output is forced, the operation is mapped, or triggers need handling, and
        /// only for the SqlServer provider variants. Context.Columns is chosen in this order:
        /// store-generated columns, mapped foreign-key columns, Grants, store-generated columns
        /// again, then all foreign-key columns.
        /// </summary>
        private void PopulateOutputColumns()
        {
            // The null check stops NeedsTriggerHandling from reading members of a missing Table.
            var needsTriggerHandling = this.Context.Table != null && NeedsTriggerHandling();

            if (BulkOperationManager.ForceSelectOutput || this.IsMapped || needsTriggerHandling)
            {
                switch (Provider)
                {
                    case ProviderType.SqlServer:
                    case ProviderType.MiniProfilerSqlServer:
                    case ProviderType.GlimpseSqlServer:
                    case ProviderType.HibernatingRhinosAppenderSqlServer:
                        break;
                    default:
                        return;
                }

                // If neither foreign-key condition matches, control falls through to the general
                // path below.
                if (this.Context.ForeignKeys.Count > 0)
                {
                    if (this.Context.ForeignKeys.Any(c => c.IsNotMapped) && this.Context.Table.Columns.Any(c => c.IsStoreGenerated))
                    {
                        this.Context.IsActive = true;
                        this.Context.Columns = this.Context.Table.Columns.Where(c => c.IsStoreGenerated).ToList();
                        return;
                    }

                    if (this.Context.ForeignKeys.Any(c => !c.IsNotMapped))
                    {
                        this.Context.IsActive = true;
                        this.Context.Columns = this.Context.ForeignKeys.Where(c => !c.IsNotMapped).Select(c => c.SchemaColumn).ToList();
                        return;
                    }
                }

                // IsActive is set here even if the Columns chosen below end up empty.
                this.Context.IsActive = true;

                if (this.Context.Grants != null && this.Context.Grants.Count > 0)
                {
                    this.Context.Columns = this.Context.Grants.Select(c => c.SchemaColumn).ToList();
                    return;
                }

                this.Context.Columns = this.Context.Table.Columns.Where(c => c.IsStoreGenerated).ToList();
                // Example: a table with no store-generated columns and UseRealPrimaryKeys uses the
                // foreign keys' schema columns. If any of those has a null SchemaColumn, Columns
                // stays an empty list.
                if (this.Context.Columns.Count == 0)
                {
                    if (this.Context.Table.UseRealPrimaryKeys)
                    {
                        if (this.Context.ForeignKeys.All(c => c.SchemaColumn != null))
                        {
                            this.Context.Columns = this.Context.ForeignKeys.Select(c => c.SchemaColumn).ToList();
                        }
                    }
                }
            }
        }

        private bool GetKeepExisting()
        {
            return this.DisableMemorySource;
        }

        private void ValidateParallelBatchByTask()
        {
            // Zero and negative values throw, so the smallest accepted value is 1.
            if (this.parallelBatchByTask < 1)
            {
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
            }
        }

        private void ValidateParallelMinBatch()
        {
            // Zero passes; only a negative RowCount throws.
            if (this.RowCount < 0)
            {
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateParallelMinRecord()
        {
            if (this.ErrorCount < 0)
            {
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Returns the InternalOptions flag only for an Update where every Procedures entry is an
        /// identity column and primary keys are not excluded. All returns true on an empty list, so
        /// no Procedures also leads to the flag.
        /// </summary>
        private bool IsUpdateAllowed()
        {
            if (this.ActionType == BulkOperationActionType.Update)
            {
                if (this.Context.Procedures.All(c => c.SchemaColumn.IsIdentity))
                {
                    if (!this.ExcludePrimaryKeys)
                    {
                        return InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Always true for the listed action types. A plain Insert on a MySql provider is true only
        /// when validation is required, the concurrency condition holds, and the primary-key join
        /// is empty.
        /// </summary>
        private bool ShouldCheckRowExists()
        {
            var result = false;

            if ((this.ActionType == BulkOperationActionType.Insert && InsertIfNotExists) || (this.ActionType == BulkOperationActionType.Insert && this.IsReadOnly) ||
                this.ActionType == BulkOperationActionType.Update || this.ActionType == BulkOperationActionType.Delete ||
                this.ActionType == BulkOperationActionType.Merge || this.ActionType == BulkOperationActionType.Synchronize ||
                this.ActionType == BulkOperationActionType.DeleteFromQuery || this.ActionType == BulkOperationActionType.UpdateFromQuery)
            {
                result = true;
            }

#pragma warning disable 612

            if (!result)
            {
                if (this.DatabaseProvider == ProviderType.MySql || this.DatabaseProvider == ProviderType.MySqlDevArt || this.DatabaseProvider == ProviderType.MySqlConnector)
                {
                    if (this.ActionType == BulkOperationActionType.Insert)
                    {
                        // Validation is required when rows-affected must be checked or when any
                        // parameters are present.
                        var requiresValidation = this.RequiresRowsAffectedValidation || this.Context.Parameters.Count > 0;
                        var primaryKeyJoin = BulkSqlGenerator2.BuildPrimaryKeyJoin(this);
                        var shouldCheckColumn = BulkSqlGenerator2.ShouldCheckColumn(this, primaryKeyJoin);

                        if (requiresValidation)
                        {
                            if (this.Context.Table.ConcurrencyColumn == null || shouldCheckColumn)
                            {
                                if (string.IsNullOrEmpty(primaryKeyJoin))
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }

#pragma warning restore 612

            return result;
        }

        private bool HasUnresolvedKeys()
        {
            return this.Context.Grants.Count > 0;
        }

        /// <summary>
        /// Each table primary key is matched by reference to the first cell with that schema
        /// column. At the first key with no match the loop stops, and nothing is added to Grants.
        /// For example, keys Id and Code with only Id among the cells returns false.
        /// </summary>
        private bool ResolvePrimaryKeys2()
        {
            var result = false;

            var primaryKeys = new List<ColumnMapping2>();

            var everyPrimaryKeysExists = true;
            foreach (var primaryKey in this.Context.Table.PrimaryKeys)
            {
                var exists = false;
                foreach (var argItem in this.Context.Cells)
                {
                    if (argItem.SchemaColumn == primaryKey)
                    {
                        primaryKeys.Add(argItem);
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    everyPrimaryKeysExists = false;
                    break;
                }
            }

            if (everyPrimaryKeysExists)
            {
                result = true;
            }

            // A table with no primary keys keeps everyPrimaryKeysExists true, but the empty list
            // still makes the method return false.
            if (result)
            {
                if (primaryKeys.Count > 0)
                {
                    primaryKeys.ForEach(pk => pk.IsPrimaryKey = true);
                    this.Context.Grants.AddRange(primaryKeys);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the first cell that matches the table's concurrency column or is marked as a
        /// concurrency token is added to Grants and marked IsPrimaryKey. Returns true when a cell
        /// was added.
        /// </summary>
        private bool ResolveConcurrencyColumn()
        {
            var result = false;
            var concurrencyColumn = this.Context.Table.ConcurrencyColumn;

            if (concurrencyColumn != null || this.Context.Cells.Exists(c => c.IsConcurrencyToken))
            {
                foreach (var item in this.Context.Cells)
                {
                    if (item.SchemaColumn == concurrencyColumn || item.IsConcurrencyToken)
                    {
                        item.IsPrimaryKey = true;
                        this.Context.Grants.Add(item);
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A resolution step such as ResolvePrimaryKeys2 or ResolveConcurrencyColumn must have
        /// added a Grants entry before this call, or it throws.
        /// </summary>
        private void EnsurePrimaryKeyExists()
        {
            if (this.Context.Grants.Count <= 0)
            {
                throw new Exception("An error occured, no primary key could be found or resolved.");
            }
        }

        #endregion
    }
}
