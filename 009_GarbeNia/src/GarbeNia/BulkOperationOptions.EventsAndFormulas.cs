/*
 * Exposes a group of BulkOperationOptions settings: stored-procedure and junction-table switches,
 * forced updates, stream size, entity type, error handling, execution callbacks, row-count
 * validation and a set of string formulas. Each public setter writes its value to a private
 * backing member that the getter reads back. It then appends to PostOperationActions a lambda that
 * assigns the same value to the same property of a passed-in options object, so the sequence of
 * assignments can be replayed later. Values are stored exactly as given, with no checks. The
 * internal StagingFlag only toggles its backing member and records nothing for replay.
 */
using System;
using System.Collections.Generic;

namespace GarbeNia {
    public partial class BulkOperationOptions : IDisposable {
        #region Properties
        
        public bool DisableStoredProcedure {
            get {
                return DisableStoredProcedureValue;
            }
            set {
                DisableStoredProcedureValue =
                    value;
                // The lambda captures this call's value, so replaying it assigns exactly what was
                // passed here, even if the property changes later. A second assignment adds a
                // second entry rather than replacing the first.
                PostOperationActions.Add(
                        options => options.DisableStoredProcedure =
                        
                    value
                          );
            }
        }

        public bool IncludeJunctionTable {
            get {
                return IncludeJunctionTableValue;
            }
            set {
                IncludeJunctionTableValue =
                    value;
                // Setting true and then false adds two entries, one per assignment, each carrying
                // its own captured value. Nothing here removes or merges earlier entries.
                PostOperationActions.Add(
                        options => options.IncludeJunctionTable =
                        
                    value
                          );
            }
        }

        /// <summary>
        /// The getter and setter use ForceUpdateUnmodifiedValuesSetting as storage. Reading ForceUpdateUnmodifiedValues
        /// returns whatever ForceUpdateUnmodifiedValuesSetting holds. A null value is stored and replayed as null.
        /// </summary>
        public System.Nullable<bool> ForceUpdateUnmodifiedValues {
            get {
                return ForceUpdateUnmodifiedValuesSetting;
            }
            set {
                ForceUpdateUnmodifiedValuesSetting =
                    value;
                // Null is captured like any other value, so replaying a null assignment clears the
                // target's value rather than leaving it unchanged.
                PostOperationActions.Add(
                        options => options.ForceUpdateUnmodifiedValues =
                        
                    value
                          );
            }
        }

        /// <summary>
        /// The value is stored in StreamSizeSetting and read back from it. Assigning StreamSizeSetting
        /// elsewhere therefore changes what this getter returns.
        /// </summary>
        public int StreamSize {
            get {
                return StreamSizeSetting;
            }
            set {
                // There is no range check here: 0 or a negative size is stored and replayed
                // unchanged.
                StreamSizeSetting =
                    value;
                PostOperationActions.Add(
                        options => options.StreamSize =
                        
                    value
                          );
            }
        }

        public System.Type EntityType {
            get {
                return EntityTypeSetting;
            }
            set {
                // Only the Type reference is kept and replayed. Null is accepted, and nothing here
                // checks it against anything else.
                EntityTypeSetting =
                    value;
                PostOperationActions.Add(
                        options => options.EntityType =
                        
                    value
                          );
            }
        }

        public bool SkipPropagationAndAcceptChanges {
            get {
                return SkipPropagationValue;
            }
            set {
                // The backing member is SkipPropagationValue, so other code that reads that member
                // sees this property's current value.
                SkipPropagationValue =
                    value;
                PostOperationActions.Add(
                        options => options.SkipPropagationAndAcceptChanges =
                        
                    value
                          );
            }
        }

        public ErrorModeType ErrorMode {
            get {
                return ErrorModeSetting;
            }
            set {
                // Because C# enums accept any integer cast, even a value outside ErrorModeType's
                // named members is stored and replayed as given.
                ErrorModeSetting =
                    value;
                PostOperationActions.Add(
                        options => options.ErrorMode =
                        
                    value
                          );
            }
        }

