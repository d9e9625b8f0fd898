using System;
using System.Reflection;
#pragma warning disable 1591

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Force output when selecting data from database. Value can be define in BulkOperationOptions class.
        /// </summary>
        public bool ForceSelectOutput
        {
            get { return forceSelectOutputFlag; }
            set
            {
                forceSelectOutputFlag = value;
                // The lambda captures this call's value, not the field, so a later set does not
                // change an action that is already queued. Setting the property twice queues two
                // actions; if they run in the order added, the last value wins on the bulk job.
                this.PostOperationActions.Add(b => b.ForceSelectOutput = value);
            }
        }

        /// <summary>
        /// <para>Value describing the number of elements been processed per task.</para>
        /// <para>ex: if `ParallelMinBatch=2000` and `ParallelBatchByTask=3` when the BulkOperation contains
        ///           4000, 2 parallel tasks will be created each containing 2000 elements.</para>
        /// <para>The idea here is to prevent from having too many parallel processes processing 1 element,
        ///       which isn't efective.     So when defining the value, you need to ensure
        ///       `ParallelMinBatch` &gt;= `ParallelMinBatch` * `ParallelBatchByTask`</para>
        /// </summary>
        public int ParallelBatchByTask
        {
            get { return ParallelBatchByTaskValue; }
            set
            {
                // The getter reads ParallelBatchByTaskValue, so this property and anything else reading
                // ParallelBatchByTaskValue share one stored value.
                ParallelBatchByTaskValue = value;
                this.PostOperationActions.Add(b => b.ParallelBatchByTask = value);
            }
        }

        /// <summary>
        /// <para>Minimum number of items to process in the BulkOperation being inserted in parallel.</para>
        /// <para>ex: if<code> ParallelMinBatch</code> = 2000 and BulkOperation contains 2500 entities,
        ///       the AddRange method will process the 2500 entities in the same thread.</para>
        /// <para>The idea with ParallelMinBatch is to process small bulk operation in the same thread. Having
        ///       multiple threads to process a small group of entities will slower the BulkOperation.</para>
        /// </summary>
        public int ParallelMinBatch
        {
            get { return ParallelMinBatchValue; }
            set
            {
                // The getter reads ParallelMinBatchValue. By the remarks above, a count of 2500 against
                // ParallelMinBatch = 2000 still runs on one thread.
                ParallelMinBatchValue = value;
                this.PostOperationActions.Add(b => b.ParallelMinBatch = value);
            }
        }

        /// <summary>
        /// <para>Minimum number of records in the BulkOperation to treat in parallel.</para>
        /// <para>ex: if<code>ParallelMinRecord</code> = 2000 and BulkOperation contains 2500 entities,
        ///       but imports 5000 rows, the AddRange method will process the 2500 entities in the same
        ///       task BUT WILL BE IMPORTED IN MULT-TASKS.</para>
        /// <para>The idea with ParallelMinRecord is to process small database operation in the same thread.
        ///       Having multiples threads to import a small amount of data will slower the BulkOperation.</para>
        /// <para>If `ParallelMinRecord` &lt; `ParallelMinBatch`, we use `ParallelMinRecord` value</para>
        /// </summary>
        public int ParallelMinRecord
        {
            get { return ParallelMinRecordValue; }
            set
            {
                // This is stored in ParallelMinRecordValue. By the remarks above, when it is below
                // ParallelMinBatch, this value is the one used.
                ParallelMinRecordValue = value;
                this.PostOperationActions.Add(b => b.ParallelMinRecord = value);
            }
        }

        /// <summary>
        /// Indicate if inserting object should be done in parallel.
        /// </summary>
        public bool UseParallel
        {
            get { return UseParallelValue; }
            set
            {
                // This flag is stored in UseParallelValue. Reading UseParallel returns whatever
                // that field currently holds.
                UseParallelValue = value;
                this.PostOperationActions.Add(b => b.UseParallel = value);
            }
        }

        /// <summary>
        /// Indicate if we can use OVERRIDING SYSTEM VALUE into command. This required PostgreSQL version 10.0 or highter.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue
        {
            get { return UsePostgreSqlInsertOverridingSystemValueValue; }
            set
            {
                // This is stored in UsePostgreSqlInsertOverridingSystemValueValue. The remarks above say the option needs PostgreSQL
                // 10.0 or later.
                UsePostgreSqlInsertOverridingSystemValueValue = value;
                this.PostOperationActions.Add(b => b.UsePostgreSqlInsertOverridingSystemValue = value);
            }
        }

        /// <summary>
        /// Indicate if we can INSERT ON CONFLICT DO UPDATE WHERE into command on merge operation.
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
        {
            get { return UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue; }
            set
            {
                // This is stored in UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue.
                UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue = value;
                this.PostOperationActions.Add(b => b.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = value);
            }
        }

        /// <summary>
        /// Indicate if we can use OVERRIDING USER VALUE into command. This required PostgreSQL version 10.0 or highter.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue
        {
            get { return UsePostgreSqlInsertOverridingUserValueValue; }
            set
            {
                // This is stored in UsePostgreSqlInsertOverridingUserValueValue. The remarks above say the option needs
                // PostgreSQL 10.0 or later.
                UsePostgreSqlInsertOverridingUserValueValue = value;
                this.PostOperationActions.Add(b => b.UsePostgreSqlInsertOverridingUserValue = value);
            }
        }

        /// <summary>
        /// Execution timeout at the statement level. This is very useful when you have very big data to import and want to execute outside the default operation timeout. Set the value to <code>TimeSpan.Zero </code>to make it execute without timeout.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            get { return PostgreSqlBinaryImportTimeoutValue; }
            set
            {
                // The TimeSpan is stored and passed on unchanged, so TimeSpan.Zero reaches the
                // bulk job as zero. The remarks above say zero means no timeout.
                PostgreSqlBinaryImportTimeoutValue = value;
                this.PostOperationActions.Add(b => b.PostgreSqlBinaryImportTimeout = value);
            }
        }

        /// <summary>
        /// Indicate if we can use ON CONFLICT DO NOTHING into command. This required PostgreSQL version 9.5 or highter.
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            get { return UsePostgreSqlInsertOnConflictDoNothingValue; }
            set
            {
                // This is stored in UsePostgreSqlInsertOnConflictDoNothingValue. The remarks above say the option needs
                // PostgreSQL 9.5 or later.
                UsePostgreSqlInsertOnConflictDoNothingValue = value;
                this.PostOperationActions.Add(b => b.UsePostgreSqlInsertOnConflictDoNothing = value);
            }
        }


        /// <summary>
        /// Indicate if we can use BEGIN TIME ZONE into command. This is done when you have a TimestampZTZ.
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            get { return UsePostgreSqlTimeZoneValue; }
            set
            {
                // This is stored in UsePostgreSqlTimeZoneValue.
                UsePostgreSqlTimeZoneValue = value;
                this.PostOperationActions.Add(b => b.UsePostgreSqlTimeZone = value);
            }
        }

        /// <summary>
        /// Indicate if we need to disable specialized PostgreSQL cast for identity (ex: `SELECT TRUE::bool`).
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            get { return DisablePostgreSqlSpecializedCastValue; }
            set
            {
                DisablePostgreSqlSpecializedCastValue = value;
                this.PostOperationActions.Add(b => b.DisablePostgreSqlSpecializedCastForIdentity = value);
            }
        }

        /// <summary>
        /// Indicate if we need to use `information_schema.columns2`. `information_schema.columns2` was added in PostgreSQL 10.X to help report identities column when using `information_schema`.
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            get { return UsePostgreSqlGetInformationSchema2Value; }
            set
            {
                // This is stored in UsePostgreSqlGetInformationSchema2Value.
                UsePostgreSqlGetInformationSchema2Value = value;
                this.PostOperationActions.Add(b => b.UsePostgreSqlGetInformationSchema2 = value);
            }
        }

        /// <summary>
        /// Indicate if we need to use `DISCARD ALL` and `UNLISTEN *` when automatically preparing automatically prepared queries that are not reused. This is required when using PostgreSQL with pgBouncer and DataDirect ADO.NET connector. This is the same as running PostgreUnprepare.
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            get { return UsePostgreSqlUnprepareValue; }
            set
            {
                // This is stored in UsePostgreSqlUnprepareValue.
                UsePostgreSqlUnprepareValue = value;
                this.PostOperationActions.Add(b => b.UsePostgreSqlUnprepare = value);
            }
        }

        /// <summary>
        /// This is the only member here with no queued action, so its value stays on this options
        /// object and never reaches the bulk job.
        /// </summary>
        internal bool ProcessingFlag
        {
            get { return processingFlag; }
            // This setter only stores the flag. It queues nothing, unlike every public setting in
            // this class.
            set { processingFlag = value; }
        }

        /// <summary>
        /// Indicate if the method will override duplicate key found in the BulkOperation when merging values.
        /// </summary>
        public bool AllowDuplicateKeys
        {
            get { return AllowDuplicateKeysValue; }
            set
            {
                // The value is stored locally before the action is queued, so the getter reflects
                // it at once, even before any queued action runs.
                AllowDuplicateKeysValue = value;
                this.PostOperationActions.Add(b => b.AllowDuplicateKeys = value);
            }
        }

        /// <summary>
        /// Indicate if the merge operation can update primary keys.
        /// </summary>
        public bool AllowUpdatePrimaryKeys
        {
            get { return AllowUpdatePrimaryKeysValue; }
            set
            {
                AllowUpdatePrimaryKeysValue = value;
                this.PostOperationActions.Add(b => b.AllowUpdatePrimaryKeys = value);
            }
        }

        /// <summary>
        /// <para>Indicate if we need to insert a new record only if the key does not exists in current bulk operation.</para>
        /// <para>This option doesn't work with SqlBulkCopy and is automatically force to false.</para>
        /// <para>Available in BulkMerge</para>
        /// </summary>
        public bool InsertIfNotExists
        {
            get { return InsertIfNotExistsValue; }
            set
            {
                // The remarks above say SqlBulkCopy forces this to false. The value is still
                // stored and queued here as given.
                InsertIfNotExistsValue = value;
                this.PostOperationActions.Add(b => b.InsertIfNotExists = value);
            }
        }

        /// <summary>
        /// Indicate if we need to skip primary key null check exception. This is a specific usage function. The BulkOperation method don't use this ability to prevent bug.
        /// </summary>
        public bool DisablePrimaryKeyNullCheck
        {
            get { return DisablePrimaryKeyNullCheckValue; }
            set
            {
                DisablePrimaryKeyNullCheckValue = value;
                this.PostOperationActions.Add(b => b.DisablePrimaryKeyNullCheck = value);
            }
        }

        /// <summary>
        /// Provider that need to be used. Unspecified to uses default instance.
        /// </summary>
        public ProviderType Provider
        {
            get { return Provider2; }
            set
            {
                // Provider2 is the backing store. Unspecified selects the default instance.
                Provider2 = value;
                this.PostOperationActions.Add(b => b.Provider = value);
            }
        }

        /// <summary>
        /// Assembly used to get the type provider when the value Provider is set to Custom
        /// </summary>
        public Assembly ProviderAssembly
        {
            get { return ProviderAssembly2; }
            set
            {
                // This assembly is read only when Provider is Custom. Assigning null queues null
                // as it is.
                ProviderAssembly2 = value;
                this.PostOperationActions.Add(b => b.ProviderAssembly = value);
            }
        }

        /// <summary>
        /// Resolution of the task
        /// </summary>
        public ResolutionType Resolution
        {
            get { return ResolutionMode; }
            set
            {
                // ResolutionMode is the backing store for the task resolution.
                ResolutionMode = value;
                this.PostOperationActions.Add(b => b.Resolution = value);
            }
        }
    }
}
