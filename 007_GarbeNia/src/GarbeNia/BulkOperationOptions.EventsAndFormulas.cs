using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace GarbeNia
{
    /// <summary>Represents an class that store all options used for Bulk Insert, Update, Delete and Merge.</summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// <para>Gets or sets the option to configure the error handling mode.</para>
        /// <para>Possible values are:</para>
        /// <para>RollBackAndThrow: Default behavior. Rollback any changes made in the database and throw the error. Errors property will be empty.</para>
        /// <para>IgnoreAndContinue: Ignore the error, continue the process and record the error in the Errors property. The transaction will not be rollbacked if a database transaction is used.</para>
        /// </summary>
        ///
        /// <value>Returns the current ErrorModeType used for the Bulk Operation call.</value>
        public ErrorModeType ErrorMode
        {
            get { return ErrorMode2; }
            set
            {
                // The backing field is written before the action is queued, so the getter reflects
                // the new value at once. The lambda captures this value, so later writes to the
                // field do not change what is replayed.
                ErrorMode2 = value;
                // Every assignment appends a new action and none is removed. Setting the mode
                // twice queues two actions, and when they are replayed in order the last
                // assignment wins on the target.
                PostOperationActions.Add(x => x.ErrorMode = value);
            }
        }

        /// <summary>
        /// Gets the latest errors found during the Bulk Operation call.
        /// </summary>
        /// 
        /// <value>Returns the latest errors found during the Bulk Operation call.</value>
        public List<BulkOperationError> Errors
        {
            get { return ErrorsValue; }
            set
            {
                // The list reference itself is stored and replayed, not a copy, so the options
                // object and the replay target end up holding the same list instance.
                ErrorsValue = value;
                // Assigning null is recorded and replayed as null as well.
                PostOperationActions.Add(x => x.Errors = value);
            }
        }

        /// <summary>
        /// Specifies an action to be called after executing the BulkOperation but before the SaveChanges. Can be used to update Audit table for example.
        /// </summary>
        /// <value>The action called after executing the BulkOperation but before the SaveChanges.</value>
        public Action<BulkOperation> BulkOperationExecuting
        {
            get { return BulkOperationExecutingValue; }
            set
            {
                // The callback is stored under the field named BulkOperationExecutingValue. The replay
                // assigns the same delegate instance to the target, and null clears it there.
                BulkOperationExecutingValue = value;
                PostOperationActions.Add(x => x.BulkOperationExecuting = value);
            }
        }

        /// <summary>
        /// Specifies an action to be called after saving changes in the context. Can be used to update Audit table for example.
        /// </summary>
        /// <value>The action called after saving changes in the context.</value>
        public Action<BulkOperation> BulkOperationExecuted
        {
            get { return BulkOperationExecutedValue; }
            set
            {
                // The callback is stored under the field named BulkOperationExecutedValue, so that field
                // holds the executed callback.
                BulkOperationExecutedValue = value;
                PostOperationActions.Add(x => x.BulkOperationExecuted = value);
            }
        }

        /// <summary>
        /// Specifies an action to be called after executing query executed. Can be used to update Audit table for example.
        /// </summary>
        /// <value>The action called after saving changes in the context.</value>
        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get { return DeleteFromQueryExecutedValue; }
            set
            {
                // The callback is stored under the field named DeleteFromQueryExecutedValue, so that field
                // holds the delete-from-query callback.
                DeleteFromQueryExecutedValue = value;
                PostOperationActions.Add(x => x.DeleteFromQueryExecuted = value);
            }
        }

        /// <summary>
        /// Unlike the public options, this property records no replay action, so a value set here
        /// stays on this options object and is not pushed onto the running operation. Its backing
        /// field is rowsAffectedCheckDisabled.
        /// </summary>
        internal bool RowsAffectedCheckDisabled
        {
            get { return rowsAffectedCheckDisabled; }
            set { rowsAffectedCheckDisabled = value; }
        }

        /// <summary>
        /// Specifies that the library should check and throw an error if rows affected by Bulk Operation does not match the data count. Default is False.
        /// </summary>
        /// 
        /// <value>True to check rows affected count, otherwise false.</value>
        public bool ForceRowsAffectedValidation
        {
            get { return ForceRowsAffectedValidationValue; }
            set
            {
                // The check is off by default. A false assignment is queued too, so it can turn
                // the check off again on the target after an earlier true.
                ForceRowsAffectedValidationValue = value;
                PostOperationActions.Add(x => x.ForceRowsAffectedValidation = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.
        /// </summary>
        /// 
        /// <value>The filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.</value>
        public string MergeStagingTableFilterFormula
        {
            get { return MergeStagingTableFilterFormulaValue; }
            set
            {
                // The formula string is passed on as given. An empty or null value is stored and
                // replayed unchanged.
                MergeStagingTableFilterFormulaValue = value;
                PostOperationActions.Add(x => x.MergeStagingTableFilterFormula = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.
        /// </summary>
        /// 
        /// <value>The filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.</value>
        public string InsertStagingTableFilterFormula
        {
            // The formula is stored in the field named InsertStagingTableFilterFormulaValue, so any code reading
            // that field gets this insert filter formula, and anything writing it replaces the
            // formula.
            get { return InsertStagingTableFilterFormulaValue; }
            set
            {
                InsertStagingTableFilterFormulaValue = value;
                PostOperationActions.Add(x => x.InsertStagingTableFilterFormula = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.
        /// </summary>
        /// 
        /// <value>The filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.</value>
        public string UpdateStagingTableFilterFormula
        {
            // Backed by UpdateStagingTableFilterFormulaValue; anything that reads or writes that field sees or
            // changes this update filter formula.
            get { return UpdateStagingTableFilterFormulaValue; }
            set
            {
                UpdateStagingTableFilterFormulaValue = value;
                PostOperationActions.Add(x => x.UpdateStagingTableFilterFormula = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.
        /// </summary>
        /// 
        /// <value>The filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.</value>
        public string DeleteStagingTableFilterFormula
        {
            // Backed by DeleteStagingTableFilterFormulaValue; anything that reads or writes that field sees or
            // changes this delete filter formula.
            get { return DeleteStagingTableFilterFormulaValue; }
            set
            {
                DeleteStagingTableFilterFormulaValue = value;
                PostOperationActions.Add(x => x.DeleteStagingTableFilterFormula = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.
        /// </summary>
        /// 
        /// <value>The filter formula used when merging results from the staging table that contains the bulk insert data into the destination table.</value>
        public string SynchronizeDeleteDestinationTableFilterFormula
        {
            // Backed by SynchronizeDeleteDestinationTableFilterFormulaValue; anything that reads or writes that field sees or
            // changes this synchronize delete filter formula.
            get { return SynchronizeDeleteDestinationTableFilterFormulaValue; }
            set
            {
                SynchronizeDeleteDestinationTableFilterFormulaValue = value;
                PostOperationActions.Add(x => x.SynchronizeDeleteDestinationTableFilterFormula = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter formula needed to make the synchronize soft delete style. Used for entities with a Soft Delete column like IsDeleted or DeleteDateTime.
        /// </summary>
        /// 
        /// <value>The filter formula needed to make the synchronize soft delete style. Used for entities with a Soft Delete column like IsDeleted or DeleteDateTime.</value>
        public string SynchronizeSoftDeleteFormula
        {
            get { return SynchronizeSoftDeleteFormulaValue; }
            set
            {
                // Like the other formulas, each set queues its own replay action, so setting it in
                // a loop grows PostOperationActions once per assignment.
                SynchronizeSoftDeleteFormulaValue = value;
                PostOperationActions.Add(x => x.SynchronizeSoftDeleteFormula = value);
            }
        }

       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN NOT MATCHED INSERT specified in a MERGE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN NOT MATCHED INSERT.</value>
        public string InsertNotMatchedAndFormula
        {
            get { return InsertNotMatchedAndFormulaValue; }
            set
            {
                // The value is kept and replayed exactly as given, with no check for empty or
                // null.
                InsertNotMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.InsertNotMatchedAndFormula = value);
            }
        }

       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN NOT MATCHED INSERT specified in a MERGE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN NOT MATCHED INSERT.</value>
        public string MergeNotMatchedAndFormula
        {
            get { return MergeNotMatchedAndFormulaValue; }
            set
            {
                // Same pattern as the other formulas: the field is written first, then an action
                // is queued that copies the captured value onto the target.
                MergeNotMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.MergeNotMatchedAndFormula = value);
            }
        }
        
       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN NOT MATCHED INSERT specified in a SYNCHRONIZE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN NOT MATCHED INSERT.</value>
        public string SynchronizeNotMatchedAndFormula
        {
            get { return SynchronizeNotMatchedAndFormulaValue; }
            set
            {
                // The captured value is replayed even if the property is set again later. The
                // later set adds its own action, which runs after this one.
                SynchronizeNotMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.SynchronizeNotMatchedAndFormula = value);
            }
        }

       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN MATCHED UPDATE specified in a MERGE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN MATCHED UPDATE.</value>
        public string MergeMatchedAndFormula
        {
            // Backed by MergeMatchedAndFormulaValue, so that field holds this MERGE matched formula rather
            // than a separate value.
            get { return MergeMatchedAndFormulaValue; }
            set
            {
                MergeMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.MergeMatchedAndFormula = value);
            }
        }
        
       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN MATCHED UPDATE specified in a SYNCHRONIZE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN MATCHED UPDATE.</value>
        public string SynchronizeMatchedAndFormula
        {
            // Backed by SynchronizeMatchedAndFormulaValue, so that field holds this SYNCHRONIZE matched formula rather
            // than a separate value.
            get { return SynchronizeMatchedAndFormulaValue; }
            set
            {
                SynchronizeMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.SynchronizeMatchedAndFormula = value);
            }
        }

       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN MATCHED UPDATE specified in a UPDATE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN MATCHED UPDATE.</value>
        public string UpdateMatchedAndFormula
        {
            get { return UpdateMatchedAndFormulaValue; }
            set
            {
                // This one is backed by a field named after the property, unlike several of the
                // matched formulas above.
                UpdateMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.UpdateMatchedAndFormula = value);
            }
        }
        
       /// <summary>
        /// Specifies the filter and/or to be added for the WHEN MATCHED DELETE specified in a MERGE.
        /// </summary>
        /// 
        /// <value>The filter formual added to the WHEN MATCHED DELETE.</value>
        public string DeleteMatchedAndFormula
        {
            // Backed by DeleteMatchedAndFormulaValue, so that field holds this DELETE matched formula
            // rather than a separate value.
            get { return DeleteMatchedAndFormulaValue; }
            set
            {
                DeleteMatchedAndFormulaValue = value;
                PostOperationActions.Add(x => x.DeleteMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// Specifies the filter and/or to be added for the UPDATE PRIMARY KEY ON.
        /// </summary>
        /// 
        /// <value>The filter formual added to the UPDATE PRIMARY KEY ON.</value>
        public string UpdatePrimaryKeyAndFormula
        {
            get { return UpdatePrimaryKeyAndFormulaValue; }
            set
            {
                // Queued in the same order as it is assigned relative to the other options, so
                // replay keeps the order in which the caller set them.
                UpdatePrimaryKeyAndFormulaValue = value;
                PostOperationActions.Add(x => x.UpdatePrimaryKeyAndFormula = value);
            }
        }
        
        /// <summary>
        /// Specifies the filter and/or to be added for the UPDATE PRIMARY KEY ON.
        /// </summary>
        /// 
        /// <value>The filter formual added to the UPDATE PRIMARY KEY ON.</value>
        public string MergePrimaryKeyAndFormula
        {
            // Backed by MergePrimaryKeyAndFormulaValue, so that field holds this MERGE primary key formula
            // rather than a separate value.
            get { return MergePrimaryKeyAndFormulaValue; }
            set
            {
                MergePrimaryKeyAndFormulaValue = value;
                PostOperationActions.Add(x => x.MergePrimaryKeyAndFormula = value);
            }
        }
    }
}
