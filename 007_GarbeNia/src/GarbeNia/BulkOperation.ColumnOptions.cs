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
            if (HasIgnoreOnInsertExpression()) FlagIdentityColumns();
            if (HasIgnoreOnInsert()) MarkIgnoreOnInsertColumns();
            if (HasIgnoreOnUpdateExpression()) SetIsForeignKeyFlags();
            if (HasIgnoreOnUpdate()) ApplyIgnoreOnUpdate();
            if (HasIgnoreOnMergeInsertExpression()) MarkUpdateColumns();
            if (HasIgnoreOnMergeInsert()) MarkIgnoreOnMergeInsertColumns();
            if (HasIgnoreOnMergeUpdateExpression()) MarkOutputColumns();
            if (HasIgnoreOnMergeUpdate()) MarkIgnoreOnMergeUpdateColumns();
            if (HasIgnoreOnSynchronizeInsertExpression()) SetIsOutputFlags();
            if (HasIgnoreOnSynchronizeInsert()) ApplyIgnoreOnSynchronizeInsert();
            if (HasIgnoreOnSynchronizeUpdateExpression()) SetIsInputFlags();
            if (HasIgnoreOnSynchronizeUpdate()) ApplyIgnoreOnSynchronizeUpdate();

            // Ignore on ... matched and condition: these rebuild their list.
            if (HasIgnoreOnMergeMatchedAndConditionExpression()) RebuildTimestampColumns();
            if (HasIgnoreOnMergeMatchedAndCondition()) RebuildIgnoreOnMergeMatchedRows();
            if (HasIgnoreOnMergeMatchedAndOneNotConditionExpression()) RebuildRowVersionColumns();
            if (HasIgnoreOnMergeMatchedAndOneNotCondition()) RebuildIgnoreOnMergeMatchedNotRows();
            if (HasIgnoreOnUpdateMatchedAndConditionExpression()) RebuildEncryptedColumns();
            if (HasIgnoreOnUpdateMatchedAndCondition()) ResolveIgnoreOnUpdateMatchedAndCondition();
            if (HasIgnoreOnUpdateMatchedAndOneNotConditionExpression()) RebuildSpatialColumns();
            if (HasIgnoreOnUpdateMatchedAndOneNotCondition()) ResolveIgnoreOnUpdateMatchedAndOneNotCondition();
            if (HasIgnoreOnDeleteMatchedAndConditionExpression()) RebuildHierarchyColumns();
            if (HasIgnoreOnDeleteNames()) RebuildIgnoreOnDeleteMatchedRows();
            if (HasIgnoreOnDeleteMatchedAndOneNotConditionExpression()) RebuildFixedLengthColumns();
            if (HasDeleteMatchedNotNames()) RebuildIgnoreOnDeleteMatchedNotRows();
            if (HasIgnoreOnSynchronizeMatchedAndConditionExpression()) RebuildVariableLengthColumns();
            if (HasIgnoreOnSynchronizeMatchedAndCondition()) ResolveIgnoreOnSynchronizeMatchedAndCondition();
            if (HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()) RebuildCustomSourceColumns();
            if (HasIgnoreOnSynchronizeMatchedAndOneNotCondition()) ResolveIgnoreOnSynchronizeMatchedAndOneNotCondition();

            // ... matched and condition: these add to the lists built above.
            if (HasMergeMatchedAndConditionExpression()) AddMatchingColumns();
            if (HasMergeMatchedAndCondition()) ResolveMergeMatchedAndCondition();
            if (HasMergeMatchedAndOneNotConditionExpression()) AddRowVersionColumns();
            if (HasMergeMatchedAndOneNotCondition()) ResolveMergeMatchedAndOneNotCondition();
            if (HasUpdateMatchedAndConditionExpression()) AddEncryptedColumns();
            if (HasUpdateMatchedAndCondition()) ResolveUpdateMatchedAndCondition();
            if (HasUpdateMatchedAndOneNotConditionExpression()) AddSpatialColumns();
            if (HasUpdateMatchedAndOneNotCondition()) ResolveUpdateMatchedAndOneNotCondition();
            if (HasDeleteMatchedAndConditionExpression()) AddHierarchyColumns();
            if (HasDeleteMatchedAndCondition()) CollectDeleteMatchedRows();
            if (HasDeleteMatchedAndOneNotConditionExpression()) AddFixedLengthColumns();
            if (HasDeleteMatchedAndOneNotCondition()) CollectDeleteMatchedNotRows();
            if (HasSynchronizeMatchedAndConditionExpression()) AddVariableLengthColumns();
            if (HasSynchronizeMatchedAndCondition()) ResolveSynchronizeMatchedAndCondition();
            if (HasSynchronizeMatchedAndOneNotConditionExpression()) AddCustomSourceColumns();
            if (HasSynchronizeMatchedAndOneNotCondition()) ResolveSynchronizeMatchedAndOneNotCondition();

            // Coalesce on update, merge update and synchronize update (source and destination).
            if (HasCoalesceOnMergeUpdateExpression()) SetIsRowVersionFlags();
            if (HasCoalesceOnMergeUpdate()) ApplyMergeCoalesce();
            if (HasCoalesceDestinationOnMergeUpdateExpression()) SetHasCustomSourceFlags();
            if (HasCoalesceDestinationOnMergeUpdate()) ApplyMergeUpdateCoalesce();
            if (HasCoalesceOnSynchronizeUpdateExpression()) MarkMergeKeyColumns();
            if (HasCoalesceNames()) ApplySyncCoalesce();
            if (HasCoalesceDestinationOnSynchronizeUpdateExpression()) MarkKeyColumns();
            if (HasCoalesceDestinationNames()) ApplySyncUpdateCoalesce();
            if (HasCoalesceOnUpdateExpression()) MarkSyncUpdateKeyColumns();
            if (HasCoalesceOnUpdate()) ApplyCoalesceOnUpdate();
            if (HasCoalesceDestinationOnUpdateExpression()) MarkSyncKeyColumns();
            if (HasCoalesceDestinationOnUpdate()) ApplyUpdateCoalesce();

            // Staging-table formula columns, ignored output columns and the "on ... input" lists.
            if (HasColumnStagingTableFormulaExpression()) ResolveColumnInputs();
            if (HasColumnStagingFormulas()) ResolveStagingColumnInputs();
            if (HasMatchExpression()) RemoveMatchingColumns();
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
