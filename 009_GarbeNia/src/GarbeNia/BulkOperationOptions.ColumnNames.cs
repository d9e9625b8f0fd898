using System;
using System.Collections.Generic;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// The options to customize how the bulk operation works.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {

        /// <summary>
        /// Backing store for OnSynchronizeUpdateUseCoalesceDestination.
        /// </summary>
        internal bool OnSynchronizeUpdateUseCoalesceDestinationSetting;

        /// <summary>
        /// Gets or sets when we need to inject COALESCE on source.
        /// </summary>
        /// <example>
        /// T1.FirstName = COALESCE(Source.FirstName, T1.FirstName)
        /// </example>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            get { return OnSynchronizeUpdateUseCoalesceDestinationSetting; }
            // Each setter both stores the value and appends an action to PostOperationActions that
            // assigns the same value to the operation's property when the operation runs. Setting
            // a property twice queues two actions, and the last one applied wins.
            set { OnSynchronizeUpdateUseCoalesceDestinationSetting = value; PostOperationActions.Add(x => { x.OnSynchronizeUpdateUseCoalesceDestination = value; }); }
        }

        /// <summary>
        /// Gets or sets the type of Default Value to use.
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get { return DefaultValueResolutionSetting; }
            // The value is captured when this setter runs, so the queued action replays exactly
            // what was assigned here, including null or the enum's default.
            set { DefaultValueResolutionSetting = value; PostOperationActions.Add(x => { x.DefaultValueResolution = value; }); }
        }

        /// <summary>
        /// Backing store for MatchNamesWithUnderscores.
        /// </summary>
        internal bool MatchNamesWithUnderscoresSetting;

        /// <summary>
        /// Gets or sets if we need to Match Column Name in Destination with Underscores.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get { return MatchNamesWithUnderscoresSetting; }
            set { MatchNamesWithUnderscoresSetting = value; PostOperationActions.Add(x => { x.MatchNamesWithUnderscores = value; }); }
        }

        /// <summary>
        /// Backing store for MatchNameFactory. A null value is stored and queued like any other.
        /// </summary>
        internal Func<string, string> ColumnNameResolver;

        /// <summary>
        /// Gets or sets the factory to compute the Destination Column Name.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            get { return ColumnNameResolver; }
            // The delegate instance itself is queued, so any state it closes over is read when the
            // operation calls it, not when it is assigned.
            set { ColumnNameResolver = value; PostOperationActions.Add(x => { x.MatchNameFactory = value; }); }
        }

        /// <summary>
        /// Backing store for UseSmartMatchNames.
        /// </summary>
        internal bool UseSmartMatchNamesSetting;

        /// <summary>
        /// Gets or sets if smart match names are used or not.
        /// </summary>
        public bool UseSmartMatchNames
        {
            get { return UseSmartMatchNamesSetting; }
            set { UseSmartMatchNamesSetting = value; PostOperationActions.Add(x => { x.UseSmartMatchNames = value; }); }
        }

        /// <summary>
        /// True when either name-matching flag is set. For example, MatchNamesWithUnderscores =
        /// true with UseSmartMatchNames = false still gives true. It reads only the stored values,
        /// never the operation.
        /// </summary>
        internal bool AnyNameMatchingEnabled
        {
            get { return MatchNamesWithUnderscores || UseSmartMatchNames; }
        }

        /// <summary>
        /// Backing store for ColumnInputNames. Every list property below pairs with its own field
        /// in the same way.
        /// </summary>
        internal List<string> ColumnInputList;

        /// <summary>
        /// Gets or sets the column input Names.
        /// </summary>
        public List<string> ColumnInputNames
        {
            get { return ColumnInputList; }
            // The list is captured by reference, so items added to or removed from it after this
            // assignment are also seen when the queued action applies it. Assigning a new list
            // queues a new action, and earlier queued actions still run first.
            set { ColumnInputList = value; PostOperationActions.Add(x => { x.ColumnInputNames = value; }); }
        }

        internal List<string> ColumnInputOutputList;

        /// <summary>
        /// Gets or sets the column input-output names.
        /// </summary>
        public List<string> ColumnInputOutputNames
        {
            get { return ColumnInputOutputList; }
            // The same store-and-queue rule as the other list setters applies. Assigning null
            // queues a null assignment to the operation as well.
            set { ColumnInputOutputList = value; PostOperationActions.Add(x => { x.ColumnInputOutputNames = value; }); }
        }

        internal List<string> ColumnOutputList;

        /// <summary>
        /// Gets or sets the column output names.
        /// </summary>
        public List<string> ColumnOutputNames
        {
            get { return ColumnOutputList; }
            set { ColumnOutputList = value; PostOperationActions.Add(x => { x.ColumnOutputNames = value; }); }
        }

        internal List<string> ColumnPrimaryKeyList;

        /// <summary>
        /// Gets or sets the primary key column names.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            get { return ColumnPrimaryKeyList; }
            set { ColumnPrimaryKeyList = value; PostOperationActions.Add(x => { x.ColumnPrimaryKeyNames = value; }); }
        }

        internal List<string> ColumnSynchronizeDeleteKeySubsetList;

        /// <summary>
        /// Gets or sets the column subset names for SynchronizeDelete.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get { return ColumnSynchronizeDeleteKeySubsetList; }
            // This list applies only to SynchronizeDelete. It is forwarded unchanged, so any use
            // of an empty list, compared with null, is decided by the operation.
            set { ColumnSynchronizeDeleteKeySubsetList = value; PostOperationActions.Add(x => { x.ColumnSynchronizeDeleteKeySubsetNames = value; }); }
        }

        internal List<string> IgnoreOnMergeInsertList;

        /// <summary>
        /// Gets or sets the ignore column names on MergeInsert.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get { return IgnoreOnMergeInsertList; }
            // Ignore lists are kept per operation kind, so setting the MergeInsert list has no
            // effect on the BulkInsert or SynchronizeInsert lists.
            set { IgnoreOnMergeInsertList = value; PostOperationActions.Add(x => { x.IgnoreOnMergeInsertNames = value; }); }
        }

        internal List<string> IgnoreOnMergeUpdateList;

        /// <summary>
        /// Gets or sets the ignore column names on MergeUpdate.
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames
        {
            get { return IgnoreOnMergeUpdateList; }
            set { IgnoreOnMergeUpdateList = value; PostOperationActions.Add(x => { x.IgnoreOnMergeUpdateNames = value; }); }
        }

        internal List<string> IgnoreOnSynchronizeInsertList;

        /// <summary>
        /// Gets or sets the ignore column names on SynchronizeInsert.
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            get { return IgnoreOnSynchronizeInsertList; }
            set { IgnoreOnSynchronizeInsertList = value; PostOperationActions.Add(x => { x.IgnoreOnSynchronizeInsertNames = value; }); }
        }

        internal List<string> IgnoreOnSynchronizeUpdateList;

        /// <summary>
        /// Gets or sets the ignore column names on SynchronizeUpdate.
        /// </summary>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            get { return IgnoreOnSynchronizeUpdateList; }
            set { IgnoreOnSynchronizeUpdateList = value; PostOperationActions.Add(x => { x.IgnoreOnSynchronizeUpdateNames = value; }); }
        }

        internal List<string> IgnoreOnInsertList;

        /// <summary>
        /// Gets or sets the ignore column names on BulkInsert.
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            get { return IgnoreOnInsertList; }
            set { IgnoreOnInsertList = value; PostOperationActions.Add(x => { x.IgnoreOnInsertNames = value; }); }
        }

        internal List<string> IgnoreOnUpdateList;

        /// <summary>
        /// Gets or sets the ignore column names on BulkUpdate.
        /// </summary>
        public List<string> IgnoreOnUpdateNames
        {
            get { return IgnoreOnUpdateList; }
            set { IgnoreOnUpdateList = value; PostOperationActions.Add(x => { x.IgnoreOnUpdateNames = value; }); }
        }

        internal List<string> MergeMatchedAndConditionList;

        /// <summary>
        /// Gets or sets the custom condition column names on MergeUpdateWhen.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            get { return MergeMatchedAndConditionList; }
            // The "AndCondition" and "AndOneNotCondition" lists for the same operation are stored
            // and queued separately. Setting one never changes the other.
            set { MergeMatchedAndConditionList = value; PostOperationActions.Add(x => { x.MergeMatchedAndConditionNames = value; }); }
        }

        internal List<string> MergeMatchedAndOneNotConditionList;

        /// <summary>
        /// Gets or sets the custom condition column names on MergeUpdateWhen.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            get { return MergeMatchedAndOneNotConditionList; }
            set { MergeMatchedAndOneNotConditionList = value; PostOperationActions.Add(x => { x.MergeMatchedAndOneNotConditionNames = value; }); }
        }

        internal List<string> UpdateMatchedAndConditionList;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkUpdateWhen.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            get { return UpdateMatchedAndConditionList; }
            set { UpdateMatchedAndConditionList = value; PostOperationActions.Add(x => { x.UpdateMatchedAndConditionNames = value; }); }
        }

        internal List<string> UpdateMatchedAndOneNotConditionList;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkUpdateWhen.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            get { return UpdateMatchedAndOneNotConditionList; }
            set { UpdateMatchedAndOneNotConditionList = value; PostOperationActions.Add(x => { x.UpdateMatchedAndOneNotConditionNames = value; }); }
        }

        internal List<string> DeleteMatchedAndConditionList;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkDeleteWhen.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            get { return DeleteMatchedAndConditionList; }
            set { DeleteMatchedAndConditionList = value; PostOperationActions.Add(x => { x.DeleteMatchedAndConditionNames = value; }); }
        }

        internal List<string> DeleteMatchedAndOneNotConditionList;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkDeleteWhen.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get { return DeleteMatchedAndOneNotConditionList; }
            set { DeleteMatchedAndOneNotConditionList = value; PostOperationActions.Add(x => { x.DeleteMatchedAndOneNotConditionNames = value; }); }
        }
    }
}
