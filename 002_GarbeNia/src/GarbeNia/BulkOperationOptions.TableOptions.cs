using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Transactions;

namespace GarbeNia
{
    /// <summary>
    ///     A class representing GarbeNia options. These options are available for all orm/database.<br />
    ///     This class must be initialized once per database type.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// This is nullable so that "never set" (null) stays distinct from an explicit false. The
        /// other options fall back to the default of their type and cannot tell the two apart.
        /// </summary>
        internal bool? AutoTruncateValue;

        /// <summary>
        ///     Auto truncate string length.
        /// </summary>
        public bool? AutoTruncate
        {
            // This returns only the locally stored value. It is null until the property has been
            // assigned.
            get => AutoTruncateValue;
            set
            {
                // The backing field is written before the action is queued, so the getter here
                // reflects the new value at once, whether or not the queue is ever replayed.
                AutoTruncateValue = value;
                // The lambda captures this call's value, so a queued action replays exactly what
                // was assigned here. Setting the property again appends a second action instead of
                // replacing the first. On replay, the later assignment runs last and wins.
                BulkOperationActions.Add(x => x.AutoTruncate = value);
            }
        }

        /// <summary>
        /// These two fields are declared without a property next to them. HasColumnEncrypted and
        /// UseTempDbForColumnEncrypted read and write them directly, so code that sets the fields
        /// skips the queue.
        /// </summary>
        internal bool HasColumnEncryptedValue;
        internal bool UseTempDbForColumnEncryptedValue;
        internal bool IsReadOnlyValue;

        /// <summary>
        ///     Only retrieve data.
        /// </summary>
        public bool IsReadOnly
        {
            get => IsReadOnlyValue;
            set
            {
                IsReadOnlyValue = value;
                BulkOperationActions.Add(x => x.IsReadOnly = value);
            }
        }

        internal bool IsCheckConstraintOnInsertDisabledValue;

        /// <summary>
        ///     Disable check constraint on insert
        /// </summary>
        public bool IsCheckConstraintOnInsertDisabled
        {
            get => IsCheckConstraintOnInsertDisabledValue;
            set
            {
                IsCheckConstraintOnInsertDisabledValue = value;
                BulkOperationActions.Add(x => x.IsCheckConstraintOnInsertDisabled = value);
            }
        }

        /// <summary>
        /// This is kept as a nullable int, not an enum, so null can mean that no options were
        /// chosen. Any cast of it to SqlBulkCopyOptions happens wherever this value is consumed.
        /// </summary>
        internal int? SqlBulkCopyOptionsValue;

        /// <summary>
        ///     Gets or sets the <see cref="SqlBulkCopyOptions" /> for the insert bulk operation.
        /// </summary>
        public int? SqlBulkCopyOptions
        {
            get => SqlBulkCopyOptionsValue;
            set
            {
                SqlBulkCopyOptionsValue = value;
                // As with every setter in this class, this appends to BulkOperationActions on each
                // assignment, including a repeated assignment of the same value.
                BulkOperationActions.Add(x => x.SqlBulkCopyOptions = value);
            }
        }

        internal bool MergeKeepIdentityValue;

        /// <summary>
        ///     Merge - Allows inserting explicit values for the identity column of the target table.<br />
        ///     When MergeKeepIdentity is not used, identity values are disregarded in the source data.
        /// </summary>
        public bool MergeKeepIdentity
        {
            get => MergeKeepIdentityValue;
            set
            {
                // Each identity flag (Merge, Synchronize, Insert) is stored and queued separately.
                // Setting one never changes the others.
                MergeKeepIdentityValue = value;
                BulkOperationActions.Add(x => x.MergeKeepIdentity = value);
            }
        }

        internal bool SynchronizeKeepIdentityValue;

        /// <summary>
        ///     Synchronize - Allows inserting explicit values for the identity column of the target table.<br />
        ///     When SynchronizeKeepIdentity is not used, identity values are disregarded in the source data.
        /// </summary>
        public bool SynchronizeKeepidentity
        {
            get => SynchronizeKeepIdentityValue;
            set
            {
                SynchronizeKeepIdentityValue = value;
                // The property name differs in casing from the field and from the Merge and Insert
                // variants. Any replay or reflection lookup has to use the property name exactly
                // as written.
                BulkOperationActions.Add(x => x.SynchronizeKeepIdentity = value);
            }
        }

