using System;
using Microsoft.EntityFrameworkCore;
using GarbeNia;

#pragma warning disable 1591

namespace Z.EntityFramework.Extensions
{
    /// <summary>A configuration.</summary>
    public static partial class EFCoreConfig
    {
        /// <summary>Query if this object is community.</summary>
        /// <returns>True if community, false if not.</returns>
        public static bool IsCommunity
        {
            // Reads and writes go straight to BulkOperationManager, so this flag and the manager's
            // are one value and nothing is stored in this class.
            get => BulkOperationManager.IsCommunity;
            set => BulkOperationManager.IsCommunity = value;
        }

        /// <summary>True if is entity frameworkplus, false if not.</summary>
        private static bool isEntityFrameworkPlus;

        /// <summary>Gets or sets a value indicating whether this object is entity framework
        /// plus.</summary>
        /// <value>True if this object is entity framework plus, false if not.</value>
        public static bool IsEntityFrameworkPlus
        {
            // Defaults to false. The value sits in a static field that every context and thread in
            // the process shares, with no locking around reads or writes.
            get => isEntityFrameworkPlus;
            set => isEntityFrameworkPlus = value;
        }

        /// <summary>The pre bulk save changes.</summary>
        private static Action<DbContext> preBulkSaveChanges;

        /// <summary>Gets or sets the pre bulk save changes.</summary>
        /// <value>The pre bulk save changes.</value>
        public static Action<DbContext> PreBulkSaveChanges
        {
            // Holds one Action<DbContext> and is null until assigned. A plain assignment replaces
            // any earlier hook. Using += through this property combines the handlers into a
            // multicast delegate that runs in subscription order.
            get => preBulkSaveChanges;
            set => preBulkSaveChanges = value;
        }

        /// <summary>The pre bulk insert.</summary>
        private static Action<DbContext, object> preBulkInsert;

        /// <summary>Gets or sets the pre bulk insert.</summary>
        /// <value>The pre bulk insert.</value>
        public static Action<DbContext, object> PreBulkInsert
        {
            // Follows the same storage rules as PreBulkSaveChanges: static, null until assigned,
            // and replaced on plain assignment. The second argument is typed object, so a handler
            // has to cast it itself.
            get => preBulkInsert;
            set => preBulkInsert = value;
        }

        /// <summary>The pre bulk update.</summary>
        private static Action<DbContext, object> preBulkUpdate;

        /// <summary>Gets or sets the pre bulk update.</summary>
        /// <value>The pre bulk update.</value>
        public static Action<DbContext, object> PreBulkUpdate
        {
            get => preBulkUpdate;
            set => preBulkUpdate = value;
        }

        /// <summary>The pre bulk merge.</summary>
        private static Action<DbContext, object> preBulkMerge;

        /// <summary>Gets or sets the pre bulk merge.</summary>
        /// <value>The pre bulk merge.</value>
        public static Action<DbContext, object> PreBulkMerge
        {
            get => preBulkMerge;
            set => preBulkMerge = value;
        }

        /// <summary>The pre bulk delete.</summary>
        private static Action<DbContext, object> preBulkDelete;

        /// <summary>Gets or sets the pre bulk delete.</summary>
        /// <value>The pre bulk delete.</value>
        public static Action<DbContext, object> PreBulkDelete
        {
            get => preBulkDelete;
            set => preBulkDelete = value;
        }

        /// <summary>The pre bulk synchronize.</summary>
        private static Action<DbContext, object> preBulkSynchronize;

        /// <summary>Gets or sets the pre bulk synchronize.</summary>
        /// <value>The pre bulk synchronize.</value>
        public static Action<DbContext, object> PreBulkSynchronize
        {
            get => preBulkSynchronize;
            set => preBulkSynchronize = value;
        }

        /// <summary>The post bulk save changes.</summary>
        private static Action<DbContext> postBulkSaveChanges;

        /// <summary>Gets or sets the post bulk save changes.</summary>
        /// <value>The post bulk save changes.</value>
        public static Action<DbContext> PostBulkSaveChanges
        {
            // Each post hook has its own field, separate from its pre counterpart, so setting one
            // leaves the other unchanged.
            get => postBulkSaveChanges;
            set => postBulkSaveChanges = value;
        }

        /// <summary>The post bulk insert.</summary>
        private static Action<DbContext, object> postBulkInsert;

