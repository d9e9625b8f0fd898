/*
 * Runs a bulk operation through a BulkActionBuilder with bulk copy enabled, parallel work on and
 * the resolution check on, and returns the batches the builder produces.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace GarbeNia
{
    internal class DefaultBulkExecutor2
    {
        #region Methods

        /// <summary>
        /// Virtual, so a subclass can override this to run the operation with different builder
        /// settings.
        /// </summary>
        public virtual List<BulkBatch> Execute(BulkOperation bulkOperation)
        {
            return new BulkActionBuilder
            {
                Operation = bulkOperation,
                IsBulkCopyDisabled = false,
                ParallelEnabled = true,
                UseResolutionCheck = true
            }.Execute();
        }
        #endregion
    }
}
