using System;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Applies the per-column options to the resolved mappings. Each option is read from its
        /// expression first and then from its name list. The "ignore on ... matched" options
        /// rebuild their condition list (every non-key column less the ignored ones), so they run
        /// before the "... matched and condition" options that add to the same list.
        /// </summary>
        private void ApplyColumnOptions()
        {
            // Ignore on insert, update, merge insert/update and synchronize insert/update.
            if (HasIgnoreOnInsertExpression()) FlagIgnoreOnInsertColumns();
            if (HasIgnoreOnInsert()) MarkIgnoreOnInsertColumns();
            if (HasIgnoreOnUpdateExpression()) FlagIgnoreOnUpdateColumns();
            if (HasIgnoreOnUpdate()) ApplyIgnoreOnUpdate();
            if (HasIgnoreOnMergeInsertExpression()) FlagIgnoreOnMergeInsertColumns();
            if (HasIgnoreOnMergeInsert()) MarkIgnoreOnMergeInsertColumns();
            if (HasIgnoreOnMergeUpdateExpression()) FlagIgnoreOnMergeUpdateColumns();
            if (HasIgnoreOnMergeUpdate()) MarkIgnoreOnMergeUpdateColumns();
            if (HasIgnoreOnSynchronizeInsertExpression()) FlagIgnoreOnSynchronizeInsertColumns();
            if (HasIgnoreOnSynchronizeInsert()) ApplyIgnoreOnSynchronizeInsert();
            if (HasIgnoreOnSynchronizeUpdateExpression()) FlagIgnoreOnSynchronizeUpdateColumns();
            if (HasIgnoreOnSynchronizeUpdate()) ApplyIgnoreOnSynchronizeUpdate();

            // Ignore on ... matched and condition: these rebuild their list.
            if (HasIgnoreOnMergeMatchedAndConditionExpression()) RebuildMergeMatchedAndConditionColumns();
            if (HasIgnoreOnMergeMatchedAndCondition()) RebuildIgnoreOnMergeMatchedRows();
            if (HasIgnoreOnMergeMatchedAndOneNotConditionExpression()) RebuildMergeMatchedAndOneNotConditionColumns();
            if (HasIgnoreOnMergeMatchedAndOneNotCondition()) RebuildIgnoreOnMergeMatchedNotRows();
            if (HasIgnoreOnUpdateMatchedAndConditionExpression()) RebuildUpdateMatchedAndConditionColumns();
            if (HasIgnoreOnUpdateMatchedAndCondition()) ResolveIgnoreOnUpdateMatchedAndCondition();
            if (HasIgnoreOnUpdateMatchedAndOneNotConditionExpression()) RebuildUpdateMatchedAndOneNotConditionColumns();
            if (HasIgnoreOnUpdateMatchedAndOneNotCondition()) ResolveIgnoreOnUpdateMatchedAndOneNotCondition();
            if (HasIgnoreOnDeleteMatchedAndConditionExpression()) RebuildDeleteMatchedAndConditionColumns();
            if (HasIgnoreOnDeleteMatchedAndCondition()) RebuildIgnoreOnDeleteMatchedRows();
            if (HasIgnoreOnDeleteMatchedAndOneNotConditionExpression()) RebuildDeleteMatchedAndOneNotConditionColumns();
            if (HasIgnoreOnDeleteMatchedAndOneNotCondition()) RebuildIgnoreOnDeleteMatchedNotRows();
            if (HasIgnoreOnSynchronizeMatchedAndConditionExpression()) RebuildSynchronizeMatchedAndConditionColumns();
            if (HasIgnoreOnSynchronizeMatchedAndCondition()) ResolveIgnoreOnSynchronizeMatchedAndCondition();
            if (HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()) RebuildSynchronizeMatchedAndOneNotConditionColumns();
            if (HasIgnoreOnSynchronizeMatchedAndOneNotCondition()) ResolveIgnoreOnSynchronizeMatchedAndOneNotCondition();

            // ... matched and condition: these add to the lists built above.
            if (HasMergeMatchedAndConditionExpression()) AddMergeMatchedAndConditionColumns();
            if (HasMergeMatchedAndCondition()) ResolveMergeMatchedAndCondition();
            if (HasMergeMatchedAndOneNotConditionExpression()) AddMergeMatchedAndOneNotConditionColumns();
            if (HasMergeMatchedAndOneNotCondition()) ResolveMergeMatchedAndOneNotCondition();
            if (HasUpdateMatchedAndConditionExpression()) AddUpdateMatchedAndConditionColumns();
            if (HasUpdateMatchedAndCondition()) ResolveUpdateMatchedAndCondition();
            if (HasUpdateMatchedAndOneNotConditionExpression()) AddUpdateMatchedAndOneNotConditionColumns();
            if (HasUpdateMatchedAndOneNotCondition()) ResolveUpdateMatchedAndOneNotCondition();
            if (HasDeleteMatchedAndConditionExpression()) AddDeleteMatchedAndConditionColumns();
            if (HasDeleteMatchedAndCondition()) CollectDeleteMatchedRows();
            if (HasDeleteMatchedAndOneNotConditionExpression()) AddDeleteMatchedAndOneNotConditionColumns();
            if (HasDeleteMatchedAndOneNotCondition()) CollectDeleteMatchedNotRows();
            if (HasSynchronizeMatchedAndConditionExpression()) AddSynchronizeMatchedAndConditionColumns();
            if (HasSynchronizeMatchedAndCondition()) ResolveSynchronizeMatchedAndCondition();
            if (HasSynchronizeMatchedAndOneNotConditionExpression()) AddSynchronizeMatchedAndOneNotConditionColumns();
            if (HasSynchronizeMatchedAndOneNotCondition()) ResolveSynchronizeMatchedAndOneNotCondition();

            // Coalesce on update, merge update and synchronize update (source and destination).
            if (HasCoalesceOnMergeUpdateExpression()) FlagCoalesceOnMergeUpdateColumns();
            if (HasCoalesceOnMergeUpdate()) ApplyMergeCoalesce();
            if (HasCoalesceDestinationOnMergeUpdateExpression()) FlagCoalesceDestinationOnMergeUpdateColumns();
            if (HasCoalesceDestinationOnMergeUpdate()) ApplyCoalesceDestinationOnMergeUpdate();
            if (HasCoalesceOnSynchronizeUpdateExpression()) FlagCoalesceOnSynchronizeUpdateColumns();
            if (HasCoalesceOnSynchronizeUpdate()) ApplySyncCoalesce();
            if (HasCoalesceDestinationOnSynchronizeUpdateExpression()) FlagCoalesceDestinationOnSynchronizeUpdateColumns();
            if (HasCoalesceDestinationOnSynchronizeUpdate()) ApplyCoalesceDestinationOnSynchronizeUpdate();
            if (HasCoalesceOnUpdateExpression()) FlagCoalesceOnUpdateColumns();
            if (HasCoalesceOnUpdate()) ApplyCoalesceOnUpdate();
            if (HasCoalesceDestinationOnUpdateExpression()) FlagCoalesceDestinationOnUpdateColumns();
            if (HasCoalesceDestinationOnUpdate()) ApplyCoalesceDestinationOnUpdate();

            // Staging-table formula columns, ignored output columns and the "on ... input" lists.
            if (HasColumnStagingTableFormulaExpression()) ResolveColumnInputs();
            if (HasColumnStagingFormulas()) ResolveStagingColumnInputs();
            if (HasIgnoreColumnOutputExpression()) RemoveMatchingColumns();
            if (HasIgnoreColumnOutputNames()) RemoveIgnoreColumnOutputRows();
            if (HasOnMergeUpdateInputExpression()) FlagMergeUpdateColumns();
            if (HasOnMergeUpdateInputs()) MarkOnMergeUpdateInputs();
            if (HasOnMergeInsertInputExpression()) FlagMergeInsertColumns();
            if (HasOnMergeInsertInputs()) MarkOnMergeInsertInputs();
            if (HasOnSynchronizeUpdateInputExpression()) FlagSyncUpdateColumns();
            if (HasOnSyncUpdateInputs()) MarkOnSyncUpdateInputs();
            if (HasOnSynchronizeInsertInputExpression()) FlagSyncInsertColumns();
            if (HasOnSyncInsertInputs()) MarkOnSyncInsertInputs();
        }
    }
}
