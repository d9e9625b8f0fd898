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
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get { return IgnoreOnDeleteMatchedAndOneNotConditionNamesValue; } set { IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder binder = new IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder(); binder.IgnoreOnDeleteMatchedAndOneNotConditionNamesValue = value; IgnoreOnDeleteMatchedAndOneNotConditionNamesValue = binder.IgnoreOnDeleteMatchedAndOneNotConditionNamesValue; Callbacks.Add(binder.AssignIgnoreOnDeleteMatchedAndOneNotConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-update "matched and" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get { return IgnoreOnUpdateMatchedAndConditionNamesValue; } set { IgnoreOnUpdateMatchedAndConditionNamesBinder binder = new IgnoreOnUpdateMatchedAndConditionNamesBinder(); binder.IgnoreOnUpdateMatchedAndConditionNamesValue = value; IgnoreOnUpdateMatchedAndConditionNamesValue = binder.IgnoreOnUpdateMatchedAndConditionNamesValue; Callbacks.Add(binder.AssignIgnoreOnUpdateMatchedAndConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-update "matched and one not" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get { return IgnoreOnUpdateMatchedAndOneNotConditionNamesValue; } set { IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder binder = new IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder(); binder.IgnoreOnUpdateMatchedAndOneNotConditionNamesValue = value; IgnoreOnUpdateMatchedAndOneNotConditionNamesValue = binder.IgnoreOnUpdateMatchedAndOneNotConditionNamesValue; Callbacks.Add(binder.AssignIgnoreOnUpdateMatchedAndOneNotConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-synchronize "matched and" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get { return IgnoreOnSynchronizeMatchedAndConditionNamesValue; } set { IgnoreOnSynchronizeMatchedAndConditionNamesBinder binder = new IgnoreOnSynchronizeMatchedAndConditionNamesBinder(); binder.IgnoreOnSynchronizeMatchedAndConditionNamesValue = value; IgnoreOnSynchronizeMatchedAndConditionNamesValue = binder.IgnoreOnSynchronizeMatchedAndConditionNamesValue; Callbacks.Add(binder.AssignIgnoreOnSynchronizeMatchedAndConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names used by the ignore-on-synchronize "matched and one not" condition.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get { return IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue; } set { IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder binder = new IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder(); binder.IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue = value; IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue = binder.IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue; Callbacks.Add(binder.AssignIgnoreOnSynchronizeMatchedAndOneNotConditionNames); } }

        /// <summary>
        /// Gets or sets a list of column names to coalesce on merge update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceOnMergeUpdateNames { get { return CoalesceOnMergeUpdateNamesValue; } set { CoalesceOnMergeUpdateNamesBinder binder = new CoalesceOnMergeUpdateNamesBinder(); binder.CoalesceOnMergeUpdateNamesValue = value; CoalesceOnMergeUpdateNamesValue = binder.CoalesceOnMergeUpdateNamesValue; Callbacks.Add(binder.AssignCoalesceOnMergeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of destination column names to coalesce on merge update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceDestinationOnMergeUpdateNames { get { return CoalesceDestinationOnMergeUpdateNamesValue; } set { CoalesceDestinationOnMergeUpdateNamesBinder binder = new CoalesceDestinationOnMergeUpdateNamesBinder(); binder.CoalesceDestinationOnMergeUpdateNamesValue = value; CoalesceDestinationOnMergeUpdateNamesValue = binder.CoalesceDestinationOnMergeUpdateNamesValue; Callbacks.Add(binder.AssignCoalesceDestinationOnMergeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of column names to coalesce on synchronize update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceOnSynchronizeUpdateNames { get { return CoalesceOnSynchronizeUpdateNamesValue; } set { CoalesceOnSynchronizeUpdateNamesBinder binder = new CoalesceOnSynchronizeUpdateNamesBinder(); binder.CoalesceOnSynchronizeUpdateNamesValue = value; CoalesceOnSynchronizeUpdateNamesValue = binder.CoalesceOnSynchronizeUpdateNamesValue; Callbacks.Add(binder.AssignCoalesceOnSynchronizeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of destination column names to coalesce on synchronize update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get { return CoalesceDestinationOnSynchronizeUpdateNamesValue; } set { CoalesceDestinationOnSynchronizeUpdateNamesBinder binder = new CoalesceDestinationOnSynchronizeUpdateNamesBinder(); binder.CoalesceDestinationOnSynchronizeUpdateNamesValue = value; CoalesceDestinationOnSynchronizeUpdateNamesValue = binder.CoalesceDestinationOnSynchronizeUpdateNamesValue; Callbacks.Add(binder.AssignCoalesceDestinationOnSynchronizeUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of column names to coalesce on update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceOnUpdateNames { get { return CoalesceOnUpdateNamesValue; } set { CoalesceOnUpdateNamesBinder binder = new CoalesceOnUpdateNamesBinder(); binder.CoalesceOnUpdateNamesValue = value; CoalesceOnUpdateNamesValue = binder.CoalesceOnUpdateNamesValue; Callbacks.Add(binder.AssignCoalesceOnUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of destination column names to coalesce on update.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> CoalesceDestinationOnUpdateNames { get { return CoalesceDestinationOnUpdateNamesValue; } set { CoalesceDestinationOnUpdateNamesBinder binder = new CoalesceDestinationOnUpdateNamesBinder(); binder.CoalesceDestinationOnUpdateNamesValue = value; CoalesceDestinationOnUpdateNamesValue = binder.CoalesceDestinationOnUpdateNamesValue; Callbacks.Add(binder.AssignCoalesceDestinationOnUpdateNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when merge matched input.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnMergeUpdateInputNames { get { return OnMergeUpdateInputNamesValue; } set { OnMergeUpdateInputNamesBinder binder = new OnMergeUpdateInputNamesBinder(); binder.OnMergeUpdateInputNamesValue = value; OnMergeUpdateInputNamesValue = binder.OnMergeUpdateInputNamesValue; Callbacks.Add(binder.AssignOnMergeUpdateInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when merge not matched by target input.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnMergeInsertInputNames { get { return OnMergeInsertInputNamesValue; } set { OnMergeInsertInputNamesBinder binder = new OnMergeInsertInputNamesBinder(); binder.OnMergeInsertInputNamesValue = value; OnMergeInsertInputNamesValue = binder.OnMergeInsertInputNamesValue; Callbacks.Add(binder.AssignOnMergeInsertInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when update matched.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnSynchronizeUpdateInputNames { get { return OnSynchronizeUpdateInputNamesValue; } set { OnSynchronizeUpdateInputNamesBinder binder = new OnSynchronizeUpdateInputNamesBinder(); binder.OnSynchronizeUpdateInputNamesValue = value; OnSynchronizeUpdateInputNamesValue = binder.OnSynchronizeUpdateInputNamesValue; Callbacks.Add(binder.AssignOnSynchronizeUpdateInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names to use when insert not matched by target.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> OnSynchronizeInsertInputNames { get { return OnSynchronizeInsertInputNamesValue; } set { OnSynchronizeInsertInputNamesBinder binder = new OnSynchronizeInsertInputNamesBinder(); binder.OnSynchronizeInsertInputNamesValue = value; OnSynchronizeInsertInputNamesValue = binder.OnSynchronizeInsertInputNamesValue; Callbacks.Add(binder.AssignOnSynchronizeInsertInputNames); } }

        /// <summary>
        /// Gets or sets a list of the column names that use a staging table formula.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> ColumnStagingTableFormulaNames { get { return ColumnStagingTableFormulaNamesValue; } set { ColumnStagingTableFormulaNamesBinder binder = new ColumnStagingTableFormulaNamesBinder(); binder.ColumnStagingTableFormulaNamesValue = value; ColumnStagingTableFormulaNamesValue = binder.ColumnStagingTableFormulaNamesValue; Callbacks.Add(binder.AssignColumnStagingTableFormulaNames); } }

        /// <summary>
        /// Gets or sets a list of column names to exclude from the output.
        /// </summary>
        /// <value>
        /// A list of the column names instead.
        /// </value>
        public List<string> IgnoreColumnOutputNames { get { return IgnoreColumnOutputNamesValue; } set { IgnoreColumnOutputNamesBinder binder = new IgnoreColumnOutputNamesBinder(); binder.IgnoreColumnOutputNamesValue = value; IgnoreColumnOutputNamesValue = binder.IgnoreColumnOutputNamesValue; Callbacks.Add(binder.AssignIgnoreColumnOutputNames); } }

        /// <summary>
        /// Gets or sets a value indicating whether BulkOperation must add or not a parameter for the row index.
        /// </summary>
        /// <value>
        /// <c>true</c> if a parameter must be add for the row index; otherwise, <c>false</c>.
        /// </value>
        public bool CommandParameterAddRowIndex { get { return AddRowIndexEnabled; } set { CommandParameterAddRowIndexBinder binder = new CommandParameterAddRowIndexBinder(); binder.CommandParameterAddRowIndexValue = value; AddRowIndexEnabled = binder.CommandParameterAddRowIndexValue; Callbacks.Add(binder.AssignCommandParameterAddRowIndex); } }

        /// <summary>
        /// Gets or sets the prefix to use for the parameter name of a command.
        /// </summary>
        /// <value>
        /// The prefix of the parameter instead.
        /// </value>
        public string CommandParameterPrefix { get { return CommandPrefixText; } set { CommandParameterPrefixBinder binder = new CommandParameterPrefixBinder(); binder.CommandParameterPrefixValue = value; CommandPrefixText = binder.CommandParameterPrefixValue; Callbacks.Add(binder.AssignCommandParameterPrefix); } }

        /// <summary>
        /// Gets or sets the suffix to use for the parameter name of a command.
        /// </summary>
        /// <value>
        /// The suffix of the parameter instead.
        /// </value>
        public string CommandParameterSuffix { get { return CommandSuffixText; } set { CommandParameterSuffixBinder binder = new CommandParameterSuffixBinder(); binder.CommandParameterSuffixValue = value; CommandSuffixText = binder.CommandParameterSuffixValue; Callbacks.Add(binder.AssignCommandParameterSuffix); } }

        /// <summary>
        /// Gets or sets a value indicating whether to compile or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if compile; otherwise, <c>false</c>.
        /// </value>
        public bool UseCompile { get { return UseCompileValue; } set { UseCompileBinder binder = new UseCompileBinder(); binder.UseCompileValue = value; UseCompileValue = binder.UseCompileValue; Callbacks.Add(binder.AssignUseCompile); } }

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
        private sealed class IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder
        {
            public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNamesValue;

            internal void AssignIgnoreOnDeleteMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnDeleteMatchedAndOneNotConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNamesValue;
            }
        }

        private sealed class IgnoreOnUpdateMatchedAndConditionNamesBinder
        {
            public List<string> IgnoreOnUpdateMatchedAndConditionNamesValue;

            internal void AssignIgnoreOnUpdateMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNamesValue;
            }
        }

        private sealed class IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder
        {
            public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNamesValue;

            internal void AssignIgnoreOnUpdateMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNamesValue;
            }
        }

        private sealed class IgnoreOnSynchronizeMatchedAndConditionNamesBinder
        {
            public List<string> IgnoreOnSynchronizeMatchedAndConditionNamesValue;

            internal void AssignIgnoreOnSynchronizeMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNamesValue;
            }
        }

        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder
        {
            public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue;

            internal void AssignIgnoreOnSynchronizeMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue;
            }
        }

        private sealed class CoalesceOnMergeUpdateNamesBinder
        {
            public List<string> CoalesceOnMergeUpdateNamesValue;

            internal void AssignCoalesceOnMergeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnMergeUpdateNames = CoalesceOnMergeUpdateNamesValue;
            }
        }

        private sealed class CoalesceDestinationOnMergeUpdateNamesBinder
        {
            public List<string> CoalesceDestinationOnMergeUpdateNamesValue;

            internal void AssignCoalesceDestinationOnMergeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnMergeUpdateNames = CoalesceDestinationOnMergeUpdateNamesValue;
            }
        }

        private sealed class CoalesceOnSynchronizeUpdateNamesBinder
        {
            public List<string> CoalesceOnSynchronizeUpdateNamesValue;

            internal void AssignCoalesceOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnSynchronizeUpdateNames = CoalesceOnSynchronizeUpdateNamesValue;
            }
        }

        private sealed class CoalesceDestinationOnSynchronizeUpdateNamesBinder
        {
            public List<string> CoalesceDestinationOnSynchronizeUpdateNamesValue;

            internal void AssignCoalesceDestinationOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnSynchronizeUpdateNames = CoalesceDestinationOnSynchronizeUpdateNamesValue;
            }
        }

        private sealed class CoalesceOnUpdateNamesBinder
        {
            public List<string> CoalesceOnUpdateNamesValue;

            internal void AssignCoalesceOnUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnUpdateNames = CoalesceOnUpdateNamesValue;
            }
        }

        private sealed class CoalesceDestinationOnUpdateNamesBinder
        {
            public List<string> CoalesceDestinationOnUpdateNamesValue;

            internal void AssignCoalesceDestinationOnUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnUpdateNames = CoalesceDestinationOnUpdateNamesValue;
            }
        }

        private sealed class OnMergeUpdateInputNamesBinder
        {
            public List<string> OnMergeUpdateInputNamesValue;

            internal void AssignOnMergeUpdateInputNames(BulkOperation operation)
            {
                operation.OnMergeUpdateInputNames = OnMergeUpdateInputNamesValue;
            }
        }

        private sealed class OnMergeInsertInputNamesBinder
        {
            public List<string> OnMergeInsertInputNamesValue;

            internal void AssignOnMergeInsertInputNames(BulkOperation operation)
            {
                operation.OnMergeInsertInputNames = OnMergeInsertInputNamesValue;
            }
        }

        private sealed class OnSynchronizeUpdateInputNamesBinder
        {
            public List<string> OnSynchronizeUpdateInputNamesValue;

            internal void AssignOnSynchronizeUpdateInputNames(BulkOperation operation)
            {
                operation.OnSynchronizeUpdateInputNames = OnSynchronizeUpdateInputNamesValue;
            }
        }

        private sealed class OnSynchronizeInsertInputNamesBinder
        {
            public List<string> OnSynchronizeInsertInputNamesValue;

            internal void AssignOnSynchronizeInsertInputNames(BulkOperation operation)
            {
                operation.OnSynchronizeInsertInputNames = OnSynchronizeInsertInputNamesValue;
            }
        }

        private sealed class ColumnStagingTableFormulaNamesBinder
        {
            public List<string> ColumnStagingTableFormulaNamesValue;

            internal void AssignColumnStagingTableFormulaNames(BulkOperation operation)
            {
                operation.ColumnStagingTableFormulaNames = ColumnStagingTableFormulaNamesValue;
            }
        }

        private sealed class IgnoreColumnOutputNamesBinder
        {
            public List<string> IgnoreColumnOutputNamesValue;

            internal void AssignIgnoreColumnOutputNames(BulkOperation operation)
            {
                operation.IgnoreColumnOutputNames = IgnoreColumnOutputNamesValue;
            }
        }

        private sealed class CommandParameterAddRowIndexBinder
        {
            public bool CommandParameterAddRowIndexValue;

            internal void AssignCommandParameterAddRowIndex(BulkOperation operation)
            {
                operation.CommandParameterAddRowIndex = CommandParameterAddRowIndexValue;
            }
        }

        private sealed class CommandParameterPrefixBinder
        {
            public string CommandParameterPrefixValue;

            internal void AssignCommandParameterPrefix(BulkOperation operation)
            {
                operation.CommandParameterPrefix = CommandParameterPrefixValue;
            }
        }

        private sealed class CommandParameterSuffixBinder
        {
            public string CommandParameterSuffixValue;

            internal void AssignCommandParameterSuffix(BulkOperation operation)
            {
                operation.CommandParameterSuffix = CommandParameterSuffixValue;
            }
        }

        private sealed class UseCompileBinder
        {
            public bool UseCompileValue;

            internal void AssignUseCompile(BulkOperation operation)
            {
                operation.UseCompile = UseCompileValue;
            }
        }
    }
}