        /// <summary>Gets or sets the post bulk insert.</summary>
        /// <value>The post bulk insert.</value>
        public static Action<DbContext, object> PostBulkInsert
        {
            get => postBulkInsert;
            set => postBulkInsert = value;
        }

        /// <summary>The post bulk update.</summary>
        private static Action<DbContext, object> postBulkUpdate;

        /// <summary>Gets or sets the post bulk update.</summary>
        /// <value>The post bulk update.</value>
        public static Action<DbContext, object> PostBulkUpdate
        {
            get => postBulkUpdate;
            set => postBulkUpdate = value;
        }

        /// <summary>The post bulk merge.</summary>
        private static Action<DbContext, object> postBulkMerge;

        /// <summary>Gets or sets the post bulk merge.</summary>
        /// <value>The post bulk merge.</value>
        public static Action<DbContext, object> PostBulkMerge
        {
            get => postBulkMerge;
            set => postBulkMerge = value;
        }

        /// <summary>The post bulk delete.</summary>
        private static Action<DbContext, object> postBulkDelete;

        /// <summary>Gets or sets the post bulk delete.</summary>
        /// <value>The post bulk delete.</value>
        public static Action<DbContext, object> PostBulkDelete
        {
            get => postBulkDelete;
            set => postBulkDelete = value;
        }

        /// <summary>The post bulk synchronize.</summary>
        private static Action<DbContext, object> postBulkSynchronize;

        /// <summary>Gets or sets the post bulk synchronize.</summary>
        /// <value>The post bulk synchronize.</value>
        public static Action<DbContext, object> PostBulkSynchronize
        {
            get => postBulkSynchronize;
            set => postBulkSynchronize = value;
        }

        /// <summary>Gets or sets the bulk operation builder.</summary>
        /// <value>The bulk operation builder.</value>
        public static Action<BulkOperation> BulkOperationBuilder
        {
            // The value lives in BulkOperationManager, not here. Reading it returns whatever the
            // manager currently holds, including a value set directly on the manager.
            get => BulkOperationManager.BulkOperationBuilder;
            set => BulkOperationManager.BulkOperationBuilder = value;
        }

        /// <summary>True to preserve command order.</summary>
        private static bool preserveCommandOrder;

        /// <summary>Specify if the bulk command must be executed in the saved order.</summary>
        /// <value>True if preserve command order, false if not.</value>
        public static bool PreserveCommandOrder
        {
            // This is a static flag that is false by default. One setting applies to every context
            // at once.
            get => preserveCommandOrder;
            set => preserveCommandOrder = value;
        }

        /// <summary>True to disable, false to enable the bulk command batch.</summary>
        private static bool disableBulkCommandBatch;

        /// <summary>Gets or sets a value indicating whether the disable bulk command batch.</summary>
        /// <value>True if disable bulk command batch, false if not.</value>
        public static bool DisableBulkCommandBatch
        {
            // Like PreserveCommandOrder, this is a process-wide flag that defaults to false.
            get => disableBulkCommandBatch;
            set => disableBulkCommandBatch = value;
        }

        /// <summary>Gets or sets the force select output.</summary>
        /// <value>The force select output.</value>
        public static bool ForceSelectOutput
        {
            // Forwards to BulkOperationManager in the same way as BulkOperationBuilder and keeps
            // no state of its own.
            get => BulkOperationManager.ForceSelectOutput;
            set => BulkOperationManager.ForceSelectOutput = value;
        }

        /// <summary>True to temporary use distinct table logic.</summary>
        private static bool tmpUseDistinctTableLogic;

        /// <summary>Gets or sets a value indicating whether the temporary use distinct table
        /// logic.</summary>
        /// <value>True if temporary use logic, false if not.</value>
        public static bool TmpUseDistinctTableLogic
        {
            // This is a process-wide static flag that is false by default.
            get => tmpUseDistinctTableLogic;
            set => tmpUseDistinctTableLogic = value;
        }

        /// <summary>True to disable automatic command logging.</summary>
        private static bool disableAutoLoggingCommand;

        /// <summary>Gets or sets a value indicating whether the disable automatic logging
        /// command.</summary>
        /// <value>True if disable automatic logging command, false if not.</value>
        public static bool DisableAutoLoggingCommand
        {
            // This is a process-wide static flag that is false by default, and one setting covers
            // every context.
            get => disableAutoLoggingCommand;
            set => disableAutoLoggingCommand = value;
        }
    }
}
#pragma warning restore 1591
