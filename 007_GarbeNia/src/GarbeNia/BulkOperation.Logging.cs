/*
 * Part of the BulkOperation class that handles logging, affected-row counting and several
 * column-resolution helpers used around an operation's execution. StartLogging and StopLogging
 * bracket an execution. StartLogging optionally creates the log dump and starts the SQL timing
 * stopwatch, then writes a header to AddLogExecuting, LogDump and Log. StopLogging stops the
 * stopwatch and writes a completion line. AddAffectedRows adds counts both to a per-target entry
 * and to the overall ResultInfo totals. The remaining methods decide which columns are selected as
 * output, whether identity must be resolved, and which mapped columns act as keys, filling
 * Context.ConvertedColumns, which ValidatePrimaryKeys then requires to be non-empty.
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
    /// <summary>
    /// Bulk operations base class
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        /// <summary>
        /// Starts the log output.
        /// </summary>
        /// <param name="i">The i.</param>
        internal void StartLogging(object i)
        {
            string message;

            #region Build message

            // LogDump is created lazily, so repeated calls keep appending to the same builder.
            // StopLogging appends to it without a null check, so it relies on this step having run
            // whenever UseLogDump is set.
            if (UseLogDump)
            {
                if (LogDump == null)
                {
                    LogDump = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (StopwatchForSqlExecutingTime == null)
                {
                    StopwatchForSqlExecutingTime = new Stopwatch();
                }

                // Starting a stopwatch that is already running is treated as an error.
                // StartLogging must therefore be followed by StopLogging before it is called again
                // on the same instance.
                if (StopwatchForSqlExecutingTime.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }

                StopwatchForSqlExecutingTime.Start();
            }

            var sbSql = new StringBuilder();

            // AddLogExecuting lets a caller write its own text for the item i into the header,
            // ahead of the target name line.
            if (AddLogExecuting != null)
            {
                AddLogExecuting(i, sbSql);
            }

            sbSql.AppendLine("Copy : " + Context.TargetName);
            message = sbSql.ToString();

            // The resulting header is any caller text, then "Copy : <target>", then "Executing at
            // <local time>".
            message = message + "Executing at " + DateTime.Now.ToString() + Environment.NewLine;
            if (UseLogDump)
            {
                LogDump.Append(message);
            }

            if (Log != null)
            {
                Log(message);
            }
            #endregion
        }

        /// <summary>
        /// Ends the output.
        /// </summary>
        internal void StopLogging()
        {
            // This assumes StartLogging ran first with the same UseStopwatchForSqlExecutingTime
            // value, because otherwise the stopwatch may still be null. Stop does not reset the
            // stopwatch, so the next Start resumes and elapsed time accumulates across executions.
            if (UseStopwatchForSqlExecutingTime)
            {
                StopwatchForSqlExecutingTime.Stop();
            }

            StringBuilder sb;

            sb = new StringBuilder();

            sb.AppendLine("Completed at " + DateTime.Now.ToString());

            // The two blank lines separate consecutive operation entries in the dump and log
            // output.
            sb.AppendLine();
            sb.AppendLine();

            string completed = sb.ToString();



            if (UseLogDump)
            {
                LogDump.Append(completed);
            }

            if (Log != null)
            {
                Log(completed);
            }
        }

        /// <summary>
        /// Each count is added twice: to the entry for the current target name and to the totals on
        /// ResultInfo. The entry is created with the entity type on first use. For example, calls
        /// with Inserted and 5, then Inserted and 3, raise both the target's RowsAffectedInserted
        /// and the total by 8. Kinds not listed fall to default and change nothing.
        /// </summary>
        internal void AddAffectedRows(AffectedRowKind actionBehavior, int actionResult = 1)
        {
            // Get or create new one
            ResultInfo resultInfo;
            if (!ResultInfo.ResultByTableName.TryGetValue(Context.TargetName, out resultInfo))
            {
                resultInfo = new ResultInfo { Type = EntityType };
                ResultInfo.ResultByTableName.Add(Context.TargetName, resultInfo);
            }

            switch (actionBehavior)
            {
                case AffectedRowKind.Affected:
                    resultInfo.RowsAffected += actionResult;
                    ResultInfo.RowsAffected += actionResult;
                    break;
                case AffectedRowKind.Inserted:
                    resultInfo.RowsAffectedInserted += actionResult;
                    ResultInfo.RowsAffectedInserted += actionResult;
                    break;
                case AffectedRowKind.Updated:
                    resultInfo.RowsAffectedUpdated += actionResult;
                    ResultInfo.RowsAffectedUpdated += actionResult;
                    break;
                case AffectedRowKind.Deleted:
                    resultInfo.RowsAffectedDeleted += actionResult;
                    ResultInfo.RowsAffectedDeleted += actionResult;
                    break;
                case AffectedRowKind.SoftDeleted:
                    resultInfo.RowsAffectedSoftDeleted += actionResult;
                    ResultInfo.RowsAffectedSoftDeleted += actionResult;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns true when the table has a trigger matching the action. Insert triggers apply to
        /// Insert, Merge and Synchronize; update triggers apply to Update, Merge and Synchronize;
        /// delete triggers apply only to Delete. ForceTriggerResolution makes any of those five
        /// action types return true, while every other action type returns false.
        /// </summary>
        internal bool RequiresTriggerResolution()
        {
            if (Context.SchemaTable.HasInsertTrigger ||
                ForceTriggerResolution)
            {
                if (
                     (ActionType == BulkOperationActionType.Insert) ||
                     ActionType == BulkOperationActionType.Merge ||
                     ActionType == BulkOperationActionType.Synchronize)
                {
                    return true;
                }
            }

            if (Context.SchemaTable.HasUpdateTrigger ||
                ForceTriggerResolution)
            {
                if (ActionType == BulkOperationActionType.Update ||
                    ActionType == BulkOperationActionType.Merge ||
                    ActionType == BulkOperationActionType.Synchronize)
                {
                    return true;
                }
            }

            if (Context.SchemaTable.HasDeleteTrigger ||
                ForceTriggerResolution)
            {
                if (ActionType == BulkOperationActionType.Delete)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the output columns.
        /// </summary>
        private void ResolveOutputColumns()
        {
            // RequiresTriggerResolution dereferences SchemaTable, so the null check must come
            // first.
            var hasForceTrigger = Context.SchemaTable != null && RequiresTriggerResolution();

            // Output columns are resolved only when select output is forced globally, on this
            // instance, or by a trigger, and only for the SQL Server provider variants. Otherwise
            // Context is left unchanged.
            if (BulkOperationManager.ForceSelectOutput || ForceSelectOutput || hasForceTrigger)
            {
                if (Provider == ProviderType.SqlServer || Provider == ProviderType.MiniProfilerSqlServer || Provider == ProviderType.GlimpseSqlServer || Provider == ProviderType.HibernatingRhinosAppenderSqlServer)
                {
                    if (Context.InputColumns.Count > 0)
                    {
                        // First choice: when an identity input column exists and some schema
                        // column's required flag differs from its primary-key flag, only the
                        // schema primary key columns are selected.
                        if (Context.InputColumns.Any(x => x.SchemaColumn.IsIdentity))
                        {
                            if (Context.SchemaTable.Columns.Any(x => !x.IsNullable != x.IsPrimaryKey))
                            {
                                Context.IsConfigured = true;
                                Context.Columns = Context.SchemaTable.Columns.Where(x => x.IsPrimaryKey).ToList();
                                return;
                            }
                        }
                    }

                    if (Context.InputColumns.Count > 0)
                    {
                        // Next choice: if any input column is computed, only the computed input
                        // columns are selected.
                        if (Context.InputColumns.Any(x => x.IsComputed))
                        {
                            Context.IsConfigured = true;
                            Context.Columns = Context.InputColumns.Where(x => x.IsComputed).Select(x => x.SchemaColumn).ToList();
                            return;
                        }
                    }


                    // From this point on, IsConfigured is set even if Columns ends up empty.
                    Context.IsConfigured = true;

                    // Key columns already resolved into ConvertedColumns take precedence over the
                    // schema's primary keys.
                    if (Context.ConvertedColumns != null && Context.ConvertedColumns.Count > 0)
                    {
                        Context.Columns = Context.ConvertedColumns.Select(x => x.SchemaColumn).ToList();
                        return;
                    }

                    Context.Columns = Context.SchemaTable.Columns.Where(x => x.IsPrimaryKey).ToList();

                    // With no primary key, Columns stays an empty list unless the
                    // extended-properties condition below holds.
                    if (Context.Columns.Count == 0)
                    {
                        if (Context.SchemaTable.ResolveExtendedProperties)
                        {
                            // When the table has no primary key and extended properties are
                            // resolved, all input columns are used. This only happens if every one
                            // differs between being required (not nullable) and IsPrimaryKey.
                            if (Context.InputColumns.All(x => !x.SchemaColumn.IsNullable != x.SchemaColumn.IsPrimaryKey))
                            {
                                Context.Columns = Context.InputColumns.Select(x => x.SchemaColumn).ToList();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the trigger flag.
        /// </summary>
        /// <returns>The value of the flag.</returns>
        private bool GetTriggerFlag()
        {
            return DisableSourceCopy;
        }

        /// <summary>
        /// Validates the parallel batch by task value.
        /// </summary>
        private void ValidateParallelBatchByTask()
        {
            // Zero and negative values are rejected, so 1 is the smallest accepted
            // ParallelBatchCount.
            if (ParallelBatchCount < 1)
            {
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
            }
        }

        /// <summary>
        /// Checks the min batch.
        /// </summary>
        private void ValidateParallelMinBatch()
        {
            // Unlike ParallelBatchCount, zero is accepted here; only negative values throw.
            if (ParallelMinBatch < 0)
            {
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Checks the min record.
        /// </summary>
        private void ValidateParallelMinRecord()
        {
            // Same rule as ParallelMinBatch: zero is accepted and only negative values throw.
            if (ParallelMinRecord < 0)
            {
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Only an Update can be refused. If every read-only column is computed, not a key and not
        /// nullable, and primary keys may not be updated, the result comes from
        /// IsBulkUpdateFromSynchronizeSoftDelete. All returns true on an empty list, so having no
        /// read-only columns also reaches that check. Every other case returns true.
        /// </summary>
        private bool CanUpdateFromSynchronize()
        {
            if (ActionType == BulkOperationActionType.Update)
            {
                if (Context.ReadOnlyColumns.All(x => x.IsComputed && x.IsPrimaryKey == false && x.SchemaColumn.IsNullable == false))
                {
                    if (!AllowUpdatePrimaryKeys)
                    {
                        return InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether this instance is need to resolve insert identity.
        /// </summary>
        /// <returns></returns>
        private bool NeedsScopeIdentity()
        {
            bool isNeedToResolveInsertIdentity;
            // The action types listed here always need insert identity resolution. A plain Insert
            // without InsertIfNotExists or IsReadOnly falls through to the provider check below.
            if ((ActionType == BulkOperationActionType.Insert && InsertIfNotExists)
                        || (ActionType == BulkOperationActionType.Insert && IsReadOnly)
                        || ActionType == BulkOperationActionType.Update
                        || ActionType == BulkOperationActionType.Delete
                        || ActionType == BulkOperationActionType.Merge
                        || ActionType == BulkOperationActionType.Synchronize
                        || ActionType == BulkOperationActionType.DeleteFromQuery
            || ActionType == BulkOperationActionType.UpdateFromQuery
                )
            {
                isNeedToResolveInsertIdentity = true;
            }
            else
            {
                isNeedToResolveInsertIdentity = false;
            }

            if (!isNeedToResolveInsertIdentity)
            {
                // For the MySQL providers, a plain Insert still needs it when three things hold.
                // Rows-affected validation is required or default columns exist. The command type
                // from GetCommandType is null or empty. The table either has no identity column or
                // the MySqlConnector check is true.
                if (ProviderType.MySql == Provider ||
                    ProviderType.MySqlDevArt == Provider || ProviderType.MySqlConnector == Provider)
                {
                    if (ActionType == BulkOperationActionType.Insert)
                    {
                        bool shouldCheckTypes = RequiresRowsAffectedValidation || Context.DefaultColumns.Count > 0;

                        var backupCommandType = ParameterBinderBase.GetCommandType(this);
                        bool isMySqlConnector = ParameterBinderBase.IsMySqlConnector(this, backupCommandType);

                        if (shouldCheckTypes)
                        {
                            if ((Context.SchemaTable.IdentityColumn == null || isMySqlConnector)
                                && string.IsNullOrEmpty(backupCommandType))
                            {
                                isNeedToResolveInsertIdentity = true;
                            }
                        }
                    }
                }
            }
            return isNeedToResolveInsertIdentity;
        }

        private bool HasPrimaryKeyMappings()
        {
            // True once either resolver below has added at least one column to ConvertedColumns.
            return Context.ConvertedColumns.Count > 0;
        }

        /// <summary>
        /// Every schema primary key must have an entry in SizedColumns that refers to the same
        /// schema column. If any key is unmatched, nothing is added and false is returned. For
        /// example, with a two-column key where only one column is mapped, the result is false;
        /// with both mapped, both are marked as keys and appended.
        /// </summary>
        private bool ResolveSchemaPrimaryKeys()
        {
            bool result = false;

            var temp = new List<ColumnMappingState>();
            bool isAssociated = true;

            foreach (var primaryKey in Context.SchemaTable.PrimaryKeys)
            {
                var isFound = false;
                foreach (var propertie in Context.SizedColumns)
                {
                    if (propertie.SchemaColumn == primaryKey)
                    {
                        temp.Add(propertie);
                        isFound = true;
                        break;
                    }
                }

                if (!isFound)
                {
                    isAssociated = false;
                    break;
                }
            }

            // A table with no primary keys leaves temp empty, so the method returns false even
            // though isAssociated stays true.
            if (isAssociated && temp.Count > 0)
            {
                temp.ForEach(x => x.IsPrimaryKey = true);
                Context.ConvertedColumns.AddRange(temp);

                result = true;
            }

            return result;
        }

        /// <summary>
        /// This is the fallback key source. The first sized column that is the identity column or
        /// computed is marked as key and appended, so at most one column is added per call.
        /// </summary>
        private bool ResolveMatchingColumns()
        {
            bool result = false;
            var identityColumn = Context.SchemaTable.IdentityColumn;

            // Add Primary Key if don't exists
            if (identityColumn != null ||
                Context.SizedColumns.Exists(x => x.IsComputed))
            {
                foreach (var item in Context.SizedColumns)
                {
                    if (item.SchemaColumn == identityColumn || item.IsComputed)
                    {
                        item.IsPrimaryKey = true;
                        Context.ConvertedColumns.Add(item);

                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Throws when the resolvers have produced no key column, so it must run after them.
        /// </summary>
        private void ValidatePrimaryKeys()
        {
            if (Context.ConvertedColumns.Count <= 0)
            {
                throw new Exception("An error occured, no primary key could be found or resolved.");
            }
        }
        #endregion

    }
}
