using System;
using System.Collections.Generic;
namespace GarbeNia
{
    /// <summary>
    /// Defines the options for BulkOperation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        ///<summary>
        /// Indicates that for OnSynchronizeUpdate columns are update only when source/destinatio values are different,
        /// and coalesce values may be used, i.e. set condition to coalesce destination is different.
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            // The getter returns the OnSynchronizeUpdateUseCoalesceValue field, so this property and OnSynchronizeUpdateUseCoalesceValue
            // always read and write the same value.
            get { return OnSynchronizeUpdateUseCoalesceValue; } 
            set 
            {
                // Store the value locally so the getter reflects it right away, then queue the
                // same assignment so it is replayed onto the operation later.
                OnSynchronizeUpdateUseCoalesceValue = value;
                // The lambda captures this call's value, and every set adds one more callback, so
                // setting twice queues both assignments in order and the last one applied wins.
                this.ActionCallbacks.Add(o => o.OnSynchronizeUpdateUseCoalesce = value);
            }
        }

        ///<summary>
        /// Indicates that for OnSynchronizeUpdate columns are update only when source/destinatio values are different,
        /// and coalesce values may be used, i.e. set condition to coalesce destination is different.
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            // Backed by the OnSynchronizeUpdateUseCoalesceDestinationValue field, so this property and OnSynchronizeUpdateUseCoalesceDestinationValue always read and
            // write the same value.
            get { return OnSynchronizeUpdateUseCoalesceDestinationValue; }
            set 
            {
                OnSynchronizeUpdateUseCoalesceDestinationValue = value;
                this.ActionCallbacks.Add(o => o.OnSynchronizeUpdateUseCoalesceDestination = value);
            }
        }

        /// <summary>
        /// Gets or sets the default value resolution.
        /// </summary>
        /// <value>
        /// The default value resolution.
        /// </value>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get { return DefaultResolution; }
            set 
            {
                DefaultResolution = value;
                this.ActionCallbacks.Add(o => o.DefaultValueResolution = value);
            }
        }

        ///<summary>
        /// Indicates that the property with names like First_Name will match to column like FirstName.
        /// Column with underscore will be prioritized when exists.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get { return MatchUnderscoresEnabled; }
            set 
            {
                MatchUnderscoresEnabled = value;
                this.ActionCallbacks.Add(o => o.MatchNamesWithUnderscores = value);
            }
        }

        ///<summary>
        /// Add a custom factory to Transform column names when matching columns to object names.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            get { return ColumnNameConverter; }
            set 
            {
                ColumnNameConverter = value;
                this.ActionCallbacks.Add(o => o.MatchNameFactory = value);
            }
        }

        ///<summary>
        /// Indicates that the property with names like First_Name will match to column like FirstName.
        /// The comparison is used checking ignoring underscores. Column with underscore will be prioritized when exists.
        /// </summary>
        public bool UseSmartMatchNames
        {
            // Backed by the UseSmartMatchNamesValue field, so this property and UseSmartMatchNamesValue always read and
            // write the same value.
            get { return UseSmartMatchNamesValue; }
            set 
            {
                UseSmartMatchNamesValue = value;
                this.ActionCallbacks.Add(o => o.UseSmartMatchNames = value);
            }
        }

        /// <summary>
        /// True when either underscore matching or smart matching is on.
        /// </summary>
        internal bool UsesNameMatching
        {
            get { return this.MatchNamesWithUnderscores || this.UseSmartMatchNames; }
        }

        /// Include the columns names only as input.
        public List<string> ColumnInputNames
        {
            // Returns the stored list itself, so adding names to it changes this options object
            // without queuing a callback; only assigning a new list is queued.
            get { return this.ColumnInputs; }
            set
            {
                // The list is stored and queued as the same reference, so later edits to it are
                // seen by both this object and the queued assignment.
                ColumnInputs = value;
                this.ActionCallbacks.Add(o => o.ColumnInputNames = value);
            }
        }

        /// <summary>
        /// Include the columns names as both input and output.
        /// </summary>
        public List<string> ColumnInputOutputNames
        {
            get { return this.ColumnInputOutputs; }
            set
            {
                ColumnInputOutputs = value;
                this.ActionCallbacks.Add(o => o.ColumnInputOutputNames = value);
            }
        }

        /// <summary>
        /// Include the columns names only as output const.
        /// </summary>
        public List<string> ColumnOutputNames
        {
            get { return this.ColumnOutputs; }
            set
            {
                ColumnOutputs = value;
                this.ActionCallbacks.Add(o => o.ColumnOutputNames = value);
            }
        }

        /// <summary>
        /// Include the columns names only as primary key.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            get { return this.ColumnPrimaryKeys; }
            set
            {
                ColumnPrimaryKeys = value;
                this.ActionCallbacks.Add(o => o.ColumnPrimaryKeyNames = value);
            }
        }

        /// <summary>
        /// Include the columns names for method SynchronizeDeleteKeySubset.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get { return this.ColumnDeleteKeySubset; }
            set
            {
                ColumnDeleteKeySubset = value;
                this.ActionCallbacks.Add(o => o.ColumnSynchronizeDeleteKeySubsetNames = value);
            }
        }

        ///<summary>
        /// Include the column names to ignore on insert for the method Merge.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get { return IgnoreMergeInsert; }
            set
            {
                IgnoreMergeInsert = value;
                this.ActionCallbacks.Add(o => o.IgnoreOnMergeInsertNames = value);
            }
        }

        ///<summary>
        /// Include the column names to ignore on update for the method Merge.
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames
        {
            // Backed by the IgnoreOnMergeUpdateNamesStore field, so this property and IgnoreOnMergeUpdateNamesStore always
            // read and write the same list.
            get { return IgnoreOnMergeUpdateNamesStore; }
            set
            {
                IgnoreOnMergeUpdateNamesStore = value;
                this.ActionCallbacks.Add(o => o.IgnoreOnMergeUpdateNames = value);
            }
        }

        ///<summary>
        /// Include the column names to ignore on insert for the method SynchronizeInsertOrUpdate.
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            // Backed by the IgnoreOnSynchronizeInsertNamesStore field, so this property and IgnoreOnSynchronizeInsertNamesStore always
            // read and write the same list.
            get { return IgnoreOnSynchronizeInsertNamesStore; }
            set
            {
                IgnoreOnSynchronizeInsertNamesStore = value;
                this.ActionCallbacks.Add(o => o.IgnoreOnSynchronizeInsertNames = value);
            }
        }

        ///<summary>
        /// Include the column names to ignore on update for the method SynchronizeInsertOrUpdate.
        /// </summary>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            get { return IgnoreSynchronizeUpdate; }
            set
            {
                IgnoreSynchronizeUpdate = value;
                this.ActionCallbacks.Add(o => o.IgnoreOnSynchronizeUpdateNames = value);
            }
        }

        ///<summary>
        /// Include the column names to ignore on insert for the method BulkInsert.
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            get { return IgnoreInsert; }
            set 
            {
                IgnoreInsert = value;
                this.ActionCallbacks.Add(o => o.IgnoreOnInsertNames = value);
            }
        }

        ///<summary>
        /// Include the column names to ignore on update for the method BulkInsert.
        /// </summary>
        public  List<string> IgnoreOnUpdateNames
        { 
            // Backed by the IgnoreOnUpdateNamesStore field, so this property and IgnoreOnUpdateNamesStore always
            // read and write the same list.
            get { return IgnoreOnUpdateNamesStore; }
            set
            {
                IgnoreOnUpdateNamesStore = value;
                this.ActionCallbacks.Add(o => o.IgnoreOnUpdateNames = value);
            }
        }

        /// <summary>
        /// Holds column names for the merge matched condition, stored in the MergeMatchedAndConditionNamesStore field,
        /// which is shared by anything else using that field.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            get { return MergeMatchedAndConditionNamesStore; }
            set
            {
                MergeMatchedAndConditionNamesStore = value;
                this.ActionCallbacks.Add(o => o.MergeMatchedAndConditionNames = value);
            }
        }

        ///<summary>
        ///Include the column names to update when matched based on the condition.
        ///</summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            // Backed by the MergeMatchedAndOneNotConditionNamesStore field, so this property and MergeMatchedAndOneNotConditionNamesStore always
            // read and write the same list.
            get { return MergeMatchedAndOneNotConditionNamesStore; }
            set
            {
                MergeMatchedAndOneNotConditionNamesStore = value;
                this.ActionCallbacks.Add(o => o.MergeMatchedAndOneNotConditionNames = value);
            }
        }

        /// <summary>
        /// Holds column names for the update matched condition, stored in the UpdateMatchedAndConditionNamesStore
        /// field, which is shared by anything else using that field.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            get { return UpdateMatchedAndConditionNamesStore; }
            set
            {
                UpdateMatchedAndConditionNamesStore = value;
                this.ActionCallbacks.Add(o => o.UpdateMatchedAndConditionNames = value);
            }
        }

        ///<summary>
        /// Include the column names to update for the method UpdateWhere based on the condition.
        ///</summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            // Backed by the UpdateMatchedAndOneNotConditionNamesStore field, so this property and UpdateMatchedAndOneNotConditionNamesStore always read and
            // write the same list.
            get { return UpdateMatchedAndOneNotConditionNamesStore; }
            set
            {
                UpdateMatchedAndOneNotConditionNamesStore = value;
                this.ActionCallbacks.Add(o => o.UpdateMatchedAndOneNotConditionNames = value);
            }
        }

        ///<summary>
        /// Include the column names to delete for the method DeleteWhere based on the condition.
        ///</summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            get { return DeleteMatchedAndCondition; }
            set
            {
                DeleteMatchedAndCondition = value;
                this.ActionCallbacks.Add(o => o.DeleteMatchedAndConditionNames = value);
            }
        }
    }
}
