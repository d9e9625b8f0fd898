namespace GarbeNia
{
    using System;

    using System.Data.Common;
    using System.Diagnostics.CodeAnalysis;


    using System.Text;

   using System.Linq.Expressions;

    using System.Data.SqlClient;


   using Z.EntityFramework.Extensions;
    using System.Diagnostics;

    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The formula used when inserting primary key values.
        /// </summary>
        public string InsertPrimaryKeyAndFormula
        {
            get
            {
                // The getter reads InsertPrimaryKeyAndFormulaValue.
                // Anything else that writes InsertPrimaryKeyAndFormulaValue changes what this returns without
                // queuing a matching action.
                return this.InsertPrimaryKeyAndFormulaValue;
            }

            // Null is stored and queued like any other value. There is no check here.
            set
            {
                this.InsertPrimaryKeyAndFormulaValue = value;
                
                // Every set appends another action rather than replacing one, so setting this
                // twice queues two assignments; if they run in list order, the last value wins.
                // The lambda captures this call's value, so a later set does not change an earlier
                // queued action.
                this.PostOperationActions.Add(bulkOperation=>bulkOperation.InsertPrimaryKeyAndFormula = value);
            }
        }

        /// <summary>
        /// The where primary key in sub select query formula.
        /// <para>{0} -&gt; Primary Key Name.</para>
        /// <para>{1} -&gt; Temp Table Name.</para>
        /// </summary>
        public string DeletePrimaryKeyAndFormula
        {
            get
            {
                return this.DeletePrimaryKeyAndFormulaValue;
            }

            set
            {
                // This is stored in DeletePrimaryKeyAndFormulaValue, so this property and any direct use of that
                // member share one value.
                this.DeletePrimaryKeyAndFormulaValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.DeletePrimaryKeyAndFormula = value);
            }
        }

        /// <summary>
        /// The where primary key in sub select query formula.
        /// <para>{0} -&gt; Primary Key Name.</para>
        /// <para>{1} -&gt; Temp Table Name.</para>
        /// <para>{2} -&gt; Columns for update. Optional, default equal ([base].[name]=[temp].[name]),</para>
        /// <para>where string: base. is Target Table and temp. is Merge Table.</para>
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaDelete
        {
            get
            {
                return this.SynchronizePrimaryKeyAndFormulaDeleteValue;
            }

            set
            {
                // This is stored in SynchronizePrimaryKeyAndFormulaDeleteValue. A formula with placeholders {0} to {2} lives
                // in that member while this option is set.
                this.SynchronizePrimaryKeyAndFormulaDeleteValue = value;
                
                this.PostOperationActions.Add(bulkOperation=>bulkOperation.SynchronizePrimaryKeyAndFormulaDelete = value);
            }
        }

        /// <summary>
        /// The Merge primary key in sub join query formula.
        /// <para>{0} -&gt; Primary Key Name.</para>
        /// <para>{1} -&gt; Temp Table Name.</para>
        /// <para>{2} -&gt; Columns for update. Optional, default equal ([base].[name]=[temp].[name]),</para>
        /// <para>where string: base. is Target Table and temp. is Merge Table.</para>
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaMerge
        {
            get
            {
                return this.SynchronizePrimaryKeyAndFormulaMergeValue;
            }

            set
            {
                // This is stored in SynchronizePrimaryKeyAndFormulaMergeValue. Setting SynchronizePrimaryKeyAndFormulaMergeValue elsewhere after
                // this would make the getter disagree with the value already queued.
                this.SynchronizePrimaryKeyAndFormulaMergeValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.SynchronizePrimaryKeyAndFormulaMerge = value);
            }
        }

        /// <summary>
        /// The Merge primary key in sub join query formula.
        /// <para>{0} - Primary Key Name.</para>
        /// <para>{1} - Primary Key Subset.</para>
        /// <para>{2} - Temp Table Name.</para>
        /// </summary>
        public string ColumnSynchronizeDeleteKeySubsetFormula
        {
            get
            {
                return this.ColumnSynchronizeDeleteKeySubsetFormulaValue;
            }

            set
            {
                // This is stored in ColumnSynchronizeDeleteKeySubsetFormulaValue, and that member changes with this option.
                this.ColumnSynchronizeDeleteKeySubsetFormulaValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.ColumnSynchronizeDeleteKeySubsetFormula = value);
            }
        }


        /// <summary>
        /// Indicates if <see cref="Stopwatch" /> use for recording sql execution time. Default False.
        /// </summary>
        /// <returns>The bool.</returns>
        public bool UseStopwatchForSqlExecutingTime
        {
            get
            {
                return this.UseStopwatchForSqlExecutingTimeValue;
            }

            set
            {
                // This bool shares UseStopwatchForSqlExecutingTimeValue, so toggling that member directly shows up
                // here but queues nothing.
                this.UseStopwatchForSqlExecutingTimeValue = value; 

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.UseStopwatchForSqlExecutingTime = value);
            }
        }

        /// <summary>
        /// Indicates the custom <see cref="Stopwatch" /> use for recording sql execution time. Default null.
        /// </summary>
        /// <returns>The <see cref="Stopwatch"/>.</returns>
        public Stopwatch StopwatchForSqlExecutingTime
        {
            get
            {
                return this.StopwatchForSqlExecutingTimeValue;
            }

            set
            {
                // The same Stopwatch reference is stored and queued. Any timing recorded through
                // the bulk operation goes into this instance, and the caller can read it
                // afterwards.
                this.StopwatchForSqlExecutingTimeValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.StopwatchForSqlExecutingTime = value);
            }
        }

        /// <summary>
        /// The bulk operation log handler.
        /// </summary>
        public Action<string> Log
        {
            get
            {
                return this.LogMessageAction;
            }

            set
            {
                this.LogMessageAction = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.Log = value);
            }
        }

        /// <summary>
        /// The bulk operation log Dump.
        /// </summary>
        public StringBuilder LogDump
        {
            get
            {
                return this.LogDumpBuilder;
            }

            set
            {
                // The builder reference is shared, not copied, so log text written by the bulk
                // operation lands in the caller's StringBuilder.
                this.LogDumpBuilder = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.LogDump = value);
            }
        }

        /// <summary>
        /// Indicates if <see cref="LogDump" /> will be used to save current operation's log.
        /// </summary>
        /// <returns>The bool.</returns>
        public bool UseLogDump
        {
            get
            {
                return this.UseLogDumpValue;
            }

            set
            {
                // This only flags whether LogDump is used. Turning it on with LogDump left null
                // queues no builder.
                this.UseLogDumpValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.UseLogDump = value);
            }
        }

        /// <summary>
        /// Used to customize log created before sql executing.
        /// </summary>
        public Action<object, StringBuilder> AddLogExecuting
        {
            get { return this.AddLogExecutingValue; }
            set
            {
                // The delegate is queued as given, and a null value is queued as well.
                this.AddLogExecutingValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.AddLogExecuting = value);
            }
        }

        /// <summary>
        /// Indicates if properties configured with IgnoreOnMergeUpdate attribute should not be updated during SQL MERGE statement. Default False.
        /// </summary>
        /// <returns>The bool.</returns>
        public bool IgnoreOnMergeUpdate
        {
            get
            {
                return this.IgnoreOnMergeUpdateValue;
            }

            set
            {
                // This is kept in IgnoreOnMergeUpdateValue, so the merge-update ignore flag and that
                // member are the same storage.
                this.IgnoreOnMergeUpdateValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.IgnoreOnMergeUpdate = value);
            }
        }

        /// <summary>
        /// Indicates if properties configured with IgnoreOnMergeInsert attribute should not be inserted during SQL MERGE statement. Default False.
        /// </summary>
        /// <returns>The bool.</returns>
        public bool IgnoreOnMergeInsert
        {
            get
            {
                return this.IgnoreOnMergeInsertValue;
            }

            set
            {
                // This is kept in IgnoreOnMergeInsertValue, and it shares storage with that member.
                this.IgnoreOnMergeInsertValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.IgnoreOnMergeInsert = value);
            }
        }

        /// <summary>
        /// Indicates if operation will use asynchronous operation inside. Default False.
        /// </summary>
        /// <returns>The bool.</returns>
        public bool TestExecuteAsync
        {
            get
            {
                return this.TestExecuteAsyncValue;
            }

            set
            {
                // This is kept in TestExecuteAsyncValue, and it shares storage with that member.
                this.TestExecuteAsyncValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.TestExecuteAsync = value);
            }
        }

        /// <summary>
        /// This is stored in UseOracleGlobalSequenceIndexTableValue and queued for the bulk operation like the other
        /// options.
        /// </summary>
        public bool UseOracleGlobalSequenceIndexTable
        {
            get { return this.UseOracleGlobalSequenceIndexTableValue; }
            set
            {
                this.UseOracleGlobalSequenceIndexTableValue = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.UseOracleGlobalSequenceIndexTable = value);
            }
        }

        /// <summary>
        /// Each Oracle hint property keeps its text in a separate member: OracleInsertTableHintSqlValue,
        /// OracleSelectInsertIfNotExistsTableHintSqlValue, OracleUpdateTableHintSqlValue, OracleDeleteTableHintSqlValue, OracleMergeInsertTableHintSqlValue and OracleMergeUpdateTableHintSqlValue. Two hints
        /// therefore never overwrite each other, but each one does overwrite its paired member.
        /// </summary>
        public string OracleInsertTableHintSql
        {
            get
            {
                return this.OracleInsertTableHintSqlValue;
            }
            set
            {
                // The hint text is stored and queued exactly as given, with no trimming or
                // validation.
                this.OracleInsertTableHintSqlValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleInsertTableHintSql = value);
            }
        }

        public string OracleSelectInsertIfNotExistsTableHintSql
        {
            get
            {
                return this.OracleSelectInsertIfNotExistsTableHintSqlValue;
            }
            set
            {
                // This is stored in OracleSelectInsertIfNotExistsTableHintSqlValue.
                this.OracleSelectInsertIfNotExistsTableHintSqlValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleSelectInsertIfNotExistsTableHintSql = value);
            }
        }

        public string OracleUpdateTableHintSql
        {
            get
            {
                return this.OracleUpdateTableHintSqlValue;
            }
            set
            {
                // This is stored in OracleUpdateTableHintSqlValue.
                this.OracleUpdateTableHintSqlValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleUpdateTableHintSql = value);
            }
        }

        public string OracleDeleteTableHintSql
        {
            get
            {
                return this.OracleDeleteTableHintSqlValue;
            }
            set
            {
                // This is stored in OracleDeleteTableHintSqlValue.
                this.OracleDeleteTableHintSqlValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleDeleteTableHintSql = value);
            }
        }

        public string OracleMergeInsertTableHintSql
        {
            get
            {
                return this.OracleMergeInsertTableHintSqlValue;
            }
            set
            {
                // This is stored in OracleMergeInsertTableHintSqlValue.
                this.OracleMergeInsertTableHintSqlValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleMergeInsertTableHintSql = value);
            }
        }

        public string OracleMergeUpdateTableHintSql
        {
            get
            {
                return this.OracleMergeUpdateTableHintSqlValue;
            }
            set
            {
                // This is stored in OracleMergeUpdateTableHintSqlValue.
                this.OracleMergeUpdateTableHintSqlValue = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleMergeUpdateTableHintSql = value);
            }
        }


    }
}
