/*
 * Holds the settings for a bulk operation and carries them onto a BulkOperation. Setting
 * ValidateAllSourceMapped or ValidateAllDestinationMapped stores the value here and also records
 * an action in PostOperationActions that assigns the same value to an operation. ApplyOptions runs
 * each recorded action against the given operation, then sets the operation's Completed member to
 * ApplyOptionsCore. When the operation invokes that member, CopyFromOperation brings state from
 * the finished operation back into these options.
 */
using System;
using System.Collections.Generic;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        internal DefaultValueResolutionType DefaultValueResolutionSetting = DefaultValueResolutionType.None;

        private List<System.Action<BulkOperation>> ConfigurationActions = new List<System.Action<BulkOperation>>();
        internal List<ColumnMapping> ColumnMappingsSetting = new List<ColumnMapping>();

        internal bool UseInternalTransactionSetting = true;
        internal int CombineMaxCommandSetting = 25;
        internal int TemporaryTableMinRecordSetting = 11;

        internal bool AutoMapOutputDirectionSetting = true;
        internal bool AllowConcurrencySetting = true;
        internal bool TemporaryTableUseTableLockSetting = true;
        internal int ParallelBatchTaskCount = 1;

        internal ResultInfo Result = new ResultInfo();

        /// <summary>
        /// Validate that all source fields has a corresponding destination. (Default is false)
        /// </summary>
        public bool ValidateAllSourceMapped 
        {
            get { return ValidateAllSourceMappedSetting; }
            set {
                // The lambda captures this value, so every set records its own assignment, while
                // the getter reads only the local field.
                PostOperationActions.Add(x => x.ValidateAllSourceMapped = value);
                ValidateAllSourceMappedSetting = value; 
            }
        }

        /// <summary>
        /// Validate that all destination fields has a corresponding source. (Default is false)
        /// </summary>
        public bool ValidateAllDestinationMapped
        {
            get { return ValidateAllDestinationMappedSetting; }
            set {
                PostOperationActions.Add(x => x.ValidateAllDestinationMapped = value);
                ValidateAllDestinationMappedSetting = value;
            }
        }

        #region Util Methods

        private void ApplyOptions(BulkOperation bulkOperation)
        {
            foreach (var action in PostOperationActions)
                action.Invoke(bulkOperation);

            // Set after the loop has run, so it does not depend on any recorded action.
            bulkOperation.Completed = ApplyOptionsCore;
        }

        private void ApplyOptionsCore(BulkOperation bulkOperation)
        {
            CopyFromOperation(bulkOperation);
        }
        #endregion
    }
}
