using System;
using System.Collections.Generic;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-delete "matched and one not" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get { return IgnoreOnDeleteMatchedAndOneNotConditionNamesValue; } set { IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder binder = new IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder(); binder.IgnoreOnDeleteMatchedAndOneNotConditionNames2 = value; IgnoreOnDeleteMatchedAndOneNotConditionNamesValue = binder.IgnoreOnDeleteMatchedAndOneNotConditionNames2; Callbacks.Add(binder.AssignIgnoreOnDeleteMatchedAndOneNotConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-update "matched and" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get { return IgnoreOnUpdateMatchedAndConditionNamesValue; } set { IgnoreOnUpdateMatchedAndConditionNamesBinder binder = new IgnoreOnUpdateMatchedAndConditionNamesBinder(); binder.IgnoreOnUpdateMatchedAndConditionNames2 = value; IgnoreOnUpdateMatchedAndConditionNamesValue = binder.IgnoreOnUpdateMatchedAndConditionNames2; Callbacks.Add(binder.AssignIgnoreOnUpdateMatchedAndConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-update "matched and one not" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get { return IgnoreOnUpdateMatchedAndOneNotConditionNamesValue; } set { IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder binder = new IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder(); binder.IgnoreOnUpdateMatchedAndOneNotConditionNames2 = value; IgnoreOnUpdateMatchedAndOneNotConditionNamesValue = binder.IgnoreOnUpdateMatchedAndOneNotConditionNames2; Callbacks.Add(binder.AssignIgnoreOnUpdateMatchedAndOneNotConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-synchronize "matched and" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get { return IgnoreOnSynchronizeMatchedAndConditionNamesValue; } set { IgnoreOnSynchronizeMatchedAndConditionNamesBinder binder = new IgnoreOnSynchronizeMatchedAndConditionNamesBinder(); binder.IgnoreOnSynchronizeMatchedAndConditionNames2 = value; IgnoreOnSynchronizeMatchedAndConditionNamesValue = binder.IgnoreOnSynchronizeMatchedAndConditionNames2; Callbacks.Add(binder.AssignIgnoreOnSynchronizeMatchedAndConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-synchronize "matched and one not" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get { return IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue; } set { IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder binder = new IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder(); binder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames2 = value; IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue = binder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames2; Callbacks.Add(binder.AssignIgnoreOnSynchronizeMatchedAndOneNotConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names to coalesce on merge update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceOnMergeUpdateNames { get { return CoalesceOnMergeUpdateNamesValue; } set { CoalesceOnMergeUpdateNamesBinder binder = new CoalesceOnMergeUpdateNamesBinder(); binder.CoalesceOnMergeUpdateNames2 = value; CoalesceOnMergeUpdateNamesValue = binder.CoalesceOnMergeUpdateNames2; Callbacks.Add(binder.AssignCoalesceOnMergeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of destination column names to coalesce on merge update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceDestinationOnMergeUpdateNames { get { return CoalesceDestinationOnMergeUpdateNamesValue; } set { CoalesceDestinationOnMergeUpdateNamesBinder binder = new CoalesceDestinationOnMergeUpdateNamesBinder(); binder.CoalesceDestinationOnMergeUpdateNames2 = value; CoalesceDestinationOnMergeUpdateNamesValue = binder.CoalesceDestinationOnMergeUpdateNames2; Callbacks.Add(binder.AssignCoalesceDestinationOnMergeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of column names to coalesce on synchronize update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceOnSynchronizeUpdateNames { get { return CoalesceOnSynchronizeUpdateNamesValue; } set { CoalesceOnSynchronizeUpdateNamesBinder binder = new CoalesceOnSynchronizeUpdateNamesBinder(); binder.CoalesceOnSynchronizeUpdateNames2 = value; CoalesceOnSynchronizeUpdateNamesValue = binder.CoalesceOnSynchronizeUpdateNames2; Callbacks.Add(binder.AssignCoalesceOnSynchronizeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of destination column names to coalesce on synchronize update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get { return CoalesceDestinationOnSynchronizeUpdateNamesValue; } set { CoalesceDestinationOnSynchronizeUpdateNamesBinder binder = new CoalesceDestinationOnSynchronizeUpdateNamesBinder(); binder.CoalesceDestinationOnSynchronizeUpdateNames2 = value; CoalesceDestinationOnSynchronizeUpdateNamesValue = binder.CoalesceDestinationOnSynchronizeUpdateNames2; Callbacks.Add(binder.AssignCoalesceDestinationOnSynchronizeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of column names to coalesce on update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceOnUpdateNames { get { return CoalesceOnUpdateNamesValue; } set { CoalesceOnUpdateNamesBinder binder = new CoalesceOnUpdateNamesBinder(); binder.CoalesceOnUpdateNames2 = value; CoalesceOnUpdateNamesValue = binder.CoalesceOnUpdateNames2; Callbacks.Add(binder.AssignCoalesceOnUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of destination column names to coalesce on update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceDestinationOnUpdateNames { get { return CoalesceDestinationOnUpdateNamesValue; } set { CoalesceDestinationOnUpdateNamesBinder binder = new CoalesceDestinationOnUpdateNamesBinder(); binder.CoalesceDestinationOnUpdateNames2 = value; CoalesceDestinationOnUpdateNamesValue = binder.CoalesceDestinationOnUpdateNames2; Callbacks.Add(binder.AssignCoalesceDestinationOnUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when merge matched input.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnMergeUpdateInputNames { get { return OnMergeUpdateInputNamesValue; } set { OnMergeUpdateInputNamesBinder binder = new OnMergeUpdateInputNamesBinder(); binder.OnMergeUpdateInputNames2 = value; OnMergeUpdateInputNamesValue = binder.OnMergeUpdateInputNames2; Callbacks.Add(binder.AssignOnMergeUpdateInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when merge not matched by target input.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnMergeInsertInputNames { get { return OnMergeInsertInputNamesValue; } set { OnMergeInsertInputNamesBinder binder = new OnMergeInsertInputNamesBinder(); binder.OnMergeInsertInputNames2 = value; OnMergeInsertInputNamesValue = binder.OnMergeInsertInputNames2; Callbacks.Add(binder.AssignOnMergeInsertInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when update matched.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnSynchronizeUpdateInputNames { get { return OnSynchronizeUpdateInputNamesValue; } set { OnSynchronizeUpdateInputNamesBinder binder = new OnSynchronizeUpdateInputNamesBinder(); binder.OnSynchronizeUpdateInputNames2 = value; OnSynchronizeUpdateInputNamesValue = binder.OnSynchronizeUpdateInputNames2; Callbacks.Add(binder.AssignOnSynchronizeUpdateInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when insert not matched by target.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnSynchronizeInsertInputNames { get { return OnSynchronizeInsertInputNamesValue; } set { OnSynchronizeInsertInputNamesBinder binder = new OnSynchronizeInsertInputNamesBinder(); binder.OnSynchronizeInsertInputNames2 = value; OnSynchronizeInsertInputNamesValue = binder.OnSynchronizeInsertInputNames2; Callbacks.Add(binder.AssignOnSynchronizeInsertInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names that use a staging table formula.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> ColumnStagingTableFormulaNames { get { return ColumnStagingTableFormulaNamesValue; } set { ColumnStagingTableFormulaNamesBinder binder = new ColumnStagingTableFormulaNamesBinder(); binder.ColumnStagingTableFormulaNames2 = value; ColumnStagingTableFormulaNamesValue = binder.ColumnStagingTableFormulaNames2; Callbacks.Add(binder.AssignColumnStagingTableFormulaNames); } }

        /// <summary>
        /// Gets or sets a list of column names to exclude from the output.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreColumnOutputNames { get { return IgnoreColumnOutputNamesValue; } set { IgnoreColumnOutputNamesBinder binder = new IgnoreColumnOutputNamesBinder(); binder.IgnoreColumnOutputNames2 = value; IgnoreColumnOutputNamesValue = binder.IgnoreColumnOutputNames2; Callbacks.Add(binder.AssignIgnoreColumnOutputNames); } }

        /// <summary>
        /// Gets or sets a value indicating whether BulkOperation must add or not a parameter for the row index.
        /// </summary>
        /// <value>
        /// <c>true</c> if a parameter must be add for the row index; otherwise, <c>false</c>.
        /// </value>
        public bool CommandParameterAddRowIndex { get { return AddRowIndexEnabled; } set { CommandParameterAddRowIndexBinder binder = new CommandParameterAddRowIndexBinder(); binder.CommandParameterAddRowIndex2 = value; AddRowIndexEnabled = binder.CommandParameterAddRowIndex2; Callbacks.Add(binder.AssignCommandParameterAddRowIndex); } }

        /// <summary>
        /// Gets or sets the prefix to use for the parameter name of a command.
        /// </summary>
        /// <value>
        /// The prefix of the parameter instead.
        /// </value>
        public string CommandParameterPrefix { get { return CommandPrefixText; } set { CommandParameterPrefixBinder binder = new CommandParameterPrefixBinder(); binder.CommandParameterPrefix2 = value; CommandPrefixText = binder.CommandParameterPrefix2; Callbacks.Add(binder.AssignCommandParameterPrefix); } }

        /// <summary>
        /// Gets or sets the suffix to use for the parameter name of a command.
        /// </summary>
        /// <value>
        /// The suffix of the parameter instead.
        /// </value>
        public string CommandParameterSuffix { get { return CommandSuffixText; } set { CommandParameterSuffixBinder binder = new CommandParameterSuffixBinder(); binder.CommandParameterSuffix2 = value; CommandSuffixText = binder.CommandParameterSuffix2; Callbacks.Add(binder.AssignCommandParameterSuffix); } }

        /// <summary>
        /// Gets or sets a value indicating whether to compile or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if compile; otherwise, <c>false</c>.
        /// </value>
        public bool UseCompile { get { return UseCompileValue; } set { UseCompileBinder binder = new UseCompileBinder(); binder.UseCompile2 = value; UseCompileValue = binder.UseCompile2; Callbacks.Add(binder.AssignUseCompile); } }

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
        private sealed class IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder
        {
            public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames2;

            internal void AssignIgnoreOnDeleteMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnDeleteMatchedAndOneNotConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNames2;
            }
        }

        private sealed class IgnoreOnUpdateMatchedAndConditionNamesBinder
        {
            public List<string> IgnoreOnUpdateMatchedAndConditionNames2;

            internal void AssignIgnoreOnUpdateMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNames2;
            }
        }

        private sealed class IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder
        {
            public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames2;

            internal void AssignIgnoreOnUpdateMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames2;
            }
        }

        private sealed class IgnoreOnSynchronizeMatchedAndConditionNamesBinder
        {
            public List<string> IgnoreOnSynchronizeMatchedAndConditionNames2;

            internal void AssignIgnoreOnSynchronizeMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames2;
            }
        }

        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder
        {
            public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;

            internal void AssignIgnoreOnSynchronizeMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;
            }
        }

        private sealed class CoalesceOnMergeUpdateNamesBinder
        {
            public List<string> CoalesceOnMergeUpdateNames2;

            internal void AssignCoalesceOnMergeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnMergeUpdateNames = CoalesceOnMergeUpdateNames2;
            }
        }

        private sealed class CoalesceDestinationOnMergeUpdateNamesBinder
        {
            public List<string> CoalesceDestinationOnMergeUpdateNames2;

            internal void AssignCoalesceDestinationOnMergeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnMergeUpdateNames = CoalesceDestinationOnMergeUpdateNames2;
            }
        }

        private sealed class CoalesceOnSynchronizeUpdateNamesBinder
        {
            public List<string> CoalesceOnSynchronizeUpdateNames2;

            internal void AssignCoalesceOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnSynchronizeUpdateNames = CoalesceOnSynchronizeUpdateNames2;
            }
        }

        private sealed class CoalesceDestinationOnSynchronizeUpdateNamesBinder
        {
            public List<string> CoalesceDestinationOnSynchronizeUpdateNames2;

            internal void AssignCoalesceDestinationOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnSynchronizeUpdateNames = CoalesceDestinationOnSynchronizeUpdateNames2;
            }
        }

        private sealed class CoalesceOnUpdateNamesBinder
        {
            public List<string> CoalesceOnUpdateNames2;

            internal void AssignCoalesceOnUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnUpdateNames = CoalesceOnUpdateNames2;
            }
        }

        private sealed class CoalesceDestinationOnUpdateNamesBinder
        {
            public List<string> CoalesceDestinationOnUpdateNames2;

            internal void AssignCoalesceDestinationOnUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnUpdateNames = CoalesceDestinationOnUpdateNames2;
            }
        }

        private sealed class OnMergeUpdateInputNamesBinder
        {
            public List<string> OnMergeUpdateInputNames2;

            internal void AssignOnMergeUpdateInputNames(BulkOperation operation)
            {
                operation.OnMergeUpdateInputNames = OnMergeUpdateInputNames2;
            }
        }

        private sealed class OnMergeInsertInputNamesBinder
        {
            public List<string> OnMergeInsertInputNames2;

            internal void AssignOnMergeInsertInputNames(BulkOperation operation)
            {
                operation.OnMergeInsertInputNames = OnMergeInsertInputNames2;
            }
        }

        private sealed class OnSynchronizeUpdateInputNamesBinder
        {
            public List<string> OnSynchronizeUpdateInputNames2;

            internal void AssignOnSynchronizeUpdateInputNames(BulkOperation operation)
            {
                operation.OnSynchronizeUpdateInputNames = OnSynchronizeUpdateInputNames2;
            }
        }

        private sealed class OnSynchronizeInsertInputNamesBinder
        {
            public List<string> OnSynchronizeInsertInputNames2;

            internal void AssignOnSynchronizeInsertInputNames(BulkOperation operation)
            {
                operation.OnSynchronizeInsertInputNames = OnSynchronizeInsertInputNames2;
            }
        }

        private sealed class ColumnStagingTableFormulaNamesBinder
        {
            public List<string> ColumnStagingTableFormulaNames2;

            internal void AssignColumnStagingTableFormulaNames(BulkOperation operation)
            {
                operation.ColumnStagingTableFormulaNames = ColumnStagingTableFormulaNames2;
            }
        }

        private sealed class IgnoreColumnOutputNamesBinder
        {
            public List<string> IgnoreColumnOutputNames2;

            internal void AssignIgnoreColumnOutputNames(BulkOperation operation)
            {
                operation.IgnoreColumnOutputNames = IgnoreColumnOutputNames2;
            }
        }

        private sealed class CommandParameterAddRowIndexBinder
        {
            public bool CommandParameterAddRowIndex2;

            internal void AssignCommandParameterAddRowIndex(BulkOperation operation)
            {
                operation.CommandParameterAddRowIndex = CommandParameterAddRowIndex2;
            }
        }

        private sealed class CommandParameterPrefixBinder
        {
            public string CommandParameterPrefix2;

            internal void AssignCommandParameterPrefix(BulkOperation operation)
            {
                operation.CommandParameterPrefix = CommandParameterPrefix2;
            }
        }

        private sealed class CommandParameterSuffixBinder
        {
            public string CommandParameterSuffix2;

            internal void AssignCommandParameterSuffix(BulkOperation operation)
            {
                operation.CommandParameterSuffix = CommandParameterSuffix2;
            }
        }

        private sealed class UseCompileBinder
        {
            public bool UseCompile2;

            internal void AssignUseCompile(BulkOperation operation)
            {
                operation.UseCompile = UseCompile2;
            }
        }
    }
}
