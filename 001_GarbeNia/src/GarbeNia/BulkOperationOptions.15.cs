using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace GarbeNia
{
    /// <summary>
    /// Options for different bulk operations.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Get/Set extra conditions for the <see cref="BulkOperation.SynchronizeSoftDelete"/> method.
        /// </summary>
        /// <value>The synchronize soft delete formula.</value>
        public string SynchronizeSoftDeleteFormula
        {
            // Every property in this class follows the same pattern. The getter reads the matching
            // member of a BulkOperation through OnExecuteAction, and the setter passes an
            // assignment lambda to OnExecuteAction. This class declares no backing field for any
            // of these values, so what a getter returns depends entirely on what OnExecuteAction
            // reads from the BulkOperation.
            get => OnExecuteAction((BulkOperation i) => i.SynchronizeSoftDeleteFormula);
            // The setter captures value in a closure, and OnExecuteAction applies it. A new
            // property should keep this shape so it is stored in the same place as the others.
            set => OnExecuteAction((BulkOperation i) => i.SynchronizeSoftDeleteFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the <see cref="BulkOperation.InsertNotMatched"/> method.
        /// </summary>
        /// <value>The insert not matched and formula.</value>
        public string InsertNotMatchedAndFormula
        {
            // This is read by the engine for InsertNotMatched; the other "AndFormula" properties
            // each feed a different clause. Setting one does not affect the others.
            get => OnExecuteAction((BulkOperation i) => i.InsertNotMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.InsertNotMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for <see cref="BulkOperation.MergeNotMatched"/>, <see cref="BulkOperation.MergeNotMatchedBySource"/> method.
        /// </summary>
        /// <value>The merge not matched and formula.</value>
        public string MergeNotMatchedAndFormula
        {
            // A single string serves both MergeNotMatched and MergeNotMatchedBySource, so one
            // value applies to both clauses.
            get => OnExecuteAction((BulkOperation i) => i.MergeNotMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.MergeNotMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the <see cref="BulkOperation.SynchronizeNotMatched"/> method.
        /// </summary>
        /// <value>The synchronize not matched and formula.</value>
        public string SynchronizeNotMatchedAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.SynchronizeNotMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.SynchronizeNotMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the <see cref="BulkOperation.MergeMatched"/> method.
        /// </summary>
        /// <value>The merge matched and formula.</value>
        public string MergeMatchedAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.MergeMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.MergeMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the synchronize matched clause.
        /// </summary>
        /// <value>The synchronize matched and formula.</value>
        public string SynchronizeMatchedAndFormula
        {
            // This is the Synchronize counterpart of MergeMatchedAndFormula. The two are kept
            // separately on the BulkOperation, so changing the merge condition leaves synchronize
            // unchanged.
            get => OnExecuteAction((BulkOperation i) => i.SynchronizeMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.SynchronizeMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the <see cref="BulkOperation.UpdateMatched"/> method.
        /// </summary>
        /// <value>The update matched and formula.</value>
        public string UpdateMatchedAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.UpdateMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.UpdateMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the <see cref="BulkOperation.DeleteMatched"/> method.
        /// </summary>
        /// <value>The delete matched and formula.</value>
        public string DeleteMatchedAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.DeleteMatchedAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.DeleteMatchedAndFormula = value);
        }

        /// <summary>
        /// Get/Set the formula to remap primary key during <see cref="BulkOperation.Update"/> method.
        /// </summary>
        /// <value>The update primary key and formula.</value>
        public string UpdatePrimaryKeyAndFormula
        {
            // The four "PrimaryKeyAndFormula" properties for Update, Merge, Insert and Delete are
            // independent strings. Remapping a key for one operation needs the matching property
            // set.
            get => OnExecuteAction((BulkOperation i) => i.UpdatePrimaryKeyAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.UpdatePrimaryKeyAndFormula = value);
        }

        /// <summary>
        /// Get/Set the formula to remap primary key during <see cref="BulkOperation.Merge"/> method.
        /// </summary>
        /// <value>The merge primary key and formula.</value>
        public string MergePrimaryKeyAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.MergePrimaryKeyAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.MergePrimaryKeyAndFormula = value);
        }

        /// <summary>
        /// Get/Set the formula to remap primary key during <see cref="BulkOperation.Insert"/> method.
        /// <para>Can be used if you need to apply a SQL function to the inserted key.</para>
        /// <example>
        /// The following code will insert, into the database, the next available index.
        /// <code>
        /// bulk.BulkOperation.InsertPrimaryKeyAndFormula = "(SELECT MAX(T1.ID) + 1 FROM TableOne T1)";
        /// </code>
        /// </example>
        /// </summary>
        /// <value>The insert primary key and formula.</value>
        public string InsertPrimaryKeyAndFormula
        {
            // As in the example above, the value is SQL text such as a subquery, not a literal
            // key.
            get => OnExecuteAction((BulkOperation i) => i.InsertPrimaryKeyAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.InsertPrimaryKeyAndFormula = value);
        }

        /// <summary>
        /// Get/Set the formula to remap primary key during <see cref="BulkOperation.Delete"/> method.
        /// </summary>
        /// <value>The delete primary key and formula.</value>
        public string DeletePrimaryKeyAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.DeletePrimaryKeyAndFormula);
            set => OnExecuteAction((BulkOperation i) => i.DeletePrimaryKeyAndFormula = value);
        }


        /// <summary>
        /// Get/Set the formula to remap primary key during <see cref="BulkOperation.SynchronizeSoftDelete"/> method.
        /// <para>Mostly used within the framework.</para>
        /// </summary>
        /// <value>The synchronize primary key and formula delete.</value>
        public string SynchronizePrimaryKeyAndFormulaDelete
        {
            // Synchronize uses a separate remapping formula for its delete step and its merge
            // step, so both may need setting for consistent keys.
            get => OnExecuteAction((BulkOperation i) => i.SynchronizePrimaryKeyAndFormulaDelete);
            set => OnExecuteAction((BulkOperation i) => i.SynchronizePrimaryKeyAndFormulaDelete = value);
        }

        /// <summary>
        /// Get/Set the formula to remap primary key during <see cref="BulkOperation.SynchronizeSoftDelete"/> method.
        /// <para>Mostly used within the framework.</para>
        /// </summary>
        /// <value>The synchronize primary key and formula merge.</value>
        public string SynchronizePrimaryKeyAndFormulaMerge
        {
            get => OnExecuteAction((BulkOperation i) => i.SynchronizePrimaryKeyAndFormulaMerge);
            set => OnExecuteAction((BulkOperation i) => i.SynchronizePrimaryKeyAndFormulaMerge = value);
        }

        /// <summary>
        /// Get/Set the formula to targeted just a subset of keys during <see cref="BulkOperation.SynchronizeSoftDelete"/> method.
        /// <para>Mostly used within the framework.</para>
        /// </summary>
        /// <value>The column synchronize delete key subset formula.</value>
        public string ColumnSynchronizeDeleteKeySubsetFormula
        {
            // This narrows the keys affected by the synchronize delete step. It is distinct from
            // the two synchronize remapping formulas above.
            get => OnExecuteAction((BulkOperation i) => i.ColumnSynchronizeDeleteKeySubsetFormula);
            set => OnExecuteAction((BulkOperation i) => i.ColumnSynchronizeDeleteKeySubsetFormula = value);
        }

        /// <summary>
        /// Get/Set extra conditions for the Query command when a EntityKeyMember is used.
        /// </summary>
        /// <value>The query filter primary key and formula.</value>
        public string QueryFilterPrimaryKeyAndFormula
        {
            get => OnExecuteAction((BulkOperation i) => i.QueryFilterPrimaryKeyAndFormula);
            // The block-bodied lambda performs the same single assignment as the expression-bodied
            // setters elsewhere.
            set => OnExecuteAction((BulkOperation i) =>
            {
                i.QueryFilterPrimaryKeyAndFormula = value;
            });
        }

        /// <summary>
        /// Get/Set if Stopwatch should be used for the SqlExecutingTime property instead of using EntityFramework /StopwatchValue object.
        /// <para>Default value: False</para>
        /// </summary>
        /// <value><c>true</c> if use stopwatch for sql executing time; otherwise, <c>false</c>.</value>
        public bool UseStopwatchForSqlExecutingTime
        {
            // This flag pairs with StopwatchForSqlExecutingTime below. The flag chooses whether a
            // Stopwatch is used, and the next property holds that Stopwatch.
            get => OnExecuteAction((BulkOperation i) => i.UseStopwatchForSqlExecutingTime);
            set => OnExecuteAction((BulkOperation i) => i.UseStopwatchForSqlExecutingTime = value);
        }

        /// <summary>
        /// Get/Set the stopwatch that will be used.
        /// </summary>
        /// <value>The stopwatch for SQL executing time.</value>
        public Stopwatch StopwatchForSqlExecutingTime
        {
            // The same Stopwatch instance is stored on the BulkOperation, so timings are recorded
            // into whatever object the caller assigns here.
            get => OnExecuteAction((BulkOperation i) => i.StopwatchForSqlExecutingTime);
            set => OnExecuteAction((BulkOperation i) => i.StopwatchForSqlExecutingTime = value);
        }

        /// <summary>
        /// Action to Log information about BulkData.
        /// </summary>
        /// <value>The log.</value>
        public Action<string> Log
        {
            get => OnExecuteAction((BulkOperation i) => i.Log);
            set => OnExecuteAction((BulkOperation i) => i.Log = value);
        }

        /// <summary>
        /// Action to Log information about BulkData.
        /// </summary>
        /// <value>The log dump.</value>
        public StringBuilder LogDump
        {
            // LogDump is a StringBuilder held on the BulkOperation. Per its own documentation,
            // UseLogDump governs whether it is used to log information.
            get => OnExecuteAction((BulkOperation i) => i.LogDump);
            set => OnExecuteAction((BulkOperation i) => i.LogDump = value);
        }

        /// <summary>
        /// Get/Set if the <see cref="BulkOperationOptions.LogDump"/> is used to log information.
        /// </summary>
        /// <value><c>true</c> if use log dump; otherwise, <c>false</c>.</value>
        public bool UseLogDump
        {
            // This flag pairs with LogDump. Setting it alone still needs LogDump to hold a
            // StringBuilder for anything to be written.
            get => OnExecuteAction((BulkOperation i) => i.UseLogDump);
            set => OnExecuteAction((BulkOperation i) => i.UseLogDump = value);
        }

        /// <summary>
        /// Action to Log data around the SQL executing task.
        /// </summary>
        /// <value>The add log executing.</value>
        public Action<object, StringBuilder> AddLogExecuting
        {
            // The callback receives an object and a StringBuilder around SQL execution.
            // AddLogExecuted below is the after-execution counterpart.
            get => OnExecuteAction((BulkOperation i) => i.AddLogExecuting);
            set => OnExecuteAction((BulkOperation i) => i.AddLogExecuting = value);
        }

        /// <summary>
        /// Action to Log data just after the SQL executing task.
        /// </summary>
        /// <value>The add log executed.</value>
        public Action<object, StringBuilder> AddLogExecuted
        {
            get => OnExecuteAction((BulkOperation i) => i.AddLogExecuted);
            set => OnExecuteAction((BulkOperation i) => i.AddLogExecuted = value);
        }

        /// <summary>
        /// Get/Set if the Update part of the Merge clause should be ignored when the same row exists in database.
        /// </summary>
        /// <value><c>true</c> if ignore on merge update; otherwise, <c>false</c>.</value>
        public bool IgnoreOnMergeUpdate
        {
            // This is independent of IgnoreOnMergeInsert. Each flag suppresses only its own part
            // of the merge.
            get => OnExecuteAction((BulkOperation i) => i.IgnoreOnMergeUpdate);
            set => OnExecuteAction((BulkOperation i) => i.IgnoreOnMergeUpdate = value);
        }

        /// <summary>
        /// Get/Set if the Insert part of the Merge clause should be ignored.
        /// </summary>
        /// <value><c>true</c> if ignore on merge insert; otherwise, <c>false</c>.</value>
        public bool IgnoreOnMergeInsert
        {
            get => OnExecuteAction((BulkOperation i) => i.IgnoreOnMergeInsert);
            set => OnExecuteAction((BulkOperation i) => i.IgnoreOnMergeInsert = value);
        }

        /// <summary>
        /// Gets or sets the dictionary equality comparer.
        /// </summary>
        /// <value>The dictionary equality comparer.</value>
        public IEqualityComparer<object> DictionaryEqualityComparer
        {
            // Per its type, the comparer decides key equality for object keys in dictionaries the
            // BulkOperation builds. Replacing it changes which keys count as duplicates.
            get => OnExecuteAction((BulkOperation i) => i.DictionaryEqualityComparer);
            set => OnExecuteAction((BulkOperation i) =>
            {
                // The assignment stores the comparer as given, without wrapping or copying it
                // here.
                i.DictionaryEqualityComparer = value;
            });
        }

        /// <summary>
        /// Get/Set if this is an async execution.
        /// </summary>
        /// <value><c>true</c> if test execute async; otherwise, <c>false</c>.</value>
        public bool TestExecuteAsync
        {
            // This is only a flag stored on the BulkOperation. This class does not switch to async
            // execution itself.
            get => OnExecuteAction((BulkOperation i) => i.TestExecuteAsync);
            set => OnExecuteAction((BulkOperation i) => i.TestExecuteAsync = value);
        }

        /// <summary>
        /// Get/Set to disable table locking for MySQL to fix a problem with transaction.
        /// </summary>
        /// <value><c>true</c> if my SQL disable locking; otherwise, <c>false</c>.</value>
        public bool MySqlDisableLocking
        {
            // This is MySQL-specific. It is stored the same way as the other options whatever
            // provider is in use.
            get => OnExecuteAction((BulkOperation i) => i.MySqlDisableLocking);
            set => OnExecuteAction((BulkOperation i) => i.MySqlDisableLocking = value);
        }

        /// <summary>
        /// Get/Set if the table GlobalSequenceIndex for Oracle should be used.
        /// <para>Default value: False</para>
        /// <para>
        /// When using Oracle, we need an index (<see cref="IntegerMember.IsIndexMember"/>) to preserve order when doing bulk operation.
        /// When this value is set to True, a unique number will be generate and put inside the index column.
        /// </para>
        /// </summary>
        /// <value><c>true</c> if use oracle global sequence index table; otherwise, <c>false</c>.</value>
        public bool UseOracleGlobalSequenceIndexTable
        {
            // Per the summary, Oracle needs an index column to preserve row order in bulk
            // operations. When this is true, that column gets a generated unique number.
            get => OnExecuteAction((BulkOperation i) => i.UseOracleGlobalSequenceIndexTable);
            set => OnExecuteAction((BulkOperation i) => i.UseOracleGlobalSequenceIndexTable = value);
        }


        /// <summary>
        /// Get/Set the SQL of the table hint to apply to the insert statement of the INSERT command.
        /// </summary>
        /// <value>The oracle insert table hint SQL.</value>
        public string OracleInsertTableHintSql
        {
            // This hint text applies to the INSERT command.
            // OracleSelectInsertIfNotExistsTableHintSql below covers the SELECT of the
            // insert-if-not-exists form, and each must be set for its own statement.
            get => OnExecuteAction((BulkOperation i) => i.OracleInsertTableHintSql);
            set => OnExecuteAction((BulkOperation i) => i.OracleInsertTableHintSql = value);
        }

        /// <summary>
        /// Get/Set the SQL of the table hint to apply to the insert statement of the SELECT command for the INSERT... IF NOT EXISTS command.
        /// </summary>
        /// <value>The oracle select insert if not exists table hint SQL.</value>
        public string OracleSelectInsertIfNotExistsTableHintSql
        {
            get => OnExecuteAction((BulkOperation i) => i.OracleSelectInsertIfNotExistsTableHintSql);
            set => OnExecuteAction((BulkOperation i) => i.OracleSelectInsertIfNotExistsTableHintSql = value);
        }
    }
}