        public List<BulkOperationError> Errors {
            get {
                return ErrorList;
            }
            set {
                // The list reference is stored, not a copy, so the getter returns the caller's own
                // list. The replay lambda assigns that same reference, so the target shares the
                // list, and errors added through any of these references appear in all of them.
                ErrorList =
                    value;
                PostOperationActions.Add(
                        options => options.Errors =
                        
                    value
                          );
            }
        }

        public Action<BulkOperation> BulkOperationExecuted {
            get {
                return BulkOperationExecutedSetting;
            }
            set {
                // The delegate is stored by reference. Assignment replaces any earlier delegate
                // rather than combining with it, and replay sets the same delegate on the target.
                BulkOperationExecutedSetting =
                    value;
                PostOperationActions.Add(
                        options => options.BulkOperationExecuted =
                        
                    value
                          );
            }
        }

        public Action<BulkOperation> BulkOperationExecuting {
            get {
                return BulkOperationExecutingValue;
            }
            set {
                // As with BulkOperationExecuted, assigning null removes the stored callback, and
                // that null is also replayed.
                BulkOperationExecutingValue =
                    value;
                PostOperationActions.Add(
                        options => options.BulkOperationExecuting =
                        
                    value
                          );
            }
        }

        public Action<BulkOperation> DeleteFromQueryExecuted {
            get {
                return DeleteFromQueryExecutedValue;
            }
            set {
                // The callback is kept in DeleteFromQueryExecutedValue and replayed with the same
                // delegate reference.
                DeleteFromQueryExecutedValue =
                    value;
                PostOperationActions.Add(
                        options => options.DeleteFromQueryExecuted =
                        
                    value
                          );
            }
        }
        
        /// <summary>
        /// This internal flag is backed by isLogging. Unlike the public properties, it adds nothing
        /// to PostOperationActions, so replaying the recorded assignments never carries it over.
        /// </summary>
        internal bool StagingFlag {
            get {
                return isLogging;
            }
            set {
                isLogging = value;
            }
        }
        
        public bool ForceRowsAffectedValidation {
            get {
                return ForceRowsAffectedValue;
            }
            set {
                // The flag is only stored and recorded here. Whatever validation it enables is
                // carried out by code that reads ForceRowsAffectedValue.
                ForceRowsAffectedValue =
                    value;
                PostOperationActions.Add(
                        options => options.ForceRowsAffectedValidation =
                        
                    value
                          );
            }
        }

        /// <summary>
        /// The formula is kept in the member named InsertNotMatchedAndFormulaSetting. Its getter returns whatever that
        /// member holds, whichever way it was set.
        /// </summary>
        public string InsertNotMatchedAndFormula {
            get {
                return InsertNotMatchedAndFormulaSetting;
            }
            set {
                // The string is neither parsed nor validated on assignment. Null or empty is
                // stored and replayed as given.
                InsertNotMatchedAndFormulaSetting =
                    value;
                PostOperationActions.Add(
                        options => options.InsertNotMatchedAndFormula =
                        
                    value
                          );
            }
        }

        public string MergeNotMatchedAndFormula {
            get {
                return MergeNotMatchedAndValue;
            }
            set {
                // The backing member is MergeNotMatchedAndValue, not a name ending in Setting.
                // Code elsewhere in the class that reads it sees this property's current value.
                MergeNotMatchedAndValue =
                    value;
                PostOperationActions.Add(
                        options => options.MergeNotMatchedAndFormula =
                        
                    value
                          );
            }
        }
        
