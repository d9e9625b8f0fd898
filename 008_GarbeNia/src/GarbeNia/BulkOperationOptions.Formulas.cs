using System;
using System.Linq;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Z.EntityFramework.Extensions;

namespace GarbeNia {
    /// <summary>
    /// Represents a set of options when using the EF Bulk Operations.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable{
        #region Formula

        #region StagingTable

        /// <summary>
        /// The internal fields hold the raw text of each formula. Writing a field directly skips
        /// PendingCallbacks, so only assignments through the public properties are replayed on the
        /// target.
        /// </summary>
        internal string SqlFragment17;
        /// <summary>
        /// Gets or sets the formula applied to the staging table on update.
        /// </summary>
        public string UpdateStagingTableFilterFormula {
            get { return SqlFragment17; }
            set {
                SqlFragment17 = value;
                // The setter both stores the value and queues a callback that replays this
                // assignment on another options object, so the getter reflects the new value at
                // once while the target receives it only when the queued callbacks are run.
                // Setting the property twice queues two callbacks, and they run in the order
                // added, so the last assignment wins.
                PendingCallbacks.Add(x => x.UpdateStagingTableFilterFormula = value);
            }
        }

        internal string SqlFragment18;
        /// <summary>
        /// Gets or sets the formula applied to the staging table on delete.
        /// </summary>
        public string DeleteStagingTableFilterFormula {
            get { return SqlFragment18; }
            set {
                SqlFragment18 = value;
                PendingCallbacks.Add(x => x.DeleteStagingTableFilterFormula = value);
            }
        }

        internal string SqlFragment19;
        /// <summary>
        /// Gets or sets the formula applied to the destination table on synchronize.
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula {
            get { return SqlFragment19; }
            set {
                SqlFragment19 = value;
                PendingCallbacks.Add(x => x.SynchronizeDeleteDestinationTableFilterFormula = value);
            }
        }

        internal string SqlFragment20;
        /// <summary>
        /// Gets or sets the formula used instead of deleting a row on synchronize.
        /// </summary>
        public string SynchronizeSoftDeleteFormula {
            get { return SqlFragment20; }
            set {
                SqlFragment20 = value;
                PendingCallbacks.Add(x => x.SynchronizeSoftDeleteFormula = value);
            }
        }

        #endregion

        #region Merge

        internal string SqlFragment01;
        /// <summary>
        /// Gets or sets the NOT MATCHED (BY TARGET) " AND &lt;condition&gt;" formula for insert.
        /// </summary>
        public string InsertNotMatchedAndFormula {
            get { return SqlFragment01; }
            set {
                SqlFragment01 = value;
                // A null value is stored and queued like any other, so assigning null replays null
                // onto the target too.
                PendingCallbacks.Add(x => x.InsertNotMatchedAndFormula = value);
            }
        }

        internal string SqlFragment02;
        /// <summary>
        /// Gets or sets the NOT MATCHED (BY TARGET) " AND &lt;condition&gt;" formula for merge.
        /// </summary>
        public string MergeNotMatchedAndFormula {
            get { return SqlFragment02; }
            set {
                SqlFragment02 = value;
                PendingCallbacks.Add(x => x.MergeNotMatchedAndFormula = value);
            }
        }

        internal string SqlFragment03;
        /// <summary>
        /// Gets or sets the NOT MATCHED (BY TARGET) " AND &lt;condition&gt;" formula for synchronize.
        /// </summary>
        public string SynchronizeNotMatchedAndFormula {
            get { return SqlFragment03; }
            set {
                SqlFragment03 = value;
                PendingCallbacks.Add(x => x.SynchronizeNotMatchedAndFormula = value);
            }
        }

        internal string SqlFragment04;
        /// <summary>
        /// Gets or sets the MATCHED " AND &lt;condition&gt;" formula for merge.
        /// </summary>
        public string MergeMatchedAndFormula {
            get { return SqlFragment04; }
            set {
                SqlFragment04 = value;
                PendingCallbacks.Add(x => x.MergeMatchedAndFormula = value);
            }
        }

        internal string SqlFragment05;
        /// <summary>
        /// Gets or sets the MATCHED " AND &lt;condition&gt;" formula for synchronize.
        /// </summary>
        public string SynchronizeMatchedAndFormula {
            get { return SqlFragment05; }
            set {
                SqlFragment05 = value;
                PendingCallbacks.Add(x => x.SynchronizeMatchedAndFormula = value);
            }
        }

        internal string SqlFragment06;
        /// <summary>
        /// Gets or sets the MATCHED " AND &lt;condition&gt;" formula for update.
        /// </summary>
        public string UpdateMatchedAndFormula {
            get { return SqlFragment06; }
            set {
                SqlFragment06 = value;
                PendingCallbacks.Add(x => x.UpdateMatchedAndFormula = value);
            }
        }

        internal string SqlFragment07;
        /// <summary>
        /// Gets or sets the MATCHED " AND &lt;condition&gt;" formula for delete.
        /// </summary>
        public string DeleteMatchedAndFormula {
            get { return SqlFragment07; }
            set {
                SqlFragment07 = value;
                PendingCallbacks.Add(x => x.DeleteMatchedAndFormula = value);
            }
        }

