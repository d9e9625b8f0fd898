using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Transactions;

namespace GarbeNia
{
    /// <summary>
    /// The options object used across multiple bulk operations.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// In a Merge operation, when a row was updated, coalesce value between the source value and the merge value. When source value is null, the old value from the merge value is used.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames
        {
            get => CoalesceOnMergeUpdateNamesStore;
            set
            {
                CoalesceOnMergeUpdateNamesStore = value;
                // The value is applied to the bulk operation only when the queued action runs; the
                // getter reads the local store, so it shows the new value at once while the
                // operation does not.
                PostOperationActions.Add(bulk => bulk.CoalesceOnMergeUpdateNames = value);
            }
        }

        /// <summary>
        /// In a Merge operation, when a row was updated, coalesce value between the source destination value and the merge destination value. When source destination value is null, the old value from the merge destination value is used.
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            get => CoalesceDestinationOnMergeUpdateNamesStore;
            set
            {
                CoalesceDestinationOnMergeUpdateNamesStore = value;
                PostOperationActions.Add(bulk => bulk.CoalesceDestinationOnMergeUpdateNames = value);
            }
        }

        /// <summary>
        /// In a Synchronize operation, when a row was updated, coalesce value between the destination value and the synchronize value. When destination value is null, the old value from the synchronize value is used.
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            get => CoalesceOnSynchronizeUpdateNamesStore;
            set
            {
                CoalesceOnSynchronizeUpdateNamesStore = value;
                PostOperationActions.Add(bulk => bulk.CoalesceOnSynchronizeUpdateNames = value);
            }
        }

        /// <summary>
        /// In a Synchronize operation, when a row was updated, coalesce value between the source destination value and the synchronize destination value. When source destination value is null, the old value from the synchronize destination value is used.
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get => CoalesceDestinationOnSynchronizeUpdateNamesStore;
            set
            {
                CoalesceDestinationOnSynchronizeUpdateNamesStore = value;
                PostOperationActions.Add(bulk => bulk.CoalesceDestinationOnSynchronizeUpdateNames = value);
            }
        }

        /// <summary>
        /// In a Update operation, when a row was updated, coalesce value between the destination value and the update value. When destination value is null, the old value from the update value is used.
        /// </summary>
        public List<string> CoalesceOnUpdateNames
        {
            get => CoalesceOnUpdateNamesStore;
            set
            {
                CoalesceOnUpdateNamesStore = value;
                PostOperationActions.Add(bulk => bulk.CoalesceOnUpdateNames = value);
            }
        }

        /// <summary>
        /// In a Update operation, when a row was updated, coalesce value between the source destination value and the update destination value. When source destination value is null, the old value from the update destination value is used.
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames
        {
            get => CoalesceDestinationOnUpdateNamesStore;
            set
            {
                CoalesceDestinationOnUpdateNamesStore = value;
                PostOperationActions.Add(bulk => bulk.CoalesceDestinationOnUpdateNames = value);
            }
        }

        /// <summary>
        /// In the UPDATE portion of Merge statement, specify the list of columns for which you wish to set the value of the UPDATE and INSERT explicitly with input names.
        /// </summary>
        public List<string> OnMergeUpdateInputNames
        {
            get => OnMergeUpdateInputNamesValue;
            set
            {
                // The backing field is shared under the name OnMergeUpdateInputNamesValue, so any code writing
                // that field directly changes what this getter returns without queuing an action
                // for the bulk operation.
                OnMergeUpdateInputNamesValue = value;
                // Each assignment appends another action rather than replacing one, so setting the
                // property twice queues both; the later action runs after the earlier one and its
                // value wins.
                PostOperationActions.Add(bulk => bulk.OnMergeUpdateInputNames = value);
            }
        }

        /// <summary>
        /// In the INSERT portion of Merge statement, specify the list of columns for which you wish to set the value of the INSERT portion explicitly with the input names.
        /// </summary>
        public List<string> OnMergeInsertInputNames
        {
            get => OnMergeInsertInputNamesStore;
            set
            {
                OnMergeInsertInputNamesStore = value;
                PostOperationActions.Add(bulk => bulk.OnMergeInsertInputNames = value);
            }
        }

        /// <summary>
        /// In the UPDATE portion of Synchronize statement, specify the list of columns for which you wish to set the value of the UPDATE and INSERT explicitly with input names.
        /// </summary>
        public List<string> OnSynchronizeUpdateInputNames
        {
            get => OnSynchronizeUpdateInputNamesStore;
            set
            {
                OnSynchronizeUpdateInputNamesStore = value;
                PostOperationActions.Add(bulk => bulk.OnSynchronizeUpdateInputNames = value);
            }
        }

        /// <summary>
        /// In the INSERT portion of Synchronize statement, specify the list of columns for which you wish to set the value of the INSERT portion explicitly with the input names.
        /// </summary>
        public List<string> OnSynchronizeInsertInputNames
        {
            get => OnSynchronizeInsertInputNamesStore;
            set
            {
                OnSynchronizeInsertInputNamesStore = value;
                PostOperationActions.Add(bulk => bulk.OnSynchronizeInsertInputNames = value);
            }
        }

        /// <summary>
        /// Set the staging table name for each column generated value.
        /// Can be used with PropertyExpression and ColumnNames names.
        /// </summary>
        public List<string> ColumnStagingTableFormulaNames
        {
            set
            {
                // The getter and setter share the ColumnStagingTableFormulaNamesValue field, so this list and that
                // field always hold the same reference.
                ColumnStagingTableFormulaNamesValue = value;
                // The lambda captures the list reference, not a copy; items added to the list
                // after this assignment are still seen when the action runs.
                PostOperationActions.Add(bulk => bulk.ColumnStagingTableFormulaNames = value);
            }
            get => ColumnStagingTableFormulaNamesValue;
        }

        /// <summary>
        /// Specify the list of columns to ignore in the output.
        /// </summary>
        public List<string> IgnoreColumnOutputNames
        {
            get => IgnoredColumnOutputNamesStore;
            set
            {
                IgnoredColumnOutputNamesStore = value;
                PostOperationActions.Add(bulk => bulk.IgnoreColumnOutputNames = value);
            }
        }

        /// <summary>
        /// Indicates if the parameter value list must include the row index.
        /// </summary>
        public bool CommandParameterAddRowIndex
        {
            get => AddRowIndexValue;
            set
            {
                AddRowIndexValue = value;
                // Actions are queued in the order the setters are called, so the bulk operation
                // receives settings in that same order.
                PostOperationActions.Add(bulk => bulk.CommandParameterAddRowIndex = value);
            }
        }

        public string CommandParameterPrefix
        {
            get => CommandParameterPrefixValue;
            set
            {
                CommandParameterPrefixValue = value;
                // A null value is stored and forwarded as is; nothing here checks or replaces it.
                PostOperationActions.Add(bulk => bulk.CommandParameterPrefix = value);
            }
        }

        public string CommandParameterSuffix
        {
            get => CommandParameterSuffixValue;
            set
            {
                CommandParameterSuffixValue = value;
                PostOperationActions.Add(bulk => bulk.CommandParameterSuffix = value);
            }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating if we should pre-compile the expression before running the bulk operation.
        /// </summary>
        /// <value>The use compile.</value>
        public bool UseCompile
        {
            get => CompileValue;
            set
            {
                CompileValue = value;
                // Assigning the same value again still queues a further action.
                PostOperationActions.Add(bulk => bulk.UseCompile = value);
            }
        }
        
        /// <summary>
        /// Gets or sets the connection used by the DbContext to perform all actions.
        /// </summary>
        /// <value>The connection.</value>
        public virtual DbConnection Connection
        {
            get => Connection3;
            set
            {
                Connection3 = value;
                // The connection object itself is forwarded to the bulk operation; this options
                // object does not open it.
                PostOperationActions.Add(bulk => bulk.Connection = value);
            }
        }

        public string ConnectionName
        {
            get => ConnectionNameValue;
            set
            {
                ConnectionNameValue = value;
                // ConnectionName, ConnectionString, Connection and ConnectionFactory are each
                // queued separately, and nothing here makes one clear another; which one the bulk
                // operation uses is left to it.
                PostOperationActions.Add(bulk => bulk.ConnectionName = value);
            }
        }

        public string ConnectionString
        {
            get => ConnectionStringValue;
            set
            {
                ConnectionStringValue = value;
                PostOperationActions.Add(bulk => bulk.ConnectionString = value);
            }
        }

        public Func<DbConnection> ConnectionFactory
        {
            get => ConnectionFactory3;
            set
            {
                ConnectionFactory3 = value;
                // The factory delegate is stored and forwarded without being invoked here, so it
                // is never called at assignment time.
                PostOperationActions.Add(bulk => bulk.ConnectionFactory = value);
            }
        }
    }
}
