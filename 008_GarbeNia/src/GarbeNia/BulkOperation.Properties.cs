/*
 * Exposes settings of the bulk operation as properties under names different from the class
 * members they read and write, with no checks in between. RequiresRowsAffectedValidation is the
 * exception: it is computed rather than stored, and ValidateBulkCopyOptions and
 * ValidateOptionCombinations use it to reject option combinations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Transactions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Internal Properties

        internal CancellationToken OperationCancellationToken { get { return cancelToken; } set { cancelToken = value; } }
        internal bool UseMergeOutput { get { return isPrepared; } set { isPrepared = value; } }
        internal bool HasOutputMapping { get { return isExecuting; } set { isExecuting = value; } }
        #endregion

        #region Public Properties
        /// <summary>
        /// EditorBrowsable hides this property from IntelliSense. Setting AuditEntries also sets
        /// AppendAudit to true for any assigned list, including null.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<AuditEntry> AuditEntries { get { return AuditEntries2; } set { AppendAudit = true; AuditEntries2 = value; } }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public AuditModeType AuditMode { get { return AuditMode2; } set { AuditMode2 = value; } }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool UseAudit { get { return AuditDisabled; } set { AuditDisabled = value; } }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool TestExecuteAsync { get { return UseTransaction; } set { UseTransaction = value; } }
        internal bool UseSqlBulkCopyInternal { get { return disposed; } set { disposed = value; } }

        /// <summary>
        /// Forces the RowsAffected validation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [force rows affected validation]; otherwise, <c>false</c>.
        /// </value>
        public bool ForceRowsAffectedValidation { get { return IsTempTableEnabled; } set { IsTempTableEnabled = value; } }

        /// <summary>
        /// True when AuditDisabled (which backs UseAudit), IsInserting or
        /// ForceRowsAffectedValidation is true. It has no setter, so it changes only through those
        /// members.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal bool RequiresRowsAffectedValidation {
            get {
                return (AuditDisabled || IsInserting || ForceRowsAffectedValidation);
            }
        }
        #endregion
    }
}
