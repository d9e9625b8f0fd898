using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data.Common;

namespace GarbeNia {
    /// <summary>
    /// Provides available options for a bulk operation
    /// </summary>
    public partial class BulkOperationOptions : IDisposable {
        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string SynchronizeMatchedAndFormula {
            get { return SynchronizeMatchedAndFormulaSetting; }
            set {
                SynchronizeMatchedAndFormulaSetting = value;
                // Each assignment queues a replay of this setter on another options instance, so
                // the value reaches the running operation as well as this object. The lambda
                // captures the value assigned here, so later changes do not alter it. Setting the
                // property twice queues two actions; replayed in order, the last assignment wins.
                PostOperationActions.Add(x => x.SynchronizeMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string UpdateMatchedAndFormula {
            get { return UpdateMatchedAndFormulaSetting; }
            set {
                // Same store-and-queue pattern as above; the getter reads only what this setter wrote.
                UpdateMatchedAndFormulaSetting = value; PostOperationActions.Add(x => x.UpdateMatchedAndFormula = value);
            }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string DeleteMatchedAndFormula {
            get { return DeleteMatchedAndFormulaText; }
            set { DeleteMatchedAndFormulaText = value; PostOperationActions.Add(x => x.DeleteMatchedAndFormula = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string UpdatePrimaryKeyAndFormula {
            get { return UpdatePrimaryKeyAndFormulaSetting; }
            set { UpdatePrimaryKeyAndFormulaSetting = value; PostOperationActions.Add(x => x.UpdatePrimaryKeyAndFormula = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string MergePrimaryKeyAndFormula {
            get { return MergePrimaryKeyAndFormulaSetting; }
            set { MergePrimaryKeyAndFormulaSetting = value; PostOperationActions.Add(x => x.MergePrimaryKeyAndFormula = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string InsertPrimaryKeyAndFormula {
            get { return InsertPrimaryKeyAndFormulaSetting; }
            set { InsertPrimaryKeyAndFormulaSetting = value; PostOperationActions.Add(x => x.InsertPrimaryKeyAndFormula = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string DeletePrimaryKeyAndFormula {
            get { return DeletePrimaryKeyAndFormulaSetting; }
            set { DeletePrimaryKeyAndFormulaSetting = value; PostOperationActions.Add(x => x.DeletePrimaryKeyAndFormula = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaDelete {
            get { return SynchronizePrimaryKeyAndFormulaDeleteSetting; }
            set { SynchronizePrimaryKeyAndFormulaDeleteSetting = value; PostOperationActions.Add(x => x.SynchronizePrimaryKeyAndFormulaDelete = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaMerge {
            get { return SynchronizePrimaryKeyAndFormulaMergeSetting; }
            set { SynchronizePrimaryKeyAndFormulaMergeSetting = value; PostOperationActions.Add(x => x.SynchronizePrimaryKeyAndFormulaMerge = value); }
        }

        /// <summary>
        /// A formula which could be either a boolean expression or a SQL query
        /// </summary>
        public string ColumnSynchronizeDeleteKeySubsetFormula {
            get { return ColumnSynchronizeDeleteKeySubsetFormulaText; }
            set { ColumnSynchronizeDeleteKeySubsetFormulaText = value; PostOperationActions.Add(x => x.ColumnSynchronizeDeleteKeySubsetFormula = value); }
        }

        /// <summary>
        /// The base type always throws, so any caller must use a derived options type that
        /// overrides this.
        /// </summary>
        internal virtual IQueryable CreateQueryable(BulkDataContext context) {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// The base type always throws. Only an override can produce the command for these types
        /// and this expression.
        /// </summary>
        internal virtual DbCommand BuildCommand(BulkDataContext context, Type[] types, LambdaExpression expression) {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// StopwatchForSqlExecutingTime will be passed Start() and Stop() during SQL Executing process
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime {
            get { return UseStopwatchForSqlExecutingTimeSetting; }
            set { 
                // This flag and the stopwatch below are separate settings, and each is queued on
                // its own. Setting only one of them leaves the other at whatever value it already
                // holds.
                UseStopwatchForSqlExecutingTimeSetting = value; 
                PostOperationActions.Add(x => x.UseStopwatchForSqlExecutingTime = value); 
            }
        }

        /// <summary>
        /// StopwatchForSqlExecutingTime will be passed Start() and Stop() during SQL Executing process
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime {
            get { return SqlTimer; }
            set {
                // The same Stopwatch instance is queued, not a copy, so time recorded by the
                // running operation can be read here afterwards.
                SqlTimer = value;
                PostOperationActions.Add(x => x.StopwatchForSqlExecutingTime = value); 
            }
        }

        /// <summary>
        /// Custom Log for the internal SQL Log
        /// </summary>
        public Action<string> Log {
            get { return LogAction; }
            set { 
                // A null assignment is also queued and replayed, which clears the log action on
                // the target as well.
                LogAction = value; 
                PostOperationActions.Add(x => x.Log = value); 
            }
        }

        /// <summary>
        /// Stream of the internal SQL Log
        /// </summary>
        public StringBuilder LogDump {
            get { return LogBuffer; }
            set { 
                // The queued action passes this same StringBuilder reference, so text appended
                // during the operation appears in the buffer the caller assigned.
                LogBuffer = value; 
                PostOperationActions.Add(x => x.LogDump = value); 
            }
        }

        /// <summary>
        /// Activate the internal SQL Log
        /// </summary>
        public bool UseLogDump {
            get { return UseLogDumpSetting; }
            set {
                // This enables the dump and LogDump supplies its buffer. The two are set and
                // queued independently.
                UseLogDumpSetting = value;
                PostOperationActions.Add(x => x.UseLogDump = value); 
            }
        }

        /// <summary>
        /// Add a custom Action when a command is executing
        /// </summary>
        public Action<object, StringBuilder> AddLogExecuting {
            get { return AddLogExecutingAction; }
            set { 
                // The delegate receives the executing object and a StringBuilder. Its exact
                // arguments are decided by the code that invokes it.
                AddLogExecutingAction = value; 
                PostOperationActions.Add(x => x.AddLogExecuting = value);
            }
        }

        /// <summary>
        /// Do not update entities when executing a merge
        /// </summary>
        public bool IgnoreOnMergeUpdate {
            get { return IgnoreOnMergeUpdateFlag; }
            set {
                // Queued like the other settings, so it applies only to operations that replay the
                // queue after this assignment.
                IgnoreOnMergeUpdateFlag = value;
                PostOperationActions.Add(x => x.IgnoreOnMergeUpdate = value); 
            }
        }

        /// <summary>
        /// Do not insert entities when executing a merge
        /// </summary>
        public bool IgnoreOnMergeInsert {
            get { return IgnoreOnMergeInsertSetting; }
            set {
                // Read the value through this property rather than through the field.
                IgnoreOnMergeInsertSetting = value;
                PostOperationActions.Add(x => x.IgnoreOnMergeInsert = value); 
            }
        }

        /// <summary>
        /// Stored and queued like the other flags. The getter returns only the value last assigned
        /// here.
        /// </summary>
        public bool TestExecuteAsync {
            get { return TestExecuteAsyncSetting; }
            set {                
                TestExecuteAsyncSetting = value;
                PostOperationActions.Add(x => x.TestExecuteAsync = value); 
            }
        }

        public bool UseOracleGlobalSequenceIndexTable {
            get { return UseOracleGlobalSequenceIndexTableFlag; }
            set { 
                // Queued so the running operation sees the same choice that was made on this
                // instance.
                UseOracleGlobalSequenceIndexTableFlag = value;
                PostOperationActions.Add(x => x.UseOracleGlobalSequenceIndexTable = value); 
            }
        }

        public string OracleInsertTableHintSql {
            get { return OracleInsertTableHintText; }
            set {
                // The hint text is kept as given, including null or empty, and the same string is
                // replayed on the target.
                OracleInsertTableHintText = value;
                PostOperationActions.Add(x => x.OracleInsertTableHintSql = value);
            }
        }

        public string OracleSelectInsertIfNotExistsTableHintSql {
            get { return OracleSelectInsertIfNotExistsTableHintText; }
            set {
                // This is separate from OracleInsertTableHintSql. Each hint has to be set on its
                // own.
                OracleSelectInsertIfNotExistsTableHintText = value;
                PostOperationActions.Add(x => x.OracleSelectInsertIfNotExistsTableHintSql = value);
            }
        }
    }
}
