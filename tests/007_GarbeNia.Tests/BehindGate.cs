using System;
using System.Data.Entity;
using Z.EntityFramework.Extensions;

namespace GarbeNia.Tests
{
    /// <summary>
    /// An entity operation whose actions run the execution the licence gate guards
    /// (BulkOperation.ExecuteBulk), as a licensed Execute would.
    /// </summary>
    internal class BehindGateOperation<T> : EntityBulkOperation<T> where T : class
    {
        internal BehindGateOperation(DbContext context, Action<EntityBulkOperation<T>> options = null) : base(context, options)
        {
        }

        private void Run(BulkOperationActionType action)
        {
            ActionType = action;
            ExecuteBulk();
        }

        public override void BulkInsert() => Run(BulkOperationActionType.Insert);
        public override void BulkUpdate() => Run(BulkOperationActionType.Update);
        public override void BulkDelete() => Run(BulkOperationActionType.Delete);
        public override void BulkMerge() => Run(BulkOperationActionType.Merge);
        public override void BulkSynchronize() => Run(BulkOperationActionType.Synchronize);
    }
}