        /// <summary>
        /// The formula is kept in the member named SynchronizeNotMatchedAndFormulaSetting and read back from it.
        /// </summary>
        public string SynchronizeNotMatchedAndFormula {
            get {
                return SynchronizeNotMatchedAndFormulaSetting;
            }
            set {
                // Each assignment records one replay entry, even when the new string equals the
                // current one.
                SynchronizeNotMatchedAndFormulaSetting =
                    value;
                PostOperationActions.Add(
                        options => options.SynchronizeNotMatchedAndFormula =
                        
                    value
                          );
            }
        }

        public string MergeMatchedAndFormula {
            get {
                return MergeMatchedAndValue;
            }
            set {
                // The backing member is MergeMatchedAndValue. As with the other formulas, the text
                // is kept verbatim, with no trimming or checks.
                MergeMatchedAndValue =
                    value;
                PostOperationActions.Add(
                        options => options.MergeMatchedAndFormula =
                        
                    value
                          );
            }
        }

        /// <summary>
        /// The formula is kept in the member named MergeStagingTableFilterFormulaSetting and read back from it.
        /// </summary>
        public string MergeStagingTableFilterFormula {
            get {
                return MergeStagingTableFilterFormulaSetting;
            }
            set {
                // Assigning null records a replay entry that later clears the formula on the
                // target as well.
                MergeStagingTableFilterFormulaSetting =
                    value;
                PostOperationActions.Add(
                        options => options.MergeStagingTableFilterFormula =
                        
                    value
                          );
            }
        }

        /// <summary>
        /// The formula is kept in the member named InsertStagingTableFilterFormulaSetting and read back from it.
        /// </summary>
        public string InsertStagingTableFilterFormula {
            get {
                return InsertStagingTableFilterFormulaSetting;
            }
            set {
                // Like the other staging filter formulas, this one is recorded for replay on every
                // assignment.
                InsertStagingTableFilterFormulaSetting =
                    value;
                PostOperationActions.Add(
                        options => options.InsertStagingTableFilterFormula =
                        
                    value
                          );
            }
        }

        /// <summary>
        /// The formula is kept in the member named UpdateStagingTableFilterFormulaSetting and read back from it.
        /// </summary>
        public string UpdateStagingTableFilterFormula {
            get {
                return UpdateStagingTableFilterFormulaSetting;
            }
            set {
                // The stored string is returned unchanged by the getter, so a caller sees exactly
                // the text last assigned.
                UpdateStagingTableFilterFormulaSetting =
                    value;
                PostOperationActions.Add(
                        options => options.UpdateStagingTableFilterFormula =
                        
                    value
                          );
            }
        }

        public string DeleteStagingTableFilterFormula {
            get {
                return DeleteStagingFilterValue;
            }
            set {
                // The backing member is DeleteStagingFilterValue, which is shorter than the
                // property name. Other code that reads it gets this property's value.
                DeleteStagingFilterValue =
                    value;
                PostOperationActions.Add(
                        options => options.DeleteStagingTableFilterFormula =
                        
                    value
                          );
            }
        }
        
        /// <summary>
        /// The formula is kept in the member named SynchronizeDeleteDestinationTableFilterFormulaSetting and read back from it.
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula {
            get {
                return SynchronizeDeleteDestinationTableFilterFormulaSetting;
            }
            set {
                // Replay assigns this formula through the target's own property setter rather than
                // writing its backing member directly.
                SynchronizeDeleteDestinationTableFilterFormulaSetting =
                    value;
                PostOperationActions.Add(
                        options => options.SynchronizeDeleteDestinationTableFilterFormula =
                        
                    value
                          );
            }
        }
        
        public string SynchronizeSoftDeleteFormula {
            get {
                return SynchronizeSoftDeleteValue;
            }
            set {
                // The formula is kept in SynchronizeSoftDeleteValue. Each set appends one more
                // replay entry that restores the value passed in that call.
                SynchronizeSoftDeleteValue =
                    value;
                PostOperationActions.Add(
                        options => options.SynchronizeSoftDeleteFormula =
                        
                    value
                          );
            }
        }

        #endregion
    }
}
