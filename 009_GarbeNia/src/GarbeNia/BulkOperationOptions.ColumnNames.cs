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
        internal bool EnableBulkCopy;

        /// <summary>
        /// Gets or sets when we need to inject COALESCE on source.
        /// </summary>
        /// <example>
        /// T1.FirstName = COALESCE(Source.FirstName, T1.FirstName)
        /// </example>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            get { return EnableBulkCopy; }
            // Each setter both stores the value and appends an action to PostOperationActions that
            // assigns the same value to the operation's property when the operation runs. Setting
            // a property twice queues two actions, and the last one applied wins.
            set { EnableBulkCopy = value; PostOperationActions.Add(x => { x.OnSynchronizeUpdateUseCoalesceDestination = value; }); }
        }

        /// <summary>
        /// Gets or sets the type of Default Value to use.
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get { return DefaultValueResolution2; }
            // The value is captured when this setter runs, so the queued action replays exactly
            // what was assigned here, including null or the enum's default.
            set { DefaultValueResolution2 = value; PostOperationActions.Add(x => { x.DefaultValueResolution = value; }); }
        }

        /// <summary>
        /// Backing store for MatchNamesWithUnderscores.
        /// </summary>
        internal bool KeepNulls;

        /// <summary>
        /// Gets or sets if we need to Match Column Name in Destination with Underscores.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get { return KeepNulls; }
            set { KeepNulls = value; PostOperationActions.Add(x => { x.MatchNamesWithUnderscores = value; }); }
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
        internal bool IgnoreCase;

        /// <summary>
        /// Gets or sets if smart match names are used or not.
        /// </summary>
        public bool UseSmartMatchNames
        {
            get { return IgnoreCase; }
            set { IgnoreCase = value; PostOperationActions.Add(x => { x.UseSmartMatchNames = value; }); }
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
        internal List<string> IncludedColumns;

        /// <summary>
        /// Gets or sets the column input Names.
        /// </summary>
        public List<string> ColumnInputNames
        {
            get { return IncludedColumns; }
            // The list is captured by reference, so items added to or removed from it after this
            // assignment are also seen when the queued action applies it. Assigning a new list
            // queues a new action, and earlier queued actions still run first.
            set { IncludedColumns = value; PostOperationActions.Add(x => { x.ColumnInputNames = value; }); }
        }

        internal List<string> ExcludedColumns;

        /// <summary>
        /// Gets or sets the column input-output names.
        /// </summary>
        public List<string> ColumnInputOutputNames
        {
            get { return ExcludedColumns; }
            // The same store-and-queue rule as the other list setters applies. Assigning null
            // queues a null assignment to the operation as well.
            set { ExcludedColumns = value; PostOperationActions.Add(x => { x.ColumnInputOutputNames = value; }); }
        }

        internal List<string> PrimaryKeys;

        /// <summary>
        /// Gets or sets the column output names.
        /// </summary>
        public List<string> ColumnOutputNames
        {
            get { return PrimaryKeys; }
            set { PrimaryKeys = value; PostOperationActions.Add(x => { x.ColumnOutputNames = value; }); }
        }

        internal List<string> IdentityColumns;

        /// <summary>
        /// Gets or sets the primary key column names.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            get { return IdentityColumns; }
            set { IdentityColumns = value; PostOperationActions.Add(x => { x.ColumnPrimaryKeyNames = value; }); }
        }

        internal List<string> ComputedColumns;

        /// <summary>
        /// Gets or sets the column subset names for SynchronizeDelete.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get { return ComputedColumns; }
            // This list applies only to SynchronizeDelete. It is forwarded unchanged, so any use
            // of an empty list, compared with null, is decided by the operation.
            set { ComputedColumns = value; PostOperationActions.Add(x => { x.ColumnSynchronizeDeleteKeySubsetNames = value; }); }
        }

        internal List<string> TimestampColumns;

        /// <summary>
        /// Gets or sets the ignore column names on MergeInsert.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get { return TimestampColumns; }
            // Ignore lists are kept per operation kind, so setting the MergeInsert list has no
            // effect on the BulkInsert or SynchronizeInsert lists.
            set { TimestampColumns = value; PostOperationActions.Add(x => { x.IgnoreOnMergeInsertNames = value; }); }
        }

        internal List<string> OutputColumns;

        /// <summary>
        /// Gets or sets the ignore column names on MergeUpdate.
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames
        {
            get { return OutputColumns; }
            set { OutputColumns = value; PostOperationActions.Add(x => { x.IgnoreOnMergeUpdateNames = value; }); }
        }

        internal List<string> MatchColumns;

        /// <summary>
        /// Gets or sets the ignore column names on SynchronizeInsert.
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            get { return MatchColumns; }
            set { MatchColumns = value; PostOperationActions.Add(x => { x.IgnoreOnSynchronizeInsertNames = value; }); }
        }

        internal List<string> UpdateColumns;

        /// <summary>
        /// Gets or sets the ignore column names on SynchronizeUpdate.
        /// </summary>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            get { return UpdateColumns; }
            set { UpdateColumns = value; PostOperationActions.Add(x => { x.IgnoreOnSynchronizeUpdateNames = value; }); }
        }

        internal List<string> InsertColumns;

        /// <summary>
        /// Gets or sets the ignore column names on BulkInsert.
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            get { return InsertColumns; }
            set { InsertColumns = value; PostOperationActions.Add(x => { x.IgnoreOnInsertNames = value; }); }
        }

        internal List<string> DeleteColumns;

        /// <summary>
        /// Gets or sets the ignore column names on BulkUpdate.
        /// </summary>
        public List<string> IgnoreOnUpdateNames
        {
            get { return DeleteColumns; }
            set { DeleteColumns = value; PostOperationActions.Add(x => { x.IgnoreOnUpdateNames = value; }); }
        }

        internal List<string> KeyColumns;

        /// <summary>
        /// Gets or sets the custom condition column names on MergeUpdateWhen.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            get { return KeyColumns; }
            // The "AndCondition" and "AndOneNotCondition" lists for the same operation are stored
            // and queued separately. Setting one never changes the other.
            set { KeyColumns = value; PostOperationActions.Add(x => { x.MergeMatchedAndConditionNames = value; }); }
        }

        internal List<string> ReadOnlyColumns;

        /// <summary>
        /// Gets or sets the custom condition column names on MergeUpdateWhen.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            get { return ReadOnlyColumns; }
            set { ReadOnlyColumns = value; PostOperationActions.Add(x => { x.MergeMatchedAndOneNotConditionNames = value; }); }
        }

        internal List<string> ReferenceColumns;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkUpdateWhen.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            get { return ReferenceColumns; }
            set { ReferenceColumns = value; PostOperationActions.Add(x => { x.UpdateMatchedAndConditionNames = value; }); }
        }

        internal List<string> SchemaNames;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkUpdateWhen.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            get { return SchemaNames; }
            set { SchemaNames = value; PostOperationActions.Add(x => { x.UpdateMatchedAndOneNotConditionNames = value; }); }
        }

        internal List<string> TableNames;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkDeleteWhen.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            get { return TableNames; }
            set { TableNames = value; PostOperationActions.Add(x => { x.DeleteMatchedAndConditionNames = value; }); }
        }

        internal List<string> IgnoredTables;

        /// <summary>
        /// Gets or sets the custom condition column names on BulkDeleteWhen.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get { return IgnoredTables; }
            set { IgnoredTables = value; PostOperationActions.Add(x => { x.DeleteMatchedAndOneNotConditionNames = value; }); }
        }
    }
}