        internal bool InsertKeepIdentityValue;

        /// <summary>
        ///     Insert - Allows inserting explicit values for the identity column of the target table.<br />
        ///     When InsertKeepIdentity is not used, identity values are disregarded in the source data.
        /// </summary>
        public bool InsertKeepIdentity
        {
            get => InsertKeepIdentityValue;
            set
            {
                InsertKeepIdentityValue = value;
                BulkOperationActions.Add(x => x.InsertKeepIdentity = value);
            }
        }

        /// <summary>
        ///     Indicates whether the destination table has encrypted columns.
        /// </summary>
        public bool HasColumnEncrypted
        {
            get => HasColumnEncryptedValue;
            set
            {
                // This writes the field declared without a property above, then queues the same
                // assignment for replay.
                HasColumnEncryptedValue = value;
                BulkOperationActions.Add(x => x.HasColumnEncrypted = value);
            }
        }

        /// <summary>
        ///     Use temp db to workaround the limitation with always encrypted columns as both source and destination
        /// </summary>
        public bool UseTempDbForColumnEncrypted
        {
            get => UseTempDbForColumnEncryptedValue;
            set
            {
                UseTempDbForColumnEncryptedValue = value;
                BulkOperationActions.Add(x => x.UseTempDbForColumnEncrypted = value);
            }
        }

        internal bool SynchronizeOnlyDeleteValue;

        /// <summary>
        ///     Synchronize the data but only delete non existing records
        /// </summary>
        public bool SynchronizeOnlyDelete
        {
            get => SynchronizeOnlyDeleteValue;
            set
            {
                // The SynchronizeOnlyDelete, SynchronizeIgnoreUpdate and SynchronizeIgnoreInsert
                // flags are independent fields. Nothing in this class stops them from being
                // combined.
                SynchronizeOnlyDeleteValue = value;
                BulkOperationActions.Add(x => x.SynchronizeOnlyDelete = value);
            }
        }

        internal bool SynchronizeIgnoreUpdateValue;

        /// <summary>
        ///     Synchronize the data but ignore record that exist to update
        /// </summary>
        public bool SynchronizeIgnoreUpdate
        {
            get => SynchronizeIgnoreUpdateValue;
            set
            {
                SynchronizeIgnoreUpdateValue = value;
                BulkOperationActions.Add(x => x.SynchronizeIgnoreUpdate = value);
            }
        }

        internal bool SynchronizeIgnoreInsertValue;

        /// <summary>
        ///     Synchronize the data but ignore record that don't exist to insert.
        /// </summary>
        public bool SynchronizeIgnoreInsert
        {
            get => SynchronizeIgnoreInsertValue;
            set
            {
                SynchronizeIgnoreInsertValue = value;
                BulkOperationActions.Add(x => x.SynchronizeIgnoreInsert = value);
            }
        }

        internal string QueryHintValue;

        /// <summary>
        ///     Query hint use for the left join.<br />
        ///     Remark: The configuration for the <see cref="SynchronizeOnlyDelete" />,
        ///     <see cref="SynchronizeIgnoreUpdate" /> and <see cref="SynchronizeIgnoreInsert" /> can have
        ///     the query hint set by the configuration.
        /// </summary>
        public string QueryHint
        {
            get => QueryHintValue;
            set
            {
                QueryHintValue = value;
                // A null or empty hint is stored and queued just like any other value. An
                // assignment of null is still replayed.
                BulkOperationActions.Add(x => x.QueryHint = value);
            }
        }

        internal int TemporaryTableBatchByTableValue;

        /// <summary>
        ///     Only used on Oracle client. Represent the limit of the number of table before doing the table operation is done
        ///     inside the loop of the bulk operation.
        /// </summary>
        public int TemporaryTableBatchByTable
        {
            get => TemporaryTableBatchByTableValue;
            set
            {
                TemporaryTableBatchByTableValue = value;
                // Zero is the default when this is never assigned. Because of that, an explicit 0
                // cannot be told apart from "not set".
                BulkOperationActions.Add(x => x.TempBatchByTableSize = value);
            }
        }