        #endregion

        #region SqlBulkCopy

        internal string SqlFragment08;
        /// <summary>
        /// Gets or sets the PRIMARY KEY "AND &lt;condition&gt;" formula for update.
        /// </summary>
        public string UpdatePrimaryKeyAndFormula {
            get { return SqlFragment08; }
            set {
                SqlFragment08 = value;
                PendingCallbacks.Add(x => x.UpdatePrimaryKeyAndFormula = value);
            }
        }

        internal string SqlFragment09;
        /// <summary>
        /// Gets or sets the PRIMARY KEY "AND &lt;condition&gt;" formula for merge.
        /// </summary>
        public string MergePrimaryKeyAndFormula {
            get { return SqlFragment09; }
            set {
                SqlFragment09 = value;
                PendingCallbacks.Add(x => x.MergePrimaryKeyAndFormula = value);
            }
        }

        internal string SqlFragment10;
        /// <summary>
        /// Gets or sets the PRIMARY KEY "AND &lt;condition&gt;" formula for insert.
        /// </summary>
        public string InsertPrimaryKeyAndFormula {
            get { return SqlFragment10; }
            set {
                SqlFragment10 = value;
                PendingCallbacks.Add(x => x.InsertPrimaryKeyAndFormula = value);
            }
        }

        internal string SqlFragment11;
        /// <summary>
        /// Gets or sets the PRIMARY KEY "AND &lt;condition&gt;" formula for delete.
        /// </summary>
        public string DeletePrimaryKeyAndFormula {
            get { return SqlFragment11; }
            set {
                SqlFragment11 = value;
                PendingCallbacks.Add(x => x.DeletePrimaryKeyAndFormula = value);
            }
        }

        internal string SqlFragment12;
        /// <summary>
        /// Gets or sets the PRIMARY KEY "AND &lt;condition&gt;" formula for the delete part of synchronize.
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaDelete {
            get { return SqlFragment12; }
            set {
                SqlFragment12 = value;
                // The delete and merge parts of synchronize each read their own key formula, so
                // setting one of SynchronizePrimaryKeyAndFormulaDelete or
                // SynchronizePrimaryKeyAndFormulaMerge leaves the other unchanged.
                PendingCallbacks.Add(x => x.SynchronizePrimaryKeyAndFormulaDelete = value);
            }
        }

        internal string SqlFragment13;
        /// <summary>
        /// Gets or sets the PRIMARY KEY "AND &lt;condition&gt;" formula for the merge part of synchronize.
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaMerge {
            get { return SqlFragment13; }
            set {
                SqlFragment13 = value;
                PendingCallbacks.Add(x => x.SynchronizePrimaryKeyAndFormulaMerge = value);
            }
        }

        internal string SqlFragment14;
        /// <summary>
        /// Gets or sets the formula for the delete key subset on synchronize.
        /// </summary>
        public string ColumnSynchronizeDeleteKeySubsetFormula {
            get { return SqlFragment14; }
            set {
                SqlFragment14 = value;
                PendingCallbacks.Add(x => x.ColumnSynchronizeDeleteKeySubsetFormula = value);
            }
        }

        #endregion

        #endregion

        #region Function

        internal virtual IQueryable CreateQueryable(MappingDataContext q) {
            // The base options type builds no queryable; any caller that reaches this without an
            // override gets an exception at run time.
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// As with CreateQueryable, the base type builds no command and throws unless a derived
        /// type overrides this.
        /// </summary>
        internal virtual DbCommand CreateCommand(MappingDataContext q, Type[] listType, LambdaExpression bulkOperation) {
            throw new Exception("Not implemented");
        }
        #endregion

        #region Log

        internal bool IsFirstBatch;
        /// <summary>
        /// Gets or sets a value so the bulk methods will use a stopwatch to compute the time used to execute the generated query.
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime {
            get { return IsFirstBatch; }
            set {
                // This property is backed by IsFirstBatch, so reading or writing
                // UseStopwatchForSqlExecutingTime also reads or writes that field.
                IsFirstBatch = value;
                PendingCallbacks.Add(x => x.UseStopwatchForSqlExecutingTime = value);
            }
        }

        internal Stopwatch SqlTimer;
        /// <summary>
        /// Gets or sets a value the stopwatch used to compute the time used to execute the generated query.
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime {
            get { return SqlTimer; }
            set {
                // The same Stopwatch instance is handed to the target by the queued callback, so
                // timing recorded by the running operation can be read through this property
                // afterwards.
                SqlTimer = value;
                PendingCallbacks.Add(x => x.StopwatchForSqlExecutingTime = value);
            }
        }

        /// <summary>
        /// Gets or sets the logger function use internally to log informations about bulk operations.
        /// </summary>
        internal Action<string> LogWriter;
        /// <summary>
        /// Setting Log to null still queues a callback, so the target's logger is cleared as well
        /// when the callbacks are replayed.
        /// </summary>
        public Action<string> Log {
            get { return LogWriter; }
            set {
                LogWriter = value;
                PendingCallbacks.Add(x => x.Log = value);
            }
        }
        #endregion
    }
}
