/*
 * Runs a bulk operation through a BulkActionBuilder with bulk copy disabled, parallel work on, no
 * resolution check, identity insert disabled and Guid-mode temporary table names, and returns the
 * builder's batches.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace GarbeNia
{
    internal class GuidTableBulkExecutor
    {
        #region Methods

        /// <summary>
        /// Unlike DefaultBulkExecutor2.Execute this is not virtual, so a subclass can only hide it,
        /// not override it.
        /// </summary>
        public List<BulkBatch> Execute(BulkOperation bulkOperation)
        {
            return new BulkActionBuilder
            {
                Operation = bulkOperation,
                IsBulkCopyDisabled = true,
                ParallelEnabled = true,
                UseResolutionCheck = false,
                DisableIdentityInsert = true,
                TemporaryTableNameMode = TemporaryTableNameGenerationType.Guid
            }.Execute();
        }
        #endregion
    }
}
