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
                // The getter reads RowHashColumnName, not a member named after this property.
                // Anything else that writes RowHashColumnName changes what this returns without
                // queuing a matching action.
                return this.RowHashColumnName;
            }

            // Null is stored and queued like any other value. There is no check here.
            set
            {
                this.RowHashColumnName = value;
                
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
                return this.SourceAliasName;
            }

            set
            {
                // This is stored in SourceAliasName, so this property and any direct use of that
                // member share one value.
                this.SourceAliasName = value;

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
                return this.TargetAliasName;
            }

            set
            {
                // This is stored in TargetAliasName. A formula with placeholders {0} to {2} lives
                // in that member while this option is set.
                this.TargetAliasName = value;
                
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
                return this.MergeStatementText;
            }

            set
            {
                // This is stored in MergeStatementText. Setting MergeStatementText elsewhere after
                // this would make the getter disagree with the value already queued.
                this.MergeStatementText = value;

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
                return this.InsertStatementText;
            }

            set
            {
                // This is stored in InsertStatementText, and that member changes with this option.
                this.InsertStatementText = value;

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
                return this.IsLogValueEnabled;
            }

            set
            {
                // This bool shares IsLogValueEnabled, so toggling that member directly shows up
                // here but queues nothing.
                this.IsLogValueEnabled = value; 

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
                return this.SqlExecutingStopwatch;
            }

            set
            {
                // The same Stopwatch reference is stored and queued. Any timing recorded through
                // the bulk operation goes into this instance, and the caller can read it
                // afterwards.
                this.SqlExecutingStopwatch = value;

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
                return this.IsLogDumpEnabled;
            }

            set
            {
                // This only flags whether LogDump is used. Turning it on with LogDump left null
                // queues no builder.
                this.IsLogDumpEnabled = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.UseLogDump = value);
            }
        }

        /// <summary>
        /// Used to customize log created before sql executing.
        /// </summary>
        public Action<object, StringBuilder> AddLogExecuting
        {
            get { return this.LogValueAction; }
            set
            {
                // The delegate is queued as given, and a null value is queued as well.
                this.LogValueAction = value;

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
                return this.IsLogTimingEnabled;
            }

            set
            {
                // This is kept in IsLogTimingEnabled, so the merge-update ignore flag and that
                // member are the same storage.
                this.IsLogTimingEnabled = value;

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
                return this.IsLogCountEnabled;
            }

            set
            {
                // This is kept in IsLogCountEnabled, and it shares storage with that member.
                this.IsLogCountEnabled = value;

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
                return this.IsLogErrorEnabled;
            }

            set
            {
                // This is kept in IsLogErrorEnabled, and it shares storage with that member.
                this.IsLogErrorEnabled = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.TestExecuteAsync = value);
            }
        }

        /// <summary>
        /// This is stored in IsLogWarningEnabled and queued for the bulk operation like the other
        /// options.
        /// </summary>
        public bool UseOracleGlobalSequenceIndexTable
        {
            get { return this.IsLogWarningEnabled; }
            set
            {
                this.IsLogWarningEnabled = value;

                this.PostOperationActions.Add(bulkOperation=>bulkOperation.UseOracleGlobalSequenceIndexTable = value);
            }
        }

        /// <summary>
        /// Each Oracle hint property keeps its text in a separate Log-named member: LogPrefix,
        /// LogTimestampFormat, LogSuffix, LogFormat, LogSeparator and LogLevelName. Two hints
        /// therefore never overwrite each other, but each one does overwrite its paired member.
        /// </summary>
        public string OracleInsertTableHintSql
        {
            get
            {
                return this.LogPrefix;
            }
            set
            {
                // The hint text is stored and queued exactly as given, with no trimming or
                // validation.
                this.LogPrefix = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleInsertTableHintSql = value);
            }
        }

        public string OracleSelectInsertIfNotExistsTableHintSql
        {
            get
            {
                return this.LogTimestampFormat;
            }
            set
            {
                // This is stored in LogTimestampFormat.
                this.LogTimestampFormat = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleSelectInsertIfNotExistsTableHintSql = value);
            }
        }

        public string OracleUpdateTableHintSql
        {
            get
            {
                return this.LogSuffix;
            }
            set
            {
                // This is stored in LogSuffix.
                this.LogSuffix = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleUpdateTableHintSql = value);
            }
        }

        public string OracleDeleteTableHintSql
        {
            get
            {
                return this.LogFormat;
            }
            set
            {
                // This is stored in LogFormat.
                this.LogFormat = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleDeleteTableHintSql = value);
            }
        }

        public string OracleMergeInsertTableHintSql
        {
            get
            {
                return this.LogSeparator;
            }
            set
            {
                // This is stored in LogSeparator.
                this.LogSeparator = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleMergeInsertTableHintSql = value);
            }
        }

        public string OracleMergeUpdateTableHintSql
        {
            get
            {
                return this.LogLevelName;
            }
            set
            {
                // This is stored in LogLevelName.
                this.LogLevelName = value;

                this.PostOperationActions.Add(bulkOperation => bulkOperation.OracleMergeUpdateTableHintSql = value);
            }
        }


    }
}
