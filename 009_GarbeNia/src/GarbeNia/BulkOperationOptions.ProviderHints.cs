/*
 * Holds provider-specific and parallel-batching options for a bulk operation. Each public property
 * keeps its value in a backing field. Every assignment also appends an action to
 * PostOperationActions. That action later writes the same value onto the operation's property of
 * the same name, so running the queued actions copies the chosen options onto an operation.
 * Getters only read their backing fields, and no setter checks its value. The internal RetainState
 * property only writes its field and queues nothing.
 */
using System;
using System.Data.Common;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The four Oracle hint fields hold whatever string was last assigned through their public
        /// properties, null included. Writing one of these internal fields directly changes what
        /// the getter returns but queues no action, so an operation filled from
        /// PostOperationActions would not see that change.
        /// </summary>
        internal string OracleUpdateHintSql;
        internal string OracleDeleteHintSql;
        internal string OracleMergeInsertHintSql;
        internal string OracleMergeUpdateHintSql;
        /// <summary>
        /// Backing store for ForceSelectOutput; like the internal fields, a direct write here skips
        /// the queued copy to the operation.
        /// </summary>
        bool forceSelectFlag;
        /// <summary>
        /// Thresholds read back by ParallelMinBatch and ParallelMinRecord; no range is enforced, so
        /// zero or negative numbers are stored and forwarded unchanged.
        /// </summary>
        internal int ParallelMinBatchSize;
        internal int ParallelMinRecordCount;
        internal bool UseParallelSetting;
        internal bool DisablePostgreSqlSpecializedCastForIdentitySetting;
        internal bool InsertOnConflictNothing;
        internal bool UsePostgreSqlTimeZoneSetting;
        internal bool UsePostgreSqlGetInformationSchema2Setting;
        internal bool UsePostgreSqlUnprepareSetting;
        internal TimeSpan PostgreSqlBinaryTimeout;
        internal bool UsePostgreSqlInsertOverridingSystemValueSetting;
        internal bool UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting;
        internal bool UsePostgreSqlInsertOverridingUserValueSetting;
        /// <summary>
        /// Backing store for RetainState, the one property in this set whose value never reaches an
        /// operation through PostOperationActions.
        /// </summary>
        bool isPooled;
        internal bool AllowDuplicateKeysSetting;
        internal bool AllowPrimaryKeyUpdate;
        internal bool InsertNotExists;
        internal bool DisablePrimaryKeyCheck;

        public string OracleUpdateTableHintSql
        {
            get
            {
                // Returns only the latest assignment, while the queue keeps an action for every
                // assignment made so far.
                return OracleUpdateHintSql;
            }
            set
            {
                OracleUpdateHintSql = value;
                // The lambda captures the setter's value parameter, not the field, so each queued
                // action carries the value of its own assignment. Assigning "A" then "B" queues
                // two actions; when they run in queue order the operation first gets "A" and then
                // ends with "B".
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.OracleUpdateTableHintSql = value;
                    }
                );
            }
        }

        public string OracleDeleteTableHintSql
        {
            get
            {
                return OracleDeleteHintSql;
            }
            set
            {
                // Stored as given; an empty or null hint is accepted and forwarded just like any
                // other string.
                OracleDeleteHintSql = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.OracleDeleteTableHintSql = value;
                    }
                );
            }
        }

        public string OracleMergeInsertTableHintSql
        {
            get
            {
                return OracleMergeInsertHintSql;
            }
            set
            {
                OracleMergeInsertHintSql = value;
                // Same pattern as the update hint: store, then queue a copy that targets the
                // operation property of the same name.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.OracleMergeInsertTableHintSql = value;
                    }
                );
            }
        }

        public string OracleMergeUpdateTableHintSql
        {
            get
            {
                return OracleMergeUpdateHintSql;
            }
            set
            {
                OracleMergeUpdateHintSql = value;
                // Each Oracle hint property has its own field and its own queued action, so
                // setting one hint never clears or alters the others.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.OracleMergeUpdateTableHintSql = value;
                    }
                );
            }
        }

        public bool ForceSelectOutput
        {
            get
            {
                return forceSelectFlag;
            }
            set
            {
                forceSelectFlag = value;
                // An explicit false also queues an action. It overwrites whatever the operation
                // held, which differs from never touching the property, where nothing is queued.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.ForceSelectOutput = value;
                    }
                );
            }
        }

        public int ParallelBatchByTask
        {
            get
            {
                return ParallelBatchTaskCount;
            }
            set
            {
                // The value lands in the ParallelBatchTaskCount field, whose name differs from the
                // property's; anything reading that field sees the same number.
                ParallelBatchTaskCount = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.ParallelBatchByTask = value;
                    }
                );
            }
        }

        public int ParallelMinBatch
        {
            get
            {
                return ParallelMinBatchSize;
            }
            set
            {
                ParallelMinBatchSize = value;
                // Zero or negative sizes are neither rejected nor clamped here.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.ParallelMinBatch = value;
                    }
                );
            }
        }

        public int ParallelMinRecord
        {
            get
            {
                return ParallelMinRecordCount;
            }
            set
            {
                ParallelMinRecordCount = value;
                // Stored in ParallelMinRecordCount and forwarded as is, independent of
                // ParallelMinBatch.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.ParallelMinRecord = value;
                    }
                );
            }
        }

        /// <summary>
        /// The value is kept in the field UseParallelSetting, and the operation receives it as UseParallel.
        /// </summary>
        public bool UseParallel
        {
            get
            {
                return UseParallelSetting;
            }
            set
            {
                UseParallelSetting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UseParallel = value;
                    }
                );
            }
        }

        /// <summary>
        /// The value is kept in the field UsePostgreSqlInsertOverridingSystemValueSetting, so reading UsePostgreSqlInsertOverridingSystemValueSetting returns this PostgreSQL
        /// setting.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue
        {
            get
            {
                return UsePostgreSqlInsertOverridingSystemValueSetting;
            }
            set
            {
                // Queued even when the value equals the one already stored, so repeated
                // assignments lengthen the queue.
                UsePostgreSqlInsertOverridingSystemValueSetting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreSqlInsertOverridingSystemValue = value;
                    }
                );
            }
        }

        /// <summary>
        /// The value is kept in the field UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting.
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
        {
            get
            {
                return UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting;
            }
            set
            {
                UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting = value;
                // The queued action targets the operation's property, not its field, so any logic
                // in that property runs when the action is applied.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = value;
                    }
                );
            }
        }


        /// <summary>
        /// The value is kept in the field UsePostgreSqlInsertOverridingUserValueSetting. Both overriding flags are stored and forwarded
        /// independently of each other, and nothing here stops both from being true.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue
        {
            get
            {
                return UsePostgreSqlInsertOverridingUserValueSetting;
            }
            set
            {
                UsePostgreSqlInsertOverridingUserValueSetting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreSqlInsertOverridingUserValue = value;
                    }
                );
            }
        }

        /// <summary>
        /// A TimeSpan of any length, including zero or negative, is accepted and forwarded
        /// unchanged.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            get
            {
                return PostgreSqlBinaryTimeout;
            }
            set
            {
                PostgreSqlBinaryTimeout = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.PostgreSqlBinaryImportTimeout = value;
                    }
                );
            }
        }

        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            get
            {
                return InsertOnConflictNothing;
            }
            set
            {
                // The backing field InsertOnConflictNothing has a shorter name than the property
                // but holds the same value.
                InsertOnConflictNothing = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreSqlInsertOnConflictDoNothing = value;
                    }
                );
            }
        }

        /// <summary>
        /// The value is kept in the field UsePostgreSqlTimeZoneSetting.
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            get
            {
                return UsePostgreSqlTimeZoneSetting;
            }
            set
            {
                // The flag is copied to the operation only when the queued action runs, not at
                // assignment time.
                UsePostgreSqlTimeZoneSetting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreSqlTimeZone = value;
                    }
                );
            }
        }


        /// <summary>
        /// The value is kept in the field DisablePostgreSqlSpecializedCastForIdentitySetting.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            get
            {
                return DisablePostgreSqlSpecializedCastForIdentitySetting;
            }
            set
            {
                // Like every flag here, true and false are both forwarded; clearing the flag is an
                // explicit action, not a removal of the earlier one.
                DisablePostgreSqlSpecializedCastForIdentitySetting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.DisablePostgreSqlSpecializedCastForIdentity = value;
                    }
                );
            }
        }

        /// <summary>
        /// The value is kept in the field UsePostgreSqlGetInformationSchema2Setting.
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            get
            {
                return UsePostgreSqlGetInformationSchema2Setting;
            }
            set
            {
                // A later assignment does not remove the earlier queued action; both stay and run
                // in queue order.
                UsePostgreSqlGetInformationSchema2Setting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreSqlGetInformationSchema2 = value;
                    }
                );
            }
        }

        /// <summary>
        /// The value is kept in the field UsePostgreSqlUnprepareSetting.
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            get
            {
                return UsePostgreSqlUnprepareSetting;
            }
            set
            {
                // Stored and queued the same way as the other PostgreSQL flags; no relation
                // between the flags is checked.
                UsePostgreSqlUnprepareSetting = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.UsePostgreSqlUnprepare = value;
                    }
                );
            }
        }

        /// <summary>
        /// Reads and writes isPooled only. Since nothing is queued, changing it affects this
        /// options object but is never replayed onto an operation.
        /// </summary>
        internal bool RetainState
        {
            get
            {
                return isPooled;
            }
            set
            {
                isPooled = value;
            }
        }

        /// <summary>
        /// The value is kept in the field AllowDuplicateKeysSetting.
        /// </summary>
        public bool AllowDuplicateKeys
        {
            get
            {
                return AllowDuplicateKeysSetting;
            }
            set
            {
                AllowDuplicateKeysSetting = value;
                // Every assignment appends another action, even one that repeats the current
                // value. The queue therefore grows with each set call rather than holding one
                // entry per option.
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.AllowDuplicateKeys = value;
                    }
                );
            }
        }

        public bool AllowUpdatePrimaryKeys
        {
            get
            {
                return AllowPrimaryKeyUpdate;
            }
            set
            {
                // The backing field AllowPrimaryKeyUpdate uses a different word order than the
                // property; both refer to the same value.
                AllowPrimaryKeyUpdate = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.AllowUpdatePrimaryKeys = value;
                    }
                );
            }
        }

        public bool InsertIfNotExists
        {
            get
            {
                return InsertNotExists;
            }
            set
            {
                // Stored in InsertNotExists; it is forwarded independently of AllowDuplicateKeys
                // and the PostgreSQL conflict flags, so several of them may be true together.
                InsertNotExists = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.InsertIfNotExists = value;
                    }
                );
            }
        }

        public bool DisablePrimaryKeyNullCheck
        {
            get
            {
                return DisablePrimaryKeyCheck;
            }
            set
            {
                // DisablePrimaryKeyCheck is the backing field even though the property name
                // mentions null checks.
                DisablePrimaryKeyCheck = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.DisablePrimaryKeyNullCheck = value;
                    }
                );
            }
        }

        public ProviderType Provider
        {
            get
            {
                return ProviderKind;
            }
            set
            {
                // ProviderKind is the stored field. Setting Provider after other options only
                // appends one more action and leaves the actions queued earlier in place and in
                // their original order.
                ProviderKind = value;
                PostOperationActions.Add(
                    operation =>
                    {
                        operation.Provider = value;
                    }
                );
            }
        }
    }
}
