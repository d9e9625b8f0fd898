/*
 * Declares the kinds of row operation for BulkOperation and a class of option flags whose public
 * properties read and write internal or private fields, so callers and internal code share one
 * stored value.
 */
namespace GarbeNia
{
    #region Using

    using System;
    using System.Text;

    #endregion

    public partial class BulkOperation : IDisposable
    {
        internal enum RowOperationKind
        {
            /// <summary>
            /// Zero makes Total the default value of this enum.
            /// </summary>
            Total = 0,
            Inserted = 1,
            Updated = 2,
            Deleted = 3,
            SoftDeleted = 4
        }
    }

    public class InternalOptions
    {
        /// <summary>
        /// Unlike the other options, this is a public field with no property wrapping it.
        /// </summary>
        public bool DoNotUse_IsBulkUpdate;

        internal bool SkipInsertFlag;

        internal bool AutoMapFlag;

        /// <summary>
        /// Null until assigned; ToCopyTableName hands back this same builder, so text appended
        /// through either name shows in both.
        /// </summary>
        internal StringBuilder CopyTableNameBuilder;

        private bool _isBulkUpdateFromSyncSoftDel;

        public bool SkipInsertForInternalFeatures
        {
            get { return SkipInsertFlag; }
            set { SkipInsertFlag = value; }
        }

        public StringBuilder ToCopyTableName
        {
            get { return CopyTableNameBuilder; }
            set { CopyTableNameBuilder = value; }
        }

        public bool IsBulkUpdateFromSynchronizeSoftDelete
        {
            get { return _isBulkUpdateFromSyncSoftDel; }
            set { _isBulkUpdateFromSyncSoftDel = value; }
        }

        public bool AutoMapOutputIdentity
        {
            get { return AutoMapFlag; }
            set { AutoMapFlag = value; }
        }
    }
}
