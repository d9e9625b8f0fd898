/*
 * Collects bulk-save work into batches and reports whether an optimized bulk insert ran as
 * intended. BulkOptimizedAnalysis gathers tips and a pass/fail flag, then turns them into one
 * message. BulkOperationRunner2.DispatchBulkOperation walks the saving selectors group by group.
 * Each selector either runs on its own through ExecuteSingleSelector, or has its pending batches
 * collected through ExecuteSelectorAction. Collected batches run together through
 * ExecuteOperation. The local commands list and counter are shared by the savePart and flush
 * lambdas, so they must be cleared and reset at the right points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// A class representing a BulkOptimizedAnalysis.
    /// </summary>
    public class BulkOptimizedAnalysis
    {
        /// <summary>
        /// Stays null until SetOptimizedResult is called; reading IsOptimized or calling
        /// BuildTipsText before then throws, because Nullable.Value has no value.
        /// </summary>
        internal bool? OptimizedFlag; // IsOptimized
        /// <summary>
        /// Gets a value indicating whether this object is optimized.
        /// </summary>
        /// <value>
        /// true if this object is optimized, false if not.
        /// </value>
        public bool IsOptimized => OptimizedFlag.Value;

        string tipsText; // TipsText
        /// <summary>
        /// Gets the tips text.
        /// </summary>
        /// <value>
        /// The tips text.
        /// </value>
        public string TipsText => TipsMessage;

        List<string> tips = new List<string>(); // Tips
        /// <summary>
        /// Gets the Tips.
        /// </summary>
        /// <value>
        /// The Tips.
        /// </value>
        public List<string> Tips => TipsItems;

        internal string TipsMessage // message
        {
            get => tipsText;
            set => tipsText = value;
        }

        internal List<string> TipsItems //tips
        {
            get => tips;
            set => tips = value;
        }

        /// <summary>
        /// Joins the distinct tips with a blank line between them, so tips ["A", "A", "B"] become
        /// "A", an empty line, then "B". When the result is optimized and there are no tips, the
        /// success text is used. When there are no tips and the result is not optimized, a fallback
        /// text is used. When tips exist, the joined tips are kept whatever the flag says.
        /// </summary>
        internal void BuildTipsText()
        {
            if (TipsItems.Any())
            {
                TipsMessage = string.Join(Environment.NewLine + Environment.NewLine, TipsItems.Distinct());
            }

            if (OptimizedFlag.Value)
            {
                if (string.IsNullOrEmpty(TipsMessage))
                {
                    TipsMessage = "The `BulkInsertOptimized` operation is optimized.";
                    return;
                }
            }

            if (!TipsItems.Any() && !OptimizedFlag.Value)
            {
                TipsMessage = "The current `BulkInsertOptimized` is currently not optimized but no message was found." + ExceptionMessage.PleaseReportTheIssue40();
            }
        }

        /// <summary>
        /// With showDetail the entity type is appended, so text "Use X" for type Customer becomes
        /// "Use X BulkOperation&lt;Customer&gt;".
        /// </summary>
        internal void AddTip(Type type, string text, bool showDetail = false)
        {
            if (showDetail)
            {
                TipsItems.Add(text + " BulkOperation<" + type.Name + ">");
            }
            else
            {
                TipsItems.Add(text);
            }
        }

        /// <summary>
        /// Once the flag is false it stays false: the calls true, false, true leave it false. So
        /// one non-optimized step marks the whole analysis as not optimized.
        /// </summary>
        internal void SetOptimizedResult(bool value)
        {
            if (!OptimizedFlag.HasValue || (OptimizedFlag.HasValue && OptimizedFlag.Value))
            {
                OptimizedFlag = value;
            }
        }
    }
}

internal static class BulkOperationRunner2
{
    /// <summary>
    /// Runs already-built batches in a fresh BulkOperation&lt;T&gt;. The caller's action configures
    /// that operation before it is tied to the DbContext, and the batches run on the connection
    /// from the scope. The finally block disposes the operation even when a batch throws or the
    /// early return is taken.
    /// </summary>
    internal static void ExecuteOperation<T>(DbContext dbContext, List<BulkBatch> cmds, Action<BulkOperation<T>> action) where T : class
    {

        var context = new BulkOperation<T>();
        try
        {
            context.OriginalContext = dbContext;
            if (action != null)
            {
                action(context);
            }


            BulkOperationExtensions2.AssignContext(context, dbContext);


            using (var conn = new OpenedConnectionScope(context.OriginalContext, false))
            {
                context.Connection = conn.connection;
                var executableCmds = new SqlBulkOperationExecutor();

                // The two branches call different executor methods in a fixed order over the same
                // command list and transaction.
                if (BulkExecutor4.IsEnabled)
                {
                    executableCmds.ExecuteSequential(context.Connection, context.Transaction, cmds);
                    executableCmds.ExecuteBatches(context.Connection, context.Transaction, cmds);
                    executableCmds.ExecuteDirect(context.Connection, context.Transaction, cmds);
                    return;
                }

                executableCmds.ExecuteAllCommands(context.Connection, context.Transaction, cmds);
                executableCmds.ExecuteDispatch(context.Connection, context.Transaction, cmds);
                executableCmds.ExecuteCommandList(context.Connection, context.Transaction, cmds);
            }


        }
        finally
        {
            context?.Dispose();
        }

    }

    /// <summary>
    /// Groups the selectors by key and runs them in key order. Within a group, selectors that may
    /// share a round trip are gathered into the commands list, and the rest run immediately.
    /// Pending commands are flushed before any selector that runs alone, and again at the end of
    /// each group, so groups never share a batch.
    /// </summary>
    internal static void DispatchBulkOperation<T>(DbContext dbContext, SavingSelectorSet selectorList, BulkOperationActionType type, BulkOperation<T> context, Action<BulkOperation<T>> action, bool embeddedTransaction = false) where T : class
    {

        #region Optimization code

        // Batching needs a SQL Server provider and none of the global switches that keep command
        // order, disable command batching or force select output.
        var useOptimizedBatch = BulkOperationExtensions2.IsSqlServerProvider(dbContext) &&
            !EFCoreConfig.PreserveCommandOrder &&
            !EFCoreConfig.DisableBulkCommandBatch &&
            !EFCoreConfig.ForceSelectOutput;

        // The per-context narrowing only happens for a non-null context that does not ignore
        // errors; otherwise the global decision above stands.
        if (context != null && context.IgnoreErrors == false)
        {
            if (useOptimizedBatch)
            {
                BulkOperationExtensions2.AssignContext(context, dbContext);
                useOptimizedBatch = useOptimizedBatch && context.ForceSelectOutput == false && context.ForceTriggerResolution == false;
                var connection = BulkOperationExtensions2.GetProviderDbConnection(context.OriginalContext);
                context.Connection = connection;
            }
        }

        #endregion Optimization code


        var currentBatch = 0;
        var counter = 0;
        List<BulkBatch> commands = null;
        // Wraps the caller's action so each operation built for one combined batch is marked as a
        // batch part and gets a distinct prefix: the first gets "0_", the next "1_", and so on.
        Action<BulkOperation<T>> savePart = i =>
        {

            action?.Invoke(i);

            i.IsBatchPart = true;
            i.BatchPrefix = counter.ToString() + "_";
            i.UseBatchPrefix = true;
            counter++;
        };

        // Runs and clears the collected commands. Passing false keeps the prefix counter running,
        // so later operations do not repeat prefixes already used by batches that are put back
        // into the list.
        Action<bool> flush = resetCounter =>
        {
            ExecuteOperation(dbContext, commands, action);
            commands.Clear();
            if (resetCounter)
            {
                counter = 0;
            }
        };


        #region Merge
        var hasInsertData = false;
        // For deletes, the groups are re-keyed in reverse and every Update selector is moved to
        // group -1. With three groups, where group 0 holds an Update and a Delete, group -1 gets
        // the Update and key 2 gets the Delete. Group 1 becomes key 1 and group 2 becomes key 0.
        if (type == BulkOperationActionType.Delete)
        {
            var savingSelectorListTemp = selectorList.SelectorGroups;
            selectorList.SelectorGroups = new Dictionary<int, List<SavingSelector>>();
            var count = savingSelectorListTemp.Count;

            // The -1 start of the loop below depends on this flag, which is taken from Selectors
            // rather than from the groups themselves.
            if (selectorList.Selectors.Any(y => y.ActionType == BulkOperationActionType.Update))
            {
                hasInsertData = true;
            }

            for (int index = 0; index < count; index++)
            {
                if (savingSelectorListTemp[index].Any(y => y.ActionType == BulkOperationActionType.Update))
                {
                    if (!selectorList.SelectorGroups.ContainsKey(-1))
                    {
                        selectorList.SelectorGroups.Add(-1, new List<SavingSelector>());
                    }

                    selectorList.SelectorGroups[-1].AddRange(savingSelectorListTemp[index].Where(y => y.ActionType == BulkOperationActionType.Update).ToList());
                    // A group left with only Updates still gets an empty list at its new key,
                    // because the loop below reads every key in its range by index.
                    if (savingSelectorListTemp[index].Where(y => y.ActionType != BulkOperationActionType.Update).Count() == 0)
                    {
                        selectorList.SelectorGroups.Add(count - (index + 1), new List<SavingSelector>());
                    }
                    else
                    {
                        selectorList.SelectorGroups.Add(count - (index + 1), savingSelectorListTemp[index].Where(y => y.ActionType != BulkOperationActionType.Update).ToList());
                    }
                }
                else
                {
                    selectorList.SelectorGroups.Add(count - (index + 1), savingSelectorListTemp[index]);
                }
            }
        }
        #endregion

        commands = new List<BulkBatch>();
        // Every key from the start value up to Threshold, excluding Threshold, must exist in
        // SelectorGroups.
        for (var i = hasInsertData ? -1 : 0; i < selectorList.Threshold; i++)
        {
            // Only a group whose non-output selector count is not exactly one is batched. A group
            // with two selectors is batched, while a single selector runs directly.
            var multipleOperation = selectorList.SelectorGroups[i].Where(y => y.IsOutput == false).Count() != 1 && useOptimizedBatch;

            var item = selectorList.SelectorGroups[i].Where(y => y.IsOutput == false);
            foreach (var saveInfo in item)
            {
                #region Dynamic Table Name
                if (multipleOperation)
                {
                    var key = "";
                    key = BulkOperationExtensions2.GetFullTableName(saveInfo.EntityType, false);

                    Table informationSchemaTable = null;
                    var columnItem = new RetryPolicy { Operation = context };

                    // The information-schema table is read from the cache first. On a miss it is
                    // loaded over a freshly opened connection, and the cache is read again if the
                    // load returns null.
                    if (!InformationSchemaManager.TableCache.TryGetValue(columnItem.BuildCacheKey(key), out informationSchemaTable))
                    {
                        using (var conn = new OpenedConnectionScope(context.OriginalContext, false))
                        {
                            context.Connection = conn.connection;
                            informationSchemaTable = columnItem.LoadTable(true, key);
                            if (informationSchemaTable == null)
                            {
                                InformationSchemaManager.TableCache.TryGetValue(columnItem.BuildCacheKey(key), out informationSchemaTable);
                            }
                        }
                    }

                    // Tables with triggers, computed columns or system versioning make this
                    // selector run on its own.
                    if (informationSchemaTable.HasTriggers || informationSchemaTable.HasComputedColumns || informationSchemaTable.IsSystemVersioned)
                    {
                        multipleOperation = false;
                    }
                }

                #endregion

                // Pending batches are flushed before a standalone selector runs, so that earlier
                // selectors still execute before it.
                if (commands.Count > 0)
                {
                    if (!multipleOperation)
                    {
                        flush(true);
                    }
                }

                if (multipleOperation)
                {
                    // Marks where this selector's batches start in the shared list.
                    currentBatch = commands.Count;
                    ExecuteSelectorAction(dbContext, saveInfo, commands, savePart, embeddedTransaction);
                    var commands1 = commands.Where(y => y.Options == ColumnKind.CreateTemporaryTable).ToList();

                    // If every temporary-table batch still has a distinct table name, the new
                    // batches can join the pending ones, so collecting continues.
                    if (commands1.Count == commands1.Select(y => y.TableName).Distinct().Count())
                    {
                        continue;
                    }

                    // When a name collides, the new batches are split off and passed with the full
                    // list to MergeBatches. The earlier batches run, then the split-off batches go
                    // back in. For example, with three pending batches and two new ones,
                    // currentBatch is 3: the first three run, and the list ends up holding the two
                    // new batches.
                    var restCmd = commands.Skip(currentBatch).ToList();
                    BulkOperation.MergeBatches(restCmd, commands);
                    commands.RemoveRange(currentBatch, commands.Count - currentBatch);
                    flush(false);
                    commands.AddRange(restCmd);
                    continue;

                }
                // Standalone selectors use the caller's action directly, not savePart, so they get
                // no batch prefix.
                ExecuteSingleSelector(dbContext, saveInfo, action, embeddedTransaction);
            }

            if (commands.Count > 0)
            {
                flush(true);
            }
        }
    }

    /// <summary>
    /// Runs one selector right away according to its action type. An action type with no case does
    /// nothing, and only Insert passes embeddedTransaction on.
    /// </summary>
    internal static void ExecuteSingleSelector<T>(DbContext dbContext, SavingSelector savingSelector, Action<BulkOperation<T>> action, bool embeddedTransaction) where T : class
    {
        switch (savingSelector.ActionType)
        {
            case BulkOperationActionType.Insert:
                BulkOperationDispatcher.BulkInsert(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false, embeddedTransaction);
                break;
            case BulkOperationActionType.Delete:
                BulkOperationDispatcher.BulkDelete(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false);
                break;
            case BulkOperationActionType.Merge:
                BulkOperationDispatcher.BulkMerge(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false);
                break;
            case BulkOperationActionType.Update:
                BulkOperationDispatcher.BulkUpdate(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false);
                break;
        }
    }

    /// <summary>
    /// Builds the operations for one selector without running them and appends their pending
    /// batches to cmds. Operations whose PendingBatches is null add nothing.
    /// </summary>
    internal static void ExecuteSelectorAction<T>(DbContext dbContext, SavingSelector savingSelector, List<BulkBatch> cmds, Action<BulkOperation<T>> action, bool embeddedTransaction) where T : class
    {
        var tempContexts = new List<BulkOperation>();
        var type = savingSelector.ActionType;
        switch (type)
        {
            case BulkOperationActionType.Insert:
                tempContexts.AddRange(BulkOperationDispatcher.BulkInsert(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false, embeddedTransaction));
                break;
            case BulkOperationActionType.Delete:
                tempContexts.AddRange(BulkOperationDispatcher.BulkDelete(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false));
                break;
            case BulkOperationActionType.Merge:
                tempContexts.AddRange(BulkOperationDispatcher.BulkMerge(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false));
                break;
            case BulkOperationActionType.Update:
                tempContexts.AddRange(BulkOperationDispatcher.BulkUpdate(dbContext, savingSelector.EntityType, savingSelector.Entities, action, savingSelector, false));
                break;
        }

        if (tempContexts != null)
        {
            cmds.AddRange(tempContexts.Where(y => y.PendingBatches != null).SelectMany(y => y.PendingBatches));
        }
    }
}
