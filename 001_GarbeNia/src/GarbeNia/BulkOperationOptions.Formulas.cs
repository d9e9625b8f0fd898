using System;
using System.Diagnostics;

namespace GarbeNia
{ 
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Only load data from staging table matching the formula with Z.EntityFramework.Extensions.BulkUpdate.
        /// </summary>
        public string UpdateStagingTableFilterFormula
        {
            // Returns the stored value, not the operation's value. The two differ until the
            // recorded steps are applied.
            get { return this.UpdateStagingTableFilterFormulaValue; }
            set
            {
                // The callback captures this local, so each recorded step replays the value given
                // in its own call. Later assignments do not change steps that are already
                // recorded.
                var tempValue = value;
                // Every set adds a new step and never replaces an earlier one. Setting this
                // property twice records two steps, replayed in order, so the last value wins on
                // the operation. A null value is recorded and replayed like any other value.
                Callbacks.Add(bulk => bulk.UpdateStagingTableFilterFormula = tempValue);
                // The backing field is written after the step is queued, so the getter reflects
                // only the latest assignment. It does not show what the queued steps will apply.
                this.UpdateStagingTableFilterFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Only load data from staging table matching the formula with Z.EntityFramework.Extensions.BulkDelete.
        /// </summary>
        public string DeleteStagingTableFilterFormula
        {
            get { return this.DeleteStagingTableFilterFormulaValue; }
            set
            {
                var tempValue = value;
                // Stored in a separate backing field from the update formula, so setting one never
                // changes the other.
                Callbacks.Add(bulk => bulk.DeleteStagingTableFilterFormula = tempValue);
                this.DeleteStagingTableFilterFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Only select data from destination table matching the formula with Z.EntityFramework.Extensions.BulkSynchronize and SynchronizeDestinationWithDeleteSubsetTable.
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula
        {
            get { return this.SynchronizeDeleteDestinationTableFilterFormulaValue; }
            set
            {
                var tempValue = value;
                // Applies only to the destination rows that a synchronize considers for deletion.
                // It is kept apart from the formula used for soft delete.
                Callbacks.Add(bulk => bulk.SynchronizeDeleteDestinationTableFilterFormula = tempValue);
                this.SynchronizeDeleteDestinationTableFilterFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Instead of deleting with Z.EntityFramework.Extensions.BulkSynchronize, set an update on the IsDeleted column with the updateFormula using the SynchronizeSoftDeleteFormula.
        /// </summary>
        /// <value>The synchronize soft delete formula.</value>
        public string SynchronizeSoftDeleteFormula
        {
            get { return this.SynchronizeSoftDeleteFormulaValue; }
            set
            {
                var tempValue = value;
                // The step sets the formula on the operation. The getter keeps returning the text
                // last assigned here, even after the steps have run.
                Callbacks.Add(bulk => bulk.SynchronizeSoftDeleteFormula = tempValue);
                this.SynchronizeSoftDeleteFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to insert not matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.InsertNotMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA"; 
        /// </summary>
        /// <value>The insert condition.</value>
        public string InsertNotMatchedAndFormula
        {
            get { return this.InsertNotMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // This text is combined with the not-matched condition for insert. It is recorded
                // as given, and it is not parsed or checked here.
                Callbacks.Add(bulk => bulk.InsertNotMatchedAndFormula = tempValue);
                this.InsertNotMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to merge not matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.MergeNotMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA"; 
        /// </summary>
        /// <value>The insert condition.</value>
        public string MergeNotMatchedAndFormula
        {
            get { return this.MergeNotMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // Recorded separately from the matched merge formula, so a merge can carry
                // different conditions for matched and not-matched rows.
                Callbacks.Add(bulk => bulk.MergeNotMatchedAndFormula = tempValue);
                this.MergeNotMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to synchronize not matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.SynchronizeNotMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA";
        /// </summary>
        /// <value>The insert condition.</value>
        public string SynchronizeNotMatchedAndFormula
        {
            get { return this.SynchronizeNotMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // This is the synchronize counterpart of the not-matched formula. It is kept in
                // its own field and is replayed as its own step.
                Callbacks.Add(bulk => bulk.SynchronizeNotMatchedAndFormula = tempValue);
                this.SynchronizeNotMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to merge matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.MergeMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA";
        /// </summary>
        /// <value>The update condition.</value>
        public string MergeMatchedAndFormula
        {
            get { return this.MergeMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // Applies to matched rows during a merge. It is independent of the not-matched
                // merge formula set above.
                Callbacks.Add(bulk => bulk.MergeMatchedAndFormula = tempValue);
                this.MergeMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to synchronize matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.SynchronizeMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA";
        /// </summary>
        /// <value>The synchronize condition.</value>
        public string SynchronizeMatchedAndFormula
        {
            get { return SynchronizeMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // Applies to matched rows during a synchronize. It is replayed on the operation as
                // a separate step.
                Callbacks.Add(bulk => bulk.SynchronizeMatchedAndFormula = tempValue);
                this.SynchronizeMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to update matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.UpdateMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA";
        /// </summary>
        /// <value>The update condition.</value>
        public string UpdateMatchedAndFormula
        {
            get { return this.UpdateMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // Applies to matched rows during an update. The value is taken verbatim and is not
                // validated.
                Callbacks.Add(bulk => bulk.UpdateMatchedAndFormula = tempValue);
                this.UpdateMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to delete matched rows with a different provided condition.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///          && destination.BillingInfo.StatusId != StatusId.07INA
        ///          && destination.BillingInfo.StatusId != StatusId.08INA
        /// 
        /// Example using string formula:
        /// bulk.DeleteMatchedAndFormula = "destination.BillingInfo.StatusId != StatusId.0CNCL 
        ///                                 && destination.BillingInfo.StatusId != StatusId.07INA
        ///                                 && destination.BillingInfo.StatusId != StatusId.08INA";
        /// </summary>
        /// <value>The delete condition.</value>
        public string DeleteMatchedAndFormula
        {
            get { return this.DeleteMatchedAndFormulaValue; }
            set
            {
                var tempValue = value;
                // Applies to matched rows during a delete. It is stored in its own backing field.
                Callbacks.Add(bulk => bulk.DeleteMatchedAndFormula = tempValue);
                this.DeleteMatchedAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to update only specified column index matched rows with the provided formula.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.UpdatePrimaryKeyAndFormula = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string UpdatePrimaryKeyAndFormula
        {
            get { return this.UpdatePrimaryKeyAndFormulaValue; }
            set
            {
                var tempValue = value;
                // The key formula text, for example "input.ID == destination.ID", is passed
                // unchanged to the operation.
                Callbacks.Add(bulk => bulk.UpdatePrimaryKeyAndFormula = tempValue);
                this.UpdatePrimaryKeyAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to merge only specified column index matched rows with the provided formula.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.MergePrimaryKeyAndFormula = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string MergePrimaryKeyAndFormula
        {
            get { return this.MergePrimaryKeyAndFormulaValue; }
            set
            {
                var tempValue = value;
                // This is the merge counterpart of the key formula. It is recorded independently
                // of the update key formula.
                Callbacks.Add(bulk => bulk.MergePrimaryKeyAndFormula = tempValue);
                this.MergePrimaryKeyAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to insert only specified column index not matched rows with the provided formula.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.InsertPrimaryKeyAndFormula = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string InsertPrimaryKeyAndFormula
        {
            get { return this.InsertPrimaryKeyAndFormulaValue; }
            set
            {
                var tempValue = value;
                // This is the insert counterpart of the key formula. It is replayed as its own
                // step.
                Callbacks.Add(bulk => bulk.InsertPrimaryKeyAndFormula = tempValue);
                this.InsertPrimaryKeyAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to delete only specified column index not matched rows with the provided formula.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.DeletePrimaryKeyAndFormula = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string DeletePrimaryKeyAndFormula
        {
            get { return this.DeletePrimaryKeyAndFormulaValue; }
            set
            {
                var tempValue = value;
                // This is the delete counterpart of the key formula. It is replayed as its own
                // step.
                Callbacks.Add(bulk => bulk.DeletePrimaryKeyAndFormula = tempValue);
                this.DeletePrimaryKeyAndFormulaValue = tempValue;
            }
        }

        /// <summary>
        /// Use to perform a synchronize by deleting only specified column index not matched rows with the provided formula.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.SynchronizePrimaryKeyAndFormulaDelete = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string SynchronizePrimaryKeyAndFormulaDelete
        {
            get { return this.SynchronizePrimaryKeyAndFormulaDeleteValue; }
            set
            {
                var tempValue = value;
                // Used for the delete part of a synchronize. It is kept separate from the merge
                // part set below.
                Callbacks.Add(bulk => bulk.SynchronizePrimaryKeyAndFormulaDelete = tempValue);
                this.SynchronizePrimaryKeyAndFormulaDeleteValue = tempValue;
            }
        }

        /// <summary>
        /// Use to perform a synchronize by merging only specified column index not matched rows as well as matched rows with the provided formula.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.SynchronizePrimaryKeyAndFormulaMerge = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string SynchronizePrimaryKeyAndFormulaMerge
        {
            get { return this.SynchronizePrimaryKeyAndFormulaMergeValue; }
            set
            {
                var tempValue = value;
                // Used for the merge part of a synchronize. It is kept separate from the delete
                // part set above.
                Callbacks.Add(bulk => bulk.SynchronizePrimaryKeyAndFormulaMerge = tempValue);
                this.SynchronizePrimaryKeyAndFormulaMergeValue = tempValue;
            }
        }

        /// <summary>
        /// Use to delete primary key list not matched rows with the provided formula with column index list.
        /// You can provide a full path property or a property visible from a navigation property.
        /// 
        /// Example using expression:
        /// Example: (input, destination) => input.ID == destination.ID
        /// 
        /// Example using string formula:
        /// bulk.ColumnSynchronizeDeleteKeySubsetFormula = "input.ID == destination.ID";
        /// </summary>
        /// <value>The column index.</value>
        public string ColumnSynchronizeDeleteKeySubsetFormula
        {
            get { return this.ColumnSynchronizeDeleteKeySubsetFormulaValue; }
            set
            {
                var tempValue = value;
                // Recorded like the other formulas. The operation sees the value only when the
                // steps are replayed.
                Callbacks.Add(bulk => bulk.ColumnSynchronizeDeleteKeySubsetFormula = tempValue);
                this.ColumnSynchronizeDeleteKeySubsetFormulaValue = tempValue;
            }
        }

        public string QueryFilterPrimaryKeyAndFormula
        {
            get { return this.QueryFilterPrimaryKeyAndFormulaValue; }
            set
            {
                var tempValue = value;
                // Same pattern as the formula settings above. The operation receives the text only
                // when the recorded steps are applied, not at the time of assignment.
                Callbacks.Add(bulk => bulk.QueryFilterPrimaryKeyAndFormula = tempValue);
                this.QueryFilterPrimaryKeyAndFormulaValue = tempValue;
            }
        }
        
        /// <summary>
        /// Option add to trace result information.
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime
        {
            // Returns the flag from the latest assignment. Before any assignment, it holds the
            // backing field's default value.
            get { return this.UseStopwatchForSqlExecutingTimeValue; }
            set { 
                var tempValue = value;
                // Recorded as a step like the text settings. Turning the flag off after turning it
                // on queues a second step, and the later false wins when the steps are replayed.
                Callbacks.Add(bulk => bulk.UseStopwatchForSqlExecutingTime = tempValue);
                this.UseStopwatchForSqlExecutingTimeValue = tempValue;
            }
        }

        
        /// <summary>
        /// Option add to trace result information.
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime
        {
            // Returns the instance last assigned, or null if none was assigned.
            get { return this.SqlStopwatch; }
            set
            {
                var tempValue = value;
                // Stopwatch is a reference type, so the step assigns this same instance to the
                // operation. Timing recorded through the operation is therefore visible through
                // this property. A null stopwatch is also recorded as a step.
                Callbacks.Add(bulk => bulk.StopwatchForSqlExecutingTime = tempValue);
                this.SqlStopwatch = tempValue;
            }
        }

        
        /// <summary>
        /// Log the bulk operation
        /// </summary>
        public Action<string> Log
        {
            // Returns the delegate from the latest assignment, or null if nothing was assigned.
            get { return this.LogAction; }
            set {
                var tempValue = value;
                // The step passes the same delegate instance to the operation, so log messages
                // from the operation reach this callback. Assigning null queues a step that
                // replaces any earlier log delegate on the operation.
                Callbacks.Add(bulk => bulk.Log = tempValue);
                this.LogAction = tempValue;
            }
        }
    }
}