        internal int TemporaryTableInsertBatchSizeValue;

        /// <summary>
        ///     Only used on Oracle client. Notify the batch size to copy the data to a temporary table when the data source is a
        ///     DataTable.<br />
        ///     Remark: A big BatchSize can negatively affect the performance.
        /// </summary>
        public int TemporaryTableInsertBatchSize
        {
            get => TemporaryTableInsertBatchSizeValue;
            set
            {
                // Zero is the default when this is never assigned. A negative value is not
                // rejected here.
                TemporaryTableInsertBatchSizeValue = value;
                BulkOperationActions.Add(x => x.TempInsertBatchSize = value);
            }
        }

        /// <summary>
        ///     Indicate the minimal number of record to nuse a temporary table for the bulk operation instead of multiple inserts.
        /// </summary>
        public int TemporaryTableMinRecord
        {
            get => TemporaryTableMinRecordValue;
            set
            {
                TemporaryTableMinRecordValue = value;
                // Zero is the default when this is never assigned, and no range check happens on
                // assignment.
                BulkOperationActions.Add(x => x.TempMinRecord = value);
            }
        }

        /// <summary>
        ///     Only used on MySQL client. Use the table lock option in sqlbulkcopy
        /// </summary>
        public bool TemporaryTableUseTableLock
        {
            get => TemporaryTableUseTableLockValue;
            set
            {
                TemporaryTableUseTableLockValue = value;
                BulkOperationActions.Add(x => x.TemporaryTableUseTableLock = value);
            }
        }

        internal bool UseTableLockValue;

        /// <summary>
        ///     Add a table hint with a lock with flag.
        /// </summary>
        public bool UseTableLock
        {
            get => UseTableLockValue;
            set
            {
                UseTableLockValue = value;
                BulkOperationActions.Add(x => x.UseTableLock = value);
            }
        }

        internal string TableHintSqlValue;

        /// <summary>
        ///     Add a table hint with the SQL value.
        /// </summary>
        public string TableHintSql
        {
            get => TableHintSqlValue;
            set
            {
                TableHintSqlValue = value;
                // The string is stored as given. Nothing here checks or escapes it before it is
                // queued.
                BulkOperationActions.Add(x => x.TableHintSql = value);
            }
        }

        internal string TemporaryTableSchemaNameValue;

        /// <summary>
        ///     Specify a schema name for the temporary table
        /// </summary>
        public string TemporaryTableSchemaName
        {
            get => TemporaryTableSchemaNameValue;
            set
            {
                TemporaryTableSchemaNameValue = value;
                BulkOperationActions.Add(x => x.TemporaryTableSchemaName = value);
            }
        }

        internal bool UsePermanentTableValue;

        /// <summary>
        ///     Use a permanent table instead of a temporary table.
        /// </summary>
        public bool UsePermanentTable
        {
            get => UsePermanentTableValue;
            set
            {
                // This is stored and queued independently of the temporary table name and schema
                // settings.
                UsePermanentTableValue = value;
                BulkOperationActions.Add(x => x.UsePermanentTable = value);
            }
        }

        internal bool TemporaryTableUseSameNameValue;

        /// <summary>
        ///     Specify if you want to get the same name for your temporary table.
        /// </summary>
        public bool TemporaryTableUseSameName
        {
            get => TemporaryTableUseSameNameValue;
            set
            {
                TemporaryTableUseSameNameValue = value;
                BulkOperationActions.Add(x => x.TemporaryTableUseSameName = value);
            }
        }

        internal string TemporaryTableNameValue;

        /// <summary>
        ///     Specify the name of your temporary table. Need <see cref="TemporaryTableUseSameName" /> to <see langword="False" />.
        /// </summary>
        public string TemporaryTableName
        {
            get => TemporaryTableNameValue;
            set
            {
                TemporaryTableNameValue = value;
                // This is queued independently of TemporaryTableUseSameName. The order in which
                // the two are assigned is the order in which they are replayed.
                BulkOperationActions.Add(x => x.TemporaryTableName = value);
            }
        }

    }
}
