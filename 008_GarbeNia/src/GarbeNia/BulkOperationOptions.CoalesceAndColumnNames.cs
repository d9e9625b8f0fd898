using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// Represents generic options for BulkDelete, BulkInsert, BulkMerge, BulkSynchronize, and BulkUpdate
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        internal bool OutputIdentity;

        /// <summary>
        /// For update statement, coalesce the destination value when the source value is null
        /// <para>--------------------------------------------------</para>
        /// <para>Example: SET NAME = COALESCE(Source.NAME, Target.NAME)</para>
        /// </summary>
        public bool OnMergeUpdateUseCoalesceDestination
        {
            get
            {
                // The getter reads only the local backing field, never the operation. It shows
                // what was last assigned here, not what the operation currently holds.
                return OutputIdentity;
            }
            set
            {
                OutputIdentity = value;
                // Every assignment appends one more callback, even when the value is unchanged,
                // and nothing here ever removes one. Setting this property three times leaves
                // three queued entries for the running operation.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    // The lambda captures the value passed to this setter, not the backing field.
                    // A later direct write to the field is therefore not forwarded to the
                    // operation.
                    bulkOperation.OnMergeUpdateUseCoalesceDestination = value;
                });
            }
        }

        internal bool InsertIdentity;

        /// <summary>
        /// For update statement, coalesce the source value when the source value is null
        /// <para>--------------------------------------------------</para>
        /// <para>Example: SET NAME = COALESCE(Target.NAME, Source.NAME)</para>
        /// </summary>
        public bool OnUpdateUseCoalesce
        {
            get
            {
                return InsertIdentity;
            }
            set
            {
                InsertIdentity = value;
                // As with the other setters, the operation only learns about this flag through the
                // queued callback. Setting the backing field alone would not reach it.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.OnUpdateUseCoalesce = value;
                });
            }
        }

        internal bool RetainIdentity;

        /// <summary>
        /// For update statement, coalesce the destination value when the source value is null
        /// <para>--------------------------------------------------</para>
        /// <para>Example: SET NAME = COALESCE(Source.NAME, Target.NAME)</para>
        /// </summary>
        public bool OnUpdateUseCoalesceDestination
        {
            get
            {
                return RetainIdentity;
            }
            set
            {
                RetainIdentity = value;
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.OnUpdateUseCoalesceDestination = value;
                });
            }
        }

        internal bool DisableTriggers;

        /// <summary>
        /// For update statement, coalesce the source value when the source value is null
        /// <para>--------------------------------------------------</para>
        /// <para>Example: SET NAME = COALESCE(Target.NAME, Source.NAME)</para>
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            get
            {
                return DisableTriggers;
            }
            set
            {
                DisableTriggers = value;
                // The synchronize coalesce flags are forwarded separately from the update and
                // merge ones. Setting one does not set the others.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.OnSynchronizeUpdateUseCoalesce = value;
                });
            }
        }

        internal bool ReadOnlyDatabase;

        /// <summary>
        /// For update statement, coalesce the destination value when the source value is null
        /// <para>--------------------------------------------------</para>
        /// <para>Example: SET NAME = COALESCE(Source.NAME, Target.NAME)</para>
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            get
            {
                return ReadOnlyDatabase;
            }
            set
            {
                ReadOnlyDatabase = value;
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.OnSynchronizeUpdateUseCoalesceDestination = value;
                });
            }
        }

        /// <summary>
        /// This holds the last DefaultValueResolution assigned through the setter. It keeps its
        /// default enum value until then, and no callback is queued for that default.
        /// </summary>
        internal DefaultValueResolutionType DefaultValueResolution2;

        /// <summary>
        /// Gets or sets defines how to resolved default value (source to target).
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get
            {
                return DefaultValueResolution2;
            }
            set
            {
                DefaultValueResolution2 = value;
                // The enum value is copied into the closure, so each queued callback carries the
                // value that was set at that moment.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.DefaultValueResolution = value;
                });
            }
        }

        internal bool SortByKey;

        /// <summary>
        /// Remove special characters for matching (ignores _, @, #, $, etc) 
        /// <para>For example: MyId is same as My__Id when this is set to true</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get
            {
                return SortByKey;
            }
            set
            {
                SortByKey = value;
                // Per the summary, this matching ignores separator characters, so MyId and My__Id
                // are treated as equal. Enabling it also makes UseAnyNameMatching true.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.MatchNamesWithUnderscores = value;
                });
            }
        }

        /// <summary>
        /// Null is a valid state for this factory. Assigning null still queues a callback that
        /// passes null on to the operation.
        /// </summary>
        internal Func<string, string> ColumnNameTransform;

        /// <summary>
        /// Specifies a special name factory used for column matching with MatchNameWithUnderscore or UseSmartMatchNames options.
        /// <para>Example: options.MatchNameFactory = n => n.ToLower();</para>
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            get
            {
                return ColumnNameTransform;
            }
            set
            {
                ColumnNameTransform = value;
                // The delegate is forwarded by reference. A lambda that captures outer variables
                // will see their values when the operation calls it, not when this setter ran.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.MatchNameFactory = value;
                });
            }
        }

        internal bool SafeNameEnabled;

        /// <summary>
        /// Allows BulkMerge, BulkSynchronize event to match names when context schema and database schema is different.
        /// <para>Extract row number from tablename. For example, [MyTable_367987] becomes [MyTable]</para>
        /// </summary>
        public bool UseSmartMatchNames
        {
            get
            {
                return SafeNameEnabled;
            }
            set
            {
                SafeNameEnabled = value;
                // Per the summary, this strips a numeric suffix from table names, so
                // [MyTable_367987] is matched as [MyTable]. Enabling it also makes
                // UseAnyNameMatching true.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.UseSmartMatchNames = value;
                });
            }
        }

        /// <summary>
        /// This is true when either matching mode is on. Any transform supplied through
        /// MatchNameFactory is described as applying to those two modes only. It is computed on
        /// each read, so it always follows the two current settings.
        /// </summary>
        internal bool UseAnyNameMatching
        {
            get
            {
                // This reads the public properties rather than the fields, so it sees the same
                // values the caller set.
                return MatchNamesWithUnderscores || UseSmartMatchNames;
            }
        }

        /// <summary>
        /// This list and the ones after it are kept by reference, not copied.
        /// </summary>
        internal List<string> ColumnFilter01;

        /// <summary>
        /// Column names to use for inserts only
        /// <para>If empty, uses all mapped properties</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> ColumnInputNames
        {
            get
            {
                return ColumnFilter01;
            }
            set
            {
                // Assigning null is accepted and forwarded unchanged. Only an empty list is
                // documented as "use all mapped properties"; null is not handled here.
                ColumnFilter01 = value;
                // The operation receives the same List instance the caller passed in. Adding to or
                // removing from that list after assignment changes what the operation sees, with
                // no new callback needed.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.ColumnInputNames = value;
                });
            }
        }

        internal List<string> ColumnFilter02;

        /// <summary>
        /// Column names to use for insert or update
        /// <para>If empty, uses all mapped properties</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> ColumnInputOutputNames
        {
            get
            {
                return ColumnFilter02;
            }
            set
            {
                ColumnFilter02 = value;
                // The list is shared by reference with the operation, in the same way as
                // ColumnInputNames.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.ColumnInputOutputNames = value;
                });
            }
        }

        internal List<string> ColumnFilter03;

        /// <summary>
        /// Column names to use for getting output values (Like identity). The column value will be updated for each entity.
        /// <para>If empty, uses all mapped properties</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> ColumnOutputNames
        {
            get
            {
                return ColumnFilter03;
            }
            set
            {
                ColumnFilter03 = value;
                // Output columns are written back onto each entity. A name that is in this list
                // but not mapped can only fail later in the operation, because nothing here checks
                // it.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.ColumnOutputNames = value;
                });
            }
        }

        internal List<string> ColumnFilter04;

        /// <summary>
        /// Column names to use for key that IsPrimaryKey = true
        /// <para>If empty, uses all mapped properties</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            get
            {
                return ColumnFilter04;
            }
            set
            {
                ColumnFilter04 = value;
                // Replacing the key list queues a new callback. Mutating the existing list in
                // place queues nothing, yet still reaches the operation through the shared
                // reference.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.ColumnPrimaryKeyNames = value;
                });
            }
        }

        internal List<string> ColumnFilter05;

        /// <summary>
        /// Column names to use as subset with delete during BulkSynchronize operation
        /// <para>If empty, disables the option</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get
            {
                return ColumnFilter05;
            }
            set
            {
                ColumnFilter05 = value;
                // Per the summary, an empty list turns the subset delete off. The list is
                // forwarded as is, so emptying it later also affects the operation.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.ColumnSynchronizeDeleteKeySubsetNames = value;
                });
            }
        }

        internal List<string> ColumnFilter06;

        /// <summary>
        /// Column names to ignore on insert during BulkMerge and BulkSynchronize operation
        /// <para>If empty, no column is excluded.</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get
            {
                return ColumnFilter06;
            }
            set
            {
                ColumnFilter06 = value;
                // Merge-insert and merge-update ignore lists are independent. A column left out of
                // inserts here can still be updated unless it is also listed in
                // IgnoreOnMergeUpdateNames.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.IgnoreOnMergeInsertNames = value;
                });
            }
        }

        internal List<string> ColumnFilter07;

        /// <summary>
        /// Column names to ignore on update during BulkMerge and BulkSynchronize operation
        /// <para>If empty, no column is excluded.</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames
        {
            get
            {
                return ColumnFilter07;
            }
            set
            {
                ColumnFilter07 = value;
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.IgnoreOnMergeUpdateNames = value;
                });
            }
        }

        internal List<string> ColumnFilter08;

        /// <summary>
        /// Column names to ignore on insert during BulkSynchronize operation
        /// <para>If empty, no column is excluded.</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            get
            {
                return ColumnFilter08;
            }
            set
            {
                ColumnFilter08 = value;
                // This list applies only to BulkSynchronize inserts. IgnoreOnMergeInsertNames is
                // forwarded separately and is documented as covering BulkSynchronize too.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.IgnoreOnSynchronizeInsertNames = value;
                });
            }
        }

        internal List<string> ColumnFilter09;

        /// <summary>
        /// Column names to ignore on update during BulkSynchronize operation
        /// <para>If empty, no column is excluded.</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            get
            {
                return ColumnFilter09;
            }
            set
            {
                ColumnFilter09 = value;
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.IgnoreOnSynchronizeUpdateNames = value;
                });
            }
        }

        internal List<string> ColumnFilter10;

        /// <summary>
        /// Column names to ignore on insert during BulkInsert operation
        /// <para>If empty, no column is excluded.</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            get
            {
                return ColumnFilter10;
            }
            set
            {
                ColumnFilter10 = value;
                // This applies to BulkInsert only. Merge and synchronize use their own ignore
                // lists.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.IgnoreOnInsertNames = value;
                });
            }
        }

        internal List<string> ColumnFilter11;

        /// <summary>
        /// Column names to ignore on update during BulkUpdate operation
        /// <para>If empty, no column is excluded.</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> IgnoreOnUpdateNames
        {
            get
            {
                return ColumnFilter11;
            }
            set
            {
                ColumnFilter11 = value;
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.IgnoreOnUpdateNames = value;
                });
            }
        }

        internal List<string> ColumnFilter12;

        /// <summary>
        /// Column names to use in the AND condition of Merge.On().Matched()
        /// <para>If empty, no column is used</para>
        /// <para>--------------------------------------------------</para>
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter12;
            }
            set
            {
                ColumnFilter12 = value;
                // Per the summary, an empty list adds no extra AND condition to the matched
                // clause. The list is forwarded by reference, as for the other column lists.
                PendingCallbacks.Add(delegate (BulkOperation bulkOperation)
                {
                    bulkOperation.MergeMatchedAndConditionNames = value;
                });
            }
        }
    }
}
