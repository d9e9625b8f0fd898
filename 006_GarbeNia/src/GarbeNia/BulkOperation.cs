using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{
    /// <summary>
    /// Represents bulk operation for DataTable, SqlBulkCopy or any derived implementation (MySqlBulkCopy, ...)
    /// </summary>
    public class BulkOperation : IDisposable
    {
        #region Properties
        /// <summary>
        /// The async wrappers store their token here before scheduling work, and Execute checks it
        /// once, just before actions are built. It is a single field per instance, so overlapping
        /// async calls on the same instance all see whichever token was stored last.
        /// </summary>
        internal CancellationToken CancelToken
        {
            get { return _cancellationToken; }
            set { _cancellationToken = value; }
        }

        /// <summary>
        /// Gets or sets the audit entries containing the data the audit the transaction.
        /// </summary>
        /// <value>The audit entries.</value>
        public List<AuditEntry> AuditEntries
        {
            // Returns the list that Execute fills by copying the concurrent audit bag after a run
            // with UseAudit on. Before any audited run it holds whatever was last assigned, which
            // may be null because the field has no initializer.
            get { return AuditEntryList; }
            set { AuditEntryList = value; }
        }

        /// <summary>
        /// Gets or sets the audit mode used to audit the transaction.
        /// </summary>
        /// <value>The audit mode.</value>
        public AuditModeType AuditMode
        {
            // Read by the audit column resolvers. Changed mode builds inserted and deleted
            // snapshots for every schema column except those named by a PrimaryKeyColumns
            // descriptor. Any other mode takes only the IdentityColumns descriptors for deleted
            // snapshots and the identity plus source descriptors for inserted ones.
            get { return _auditMode; }
            set { _auditMode = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether audit the transaction while executing. Default is false.
        /// </summary>
        /// <value><c>true</c> if audit the transaction.</value>
        public bool UseAudit
        {
            // When true, the audit resolvers add inserted snapshot columns and Execute copies the
            // collected entries into AuditEntries after the executor runs. On Firebird it also
            // forces one row per batch, and without extended features it makes a set
            // SqlBulkCopyOptions invalid on SQL Server.
            get { return _useAudit; }
            set { _useAudit = value; }
        }

        /// <summary>
        /// Gets or sets AutoMap how the source will be mapped to the destination at runtime time.
        /// </summary>
        /// <value>The auto map.</value>
        public AutoMapType AutoMap
        {
            // Consulted only when neither explicit mappings nor expressions produced any reader
            // descriptor. ByName, ByOrdinal and ByIndexerName each discover source columns
            // differently, and ExecuteSimplified honours ByName alone.
            get { return _autoMap; }
            set { _autoMap = value; }
        }

        /// <summary>
        /// Gets or sets when using AutoMap, define the primary key to set dynamically at runtime.
        /// </summary>
        /// <value>The additional key to use.</value>
        public string AutoMapKeyName
        {
            // Used only by AutoMap.ByName. A source member, or the destination column it resolves
            // to, whose name equals this value by ordinal string equality becomes a key and joins
            // AuditColumns, the list that later serves as the key set.
            get { return _autoMapKeyName; }
            set { _autoMapKeyName = value; }
        }

        /// <summary>
        /// Gets or sets the delay interval between bulk operations.
        /// </summary>
        /// <value>The batch delay interval.</value>
        public int BatchDelayInterval
        {
            // Checked before every uncompiled run; a negative value makes Execute throw before
            // anything else is resolved.
            get { return _batchDelayInterval; }
            set { _batchDelayInterval = value; }
        }

        /// <summary>
        /// Gets or sets the batch size of each bulk operation.
        /// </summary>
        /// <value>The size of the batch.</value>
        public int BatchSize
        {
            // Accepted from 0 to 1,000,000. Zero means the provider default chosen near the end of
            // Execute, for example 10000 on SQL Server, 200 on MySql or 25 on SQLite. Firebird
            // ignores this value entirely, and ExecuteSimplified uses 10000 for every provider.
            get { return _batchSize; }
            set { _batchSize = value; }
        }

        /// <summary>
        /// Gets or sets the timeout in seconds for each bulk operation.
        /// </summary>
        /// <value>The batch timeout.</value>
        public int BatchTimeout
        {
            // Value in seconds. Zero lets Execute use 120, or the connection's own timeout when
            // that is larger: a 30-second connection gives 120 and a 600-second one gives 600.
            // ExecuteSimplified instead falls back to the connection's timeout, or 15 when no
            // connection object is set.
            get { return _batchTimeout; }
            set { _batchTimeout = value; }
        }

        /// <summary>
        /// Gets or sets whether the concerned datatable is case sensitive matching or case insensitive between the source and/or destination table.
        /// </summary>
        /// <value>The type of the case sensitive.</value>
        public CaseSensitiveType CaseSensitive
        {
            // Copied into two context flags at the start of each uncompiled run. None or
            // DestinationInsensitive sets IsTransactional, and None or SourceInsensitive sets
            // IsTempTable. Each column mapping inherits these flags unless it carries its own case
            // setting.
            get { return _caseSensitive; }
            set { _caseSensitive = value; }
        }

        #region Column Mappings

        /// <summary>
        /// Sets the column input expression to determine the type of properties to work with.
        /// Input List&lt;Person&gt; then c => c sets every Person class properties as input. It's the same as the BulkInsert.
        /// Input List&lt;Person&gt; then c => new { c } sets every Person class properties as input. It's the same as the BulkInsert.
        /// Input List&lt;Person&gt; then c => new { c.ID } sets the Person class ID property as input.
        /// Input List&lt;Person&gt; then c => new { c.ID, c.Name } sets the Person class ID, Name properties as input.
        /// </summary>
        /// <value>The column input expression.</value>
        public LambdaExpression LambdaInputExpression
        {
            // Resolved after explicit ColumnMappings. Each member it names becomes an Input
            // descriptor that is added to both the reader and the merge column lists.
            get { return _inputExpression; }
            set { _inputExpression = value; }
        }

        /// <summary>
        /// Sets the column input expression to determine the type of properties to work with.
        /// Input List&lt;Person&gt; then c => c sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c } sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c.ID } sets the Person class ID property as output. 
        /// Input List&lt;Person&gt; then c => new { c.ID, c.Name } sets the Person class ID, Name properties as output.
        /// </summary>
        /// <value>The input output expression.</value>
        public LambdaExpression LambdaInputOutputExpression
        {
            // The same lambda is walked twice, once for each direction. Every member therefore
            // yields one Input descriptor in the reader and merge lists and one Output descriptor
            // in the reader and source lists.
            get { return _inputOutputExpression; }
            set { _inputOutputExpression = value; }
        }

        /// <summary>
        /// Sets the column output expression to determine the type of properties to work with.
        /// Input List&lt;Person&gt; then c => c sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c } sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c.ID } sets the Person class ID property as output. 
        /// Input List&lt;Person&gt; then c => new { c.ID, c.Name } sets the Person class ID, Name properties as output.
        /// </summary>
        /// <value>The column output expression.</value>
        public LambdaExpression LambdaOutputExpression
        {
            // Each member becomes an Output descriptor added to the reader and source lists, never
            // to the merge list, so these members are read back rather than written.
            get { return _outputExpression; }
            set { _outputExpression = value; }
        }

        /// <summary>
        /// The lambda column primary expression.
        /// </summary>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            // A member is flagged as a key when a merge descriptor already uses the same column
            // with the same accessor text; otherwise a new key descriptor is added. Setting any
            // key this way skips the fallback lookup through the table's primary key or identity
            // column.
            get { return _primaryKeyExpression; }
            set { _primaryKeyExpression = value; }
        }

        /// <summary>
        /// The lambda synchronize delete key subset expression.
        /// </summary>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            // Members are collected into the context's ExcludedColumns. Unlike with the key
            // expression, a member that is not mapped yet gets a descriptor that lives only in
            // that list.
            get { return _synchronizeDeleteKeySubsetExpression; }
            set { _synchronizeDeleteKeySubsetExpression = value; }
        }

        /// <summary>
        /// Gets or sets the lambda ignore on merge insert expression.
        /// </summary>
        /// <value>The lambda ignore on merge insert expression.</value>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            // Only members already present in the reader list are affected: the first descriptor
            // with the same accessor text gets IsComputed set. A member that is not mapped is
            // skipped without error.
            get { return _ignoreOnMergeInsertExpression; }
            set { _ignoreOnMergeInsertExpression = value; }
        }

        /// <summary>
        /// Gets or sets the lambda ignore on merge update expression.
        /// </summary>
        /// <value>The lambda ignore on merge update expression.</value>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            // Same lookup as the insert variant, but the first matching reader descriptor gets
            // IsSpecial set.
            get { return _ignoreOnMergeUpdateExpression; }
            set { _ignoreOnMergeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the lambda merge matched and condition expression.
        /// </summary>
        /// <value>The lambda merge matched and condition expression.</value>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            // Matching reader descriptors are added to the context's TargetColumns; members that
            // no earlier step mapped are ignored.
            get { return _mergeMatchedAndConditionExpression; }
            set { _mergeMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the lambda merge matched and one not condition expression.
        /// </summary>
        /// <value>The lambda merge matched and one not condition expression.</value>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            // Matching reader descriptors are added to the context's IgnoredColumns; members that
            // no earlier step mapped are ignored.
            get { return _mergeMatchedAndOneNotConditionExpression; }
            set { _mergeMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Sets the column input expression to determine the type of properties to work with.
        /// Input List&lt;Person&gt; then c => c sets every Person class properties as input. It's the same as the BulkInsert.
        /// Input List&lt;Person&gt; then c => new { c } sets every Person class properties as input. It's the same as the BulkInsert.
        /// Input List&lt;Person&gt; then c => new { c.ID } sets the Person class ID property as input.
        /// Input List&lt;Person&gt; then c => new { c.ID, c.Name } sets the Person class ID, Name properties as input.
        /// </summary>
        /// <value>The column input expression.</value>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // The cast succeeds only when the stored lambda really is an Expression<Func<object,
            // object>>. A lambda with a typed parameter assigned through LambdaInputExpression
            // makes this getter throw InvalidCastException, although the setter always works.
            get { return (Expression<Func<object, object>>)LambdaInputExpression; }
            set { LambdaInputExpression = value; }
        }

        /// <summary>
        /// Sets the column input expression to determine the type of properties to work with.
        /// Input List&lt;Person&gt; then c => c sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c } sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c.ID } sets the Person class ID property as output. 
        /// Input List&lt;Person&gt; then c => new { c.ID, c.Name } sets the Person class ID, Name properties as output.
        /// </summary>
        /// <value>The input output expression.</value>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // Same cast rule as ColumnInputExpression: a differently typed lambda stored through
            // the Lambda property makes this getter throw InvalidCastException.
            get { return (Expression<Func<object, object>>)LambdaInputOutputExpression; }
            set { LambdaInputOutputExpression = value; }
        }

        /// <summary>
        /// Sets the column output expression to determine the type of properties to work with.
        /// Input List&lt;Person&gt; then c => c sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c } sets every Person class properties as output. It's the same as the BulkInsert and BulkUpdate OutputIdentity/OutputPrimaryKey.
        /// Input List&lt;Person&gt; then c => new { c.ID } sets the Person class ID property as output. 
        /// Input List&lt;Person&gt; then c => new { c.ID, c.Name } sets the Person class ID, Name properties as output.
        /// </summary>
        /// <value>The column output expression.</value>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Same cast rule; a typed lambda set through LambdaOutputExpression cannot be read
            // back through this property.
            get { return (Expression<Func<object, object>>)LambdaOutputExpression; }
            set { LambdaOutputExpression = value; }
        }

        /// <summary>
        /// The column query input expression.
        /// </summary>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            // Same cast rule as the other untyped expression properties.
            get { return (Expression<Func<object, object>>)LambdaPrimaryKeyExpression; }
            set { LambdaPrimaryKeyExpression = value; }
        }

        /// <summary>
        /// The column synchronize delete key subset expression.
        /// </summary>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<object, object>>)LambdaSynchronizeDeleteKeySubsetExpression; }
            set { LambdaSynchronizeDeleteKeySubsetExpression = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on merge insert lambda expression.
        /// </summary>
        /// <value>The ignore on merge insert lambda expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeInsertExpression; }
            set { LambdaIgnoreOnMergeInsertExpression = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on merge update lambda expression.
        /// </summary>
        /// <value>The ignore on merge update lambda expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeUpdateExpression; }
            set { LambdaIgnoreOnMergeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the merge matched and condition lambda expression.
        /// </summary>
        /// <value>The merge matched and condition lambda expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaMergeMatchedAndConditionExpression; }
            set { LambdaMergeMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the merge matched and one not condition lambda expression.
        /// </summary>
        /// <value>The merge matched and one not condition lambda expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaMergeMatchedAndOneNotConditionExpression; }
            set { LambdaMergeMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets custom column mapping for source and destination.
        /// </summary>
        /// <value>The column mappings.</value>
        public List<ColumnMapping> ColumnMappings
        {
            // Starts as an empty list. Its entries are copied into the context first, ahead of the
            // untyped, basic and advanced mapping collections, so they also come first in the
            // reader list.
            get { return _columnMappings; }
            set { _columnMappings = value; }
        }
        #endregion

        /// <summary>
        /// Gets or sets the ability to add the RowIndex as command parameter name when executing the query.
        /// </summary>
        /// <value><c>true</c> if this instance is command parameter add row index; otherwise, <c>false</c>.</value>
        public bool CommandParameterAddRowIndex
        {
            get { return _commandParameterAddRowIndex; }
            set { _commandParameterAddRowIndex = value; }
        }

        /// <summary>
        /// Gets or sets the command parameter prefix when a list of parameter(s) needs to be created like in Oracle ODBC, OLEDB or PostgreSQL.
        /// </summary>
        /// <value>The command parameter prefix.</value>
        public string CommandParameterPrefix
        {
            get { return _commandParameterPrefix; }
            set { _commandParameterPrefix = value; }
        }

        /// <summary>
        /// Gets or sets the command parameter suffix when a list of parameter(s) needs to be created like in Oracle OLE DB or PostgreSQL.
        /// </summary>
        /// <value>The command parameter suffix.</value>
        public string CommandParameterSuffix
        {
            get { return _commandParameterSuffix; }
            set { _commandParameterSuffix = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether compile the query again before the upcoming operation. Default is false.
        /// </summary>
        /// <value><c>true</c> if compile the query again before the upcoming operation.</value>
        public bool UseCompile
        {
            // When true, the first run that passes every check marks the operation compiled, and
            // later Execute calls jump straight to the callbacks and action building with the
            // stored context. It also forces key resolution for actions such as a plain insert
            // that need no key.
            get { return _useCompile; }
            set { _useCompile = value; }
        }

        /// <summary>
        /// Gets or sets the connection to use to perform the operation.s
        /// </summary>
        /// <value>The connection.</value>
        public virtual DbConnection Connection
        {
            // When set, it must already be open, and no connection string, connection name or
            // factory may be set alongside it. With UseParallel on, a connection object alone is
            // rejected, because one of the other three sources must also be present.
            get { return _connection; }
            set { _connection = value; }
        }

        /// <summary>
        /// Gets or sets the name or connection string key to read from the _connectionStrings section of the .config file.
        /// </summary>
        /// <value>The name of the connection.</value>
        public string ConnectionName
        {
            // Looked up in ConfigurationManager.ConnectionStrings, and a missing entry throws.
            // Otherwise its connection string overwrites the one in the context, and a non-empty
            // provider name in the entry sets Provider even when Provider was already set.
            get { return _connectionName; }
            set { _connectionName = value; }
        }

        /// <summary>
        /// Gets or sets the connection string to build a connection to perfrom the operation.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            // Copied into the context's TableName at the start of each run. If Provider is still
            // Unknown, a SQL Server connection is opened with this string to decide the provider.
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        /// <summary>
        /// Gets or sets the connection factory, which return a new DbConnection.
        /// </summary>
        /// <value>The connection factory.</value>
        public Func<DbConnection> ConnectionFactory
        {
            // During provider detection the factory is invoked once, only to read the runtime type
            // of the connection it returns.
            get { return _connectionFactory; }
            set { _connectionFactory = value; }
        }

        /// <summary>
        /// Gets or sets the custom provider.
        /// </summary>
        /// <value>The custom provider.</value>
        public CustomProvider CustomProvider
        {
            // Falls back to the manager-wide BulkOperationManager.CustomProvider when no instance
            // value is set. Provider detection consults it for any connection object that is not a
            // SqlConnection, before checking type names.
            get { return _customProvider ?? BulkOperationManager.CustomProvider; }
            set { _customProvider = value; }
        }

        /// <summary>
        /// Gets or sets the data source to perform the operation.
        /// </summary>
        /// <value>The data source.</value>
        public object DataSource
        {
            // Must be non-null for Execute. The DataTable overloads replace it with the list of
            // rows they select, and that list stays here after the call.
            get { return _dataSource; }
            set { _dataSource = value; }
        }

        /// <summary>
        /// Indicates wether to peform debug mode. Enable this mode will give extra information while perfoming bulk operations.
        /// </summary>
        /// <value><c>true</c> if debug mode; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// Throw an exception containing information about the data source before executing.
        /// </remarks>
        public bool Debug1
        {
            // When true, Execute builds a description of the data source and throws it as an
            // exception just before actions would be built, so nothing is executed.
            get { return _debug; }
            set { _debug = value; }
        }

        /// <summary>
        /// Gets or sets the destination table name to perform the operation. Destination table name can also be the name of the provider usefull when using an Oracle parameter array feature for example.
        /// </summary>
        /// <value>The destination name of the table.</value>
        public string DestinationTableName
        {
            // When empty, a name is taken from the data source: the DataTable name, the first
            // row's table name, a [Table] attribute, or the element type name. The escaped form
            // lives only in the context; this property keeps what was assigned.
            get { return _destinationTableName; }
            set { _destinationTableName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include navigation property to perform the operation.
        /// </summary>
        /// <value><c>true</c> if include graph navigation to perform the operation; otherwise, <c>false</c>.</value>
        public bool IncludeGraph
        {
            get { return _includeGraph; }
            set { _includeGraph = value; }
        }

        /// <summary>
        /// The include graph builder.
        /// </summary>
        public Action<Object> IncludeGraphOperationBuilder
        {
            get { return _includeGraphOperationBuilder; }
            set { _includeGraphOperationBuilder = value; }
        }

        /// <summary>
        /// The column name dictionary.
        /// </summary>
        internal Dictionary<string, string> ColumnNameDictionary
        {
            // Consulted first by every expression resolver. A key equal to the accessor text, or
            // for nested members the accessor plus '.' plus the property name, overrides attribute
            // and name matching.
            get { return _columnNameDictionary; }
            set { _columnNameDictionary = value; }
        }

        /// <summary>
        /// Occurs right before executing the BulkOperation.
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuting
        {
            // Invoked on every Execute call, compiled or not. It runs after all resolution and
            // before the debug dump, the cancellation check and action building.
            get { return _bulkOperationExecuting; }
            set { _bulkOperationExecuting = value; }
        }

        /// <summary>
        /// Occurs right after executing the BulkOperation.
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuted
        {
            // Invoked only after the executor has run. It is skipped on an empty data source, when
            // CanExecuteAction refuses, when execution is deferred, and when an earlier step
            // throws.
            get { return _bulkOperationExecuted; }
            set { _bulkOperationExecuted = value; }
        }

        /// <summary>
        /// Occurs right after executing the DeleteFromQuery.
        /// </summary>
        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get { return _deleteFromQueryExecuted; }
            set { _deleteFromQueryExecuted = value; }
        }

        /// <summary>
        /// Gets or sets the log system to use when performing bulk operations.
        /// </summary>
        /// <value>The log.</value>
        public Action<string> Log
        {
            // Each log helper builds its text once, then passes it to this callback when set and
            // appends it to LogDump when UseLogDump is on.
            get { return _log; }
            set { _log = value; }
        }

        /// <summary>
        /// The log dump.
        /// </summary>
        public StringBuilder LogDump
        {
            // Replaced by a new buffer at the start of each Execute and ExecuteSimplified call
            // while UseLogDump is true, so it holds only the latest run.
            get { return _logDump; }
            set { _logDump = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [log enable dump].
        /// </summary>
        /// <value><c>true</c> if [log enable dump]; otherwise, <c>false</c>.</value>
        public bool UseLogDump
        {
            get { return _useLogDump; }
            set { _useLogDump = value; }
        }

        /// <summary>
        /// The oracle global sequence index table.
        /// </summary>
        public bool UseOracleGlobalSequenceIndexTable
        {
            get { return _useOracleGlobalSequenceIndexTable; }
            set { _useOracleGlobalSequenceIndexTable = value; }
        }

        /// <summary>
        /// The parallel batch by task.
        /// </summary>
        public int ParallelBatchByTask
        {
            // Checked only when UseParallel is true; it must be at least 1, which is also its
            // starting value.
            get { return _parallelBatchByTask; }
            set { _parallelBatchByTask = value; }
        }

        /// <summary>
        /// The parallel min batch.
        /// </summary>
        public int ParallelMinBatch
        {
            // Checked only when UseParallel is true; it must be zero or more.
            get { return _parallelMinBatch; }
            set { _parallelMinBatch = value; }
        }

        /// <summary>
        /// The parallel min record.
        /// </summary>
        public int ParallelMinRecord
        {
            // Checked only when UseParallel is true; it must be zero or more.
            get { return _parallelMinRecord; }
            set { _parallelMinRecord = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether use parallel.
        /// </summary>
        /// <value><c>true</c> if use parallel; otherwise, <c>false</c>.</value>
        public bool UseParallel
        {
            // Turns on several extra rules. A streaming source is copied into memory, a string,
            // name or factory must be set, an external transaction and the ByOperation internal
            // mode are rejected, and SQL Server Compact refuses the run.
            get { return _useParallel; }
            set { _useParallel = value; }
        }

        /// <summary>
        /// The allow duplicate keys.
        /// </summary>
        public bool AllowDuplicateKeys
        {
            get { return _allowDuplicateKeys; }
            set { _allowDuplicateKeys = value; }
        }

        /// <summary>
        /// The allow update primary keys.
        /// </summary>
        public bool AllowUpdatePrimaryKeys
        {
            // Key columns are left out of the batch column list unless this is true. An Update
            // whose merge columns are all keys runs only when this is true, and otherwise returns
            // without executing anything.
            get { return _allowUpdatePrimaryKeys; }
            set { _allowUpdatePrimaryKeys = value; }
        }

        /// <summary>
        /// Specifies whether the data source row should be insert if the destination table does not have any reference (match).
        /// </summary>
        public bool InsertIfNotExists
        {
            // Makes an Insert require key columns, which are then resolved and validated exactly
            // as for an Update.
            get { return _insertIfNotExists; }
            set { _insertIfNotExists = value; }
        }

        /// <summary>
        /// Gets or sets the provider.
        /// </summary>
        /// <value>The provider.</value>
        public ProviderType Provider
        {
            // Unknown means detect it. The config provider name is tried first, then opening the
            // connection string as SQL Server, then the type of the connection object or factory
            // result. The detected value is written back here and persists for later calls on the
            // instance.
            get { return _provider; }
            set { _provider = value; }
        }

        /// <summary>
        /// Determines wether the property should be update on the server.
        /// </summary>
        public ResolutionType Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }

        /// <summary>
        /// The rows affected.
        /// </summary>
        public int RowsAffected
        {
            // Execute and ExecuteSimplified reset it to -1 at the start; within this class nothing
            // else assigns it.
            get { return _rowsAffected; }
            set { _rowsAffected = value; }
        }

        /// <summary>
        /// Set automatic truncation on all string property types.
        /// </summary>
        public bool AutoTruncate
        {
            // Marks every merge column as auto-truncated. For char and varchar destinations it
            // also sets the accessor's limit from the column's Scale, halved for the N variants.
            get { return _autoTruncate; }
            set { _autoTruncate = value; }
        }

        /// <summary>
        /// The SqlBulkCopyOptions to use.
        /// </summary>
        public SqlBulkCopyOptions? SqlBulkCopyOptions
        {
            // Checked only for the SQL Server providers. Without extended features, a set value is
            // rejected whenever any output column exists or auditing is on.
            get { return _sqlBulkCopyOptions; }
            set { _sqlBulkCopyOptions = value; }
        }

        /// <summary>
        /// Preserve the SQL Identity column when performing Merge operation.
        /// </summary>
        public bool MergeKeepIdentity
        {
            get { return _mergeKeepIdentity; }
            set { _mergeKeepIdentity = value; }
        }

        /// <summary>
        /// Preserve the SQL Identity column when performing Synchronize operation.
        /// </summary>
        public bool SynchronizeKeepidentity
        {
            get { return _synchronizeKeepIdentity; }
            set { _synchronizeKeepIdentity = value; }
        }

        /// <summary>
        /// Preserve the SQL Identity column when performing Insert operation.
        /// </summary>
        public bool InsertKeepIdentity
        {
            get { return _insertKeepIdentity; }
            set { _insertKeepIdentity = value; }
        }

        /// <summary>
        /// Indicates whether the source has a column encrypted (SSN for example). This settings require SqlBulkCopy and permission.
        /// </summary>
        public bool HasColumnEncrypted
        {
            get { return _hasColumnEncrypted; }
            set { _hasColumnEncrypted = value; }
        }

        /// <summary>
        /// The temporary table batch by table.
        /// </summary>
        public int TemporaryTableBatchByTable
        {
            // Must be zero or more; checked before every uncompiled run regardless of provider.
            get { return _temporaryTableBatchByTable; }
            set { _temporaryTableBatchByTable = value; }
        }

        /// <summary>
        /// The temporary table insert batch size.
        /// </summary>
        public int TemporaryTableInsertBatchSize
        {
            // Must be zero or more; checked before every uncompiled run regardless of provider.
            get { return _temporaryTableInsertBatchSize; }
            set { _temporaryTableInsertBatchSize = value; }
        }

        /// <summary>
        /// The temporary table min record.
        /// </summary>
        public int TemporaryTableMinRecord
        {
            // Starts at 11 and must be zero or more. The SQL Server branch of Execute also calls
            // the handler's ResolveSetMaxTemporaryTableMinRecord.
            get { return _temporaryTableMinRecord; }
            set { _temporaryTableMinRecord = value; }
        }

        /// <summary>
        /// The temporary use table lock.
        /// </summary>
        public bool TemporaryTableUseTableLock
        {
            // Starts as true.
            get { return _temporaryTableUseTableLock; }
            set { _temporaryTableUseTableLock = value; }
        }

        /// <summary>
        /// The temporary table schema name.
        /// </summary>
        public string TemporaryTableSchemaName
        {
            get { return _temporaryTableSchemaName; }
            set { _temporaryTableSchemaName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether use permanent table.
        /// </summary>
        /// <value><c>true</c> if use permanent table; otherwise, <c>false</c>.</value>
        public bool UsePermanentTable
        {
            get { return _usePermanentTable; }
            set { _usePermanentTable = value; }
        }

        /// <summary>
        /// Gets or sets the transaction to use to perform the operation.
        /// </summary>
        /// <value>The transaction.</value>
        public DbTransaction Transaction
        {
            // Cannot be combined with an InternalTransaction other than None, nor with
            // UseParallel; both cases throw during validation.
            get { return _transaction; }
            set { _transaction = value; }
        }

        /// <summary>
        /// Gets or sets Automatic Internal Transaction Handling.
        /// </summary>
        /// <value>The internal transaction.</value>
        public InternalTransactionType InternalTransaction
        {
            // ByOperation is rejected together with UseParallel. On SQLite, with no external
            // transaction, None is changed to ByOperation, and the field keeps that value after
            // the run.
            get { return _internalTransaction; }
            set { _internalTransaction = value; }
        }

        /// <summary>
        /// Gets or sets the retry count.
        /// </summary>
        /// <value>The retry count.</value>
        public int RetryCount
        {
            // Copied into the context by Execute; ExecuteSimplified does not copy it.
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        /// <summary>
        /// Gets or sets the retry interval.
        /// </summary>
        /// <value>The retry interval.</value>
        public TimeSpan RetryInterval
        {
            get { return _retryInterval; }
            set { _retryInterval = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether validate if all source are mapped.
        /// </summary>
        /// <value><c>true</c> if validate all source is mapped; otherwise, <c>false</c>.</value>
        public bool ValidateAllSourceMapped
        {
            // Checked after keys are resolved, and only in Execute. Every source member must name
            // a destination column that some reader descriptor targets; otherwise all unmatched
            // names are listed in one exception.
            get { return _validateAllSourceMapped; }
            set { _validateAllSourceMapped = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether validate all destination is mapped.
        /// </summary>
        /// <value><c>true</c> if validate all destination is mapped; otherwise, <c>false</c>.</value>
        public bool ValidateAllDestinationMapped
        {
            // Checked after keys are resolved, and only in Execute. Every column of the schema
            // list must be the Column of some reader descriptor; otherwise all unmapped column
            // names are listed in one exception.
            get { return _validateAllDestinationMapped; }
            set { _validateAllDestinationMapped = value; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// The task cancellation token.
        /// </summary>
        private CancellationToken _cancellationToken;

        /// <summary>
        /// The audit entries.
        /// </summary>
        internal List<AuditEntry> AuditEntryList;

        /// <summary>
        /// The audit mode.
        /// </summary>
        internal AuditModeType _auditMode;

        /// <summary>
        /// The audit.
        /// </summary>
        internal bool _useAudit;

        /// <summary>
        /// The auto map.
        /// </summary>
        internal AutoMapType _autoMap;

        /// <summary>
        /// The auto map key name.
        /// </summary>
        internal string _autoMapKeyName;

        /// <summary>
        /// The batch delay interval.
        /// </summary>
        internal int _batchDelayInterval;

        /// <summary>
        /// The size of the batch.
        /// </summary>
        internal int _batchSize;

        /// <summary>
        /// The batch timeout.
        /// </summary>
        internal int _batchTimeout;

        /// <summary>
        /// Indicates whether the actions are kept instead of executed.
        /// </summary>
        internal bool _deferExecution;

        /// <summary>
        /// The actions kept instead of executed.
        /// </summary>
        internal List<BulkOperationContext> _deferredActions;

        /// <summary>
        /// The case sensitive.
        /// </summary>
        internal CaseSensitiveType _caseSensitive;

        /// <summary>
        /// The use exact option.
        /// </summary>
        internal bool _useExact;

        /// <summary>
        /// Input column expression
        /// </summary>
        internal LambdaExpression _inputExpression;

        /// <summary>
        /// Input/Output column expression
        /// </summary>
        internal LambdaExpression _inputOutputExpression;

        /// <summary>
        /// Output column expression
        /// </summary>
        internal LambdaExpression _outputExpression;

        /// <summary>
        /// Primary key columns definition
        /// </summary>
        internal LambdaExpression _primaryKeyExpression;

        /// <summary>
        /// Synchronize Delete Key subset columns definition
        /// </summary>
        internal LambdaExpression _synchronizeDeleteKeySubsetExpression;

        /// <summary>
        /// Ignore on the merge insert clause.
        /// </summary>
        internal LambdaExpression _ignoreOnMergeInsertExpression;

        /// <summary>
        /// Ignore on the merge update clause.
        /// </summary>
        internal LambdaExpression _ignoreOnMergeUpdateExpression;

        /// <summary>
        /// Optional filter for the merge match and condition clause.
        /// </summary>
        internal LambdaExpression _mergeMatchedAndConditionExpression;

        /// <summary>
        /// Optional filter for the merge match and one not condition clause.
        /// </summary>
        internal LambdaExpression _mergeMatchedAndOneNotConditionExpression;

        /// <summary>
        /// The basic mapping collection.
        /// </summary>
        internal List<BasicColumnMapping> _basicColumnMappings;

        /// <summary>
        /// The advanced mapping collection.
        /// </summary>
        internal IEnumerable<IAdvancedHolder> _advancedColumnMappings;

        /// <summary>
        /// The untyped mapping collection.
        /// </summary>
        internal IEnumerable<object> _objectColumnMappings;

        /// <summary>
        /// The command parameter add row index.
        /// </summary>
        internal bool _commandParameterAddRowIndex;

        /// <summary>
        /// The command parameter prefix.
        /// </summary>
        internal string _commandParameterPrefix;

        /// <summary>
        /// The command parameter suffix.
        /// </summary>
        internal string _commandParameterSuffix;

        /// <summary>
        /// Indicates whether the operation is compiled.
        /// </summary>
        internal bool _isCompiled;

        /// <summary>
        /// The recompile.
        /// </summary>
        internal bool _useCompile;

        /// <summary>
        /// The connection.
        /// </summary>
        internal DbConnection _connection;

        /// <summary>
        /// The connection factory.
        /// </summary>
        internal Func<DbConnection> _connectionFactory;

        /// <summary>
        /// The connection name.
        /// </summary>
        internal string _connectionName;

        /// <summary>
        /// The connection string.
        /// </summary>
        internal string _connectionString;

        /// <summary>
        /// The custom provider.
        /// </summary>
        internal CustomProvider _customProvider;

        /// <summary>
        /// The data source.
        /// </summary>
        internal object _dataSource;

        /// <summary>
        /// The debug mode.
        /// </summary>
        private bool _debug;

        /// <summary>
        /// The destination table name.
        /// </summary>
        internal string _destinationTableName;

        /// <summary>
        /// Controls three behaviours: nested class expansion in the expression resolvers,
        /// bit-column conversion, and the relaxed SqlBulkCopyOptions check. It is also passed, with
        /// the provider, to the check that runs before actions are built.
        /// </summary>
        internal bool _useExtendedFeatures;

        /// <summary>
        /// Within this class it is read only as an argument of that same check before execution.
        /// </summary>
        public bool _isDapperPlus;

        /// <summary>
        /// Indicates whether the batch timeout is disabled.
        /// </summary>
        internal bool _disableTimeout;

        internal bool _internalFlag1;

        internal bool _internalFlag2;

        internal bool _internalFlag3;

        /// <summary>
        /// Indicates whether to load child graph.
        /// </summary>
        private bool _includeGraph;

        /// <summary>
        /// Loads child graph.
        /// </summary>
        private Action<object> _includeGraphOperationBuilder;

        /// <summary>
        /// class --> Table Column
        /// </summary>
        private Dictionary<string, string> _columnNameDictionary;

        /// <summary>
        /// Occurs right after executing the BulkOperation.
        /// </summary>
        internal Action<BulkOperation> _bulkOperationExecuted;

        /// <summary>
        /// Occurs right before executing the BulkOperation.
        /// </summary>
        internal Action<BulkOperation> _bulkOperationExecuting;

        /// <summary>
        /// Occurs right after executing the DeleteFromQuery.
        /// </summary>
        private Action<BulkOperation> _deleteFromQueryExecuted;

        /// <summary>
        /// The source type used when no data source is set.
        /// </summary>
        internal Type _sourceType;

        /// <summary>
        /// The log.
        /// </summary>
        internal Action<string> _log;

        /// <summary>
        /// The log dump.
        /// </summary>
        internal StringBuilder _logDump;

        /// <summary>
        /// Indicates whether to log dump.
        /// </summary>
        internal bool _useLogDump;

        /// <summary>
        /// The oracle global sequence index table.
        /// </summary>
        internal bool _useOracleGlobalSequenceIndexTable;

        /// <summary>
        /// The parallel min batch.
        /// </summary>
        internal int _parallelMinBatch;

        /// <summary>
        /// The parallel min record.
        /// </summary>
        internal int _parallelMinRecord;

        /// <summary>
        /// Runs bulk operation in parallel.
        /// </summary>
        internal bool _useParallel;

        /// <summary>
        /// The allow duplicate keys.
        /// </summary>
        internal bool _allowDuplicateKeys;

        /// <summary>
        /// The allow update primary key.
        /// </summary>
        internal bool _allowUpdatePrimaryKeys;

        /// <summary>
        /// The insert if not exists.
        /// </summary>
        internal bool _insertIfNotExists;

        /// <summary>
        /// The provider.
        /// </summary>
        internal ProviderType _provider;

        /// <summary>
        /// The resolution.
        /// </summary>
        internal ResolutionType _resolution;

        /// <summary>
        /// Get or set rows affected in event.
        /// </summary>
        private int _rowsAffected;

        /// <summary>
        /// The indicate whether to auto truncate.
        /// </summary>
        internal bool _autoTruncate;

        /// <summary>
        /// The has column encrypted.
        /// </summary>
        internal bool _hasColumnEncrypted;

        /// <summary>
        /// The insert keep identity.
        /// </summary>
        internal bool _insertKeepIdentity;

        /// <summary>
        /// The use merge keep identity.
        /// </summary>
        internal bool _mergeKeepIdentity;

        /// <summary>
        /// The synchronize keep identity.
        /// </summary>
        internal bool _synchronizeKeepIdentity;

        /// <summary>
        /// The sql bulk copy options.
        /// </summary>
        internal SqlBulkCopyOptions? _sqlBulkCopyOptions;

        /// <summary>
        /// The temporary table batch by table.
        /// </summary>
        internal int _temporaryTableBatchByTable;

        /// <summary>
        /// The temporary table insert batch size.
        /// </summary>
        internal int _temporaryTableInsertBatchSize;

        /// <summary>
        /// The temporary table schema name.
        /// </summary>
        internal string _temporaryTableSchemaName;

        /// <summary>
        /// The use permanent table.
        /// </summary>
        internal bool _usePermanentTable;

        /// <summary>
        /// The internal transaction.
        /// </summary>
        internal InternalTransactionType _internalTransaction;

        /// <summary>
        /// The transaction.
        /// </summary>
        internal DbTransaction _transaction;

        /// <summary>
        /// The retry count.
        /// </summary>
        internal int _retryCount;

        /// <summary>
        /// The retry interval.
        /// </summary>
        internal TimeSpan _retryInterval;

        /// <summary>
        /// The validate all source mapped.
        /// </summary>
        internal bool _validateAllSourceMapped;

        /// <summary>
        /// The validate all destination mapped.
        /// </summary>
        internal bool _validateAllDestinationMapped;

        /// <summary>
        /// The action type.
        /// </summary>
        internal BulkOperationActionType _actionType;

        /// <summary>
        /// The action handler.
        /// </summary>
        internal BulkActionHandler _actionHandler;

        /// <summary>
        /// The column mappings.
        /// </summary>
        internal List<ColumnMapping> _columnMappings = new List<ColumnMapping>();

        /// <summary>
        /// The parallel batch by task.
        /// </summary>
        internal int _parallelBatchByTask = 1;

        /// <summary>
        /// The temporary table min record.
        /// </summary>
        internal int _temporaryTableMinRecord = 11;

        /// <summary>
        /// The temporaryTable use lock.
        /// </summary>
        internal bool _temporaryTableUseTableLock = true;

        /// <summary>
        /// The audit entries collected while executing.
        /// </summary>
        internal ConcurrentBag<AuditEntry> _auditEntryBag = new ConcurrentBag<AuditEntry>();

        /// <summary>
        /// The bulk context.
        /// </summary>
        internal BulkContext _context = new BulkContext();

        public bool UseInternalTransaction = true;
        #endregion

        #region Constructor

        #endregion

        #region Implementation Bulk Operation


        /// <summary>
        /// Delete the content of the datasource from the database using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        public virtual void BulkDelete(DataTable datasource, DataRowState dataRowState)
        {
            // Selects the rows whose RowState matches and copies them into a list, so later
            // changes to the table do not alter the selection. The list is stored as DataSource
            // and the parameterless BulkDelete runs.
            _dataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();
            BulkDelete();
        }
        #endregion

        #region Implementation Bulk Operation ASYNCHRONOUS


        /// <summary>
        /// Delete the content of the datasource from the database using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk delete operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkDeleteAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored on the instance before the task starts, so that Execute, running
            // on the worker thread, can check it. If the token is already cancelled, Task.Run
            // never starts the delegate and returns a cancelled task.
            CancelToken = cancellationToken;
            return Task.Run(() => BulkDelete(datasource, dataRowState), cancellationToken);
        }
        #endregion

        #region Implementation Bulk Operation


        /// <summary>
        /// Insert the content of the datasource using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        public virtual void BulkInsert(DataTable datasource, DataRowState dataRowState)
        {
            // Same row selection as the BulkDelete overload: the matching rows replace DataSource
            // and remain there after the insert.
            _dataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();
            BulkInsert();
        }
        #endregion

        #region Implementation Bulk Operation ASYNCHRONOUS


        /// <summary>
        /// Insert the content of the datasource using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk insert operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkInsertAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync: the token is stored for Execute, then the
            // synchronous overload runs on a pool thread.
            CancelToken = cancellationToken;
            return Task.Run(() => BulkInsert(datasource, dataRowState), cancellationToken);
        }
        #endregion

        #region Implementation Bulk Operation


        /// <summary>
        /// Merge the content of the datasource with the database using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        public virtual void BulkMerge(DataTable datasource, DataRowState dataRowState)
        {
            // Same row selection as the other DataTable overloads, followed by the parameterless
            // BulkMerge.
            _dataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();
            BulkMerge();
        }
        #endregion

        #region Implementation Bulk Operation ASYNCHRONOUS


        /// <summary>
        /// Merge the content of the datasource with the database using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk merge operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkMergeAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync, wrapping the DataTable overload of BulkMerge.
            CancelToken = cancellationToken;
            return Task.Run(() => BulkMerge(datasource, dataRowState), cancellationToken);
        }
        #endregion

        #region Implementation Bulk Operation
        /// <summary>
        /// Executes an Insert, Update or Delete operation corresponding to the DataRowState of each row in the DataSource, using the bulk operation feature.
        /// </summary>
        /// <param name="dt">The datatable.</param>
        public virtual void BulkSaveChanges(DataTable dt)
        {
            // All three row lists are built before any operation runs, so every row is handled
            // according to the state it had when this method was entered.
            var addedRows = DataExtensions.GetRowsByState(dt, DataRowState.Added).ToList();
            var modifiedRows = DataExtensions.GetRowsByState(dt, DataRowState.Modified).ToList();
            var deletedRows = DataExtensions.GetRowsByState(dt, DataRowState.Deleted).ToList();

            // The order is insert, update, then delete, and an empty list is skipped. For example,
            // 3 added rows, 0 modified and 2 deleted lead to one BulkInsert call followed by one
            // BulkDelete call.
            if (addedRows.Count > 0)
                BulkInsert(addedRows);

            if (modifiedRows.Count > 0)
                BulkUpdate(modifiedRows);

            if (deletedRows.Count > 0)
                BulkDelete(deletedRows);
        }
        #endregion

        #region Implementation Bulk Operation ASYNCHRONOUS
        /// <summary>
        /// Executes an Insert, Update or Delete operation corresponding to the DataRowState of each row in the DataSource, using the bulk operation feature, asynchronously.
        /// </summary>
        /// <param name="dt">The datatable.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk save changes operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkSaveChangesAsync(DataTable dt, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stores the token for Execute, then runs BulkSaveChanges on a pool thread; the token
            // also governs whether Task.Run starts at all.
            CancelToken = cancellationToken;
            return Task.Run(() => BulkSaveChanges(dt), cancellationToken);
        }
        #endregion

        #region Implementation Bulk Operation

        #endregion

        #region Implementation Bulk Operation ASYNCHRONOUS

        #endregion

        #region Implementation Bulk Operation


        /// <summary>
        /// Update the content of the datasource from the database using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        public virtual void BulkUpdate(DataTable datasource, DataRowState dataRowState)
        {
            // Same row selection as the other DataTable overloads, followed by the parameterless
            // BulkUpdate.
            _dataSource = DataExtensions.GetRowsByState(datasource, dataRowState).ToList();
            BulkUpdate();
        }
        #endregion

        #region Implementation Bulk Operation ASYNCHRONOUS


        /// <summary>
        /// Update the content of the datasource from the database using the bulk operation feature.
        /// </summary>
        /// <param name="datasource">The DataSource to perform the operation.</param>
        /// <param name="dataRowState">The state of the DataRow(s) in the DataSource to perform the operation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the connection open async operation and the bulk update operation.</param>
        /// <returns>The awaitable task.</returns>
        public virtual Task BulkUpdateAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same pattern as BulkDeleteAsync, wrapping the DataTable overload of BulkUpdate.
            CancelToken = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource, dataRowState), cancellationToken);
        }
        #endregion

        #region Recompile
        /// <summary>
        /// Recompile the query plan otherwise it will be recompiled for the next execution.
        /// </summary>
        public void Recompile()
        {
            // Clears only the compiled flag; the stored context stays until the next run rebuilds
            // it. If UseCompile is still on, that next run compiles again.
            _isCompiled = false;
        }
        #endregion

        #region Dispose
        #endregion

        #region Execute Option
        /// <summary>
        /// Runs the full pipeline. An uncompiled instance goes through every step from context
        /// creation to the final check, in order; a compiled instance skips to the executing
        /// callback and reuses the context, with its wrapped data source, built on the compiling
        /// run.
        /// </summary>
        internal void Execute()
        {
            // -1 marks the count as not yet known for this run; every early return leaves it at
            // -1.
            RowsAffected = -1;

            // A fresh buffer per run keeps LogDump limited to this run's entries.
            if (_useLogDump)
                _logDump = new StringBuilder();

            // Compiled runs skip all validation and resolution, so settings changed after
            // compiling are not re-resolved until Recompile clears the flag.
            if (!IsCompiled())
            {
                #region Pre-Execute Action
                // Must come first: every later step writes into the new context, and the
                // connection string and destination table name are seeded from the properties
                // here.
                InitializeContext();
                // Throws when DataSource is null, so Execute never reaches the _sourceType
                // fallbacks that the name-based resolvers keep for a missing source.
                ValidateDataSource();
                // Wraps DataSource in the accessor iterator that every resolver reads. A failure
                // is rethrown with a general message and the original error as the inner
                // exception.
                ResolveDataSource();

                // A streaming source that is an IEnumerable<object> is copied into a list-based
                // source before anything counts or reads it.
                if (IsStreamingEnumerable())
                    ConvertEnumerableToList();

                // The double negative means the source still streams and UseParallel is on. In
                // that case the source, including a data reader loaded into a DataTable, is copied
                // into memory.
                if (IsStreaming() && !IsNotParallel())
                    ConvertToMemoryDataSource();

                // An empty source ends the run here without callbacks, leaving RowsAffected at -1.
                // Synchronize is the exception and continues with zero rows.
                if (IsDataSourceEmpty())
                    return;
                #endregion

                #region Validate Settings
                // Range checks on the raw settings. Zero is valid for all three and later means
                // the provider default or the computed timeout.
                ValidateBatchDelayInterval();
                ValidateBatchSize();
                ValidateBatchTimeout();

                // Runs only when DestinationTableName was empty. The resolver can still leave the
                // name empty, which the next check rejects.
                if (!HasDestinationTableName())
                    ResolveDestinationTableName();

                ValidateDestinationTableName();

                // Parallel settings are checked only when parallel is on, so invalid values are
                // tolerated otherwise.
                if (IsParallelEnabled())
                {
                    ValidateParallelBatchByTask();
                    ValidateParallelMinBatch();
                    ValidateParallelMinRecord();
                }

                // Temporary-table settings are checked on every uncompiled run, whatever the
                // provider.
                ValidateTemporaryTableBatchByTable();
                ValidateTemporaryTableInsertBatchSize();
                ValidateTemporaryTableMinRecord();

                // An external transaction and an internal mode exclude each other. After that,
                // only the parallel check that matches the mode in use runs.
                ValidateExclusiveTransaction();

                if (HasInternalTransaction())
                    ValidateInternalTransaction();
                else
                    ValidateExternalTransaction();
                #endregion

                #region Resolve Connection and Provider
                // Three connection rules in order: at least one connection source, no more than
                // one, and with parallel a source that can create new connections.
                ValidateConnectionExists();
                ValidateExclusiveConnection();

                if (IsParallel())
                    ValidateDynamicConnection();

                // A named connection must exist in the config file, and its connection string
                // replaces the one in the context. A non-empty provider name there sets Provider
                // even if it was set explicitly; an unrecognised name leaves Provider unchanged.
                if (HasConnectionName())
                {
                    ValidateConnectionName();
                    LoadConnectionStringFromConfig();

                    if (HasConfigProviderName())
                        ResolveProviderFromConfig();
                }

                // A supplied connection must already be open; this method only checks the state
                // and does not open it.
                if (HasConnection())
                    ValidateConnectionOpen();

                // Detection runs only while Provider is still Unknown. A connection string, from
                // the property or from the config, takes precedence over the connection object and
                // the factory.
                if (!HasProvider())
                {
                    if (HasConnectionString())
                        ResolveProviderFromConnectionString();
                    else
                        ResolveProviderFromConnection();
                }

                // The handler must exist before this escaping, because table names are escaped by
                // the handler, and before the schema steps, which query through it.
                ResolveActionHandler();
                EscapeDestinationTableName();
                #endregion

                #region Resolve Schema
                // The key returned by the handler indexes a process-wide schema cache, so a later
                // operation with the same key skips the schema query.
                ResolveSchemaKey();

                if (IsSchemaCached())
                    LoadCachedSchema();
                else
                {
                    // LoadSchema queries through the handler and CacheSchema stores the result
                    // under the key. If another caller stored an entry first, GetOrAdd keeps
                    // theirs, while this run keeps using the table it loaded.
                    LoadSchema();
                    CacheSchema();
                }
                #endregion

                #region Resolve Column Mapping collection
                // Gathers mappings from all four collections, then sorts each one into context
                // lists according to which source and destination fields it sets; the steps below
                // resolve each list.
                CollectColumnMappings();
                ResolveColumnMappings();

                // The source-side resolvers run before the destination-side ones. Each handles
                // only the list chosen for it in ResolveColumnMappings, so every mapping is
                // resolved once per side.
                if (HasColumnMappings())
                {
                    if (HasSourceByExpression())
                        ResolveSourceByExpression();

                    // Source ordinals are range-checked only for table, reader or non-streaming
                    // row sources, where the column count can be read.
                    if (HasSourceByOrdinal())
                    {
                        if (CanValidateSourceOrdinal())
                            ValidateSourceOrdinal();

                        ResolveSourceByOrdinal();
                    }

                    if (HasSourceByName())
                        ResolveSourceByName();

                    if (HasSourceConstant())
                        ResolveSourceConstant();

                    if (HasSourceFactory())
                        ResolveSourceFactory();

                    if (HasMappingByExpression())
                        ResolveMappingByExpression();

                    // Destination ordinals are checked against the schema column count before
                    // being used as list indexes.
                    if (HasMappingByOrdinal())
                    {
                        ValidateDestinationOrdinal();
                        ResolveMappingByOrdinal();
                    }

                    if (HasMappingByName())
                        ResolveMappingByName();
                }
                #endregion

                #region Resolve Column Mapping from Expression
                // Expressions follow the explicit mappings. The key, ignore and merge-condition
                // expressions come after input and output because they look up descriptors already
                // in the reader list.
                if (HasInputExpression())
                    ResolveInputExpression();

                if (HasInputOutputExpression())
                    ResolveInputOutputExpression();

                if (HasOutputExpression())
                    ResolveOutputExpression();

                if (HasPrimaryKeyExpression())
                    ResolvePrimaryKeyExpression();

                if (HasSynchronizeDeleteKeySubsetExpression())
                    ResolveSynchronizeDeleteKeySubsetExpression();

                if (HasIgnoreOnMergeInsertExpression())
                    ResolveIgnoreOnMergeInsertExpression();

                if (HasIgnoreOnMergeUpdateExpression())
                    ResolveIgnoreOnMergeUpdateExpression();

                if (HasMergeMatchedAndConditionExpression())
                    ResolveMergeMatchedAndConditionExpression();

                if (HasMergeMatchedAndOneNotConditionExpression())
                    ResolveMergeMatchedAndOneNotConditionExpression();
                #endregion

                #region Check Column Mapping Validity
                // Checks run after both mapping paths: every merge descriptor needs a source,
                // every non-formula reader descriptor a destination column, and no Input
                // destination may repeat.
                ValidateSourceResolved();
                ValidateDestinationResolved();
                ValidateDuplicateDestination();
                #endregion

                #region Resolve AutoMap if related AutoMapType option
                // AutoMap applies only when nothing above produced a reader descriptor; a single
                // explicit mapping or expression member disables it entirely.
                if (!HasResolvedColumns())
                {
                    if (IsAutoMapByName())
                        ResolveAutoMapByName();
                    else if (IsAutoMapByOrdinal())
                        ResolveAutoMapByOrdinal();
                    else if (IsAutoMapByIndexerName())
                        ResolveAutoMapByIndexerName();
                }
                #endregion

                #region Resolve Key
                // Computed once because it gates two separate steps below.
                var isKeyRequired = IsKeyRequired();

                // UseCompile alone also triggers key resolution, even for actions that need no
                // key.
                if (isKeyRequired || UseCompile)
                {
                    // Keys already set by mappings, AutoMapKeyName or the key expression win.
                    // Otherwise the table's primary key is tried first, and only if that fails the
                    // identity column.
                    if (!HasKeyColumns())
                    {
                        if (!ResolveKeyFromPrimaryKey())
                            ResolveKeyFromIdentity();
                    }

                    // Only required keys are enforced; when key resolution ran just because of
                    // UseCompile, a missing key is tolerated.
                    if (isKeyRequired)
                    {
                        ValidateKeyColumns();

                        // A false result ends the run silently, without the executed callback, and
                        // RowsAffected stays at -1.
                        if (!CanExecuteAction())
                            return;
                    }
                }
                #endregion

                #region Resolve Columns
                // These checks read the final reader list, after AutoMap and key resolution have
                // added their descriptors.
                ValidateAllSourceMappedMembers();
                ValidateAllDestinationMappedColumns();
                // Order matters here. AddIndexColumn appends its descriptor after
                // ResolveDirtyColumns and ResolveKeyColumns, so it is the last entry of both the
                // dirty and unchanged lists. The audit resolvers need the handler to escape their
                // snapshot names.
                ResolveDirtyColumns();
                ResolveKeyColumns();
                SplitIdentityColumns();
                ResolveBatchColumns();
                ResolveAuditInsertedColumns();
                ResolveAuditDeletedColumns();
                AddIndexColumn();
                ResolveAutoTruncate();
                ResolveSelectOutput();

                // Bit conversion runs last so it sees the complete dirty list. It can replace
                // columns of a DataTable source, which moves each converted column to the end of
                // the table.
                if (_useExtendedFeatures)
                    ConvertBitColumns();
                #endregion

                #region Execute Global Check
                // Timeout in seconds: an explicit BatchTimeout wins; otherwise the value is 120,
                // raised to the connection's own timeout when that is larger. With no
                // BatchTimeout, a 30-second connection gives 120 and a 600-second connection gives
                // 600.
                _context.Timeout = _batchTimeout == 0 ? (_connection != null && _connection.ConnectionTimeout > 120 ? _connection.ConnectionTimeout : 120) : _batchTimeout;
                // The context retry count comes from RetryCount.
                _context.RetryCount = _retryCount;

                // Provider defaults apply only when BatchSize is 0. Providers outside these
                // branches keep whatever batch size the context holds by default.
                if (_provider == ProviderType.MySql || _provider == ProviderType.MySqlDevArt)
                {
                    _context.BatchSize = _batchSize == 0 ? 200 : _batchSize;
                }
                else if (_provider == ProviderType.SQLite)
                {
                    // SQLite defaults to 25-row batches. With no external transaction, an internal
                    // per-operation transaction is forced, and because the field itself is changed
                    // the mode persists on later calls.
                    _context.BatchSize = _batchSize == 0 ? 25 : _batchSize;

                    if (_transaction == null && _internalTransaction == InternalTransactionType.None)
                        _internalTransaction = InternalTransactionType.ByOperation;
                }
                else if (_provider == ProviderType.SqlServer || _provider == ProviderType.GlimpseSqlServer || _provider == ProviderType.HibernatingRhinosAppenderSqlServer)
                {
                    // DisableTimeout is honoured in this branch only, replacing the computed
                    // timeout with 0.
                    if (_disableTimeout)
                        _context.Timeout = 0;

                    _context.BatchSize = _batchSize == 0 ? 10000 : _batchSize;

                    // Bulk copy options are checked only when a value was assigned.
                    if (HasSqlBulkCopyOptions())
                        ValidateSqlBulkCopyOptions();

                    _actionHandler.ResolveSetMaxTemporaryTableMinRecord();
                }
                else if (_provider == ProviderType.SqlServerCompact)
                {
                    // Compact always runs without a timeout. Every action except Insert needs a
                    // clustered index that covers the keys, and each key's position in that index
                    // is recorded.
                    _context.BatchSize = _batchSize == 0 ? 10000 : _batchSize;
                    _context.Timeout = 0;

                    ValidateSqlCompactParallel();

                    if (_actionType != BulkOperationActionType.Insert)
                    {
                        ResolveUniqueIndex();
                        ResolveIndexOrdinal();
                    }
                }
                else if (_provider == ProviderType.PostgreSql)
                {
                    _context.BatchSize = _batchSize == 0 ? 10000 : _batchSize;
                }
                else if (_provider == ProviderType.Oracle || _provider == ProviderType.OracleManaged || _provider == ProviderType.OracleDevArt || _provider == ProviderType.HibernatingRhinosAppenderOracle || _provider == ProviderType.HibernatingRhinosAppenderOracleDevArt || _provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
                {
                    // Oracle providers default to 2000 rows per batch for inserts and deletes, and
                    // 200 for updates, merges and every other action.
                    if (_actionType == BulkOperationActionType.Insert || _actionType == BulkOperationActionType.Delete)
                        _context.BatchSize = _batchSize == 0 ? 2000 : _batchSize;
                    else
                        _context.BatchSize = _batchSize == 0 ? 200 : _batchSize;
                }
                else if (_provider == ProviderType.Firebird)
                {
                    // Firebird ignores BatchSize: one row per batch when auditing or when any
                    // output column exists, and 125 otherwise.
                    _context.BatchSize = UseAudit || _context.SourceColumns.Count > 0 ? 1 : 125;
                }

                #region Ultimate Check License Required before Execute
                if (!iv.cik(_provider, _useExtendedFeatures, _isDapperPlus))
                    throw new Exception("Invalid License.");
                #endregion

                // The compiled flag is set only after every check has passed, so a run that failed
                // earlier is fully repeated next time.
                if (_useCompile)
                    _isCompiled = true;
                #endregion
            }

            #region Execute Action by create the action queue factory and execute
            // Runs on every call, compiled or not, after resolution and before the debug dump, the
            // cancellation check and action building.
            if (_bulkOperationExecuting != null)
                _bulkOperationExecuting(this);

            // Debug mode always throws from here, so no actions are built or executed.
            if (Debug1)
                ThrowDebugInformation();

            // Cancellation is checked once, just before actions are built. This method does not
            // check it again once the executor starts.
            var cancellationToken = CancelToken;
            cancellationToken.ThrowIfCancellationRequested();

            if (SamplingGate.ShouldSample())
                throw new Exception("Error: 0013: Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example");

            // The handler turns the resolved context into a list of action contexts, which the
            // executor later runs in one call.
            List<BulkOperationContext> actions = _actionHandler.ExecuteActionFactory();

            // Deferred execution stores the actions and returns here. It skips the read-only
            // unlocking, the executor, the audit copy and the executed callback.
            if (_deferExecution)
            {
                _deferredActions = actions;
                return;
            }

            // ReadOnly is lifted on the source DataTable columns that back output descriptors
            // while the executor runs, and set again afterwards.
            UnlockReadOnlyColumns();
            _actionHandler.ExecuteActionExecutor(actions);
            RestoreReadOnlyColumns();

            // The bag is copied into a new list, so entries added to the bag later do not show up
            // in AuditEntries.
            if (_useAudit)
                AuditEntryList = _auditEntryBag.ToList();
            #endregion

            if (_bulkOperationExecuted != null)
                _bulkOperationExecuted(this);
        }

        /// <summary>
        /// The bulk operation only execute 1 action and exclude all advanced function to gain performance for 1 query.
        /// </summary>
        internal void ExecuteSimplified()
        {
            // A shorter pipeline for a single action. It skips the null and empty source checks,
            // streaming conversion, parallel and temporary-table checks, ordinal, constant and
            // factory mappings, output and merge expressions, AutoMap modes other than ByName,
            // audit and index columns, provider batch sizes, compilation, debug, cancellation,
            // deferral and read-only unlocking.
            RowsAffected = -1;

            if (_useLogDump)
                _logDump = new StringBuilder();

            InitializeContext();
            // Without ValidateDataSource a null DataSource is allowed here. It becomes an empty
            // source, and the destination name and member names then come from _sourceType.
            ResolveDataSource();

            ValidateBatchDelayInterval();
            ValidateBatchSize();
            ValidateBatchTimeout();

            if (!HasDestinationTableName())
                ResolveDestinationTableName();

            ValidateDestinationTableName();

            ValidateExclusiveTransaction();

            if (HasInternalTransaction())
                ValidateInternalTransaction();
            else
                ValidateExternalTransaction();

            ValidateConnectionExists();
            ValidateExclusiveConnection();

            // The same connection rules as Execute apply, including the requirement for a dynamic
            // connection source when UseParallel is set.
            if (IsParallel())
                ValidateDynamicConnection();

            if (HasConnectionName())
            {
                ValidateConnectionName();
                LoadConnectionStringFromConfig();

                if (HasConfigProviderName())
                    ResolveProviderFromConfig();
            }

            if (HasConnection())
                ValidateConnectionOpen();

            if (!HasProvider())
            {
                if (HasConnectionString())
                    ResolveProviderFromConnectionString();
                else
                    ResolveProviderFromConnection();
            }

            ResolveActionHandler();
            EscapeDestinationTableName();
            ResolveSchemaKey();

            if (IsSchemaCached())
                LoadCachedSchema();
            else
            {
                LoadSchema();
                CacheSchema();
            }

            CollectColumnMappings();
            ResolveColumnMappings();

            // Only name-based and expression-based mappings are resolved on this path; a mapping
            // that lands in the ordinal, constant or factory lists keeps no accessor and fails
            // ValidateSourceResolved when it is an Input mapping.
            if (HasColumnMappings())
            {
                if (HasSourceByExpression())
                    ResolveSourceByExpression();

                if (HasSourceByName())
                    ResolveSourceByName();

                if (HasMappingByExpression())
                    ResolveMappingByExpression();

                if (HasMappingByName())
                    ResolveMappingByName();
            }

            if (HasInputExpression())
                ResolveInputExpression();

            if (HasPrimaryKeyExpression())
                ResolvePrimaryKeyExpression();

            ValidateSourceResolved();
            ValidateDestinationResolved();
            ValidateDuplicateDestination();

            if (!HasResolvedColumns() && IsAutoMapByName())
                ResolveAutoMapByName();

            // Keys follow the same order as in Execute, but UseCompile does not force resolution
            // here.
            if (IsKeyRequired())
            {
                if (!HasKeyColumns())
                {
                    if (!ResolveKeyFromPrimaryKey())
                        ResolveKeyFromIdentity();
                }

                ValidateKeyColumns();

                if (!CanExecuteAction())
                    return;
            }

            // Only the dirty and unchanged lists are built; batch, identity, audit and index lists
            // stay as the fresh context created them.
            ResolveDirtyColumns();
            ResolveKeyColumns();

            // A single 10000-row default applies to every provider. The default timeout is the
            // connection's own timeout, or 15 seconds when only a string, name or factory was
            // given; a 30-second open connection gives 30.
            _context.BatchSize = _batchSize == 0 ? 10000 : _batchSize;
            _context.Timeout = _batchTimeout == 0 ? (_connection != null ? _connection.ConnectionTimeout : 15) : _batchTimeout;

            // Unlike Execute, the disable switch here applies to every provider.
            if (_disableTimeout)
                _context.Timeout = 0;

            if (!iv.cik(_provider, _useExtendedFeatures, _isDapperPlus))
                throw new Exception("Invalid License.");

            if (_bulkOperationExecuting != null)
                _bulkOperationExecuting(this);

            // Actions are built and executed immediately, with no cancellation check and no
            // read-only unlocking of source columns.
            List<BulkOperationContext> actions = _actionHandler.ExecuteActionFactory();
            _actionHandler.ExecuteActionExecutor(actions);

            if (_useAudit)
                AuditEntryList = _auditEntryBag.ToList();

            if (_bulkOperationExecuted != null)
                BulkOperationExecuted(this);
        }
        #endregion

        #region Validate DataSource
        private bool IsDataSourceEmpty()
        {
            // Synchronize is never treated as empty, so it can run with zero source rows.
            return _context.DataSource.Count == 0 && _actionType != BulkOperationActionType.Synchronize;
        }

        private bool IsStreamingEnumerable()
        {
            // Only streaming sources that are object sequences qualify; a streaming data reader is
            // left for the parallel conversion.
            return _context.DataSource.IsStreaming && _dataSource is IEnumerable<object>;
        }

        private bool IsStreaming()
        {
            return _context.DataSource.IsStreaming;
        }

        private bool IsNotParallel()
        {
            return !_useParallel;
        }

        private void ConvertEnumerableToList()
        {
            // DataRow sequences get the row-based source, and any other object sequence the
            // typed-list source. Enumeration happens here, so an exception thrown by the sequence
            // comes back wrapped in the conversion error.
            try
            {
                if (_dataSource is IEnumerable<DataRow>)
                    _context.DataSource = DataSourceBase.FromDataRowList(((IEnumerable<DataRow>)_dataSource).ToList());
                else if (_dataSource is IEnumerable<object>)
                    _context.DataSource = DataSourceBase.FromTypedList<object>(((IEnumerable<object>)_dataSource).ToList());
                else
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while converting the IEnumerable DataSource to List. Enumerable are not supported yet unless it's can be converted to a list. See the inner exception for details.", err);
            }
        }

        private void ConvertToMemoryDataSource()
        {
            try
            {
                // A data reader is read into a new DataTable through DataTable.Load, which
                // advances the reader, so the wrapped table becomes the copy that is used from
                // here on.
                if (_dataSource is IDataReader)
                {
                    var dt = new DataTable();
                    dt.Load((IDataReader)_dataSource);
                    _context.DataSource = new DataTableSource(dt);
                }
                else if (_dataSource is IEnumerable<DataRow>)
                    _context.DataSource = DataSourceBase.FromDataRowList(((IEnumerable<DataRow>)_dataSource).ToList());
                else if (_dataSource is IEnumerable)
                    _context.DataSource = DataSourceBase.FromTypedList<object>(((IEnumerable<object>)_dataSource).ToList());
                else
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", err);
            }
        }
        #endregion

        #region Helper Method
        private bool HasResolvedColumns()
        {
            // Any reader descriptor counts, whether it came from an explicit mapping or from an
            // expression member.
            return _context.ReaderColumns.Count > 0;
        }

        private bool IsAutoMapByIndexerName()
        {
            return _autoMap == AutoMapType.ByIndexerName;
        }

        private bool IsAutoMapByName()
        {
            return _autoMap == AutoMapType.ByName;
        }

        private bool IsAutoMapByOrdinal()
        {
            return _autoMap == AutoMapType.ByOrdinal;
        }

        private List<string> GetSourceMemberNames()
        {
            // Lists candidate source names for AutoMap.ByName and for the all-source-mapped check.
            // An empty result means no names could be found, which AutoMap.ByName reports as an
            // error.
            var nameList = new List<string>();
            var source = _context.DataSource;

            // With no DataSource, the declared _sourceType supplies the names: public non-indexer
            // properties first, then public fields.
            if (_dataSource == null)
            {
                foreach (var i in _sourceType.GetProperties())
                {
                    // Indexers have index parameters and cannot be mapped by name, so they are
                    // skipped.
                    if (i.GetIndexParameters().Length != 0)
                        continue;

                    nameList.Add(i.Name);
                }

                foreach (var i in _sourceType.GetFields())
                {
                    nameList.Add(i.Name);
                }

                return nameList;
            }

            if (source == null)
                return nameList;

            // A DataTable source lists its column names in column order.
            if (source is DataTableSource)
            {
                var table = ((DataTableSource)source).SourceTable;

                for (var i = 0; i < table.Columns.Count; i++)
                    nameList.Add(table.Columns[i].ColumnName);

                return nameList;
            }

            if (source is DataRowSource)
            {
                // A row source reads the schema from the first row's table; an empty sequence
                // yields no names.
                var firstRow = ((DataRowSource)source).RowSequence.FirstOrDefault();

                if (firstRow == null)
                    return nameList;

                var table = firstRow.Table;

                for (var i = 0; i < table.Columns.Count; i++)
                    nameList.Add(table.Columns[i].ColumnName);

                return nameList;
            }

            // A reader source lists its field names in field order.
            if (source is DataReaderSource)
            {
                var reader = ((DataReaderSource)source).DataReader;

                for (var i = 0; i < reader.FieldCount; i++)
                    nameList.Add(reader.GetName(i));

                return nameList;
            }

            // Expando lists take the keys of their first item only. Members that appear only on
            // later items are never mapped by name; if only the second item has Notes, Notes is
            // ignored.
            if (_dataSource is IList<ExpandoObject>)
            {
                var item = ((IList<ExpandoObject>)source.Source).FirstOrDefault();

                if (item == null)
                    return nameList;

                nameList.AddRange(((IDictionary<string, object>)item).Keys);
                return nameList;
            }

            // Other ExpandoObject sequences follow the same first-item rule, with the first item
            // cast to ExpandoObject.
            if (_dataSource is IEnumerable<ExpandoObject>)
            {
                var item = (ExpandoObject)((IEnumerable<object>)source.Source).FirstOrDefault();

                if (item == null)
                    return nameList;

                nameList.AddRange(((IDictionary<string, object>)item).Keys);
                return nameList;
            }

            // Any other source must have a generic type; a non-generic one yields no names.
            if (!_dataSource.GetType().IsGenericTypeCore())
                return nameList;

            // The first generic argument is taken as the element type, for example Customer for
            // List<Customer>.
            var iterationType = _dataSource.GetType().GetGenericArguments()[0];

            // Element types without usable members yield nothing: object, ExpandoObject,
            // compiler-generated types whose name starts with '<>', types whose full name starts
            // with 'System.', and sources whose ToString mentions '__AnonymousType'.
            if (iterationType == typeof(object) || iterationType == typeof(ExpandoObject) || iterationType.Name.StartsWith_InvariantCulture_Core("<>") || iterationType.FullName.StartsWith_InvariantCulture_Core("System.") || _dataSource.ToString().Contains("__AnonymousType"))
                return nameList;

            // Public non-indexer properties come first, then public fields, in reflection order.
            foreach (var i in iterationType.GetProperties())
            {
                if (i.GetIndexParameters().Length != 0)
                    continue;

                nameList.Add(i.Name);
            }

            foreach (var i in iterationType.GetFields())
            {
                nameList.Add(i.Name);
            }

            return nameList;
        }

        private List<string> GetSourceColumnNames()
        {
            // Column names for AutoMap.ByIndexerName. Unlike GetSourceMemberNames it knows only
            // table, row and reader sources, and returns an empty list for object lists.
            var nameList = new List<string>();
            var source = _context.DataSource;

            if (source is DataTableSource)
            {
                var table = ((DataTableSource)source).SourceTable;

                for (var i = 0; i < table.Columns.Count; i++)
                    nameList.Add(table.Columns[i].ColumnName);
            }
            else if (source is DataRowSource)
            {
                var firstRow = ((DataRowSource)source).RowSequence.FirstOrDefault();

                if (firstRow != null)
                {
                    var table = firstRow.Table;

                    for (var i = 0; i < table.Columns.Count; i++)
                        nameList.Add(table.Columns[i].ColumnName);
                }
            }
            else if (source is DataReaderSource)
            {
                var reader = ((DataReaderSource)source).DataReader;

                for (var i = 0; i < reader.FieldCount; i++)
                    nameList.Add(reader.GetName(i));
            }

            return nameList;
        }

        private void ResolveAutoMapByIndexerName()
        {
            // An empty name list leaves resolved false and throws with no inner exception. A name
            // that cmf does not contain is skipped rather than treated as a failure.
            var resolved = false;
            Exception error = null;

            try
            {
                var nameList = GetSourceColumnNames();

                if (nameList.Count > 0)
                {
                    foreach (var name in nameList)
                    {
                        if (!_context.Table.cmf.ContainsKey(name))
                            continue;

                        // The accessor reads the source by column name through an indexer, and the
                        // descriptor is added to both the reader and merge lists.
                        var columnDefinition = FindColumn(name, _context.IsTempTable, _useExact, false);
                        // Every AutoMap mode fills the descriptor the same way: Formula gets the
                        // column Name, Expression and SourceName get DataTypeName, and
                        // DestinationName gets DefaultExpression.
                        var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateIndexerAccessor(name), Column = columnDefinition, Formula = columnDefinition.Name, Expression = columnDefinition.DataTypeName, SourceName = columnDefinition.DataTypeName, DestinationName = columnDefinition.DefaultExpression };

                        _context.ReaderColumns.Add(columnMapping);
                        _context.MergeColumns.Add(columnMapping);
                    }

                    resolved = true;
                }
            }
            catch (Exception err)
            {
                error = err;
            }

            if (!resolved)
                throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", error);
        }

        private void ResolveAutoMapByName()
        {
            var resolved = false;
            Exception error = null;

            try
            {
                // Names come from GetSourceMemberNames, so object lists, expando lists and the
                // _sourceType fallback all work here, unlike in ByIndexerName.
                List<string> nameList = GetSourceMemberNames();

                if (nameList.Count > 0)
                {
                    foreach (var name in nameList)
                    {
                        if (!_context.Table.cmf.ContainsKey(name))
                            continue;

                        var columnDefinition = FindColumn(name, _context.IsTempTable, _useExact, false);
                        var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(name), Column = columnDefinition, Formula = columnDefinition.Name, Expression = columnDefinition.DataTypeName, SourceName = columnDefinition.DataTypeName, DestinationName = columnDefinition.DefaultExpression };

                        // With AutoMapKeyName 'Id', either a source member named 'Id' or a member
                        // whose destination column is named 'Id' becomes a key. The key also
                        // enters AuditColumns, the list later used as the key set.
                        if (!string.IsNullOrEmpty(_autoMapKeyName) && (_autoMapKeyName == name || _autoMapKeyName == columnDefinition.Name))
                            columnMapping.IsKey = true;

                        if (columnMapping.IsKey)
                            _context.AuditColumns.Add(columnMapping);

                        _context.ReaderColumns.Add(columnMapping);
                        _context.MergeColumns.Add(columnMapping);
                    }

                    resolved = true;
                }
            }
            catch (Exception err)
            {
                error = err;
            }

            if (!resolved)
                throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", error);
        }

        private void ResolveAutoMapByOrdinal()
        {
            var resolved = false;
            Exception error = null;

            try
            {
                var source = _context.DataSource;
                // The column count comes from the wrapped table, the reader, or the first row's
                // table. Any other source gives -1, which leaves the mapping unresolved; an empty
                // row sequence throws from First and is reported through the same error.
                var count = source is DataTableSource ? ((DataTableSource)source).SourceTable.Columns.Count : source is DataReaderSource ? ((DataReaderSource)source).DataReader.FieldCount : source is DataRowSource ? ((DataRowSource)source).RowSequence.First().Table.Columns.Count : source is IDataReader ? ((IDataReader)source).FieldCount : -1;

                if (count != -1)
                {
                    var nameListIndex = 0;

                    // Destination columns are walked in schema order, pairing each column taken
                    // with the next source ordinal until every source ordinal has been used.
                    for (var i = 0; i < _context.Table.cmc.Count; i++)
                    {
                        if (nameListIndex == count)
                            break;

                        var columnDefinition = _context.Table.cmc[i];

                        // For inserts, columns flagged IsNullableColumn are skipped without using
                        // up a source ordinal. With 3 source columns and destinations A to E where
                        // only A is flagged, the result is 0→B, 1→C, 2→D, and E stays unmapped.
                        if (_actionType == BulkOperationActionType.Insert && columnDefinition.IsNullableColumn)
                            continue;

                        var columnMapping = new ColumnDescriptor { Accessor = source.CreateIndexerAccessor(nameListIndex), Column = columnDefinition, Formula = columnDefinition.Name, Expression = columnDefinition.DataTypeName, SourceName = columnDefinition.DataTypeName, DestinationName = columnDefinition.DefaultExpression };

                        _context.ReaderColumns.Add(columnMapping);
                        _context.MergeColumns.Add(columnMapping);
                        nameListIndex++;
                    }

                    resolved = true;
                }
            }
            catch (Exception err)
            {
                error = err;
            }

            if (!resolved)
                throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", error);
        }

        private void ValidateBatchDelayInterval()
        {
            // Zero or more passes; there is no upper bound.
            if (_batchDelayInterval < 0)
                throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
        }

        private void ValidateBatchSize()
        {
            // The range is inclusive: 0 and 1,000,000 both pass, while 1,000,001 fails.
            if (_batchSize < 0 || _batchSize > 1000000)
                throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
        }

        private void ValidateBatchTimeout()
        {
            if (_batchTimeout < 0)
                throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
        }

        private bool HasInputOutputExpression()
        {
            return _inputOutputExpression != null;
        }

        private bool HasMergeMatchedAndOneNotConditionExpression()
        {
            return _mergeMatchedAndOneNotConditionExpression != null;
        }

        private bool HasMergeMatchedAndConditionExpression()
        {
            return _mergeMatchedAndConditionExpression != null;
        }

        private bool HasIgnoreOnMergeInsertExpression()
        {
            return _ignoreOnMergeInsertExpression != null;
        }

        private bool HasIgnoreOnMergeUpdateExpression()
        {
            return _ignoreOnMergeUpdateExpression != null;
        }

        private bool HasInputExpression()
        {
            return _inputExpression != null;
        }

        private bool HasOutputExpression()
        {
            return _outputExpression != null;
        }

        private bool HasPrimaryKeyExpression()
        {
            return _primaryKeyExpression != null;
        }

        private bool HasSynchronizeDeleteKeySubsetExpression()
        {
            return _synchronizeDeleteKeySubsetExpression != null;
        }

        private void ResolveMergeMatchedAndOneNotConditionExpression()
        {
            foreach (var accessor in LambdaExtensions.GetAccessors(_mergeMatchedAndOneNotConditionExpression))
            {
                // Descriptors are matched by the text of their accessor, and only the first reader
                // descriptor with that text is used. When a member appears as both input and
                // output, the earlier input descriptor is the one flagged.
                var columnMapping = _context.ReaderColumns.FirstOrDefault(i => i.Accessor.ToString() == accessor.ToString());
                if (columnMapping == null)
                    continue;

                _context.IgnoredColumns.Add(columnMapping);
            }
        }

        private void ResolveMergeMatchedAndConditionExpression()
        {
            foreach (var accessor in LambdaExtensions.GetAccessors(_mergeMatchedAndConditionExpression))
            {
                // Same text match; the first matching reader descriptor joins TargetColumns.
                var columnMapping = _context.ReaderColumns.FirstOrDefault(i => i.Accessor.ToString() == accessor.ToString());
                if (columnMapping == null)
                    continue;

                _context.TargetColumns.Add(columnMapping);
            }
        }

        private void ResolveIgnoreOnMergeInsertExpression()
        {
            foreach (var accessor in LambdaExtensions.GetAccessors(_ignoreOnMergeInsertExpression))
            {
                // Same text match; IsComputed is set on the first matching descriptor only.
                var columnMapping = _context.ReaderColumns.FirstOrDefault(i => i.Accessor.ToString() == accessor.ToString());
                if (columnMapping == null)
                    continue;

                columnMapping.IsComputed = true;
            }
        }

        private void ResolveIgnoreOnMergeUpdateExpression()
        {
            foreach (var accessor in LambdaExtensions.GetAccessors(_ignoreOnMergeUpdateExpression))
            {
                // Same text match; IsSpecial is set on the first matching descriptor only.
                var columnMapping = _context.ReaderColumns.FirstOrDefault(i => i.Accessor.ToString() == accessor.ToString());
                if (columnMapping == null)
                    continue;

                columnMapping.IsSpecial = true;
            }
        }

        private void ResolveInputOutputExpression()
        {
            // Two passes over the same accessors. The first builds Input descriptors for the
            // reader and merge lists, the second Output descriptors for the reader and source
            // lists. Each pass has its own wrapper, so the message tells which direction failed.
            try
            {
                foreach (var accessor in LambdaExtensions.GetAccessors(_inputOutputExpression))
                {
                    var name = accessor.ToString();
                    var member = accessor.Members.Last();
                    string attributeName = null;

                    // Column name resolution order: an explicit ColumnNameDictionary entry, then a
                    // [Column] attribute name that resolves to an existing column, else the
                    // accessor text. A member FullName with [Column("full_name")] maps to
                    // full_name only if such a column exists.
                    if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(name))
                        attributeName = ColumnNameDictionary[name];
                    else if (!TryGetColumnAttributeName(member, out attributeName) || !TryFindColumn(attributeName, _context.IsTempTable, _useExact, false))
                        attributeName = name;

                    // A member that fails to resolve either expands into its nested properties or
                    // has its exception rethrown.
                    try
                    {
                        var columnDefinition = FindColumn(attributeName, _context.IsTempTable, _useExact, false);
                        var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(accessor), Column = columnDefinition, Direction = ColumnMappingDirectionType.Input };
                        columnMapping.Formula = columnMapping.Column.Name;
                        columnMapping.Expression = columnMapping.Column.DataTypeName;
                        columnMapping.SourceName = columnMapping.Expression;
                        columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                        _context.ReaderColumns.Add(columnMapping);
                        _context.MergeColumns.Add(columnMapping);
                    }
                    catch
                    {
                        #region Allow basic platform type from class options
                        var property = member as PropertyInfo;

                        // Nested expansion needs extended features and a class-typed property
                        // other than string. Each public property not marked [NotMapped] is tried
                        // under 'accessor.Property'; Address.City is tried as 'Address.City', and
                        // the first FindColumn branch also matches a column named 'Address_City'.
                        if (_useExtendedFeatures && property != null && property.PropertyType.IsClassCore() && property.PropertyType != typeof(string))
                        {
                            foreach (var ii in property.PropertyType.GetProperties())
                            {
                                if (IsNotMapped(ii))
                                    continue;

                                var iname = "";
                                var fullName = accessor + "." + ii.Name;

                                if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(fullName))
                                    iname = ColumnNameDictionary[fullName];
                                else if (!TryGetColumnAttributeName(ii, out iname) || !TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                {
                                    iname = accessor + "." + ii.Name;

                                    // Nested properties without a matching column are skipped
                                    // silently instead of failing the whole expression.
                                    if (!TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                        continue;
                                }

                                var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(fullName), Column = FindColumn(iname, _context.IsTempTable, _useExact, false), Direction = ColumnMappingDirectionType.Input };
                                columnMapping.Formula = columnMapping.Column.Name;
                                columnMapping.Expression = columnMapping.Column.DataTypeName;
                                columnMapping.SourceName = columnMapping.Expression;
                                columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                                _context.ReaderColumns.Add(columnMapping);
                                _context.MergeColumns.Add(columnMapping);
                            }
                        }
                        else
                        {
                            // The bare throw keeps the original exception and stack trace for the
                            // outer wrapper.
                            throw;
                        }
                        #endregion
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving ColumnInput expression. See the inner exception for details.", err);
            }

            try
            {
                // Second pass: identical name resolution, but each descriptor has Output direction
                // and goes to the source list instead of the merge list.
                foreach (var accessor in LambdaExtensions.GetAccessors(_inputOutputExpression))
                {
                    var name = accessor.ToString();
                    var member = accessor.Members.Last();
                    string attributeName = null;

                    if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(name))
                        attributeName = ColumnNameDictionary[name];
                    else if (!TryGetColumnAttributeName(member, out attributeName) || !TryFindColumn(attributeName, _context.IsTempTable, _useExact, false))
                        attributeName = name;

                    try
                    {
                        var columnDefinition = FindColumn(attributeName, _context.IsTempTable, _useExact, false);
                        var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(accessor), Column = columnDefinition, Direction = ColumnMappingDirectionType.Output };
                        columnMapping.Formula = columnMapping.Column.Name;
                        columnMapping.Expression = columnMapping.Column.DataTypeName;
                        columnMapping.SourceName = columnMapping.Expression;
                        columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                        _context.ReaderColumns.Add(columnMapping);
                        _context.SourceColumns.Add(columnMapping);
                    }
                    catch
                    {
                        #region Allow basic platform type from class options
                        var property = member as PropertyInfo;

                        if (_useExtendedFeatures && property != null && property.PropertyType.IsClassCore() && property.PropertyType != typeof(string))
                        {
                            foreach (var ii in property.PropertyType.GetProperties())
                            {
                                if (IsNotMapped(ii))
                                    continue;

                                var iname = "";
                                var fullName = accessor + "." + ii.Name;

                                if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(fullName))
                                    iname = ColumnNameDictionary[fullName];
                                else if (!TryGetColumnAttributeName(ii, out iname) || !TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                {
                                    iname = accessor + "." + ii.Name;

                                    if (!TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                        continue;
                                }

                                var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(fullName), Column = FindColumn(iname, _context.IsTempTable, _useExact, false), Direction = ColumnMappingDirectionType.Output };
                                columnMapping.Formula = columnMapping.Column.Name;
                                columnMapping.Expression = columnMapping.Column.DataTypeName;
                                columnMapping.SourceName = columnMapping.Expression;
                                columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                                _context.ReaderColumns.Add(columnMapping);
                                _context.SourceColumns.Add(columnMapping);
                            }
                        }
                        else
                        {
                            throw;
                        }
                        #endregion
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving ColumnOutput expression. See the inner exception for details.", err);
            }
        }

        private void ResolveInputExpression()
        {
            // Same name resolution and nested fallback as the first pass of
            // ResolveInputOutputExpression, producing Input descriptors in the reader and merge
            // lists.
            try
            {
                foreach (var accessor in LambdaExtensions.GetAccessors(_inputExpression))
                {
                    var name = accessor.ToString();
                    var member = accessor.Members.Last();
                    string attributeName = null;

                    if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(name))
                        attributeName = ColumnNameDictionary[name];
                    else if (!TryGetColumnAttributeName(member, out attributeName) || !TryFindColumn(attributeName, _context.IsTempTable, _useExact, false))
                        attributeName = name;

                    try
                    {
                        var columnDefinition = FindColumn(attributeName, _context.IsTempTable, _useExact, false);
                        var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(accessor), Column = columnDefinition, Direction = ColumnMappingDirectionType.Input };
                        columnMapping.Formula = columnMapping.Column.Name;
                        columnMapping.Expression = columnMapping.Column.DataTypeName;
                        columnMapping.SourceName = columnMapping.Expression;
                        columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                        _context.ReaderColumns.Add(columnMapping);
                        _context.MergeColumns.Add(columnMapping);
                    }
                    catch
                    {
                        #region Allow basic platform type from class options
                        var property = member as PropertyInfo;

                        // Expansion is one level deep: properties of the nested class are mapped
                        // as plain values and never expanded further.
                        if (_useExtendedFeatures && property != null && property.PropertyType.IsClassCore() && property.PropertyType != typeof(string))
                        {
                            foreach (var ii in property.PropertyType.GetProperties())
                            {
                                if (IsNotMapped(ii))
                                    continue;

                                var iname = "";
                                var fullName = accessor + "." + ii.Name;

                                if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(fullName))
                                    iname = ColumnNameDictionary[fullName];
                                else if (!TryGetColumnAttributeName(ii, out iname) || !TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                {
                                    iname = accessor + "." + ii.Name;

                                    if (!TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                        continue;
                                }

                                var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(fullName), Column = FindColumn(iname, _context.IsTempTable, _useExact, false), Direction = ColumnMappingDirectionType.Input };
                                columnMapping.Formula = columnMapping.Column.Name;
                                columnMapping.Expression = columnMapping.Column.DataTypeName;
                                columnMapping.SourceName = columnMapping.Expression;
                                columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                                _context.ReaderColumns.Add(columnMapping);
                                _context.MergeColumns.Add(columnMapping);
                            }
                        }
                        else
                        {
                            throw;
                        }
                        #endregion
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving ColumnInput expression. See the inner exception for details.", err);
            }
        }

        private void ResolveOutputExpression()
        {
            // Same resolution as the input resolver, but the descriptors are Output and go to the
            // reader and source lists, so the values are read back rather than written.
            try
            {
                foreach (var accessor in LambdaExtensions.GetAccessors(_outputExpression))
                {
                    var name = accessor.ToString();
                    var member = accessor.Members.Last();
                    string attributeName = null;

                    if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(name))
                        attributeName = ColumnNameDictionary[name];
                    else if (!TryGetColumnAttributeName(member, out attributeName) || !TryFindColumn(attributeName, _context.IsTempTable, _useExact, false))
                        attributeName = name;

                    try
                    {
                        var columnDefinition = FindColumn(attributeName, _context.IsTempTable, _useExact, false);
                        var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(accessor), Column = columnDefinition, Direction = ColumnMappingDirectionType.Output };
                        columnMapping.Formula = columnMapping.Column.Name;
                        columnMapping.Expression = columnMapping.Column.DataTypeName;
                        columnMapping.SourceName = columnMapping.Expression;
                        columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                        _context.ReaderColumns.Add(columnMapping);
                        _context.SourceColumns.Add(columnMapping);
                    }
                    catch
                    {
                        #region Allow basic platform type from class options
                        var property = member as PropertyInfo;

                        // As with input, a failure on a member that is not a class, or with
                        // extended features off, is rethrown and then wrapped as a ColumnOutput
                        // error.
                        if (_useExtendedFeatures && property != null && property.PropertyType.IsClassCore() && property.PropertyType != typeof(string))
                        {
                            foreach (var ii in property.PropertyType.GetProperties())
                            {
                                if (IsNotMapped(ii))
                                    continue;

                                var iname = "";
                                var fullName = accessor + "." + ii.Name;

                                if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(fullName))
                                    iname = ColumnNameDictionary[fullName];
                                else if (!TryGetColumnAttributeName(ii, out iname) || !TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                {
                                    iname = accessor + "." + ii.Name;

                                    if (!TryFindColumn(iname, _context.IsTempTable, _useExact, false))
                                        continue;
                                }

                                var columnMapping = new ColumnDescriptor { Accessor = _context.DataSource.CreateAccessor(fullName), Column = FindColumn(iname, _context.IsTempTable, _useExact, false), Direction = ColumnMappingDirectionType.Output };
                                columnMapping.Formula = columnMapping.Column.Name;
                                columnMapping.Expression = columnMapping.Column.DataTypeName;
                                columnMapping.SourceName = columnMapping.Expression;
                                columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                                _context.ReaderColumns.Add(columnMapping);
                                _context.SourceColumns.Add(columnMapping);
                            }
                        }
                        else
                        {
                            throw;
                        }
                        #endregion
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving ColumnOutput expression. See the inner exception for details.", err);
            }
        }

        private void ResolvePrimaryKeyExpression()
        {
            try
            {
                // Key members use the same name resolution order as the input and output
                // expressions.
                foreach (var accessor in LambdaExtensions.GetAccessors(_primaryKeyExpression))
                {
                    var name = accessor.ToString();
                    var member = accessor.Members.Last();
                    string attributeName = null;

                    if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(name))
                        attributeName = ColumnNameDictionary[name];
                    else if (!TryGetColumnAttributeName(member, out attributeName) || !TryFindColumn(attributeName, _context.IsTempTable, _useExact, false))
                        attributeName = name;

                    // A match needs both the same column object and the same accessor text. A
                    // member mapped to the same column through a different accessor gets a second
                    // descriptor.
                    var sourceAccessor = _context.DataSource.CreateAccessor(accessor);
                    var columnDefinition = FindColumn(attributeName, _context.IsTempTable, _useExact, false);
                    var found = false;

                    // Already mapped to source, so just flag
                    foreach (var iii in _context.MergeColumns)
                    {
                        if (iii.Column != columnDefinition || iii.Accessor.ToString() != sourceAccessor.ToString())
                            continue;

                        found = true;

                        // An already flagged descriptor is not added to the key list again, so
                        // naming a member twice does not duplicate keys.
                        if (iii.IsKey)
                            break;

                        iii.IsKey = true;
                        _context.AuditColumns.Add(iii);
                        break;
                    }

                    if (found)
                        continue;

                    // A key member that is not mapped yet gets a new descriptor with direction
                    // None. It is placed in the reader, merge and key lists, so it also takes part
                    // in the merge columns.
                    var columnMapping = new ColumnDescriptor { Accessor = sourceAccessor, Column = columnDefinition, Direction = ColumnMappingDirectionType.None };
                    columnMapping.Formula = columnMapping.Column.Name;
                    columnMapping.Expression = columnMapping.Column.DataTypeName;
                    columnMapping.SourceName = columnMapping.Expression;
                    columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                    _context.ReaderColumns.Add(columnMapping);
                    _context.MergeColumns.Add(columnMapping);
                    _context.AuditColumns.Add(columnMapping);
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression. See the inner exception for details.", err);
            }
        }

        private void ResolveSynchronizeDeleteKeySubsetExpression()
        {
            try
            {
                // Same name resolution as the key expression; the result feeds only
                // ExcludedColumns.
                foreach (var accessor in LambdaExtensions.GetAccessors(_synchronizeDeleteKeySubsetExpression))
                {
                    var name = accessor.ToString();
                    var member = accessor.Members.Last();
                    string attributeName = null;

                    if (ColumnNameDictionary != null && ColumnNameDictionary.ContainsKey(name))
                        attributeName = ColumnNameDictionary[name];
                    else if (!TryGetColumnAttributeName(member, out attributeName) || !TryFindColumn(attributeName, _context.IsTempTable, _useExact, false))
                        attributeName = name;

                    var sourceAccessor = _context.DataSource.CreateAccessor(accessor);
                    var columnDefinition = FindColumn(attributeName, _context.IsTempTable, _useExact, false);
                    var found = false;

                    // Already mapped to source, so just flag
                    foreach (var iii in _context.MergeColumns)
                    {
                        if (iii.Column != columnDefinition || iii.Accessor.ToString() != sourceAccessor.ToString())
                            continue;

                        found = true;

                        // A descriptor is added to ExcludedColumns at most once, even if the
                        // expression names it repeatedly.
                        if (_context.ExcludedColumns.Contains(iii))
                            break;

                        _context.ExcludedColumns.Add(iii);
                        break;
                    }

                    if (found)
                        continue;

                    // A member not mapped yet gets a descriptor that lives only in
                    // ExcludedColumns, not in the reader or merge lists.
                    var columnMapping = new ColumnDescriptor { Accessor = sourceAccessor, Column = columnDefinition, Direction = ColumnMappingDirectionType.None };
                    columnMapping.Formula = columnMapping.Column.Name;
                    columnMapping.Expression = columnMapping.Column.DataTypeName;
                    columnMapping.SourceName = columnMapping.Expression;
                    columnMapping.DestinationName = columnMapping.Column.DefaultExpression;

                    _context.ExcludedColumns.Add(columnMapping);
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.", err);
            }
        }

        private bool HasMappingByExpression()
        {
            // True when KeyColumns holds any descriptor. ResolveColumnMappings puts a mapping
            // there when amk is set and neither aml is non-empty nor amm differs from -1.
            return _context.KeyColumns.Count > 0;
        }

        private bool HasMappingByName()
        {
            // True when InsertColumns holds any descriptor, which happens for mappings with a
            // non-empty aml.
            return _context.InsertColumns.Count > 0;
        }

        private bool HasMappingByOrdinal()
        {
            // True when UpdateColumns holds any descriptor, which happens for mappings whose amm
            // is not -1 and whose aml is empty.
            return _context.UpdateColumns.Count > 0;
        }

        private bool HasNoComputedColumns()
        {
            return _context.ComputedColumns.Count == 0;
        }

        private void ResolveCaseSensitiveColumns()
        {
            try
            {
                var match = new Dictionary<string, MappedColumn>();

                foreach (var i in _context.Table.cmc)
                    match.Add(i.Name, i);

                foreach (var i in _context.NullableColumns)
                {
                    if (!match.ContainsKey(i.Formula))
                        throw new Exception($"The following column could not be found in the table schema: '{i.Formula}'");

                    i.Column = match[i.Formula];
                }
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", err);
            }
        }

        private void ResolveCaseInsensitiveColumns()
        {
            try
            {
                var match = new Dictionary<string, MappedColumn>();
                var dup = new HashSet<string>();

                foreach (var i in _context.Table.cmc)
                {
                    var key = i.Name.ToLower_InvariantCulture_Core();

                    if (!match.ContainsKey(key))
                        match.Add(key, i);
                    else
                        dup.Add(key);
                }

                foreach (var i in _context.ComputedColumns)
                {
                    var key = i.Formula.ToLower_InvariantCulture_Core();

                    if (dup.Contains(key) || !match.ContainsKey(key))
                        throw new Exception($"The following column could not be found or have been found more then once in the table schema: '{i.Formula}'");

                    i.Column = match[key];
                }
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", err);
            }
        }

        /// <summary>
        /// Turns any failure, including a KeyNotFoundException from the cmf lookup, into false.
        /// With allowMissing true, a null result also counts as not found.
        /// </summary>
        private bool TryFindColumn(string name, bool isCaseSensitive, bool allowAlternate, bool allowMissing)
        {
            try
            {
                return FindColumn(name, isCaseSensitive, allowAlternate, allowMissing) != null;
            }
            catch
            {
                return false;
            }
        }

        private MappedColumn FindColumn(string name, bool isCaseSensitive, bool allowAlternate, bool allowMissing)
        {
            // Dots become underscores for the alternate name, so 'Address.City' also tries
            // 'Address_City'.
            var alternate = name.Replace(".", "_");

            // This branch tries cme with the exact name, then cme with the alternate.
            if (isCaseSensitive)
            {
                if (_context.Table.cme.ContainsKey(name))
                    return _context.Table.cme[name];

                if (_context.Table.cme.ContainsKey(alternate))
                    return _context.Table.cme[alternate];

                // With allowAlternate, the name falls through to cmf unless cmh contains the
                // alternate. A name absent from cmf then throws KeyNotFoundException from the
                // indexer rather than the 'Missing' exception.
                if (allowAlternate)
                {
                    if (_context.Table.cmh.Contains(alternate))
                        throw new Exception("Missing: " + name);

                    return _context.Table.cmf[name];
                }

                throw new Exception("Missing: " + name);
            }

            // Other branch: only cmf is consulted, and the alternate is never tried as a key.
            if (!_context.Table.cmf.ContainsKey(name))
            {
                // When mapping direction input
                if (allowMissing)
                    return null;

                throw new Exception("Missing: " + name);
            }

            // Even when cmf contains the name, an alternate listed in cmh makes the lookup fail.
            if (_context.Table.cmh.Contains(alternate))
                throw new Exception("Missing: " + name);

            return _context.Table.cmf[name];
        }

        private void ResolveDirtyColumnNames()
        {
            try
            {
                foreach (var i in _context.DirtyColumns)
                {
                    i.SourceName = !string.IsNullOrEmpty(i.Mapping.amj) ? i.Mapping.amj : i.Column.Name;
                    i.DestinationName = i.Column.DefaultExpression;
                }
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by expression. See the inner exception for details.", err);
            }
        }

        private void ResolveMappingByExpression()
        {
            try
            {
                foreach (var i in _context.KeyColumns)
                {
                    // Takes amk, which is the same object as amz when the two are equal. It then
                    // looks for exactly one attribute whose type is named ColumnAttribute: on the
                    // enum field named by the last dotted segment of the expression text when the
                    // expression's Type is an enum, otherwise on the Type itself.
                    var expression = i.Mapping.amz == i.Mapping.amk ? i.Mapping.amz : i.Mapping.amk;
                    var type = expression.Type;
                    var attributes = type.IsEnumCore() ? type.GetFieldCore(expression.ToString().Split('.').Last()).GetCustomAttributes(false).Where(ii => ii.GetType().Name == "ColumnAttribute").ToArray() : type.GetCustomAttributesCore(false).Where(ii => ii.GetType().Name == "ColumnAttribute").ToArray();

                    if (attributes.Length == 1)
                    {
                        var attribute = attributes[0];
                        var member = attribute.GetType().GetPropertyCore("Name");

                        if (member != null)
                        {
                            var value = member.GetValue(attribute, null);

                            if (value != null)
                            {
                                var attributeName = value.ToString();

                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    try
                                    {
                                        // An attribute name is tried with the descriptor's
                                        // IsIgnored flag selecting the FindColumn branch. If that
                                        // lookup throws, the exception is swallowed and the
                                        // name-based path below runs instead.
                                        i.Column = FindColumn(attributeName, i.IsIgnored, _useExact, false);
                                        i.Formula = i.Column.Name;
                                        i.Expression = i.Column.DataTypeName;
                                        i.SourceName = !string.IsNullOrEmpty(i.Mapping.amj) ? i.Mapping.amj : i.Expression;
                                        i.DestinationName = i.Column.DefaultExpression;

                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // Fallback name: the descriptor's accessor text when amz and amk are the same
                    // object, otherwise the single accessor extracted from amk.
                    var name = i.Mapping.amz == i.Mapping.amk ? i.Accessor.ToString() : LambdaExtensions.GetSingleAccessor(i.Mapping.amk).ToString();
                    i.Column = FindColumn(name, i.IsIgnored, _useExact, false);
                    i.Formula = i.Column.Name;
                    i.Expression = i.Column.DataTypeName;
                    // SourceName prefers a non-empty amj from the mapping, otherwise the column's
                    // DataTypeName.
                    i.SourceName = !string.IsNullOrEmpty(i.Mapping.amj) ? i.Mapping.amj : i.Expression;
                    i.DestinationName = i.Column.DefaultExpression;
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving mapping by expression. See the inner exception for details.", err);
            }
        }

        private void ResolveMappingByName()
        {
            try
            {
                // Descriptors cannot be removed while InsertColumns is being enumerated, so
                // removals are collected first.
                var remove = new List<ColumnDescriptor>();

                foreach (var columnMapping in _context.InsertColumns)
                {
                    // IsIgnored selects the FindColumn branch, and IsExcluded, copied from the
                    // mapping's IsOptional, lets a missing column return null, which only happens
                    // in the second branch.
                    columnMapping.Column = FindColumn(columnMapping.Mapping.DestinationName, columnMapping.IsIgnored, _useExact, columnMapping.IsExcluded);

                    // An optional mapping whose column is absent is dropped from the reader,
                    // insert and merge lists instead of failing.
                    if (columnMapping.Column == null && columnMapping.IsExcluded)
                    {
                        remove.Add(columnMapping);
                        continue;
                    }

                    columnMapping.Formula = columnMapping.Column.Name;
                    columnMapping.Expression = columnMapping.Column.DataTypeName;
                    columnMapping.SourceName = !string.IsNullOrEmpty(columnMapping.Mapping.amj) ? columnMapping.Mapping.amj : columnMapping.Expression;
                }

                if (remove.Count > 0)
                    remove.ForEach(RemoveColumn);
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving mapping by name. See the inner exception for details", err);
            }
        }

        private void ResolveMappingByOrdinal()
        {
            try
            {
                foreach (var i in _context.UpdateColumns)
                {
                    // DestinationOrdinal indexes the schema column list directly; an index outside
                    // the list surfaces as the wrapped InvalidOperationException.
                    i.Column = _context.Table.cmc[i.Mapping.DestinationOrdinal];
                    i.Formula = i.Column.Name;
                    i.Expression = i.Column.DataTypeName;
                    i.SourceName = !string.IsNullOrEmpty(i.Mapping.amj) ? i.Mapping.amj : i.Expression;
                    i.DestinationName = i.Column.DefaultExpression;
                }
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", err);
            }
        }

        private void ValidateDuplicateDestination()
        {
            try
            {
                // Every descriptor's Formula is recorded, but only Input descriptors are checked.
                // An Input 'Name' followed by an Output 'Name' passes, while an Output 'Name'
                // followed by an Input 'Name' throws.
                var mapped = new HashSet<string>();

                foreach (var i in _context.ReaderColumns)
                {
                    if (i.Direction == ColumnMappingDirectionType.Input && mapped.Contains(i.Formula))
                        throw new Exception($"The following destionation column is mapped more then once: '{i.Formula}'.");

                    mapped.Add(i.Formula);
                }
            }
            catch (Exception err)
            {
                throw new Exception("One of your column have a destination mapped more then once. See the inner exception for details.", err);
            }
        }

        private void ValidateDestinationResolved()
        {
            var valid = true;

            // Formula-direction descriptors are exempt. Any other descriptor without a destination
            // column fails the whole run, and the message does not say which one.
            foreach (var i in _context.ReaderColumns)
            {
                if (i.Direction == ColumnMappingDirectionType.Formula)
                    continue;

                if (i.Column == null)
                {
                    valid = false;
                    break;
                }
            }

            if (!valid)
                throw new Exception("An error occured while resolve the destination column mapping.");
        }

        private void ValidateDestinationOrdinal()
        {
            try
            {
                // Ordinals must lie between 0 and count - 1; with 5 schema columns, ordinal 5 is
                // rejected with the range 0 to 4 in the message.
                var count = _context.Table.cmc.Count;

                foreach (var i in _context.UpdateColumns)
                {
                    if (i.Mapping.amm < 0 || i.Mapping.amm >= count)
                        throw new Exception($"The destination ordinal: '{i.Mapping.amm}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
                }
            }
            catch (Exception err)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", err);
            }
        }

        private bool HasSourceByExpression()
        {
            // True when OutputColumns holds a descriptor: a mapping whose amz is set and that sets
            // neither a non-empty ana nor an anb other than -1.
            return _context.OutputColumns.Count > 0;
        }

        private bool HasSourceByName()
        {
            // True when InputColumns holds a descriptor, which happens for mappings with a
            // non-empty ana.
            return _context.InputColumns.Count > 0;
        }

        private bool HasSourceByOrdinal()
        {
            // True when InputOutputColumns holds a descriptor, which happens for mappings whose
            // anb is not -1 and whose ana is empty.
            return _context.InputOutputColumns.Count > 0;
        }

        private bool HasSourceConstant()
        {
            // True when SpecialColumns holds a descriptor: a mapping with a non-null anc and none
            // of ana, anb or amz set.
            return _context.SpecialColumns.Count > 0;
        }

        private bool HasSourceFactory()
        {
            // True when AutoTruncateColumns holds a descriptor: a mapping with a non-null ane and
            // no earlier source field set.
            return _context.AutoTruncateColumns.Count > 0;
        }

        private bool CanValidateSourceOrdinal()
        {
            // Tables and readers always qualify; row sources qualify only when they are not
            // streaming; every other source skips the ordinal range check.
            var source = _context.DataSource;

            if (source is DataTableSource || source is DataReaderSource)
                return true;

            if (source is DataRowSource)
                return !source.IsStreaming;

            return false;
        }

        private List<string> GetSourceColumnNamesForMapping()
        {
            // Same listing as GetSourceColumnNames, used by the name-based source step. An object
            // list produces an empty list, which makes ResolveSourceByName build accessors without
            // checking names.
            var nameList = new List<string>();
            var source = _context.DataSource;

            if (source is DataTableSource)
            {
                var table = ((DataTableSource)source).SourceTable;

                for (var i = 0; i < table.Columns.Count; i++)
                    nameList.Add(table.Columns[i].ColumnName);
            }
            else if (source is DataRowSource)
            {
                var firstRow = ((DataRowSource)source).RowSequence.FirstOrDefault();

                if (firstRow != null)
                {
                    var table = firstRow.Table;

                    for (var i = 0; i < table.Columns.Count; i++)
                        nameList.Add(table.Columns[i].ColumnName);
                }
            }
            else if (source is DataReaderSource)
            {
                var reader = ((DataReaderSource)source).DataReader;

                for (var i = 0; i < reader.FieldCount; i++)
                    nameList.Add(reader.GetName(i));
            }

            return nameList;
        }

        private void ResolveSourceByExpression()
        {
            try
            {
                // The single accessor extracted from amz is turned into an accessor on the wrapped
                // source.
                foreach (var i in _context.OutputColumns)
                {
                    var accessor = LambdaExtensions.GetSingleAccessor(i.Mapping.amz);
                    i.Accessor = _context.DataSource.CreateAccessor(accessor);
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", err);
            }
        }

        private void ResolveSourceByName()
        {
            // destinationName is declared outside the try so the error can report which mapping's
            // ana failed, together with every available source name.
            string destinationName = null;
            List<string> nameList = GetSourceColumnNamesForMapping();

            // Two lookups over the same names, one case-insensitive and one ordinal, each with its
            // own duplicate set. Source columns 'Name' and 'NAME' count as a duplicate only in the
            // case-insensitive lookup.
            var tableDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var tableDictionaryDuplicate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var dataReaderDictionary = new Dictionary<string, string>();
            var dataReaderDictionaryDuplicate = new HashSet<string>();

            try
            {
                foreach (var i in nameList)
                {
                    if (tableDictionary.ContainsKey(i))
                        tableDictionaryDuplicate.Add(i);
                    else
                        tableDictionary.Add(i, i);

                    if (dataReaderDictionary.ContainsKey(i))
                        dataReaderDictionaryDuplicate.Add(i);
                    else
                        dataReaderDictionary.Add(i, i);
                }

                foreach (var i in _context.InputColumns)
                {
                    var name = i.Mapping.ana;
                    destinationName = name;

                    // Names starting with '(?' are passed to the Accessor constructor unchanged
                    // and never checked against the source; this test already covers '(??'.
                    if (i.Mapping.ana.StartsWith_InvariantCulture_Core("(?") || i.Mapping.ana.StartsWith_InvariantCulture_Core("(??"))
                        i.Accessor = new Accessor(i.Mapping.ana);
                    else if (nameList.Count == 0)
                    {
                        // With no known source column names, as for object lists or empty row
                        // sources, nothing is checked. IsNullable descriptors use the name as
                        // given; the others get the '(?i:)' prefix before CreateAccessor.
                        if (i.IsNullable)
                            i.Accessor = _context.DataSource.CreateAccessor(name);
                        else
                            i.Accessor = _context.DataSource.CreateAccessor("(?i:)" + name);
                    }
                    else if (i.IsNullable)
                    {
                        // IsNullable comes from the mapping's source case flag. Such names must
                        // match a source column exactly and be unique under exact comparison.
                        if (dataReaderDictionary.ContainsKey(name))
                        {
                            if (dataReaderDictionaryDuplicate.Contains(name))
                                throw new Exception("Duplicate Name");

                            i.Accessor = _context.DataSource.CreateAccessor(name);
                        }
                        else
                            throw new Exception("Column not found");
                    }
                    else if (tableDictionary.ContainsKey(name))
                    {
                        // Otherwise the match ignores case, and the accessor uses the source's own
                        // spelling stored as the dictionary value: 'name' against a source column
                        // 'Name' builds an accessor for 'Name'.
                        if (tableDictionaryDuplicate.Contains(name))
                            throw new Exception("Duplicate Name");

                        i.Accessor = _context.DataSource.CreateAccessor(tableDictionary[name]);
                    }
                    else
                        throw new Exception("Column not found.");
                }
            }
            catch (Exception err)
            {
                // The failing name and the comma-separated list of valid names go into an
                // intermediate inner exception.
                var data = string.Join(",", nameList);
                var newException = new Exception($"Column Name: '{destinationName}', Valid Value: \"{data}\"", err);
                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", newException);
            }
        }

        private void ResolveSourceByOrdinal()
        {
            try
            {
                foreach (var i in _context.InputOutputColumns)
                {
                    // Reads by position through an indexer accessor. The range was checked
                    // beforehand only for table, reader or non-streaming row sources.
                    i.Accessor = _context.DataSource.CreateIndexerAccessor(i.Mapping.SourceOrdinal);
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", err);
            }
        }

        private void ResolveSourceConstant()
        {
            try
            {
                foreach (var i in _context.SpecialColumns)
                {
                    // Every row receives the same anc value through a constant accessor.
                    i.Accessor = new ConstantAccessor(i.Mapping.anc);
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", err);
            }
        }

        private void ResolveSourceFactory()
        {
            try
            {
                foreach (var i in _context.AutoTruncateColumns)
                {
                    // The ane delegate is wrapped in a DelegateAccessor, so values come from the
                    // delegate rather than from a source member.
                    i.Accessor = new DelegateAccessor(i.Mapping.ane);
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", err);
            }
        }

        private void ValidateSourceResolved()
        {
            var valid = true;

            // A merge descriptor passes with an accessor, a constant, a factory or a non-null amo.
            // Scanning stops at the first failure, and the message does not name it.
            foreach (var i in _context.MergeColumns)
            {
                if (i.Accessor != null)
                    continue;

                if (i.Mapping.anc != null)
                    continue;

                if (i.Mapping.ane != null)
                    continue;

                if (i.Mapping.amo == null)
                {
                    valid = false;
                    break;
                }
            }

            if (!valid)
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
        }

        private void ValidateSourceOrdinal()
        {
            try
            {
                var source = _context.DataSource;
                // The column count comes from the table, the reader or the first row in TypedList;
                // any other source yields -1, which no ordinal can satisfy. With 4 source columns,
                // ordinals 0 to 3 pass.
                var count = source is DataTableSource ? ((DataTableSource)source).SourceTable.Columns.Count :
                    source is DataReaderSource ? ((DataReaderSource)source).DataReader.FieldCount :
                    source is DataRowSource ? ((DataRowSource)source).TypedList[0].Table.Columns.Count : -1;

                foreach (var i in _context.InputOutputColumns)
                {
                    if (i.Mapping.SourceOrdinal < 0 || i.Mapping.SourceOrdinal >= count)
                        throw new Exception($"The source ordinal: '{i.Mapping.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
                }
            }
            catch (Exception err)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", err);
            }
        }

        private bool HasColumnMappings()
        {
            return _context.ColumnMappings.Count > 0;
        }

        private void AddIndexColumn()
        {
            // Appends one extra descriptor with a special accessor to the dirty and unchanged
            // lists. Oracle-family providers get an upper-case name, a double-quoted expression
            // and a NUMBER(38) definition; every other provider gets a bracketed int column.
            if (Provider == ProviderType.Oracle || Provider == ProviderType.OracleManaged || Provider == ProviderType.OracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracle || Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                var oracleIndex = new ColumnDescriptor
                {
                    Accessor = new SpecialAccessor(),
                    Formula = "DRALAVEL_INDEX",
                    SourceName = "DRALAVEL_INDEX",
                    Expression = "\"DRALAVEL_INDEX\"",
                    DestinationName = "DRALAVEL_INDEX",
                    Column = new MappedColumn { DefaultExpression = "DRALAVEL_INDEX", Name = "DRALAVEL_INDEX", ColumnName = "NUMBER(38)", DefaultValue = Provider == ProviderType.OracleDevArt ? 19 : 107 },
                    IsMatched = true,
                };

                _context.DirtyColumns.Add(oracleIndex);
                _context.UnchangedColumns.Add(oracleIndex);
                return;
            }

            var index = new ColumnDescriptor
            {
                Accessor = new SpecialAccessor(),
                Formula = "DRALAVEL_Index",
                SourceName = "DRALAVEL_Index",
                Expression = "[DRALAVEL_Index]",
                Column = new MappedColumn { Name = "DRALAVEL_Index", ColumnName = "int", DefaultValue = SqlDbType.Int },
                IsMatched = true,
            };

            _context.DirtyColumns.Add(index);
            _context.UnchangedColumns.Add(index);
        }

        private void CollectColumnMappings()
        {
            try
            {
                // Order: the public ColumnMappings first, then the untyped, basic and advanced
                // collections. An untyped entry that is not a ColumnMapping makes Cast throw
                // InvalidCastException, which is reported as a mapping error.
                _context.ColumnMappings.AddRange(_columnMappings.Select(i => i));

                if (_objectColumnMappings != null)
                    _context.ColumnMappings.AddRange(_objectColumnMappings.Cast<ColumnMapping>());

                if (_basicColumnMappings != null)
                    _context.ColumnMappings.AddRange(_basicColumnMappings.Select(i => i.Mapping));

                if (_advancedColumnMappings != null)
                    _context.ColumnMappings.AddRange(_advancedColumnMappings.Select(i => (ColumnMapping)i.InternalAdvanced));
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", err);
            }
        }

        private void SplitIdentityColumns()
        {
            // Every merge column goes to TargetOnlyColumns. Only those neither flagged
            // IsNullableColumn in the schema nor marked identity also go to SourceOnlyColumns.
            foreach (var columnMapping in _context.MergeColumns)
            {
                if (!columnMapping.Column.IsNullableColumn && !columnMapping.IsIdentity)
                    _context.SourceOnlyColumns.Add(columnMapping);

                _context.TargetOnlyColumns.Add(columnMapping);
            }
        }

        private void ResolveColumnMappings()
        {
            try
            {
                foreach (var i in _context.ColumnMappings)
                {
                    #region ColumnMapping to definition
                    // Each mapping gets one descriptor, which is always placed in the reader list.
                    // IsKey and IsExcluded come from IsPrimaryKey and IsOptional, and the lists
                    // below decide which resolvers see it.
                    var columnMappingDefinition = new ColumnDescriptor
                    {
                        Mapping = i,
                        Direction = i.Direction,
                        IsKey = i.IsPrimaryKey,
                        IsExcluded = i.IsOptional
                    };

                    _context.ReaderColumns.Add(columnMappingDefinition);
                    #endregion

                    #region Audit
                    // ami sets KeepIdentity for the whole context and adds the descriptor to
                    // WriterColumns; when amn is None the descriptor also joins the delete and
                    // source lists.
                    if (i.ami)
                    {
                        _context.KeepIdentity = true;
                        _context.WriterColumns.Add(columnMappingDefinition);

                        if (i.amn == ColumnMappingDirectionType.None)
                        {
                            _context.DeleteColumns.Add(columnMappingDefinition);
                            _context.SourceColumns.Add(columnMappingDefinition);
                        }
                    }
                    #endregion

                    #region Source and destination
                    // Source side: exactly one list is chosen, by the first field set in the order
                    // ana, anb (not -1), amz, anc, ane. A mapping that sets several is resolved
                    // only through the first.
                    if (!string.IsNullOrEmpty(i.ana))
                    {
                        _context.InputColumns.Add(columnMappingDefinition);
                    }
                    else if (i.anb != -1)
                    {
                        _context.InputOutputColumns.Add(columnMappingDefinition);
                    }
                    else if (i.amz != null)
                    {
                        _context.OutputColumns.Add(columnMappingDefinition);
                    }
                    else if (i.anc != null)
                    {
                        _context.SpecialColumns.Add(columnMappingDefinition);
                    }
                    else if (i.ane != null)
                    {
                        _context.AutoTruncateColumns.Add(columnMappingDefinition);
                    }

                    // Destination side: a non-empty aml, then an amm other than -1, then a
                    // non-null amk choose the insert, update or key list, again only the first
                    // that applies.
                    if (!string.IsNullOrEmpty(i.aml))
                    {
                        _context.InsertColumns.Add(columnMappingDefinition);
                    }
                    else if (i.amm != -1)
                    {
                        _context.UpdateColumns.Add(columnMappingDefinition);
                    }
                    else if (i.amk != null)
                    {
                        _context.KeyColumns.Add(columnMappingDefinition);
                    }

                    // amg Exclude puts the descriptor in PrimaryKeyColumns, which Changed audit
                    // mode skips; Include puts it in IdentityColumns, which the other audit modes
                    // use.
                    if (i.amg == ColumnMappingAuditModeType.Exclude)
                    {
                        _context.PrimaryKeyColumns.Add(columnMappingDefinition);
                    }
                    else if (i.amg == ColumnMappingAuditModeType.Include)
                    {
                        _context.IdentityColumns.Add(columnMappingDefinition);
                    }
                    #endregion

                    #region Destination directional
                    // amn decides the direction lists: Input goes to merge, Output to source,
                    // InputOutput to both, Formula to delete, and FormulaOutput to delete and
                    // source. None adds nothing here.
                    if (i.amn == ColumnMappingDirectionType.Input)
                        _context.MergeColumns.Add(columnMappingDefinition);
                    else if (i.amn == ColumnMappingDirectionType.Output)
                        _context.SourceColumns.Add(columnMappingDefinition);
                    else if (i.amn == ColumnMappingDirectionType.InputOutput)
                    {
                        _context.MergeColumns.Add(columnMappingDefinition);
                        _context.SourceColumns.Add(columnMappingDefinition);
                    }
                    else if (i.amn == ColumnMappingDirectionType.Formula)
                        _context.DeleteColumns.Add(columnMappingDefinition);
                    else if (i.amn == ColumnMappingDirectionType.FormulaOutput)
                    {
                        _context.DeleteColumns.Add(columnMappingDefinition);
                        _context.SourceColumns.Add(columnMappingDefinition);
                    }
                    #endregion

                    #region Ignore on Update or Insert clause
                    // amy adds the descriptor to AuditColumns, the key list, so such a mapping
                    // counts as an explicit key; amv marks it as identity.
                    if (i.amy)
                        _context.AuditColumns.Add(columnMappingDefinition);

                    if (i.amv)
                        columnMappingDefinition.IsIdentity = true;
                    #endregion

                    #region Case sensitive managed by option
                    // Case flags default to the context flags from CaseSensitive and can be
                    // overridden per mapping. Sensitive sets both, DestinationInsensitive only
                    // sCase, SourceInsensitive only dCase, and any other non-None value clears
                    // both.
                    bool sCase = _context.IsTransactional;
                    bool dCase = _context.IsTempTable;

                    if (i.CaseSensitive != ColumnMappingCaseSensitiveType.None)
                    {
                        sCase = i.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || i.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
                        dCase = i.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || i.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
                    }

                    // sCase becomes IsNullable, which makes ResolveSourceByName match exactly;
                    // dCase becomes IsIgnored, which selects the cme branch of FindColumn.
                    columnMappingDefinition.IsNullable = sCase;
                    columnMappingDefinition.IsIgnored = dCase;

                    // Each descriptor also lands in exactly one of FormulaColumns or
                    // IncludedColumns, and in exactly one of NullableColumns or ComputedColumns,
                    // according to the two flags.
                    if (sCase)
                        _context.FormulaColumns.Add(columnMappingDefinition);
                    else
                        _context.IncludedColumns.Add(columnMappingDefinition);

                    if (dCase)
                        _context.NullableColumns.Add(columnMappingDefinition);
                    else
                        _context.ComputedColumns.Add(columnMappingDefinition);
                    #endregion
                }
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", err);
            }
        }

        private void ResolveAuditDeletedColumns()
        {
            // Changed mode adds a deleted snapshot for every schema column except those named by a
            // PrimaryKeyColumns descriptor. Its SourceName is the escaped column name with
            // '_zzzdeleted' appended, so Price becomes the escaped form of 'Price_zzzdeleted'.
            if (_useAudit && _auditMode == AuditModeType.Changed)
            {
                foreach (var column in _context.Table.cmc)
                {
                    if (_context.PrimaryKeyColumns.Exists(ii => ii.Formula == column.Name))
                        continue;

                    _context.MatchedColumns.Add(new ColumnDescriptor
                    {
                        Column = column,
                        Formula = column.Name,
                        Expression = column.DataTypeName,
                        Direction = ColumnMappingDirectionType.None,
                        SourceName = _actionHandler.EscapeColumnName(column.Name + "_zzzdeleted"),
                        DestinationName = column.DefaultExpression,
                    });
                }
            }
            else
            {
                // In every other case, audited or not, only the IdentityColumns descriptors get
                // deleted snapshots.
                foreach (var i in _context.IdentityColumns)
                {
                    _context.MatchedColumns.Add(new ColumnDescriptor { Column = i.Column, Formula = i.Formula, Expression = i.Expression, Direction = ColumnMappingDirectionType.None, SourceName = _actionHandler.EscapeColumnName(i.Column.Name + "_zzzdeleted"), DestinationName = i.DestinationName, });
                }
            }
        }

        private void ResolveAuditInsertedColumns()
        {
            // Changed mode mirrors the deleted case with the '_zzzinserted' suffix; these
            // snapshots carry no DestinationName.
            if (_useAudit && _auditMode == AuditModeType.Changed)
            {
                foreach (var column in _context.Table.cmc)
                {
                    if (_context.PrimaryKeyColumns.Exists(ii => ii.Formula == column.Name))
                        continue;

                    _context.UnmatchedColumns.Add(new ColumnDescriptor
                    {
                        Column = column,
                        Formula = column.Name,
                        Expression = column.DataTypeName,
                        Direction = ColumnMappingDirectionType.None,
                        SourceName = _actionHandler.EscapeColumnName(column.Name + "_zzzinserted")
                    });
                }
            }
            else if (_useAudit)
            {
                // Auditing without Changed mode merges the identity and source descriptors and
                // makes one snapshot per distinct column name, taking the column from the first
                // descriptor with that name.
                var selectList = _context.IdentityColumns.Union(_context.SourceColumns).Distinct().ToList();

                foreach (var name in selectList.Select(ii => ii.Column.Name).Distinct().ToList())
                {
                    _context.UnmatchedColumns.Add(new ColumnDescriptor
                    {
                        Column = selectList.First(ii => ii.Column.Name == name).Column,
                        Formula = name,
                        Expression = _actionHandler.EscapeColumnName(name),
                        Direction = ColumnMappingDirectionType.None,
                        SourceName = _actionHandler.EscapeColumnName(name + "_zzzinserted")
                    });
                }
            }
            else
            {
                // Without auditing, every source descriptor gets its own snapshot, so a column
                // listed twice among the source descriptors is listed twice here too.
                foreach (var i in _context.SourceColumns)
                {
                    _context.UnmatchedColumns.Add(new ColumnDescriptor
                    {
                        Column = i.Column,
                        Formula = i.Column.Name,
                        Expression = _actionHandler.EscapeColumnName(i.Column.Name),
                        Direction = ColumnMappingDirectionType.None,
                        SourceName = _actionHandler.EscapeColumnName(i.Column.Name + "_zzzinserted")
                    });
                }
            }
        }
        #endregion

        #region Resolve Auto Mapping Option

        /// <summary>
        /// Gathers the columns used to perform the bulk operation.
        /// </summary>
        private void ResolveDirtyColumns()
        {
            // Merge columns come first. Key columns are added only when not already present, while
            // delete-list descriptors are appended without any duplicate check.
            foreach (var i in _context.MergeColumns)
            {
                _context.DirtyColumns.Add(i);
            }

            foreach (var i in _context.AuditColumns)
            {
                if (!_context.DirtyColumns.Contains(i))
                    _context.DirtyColumns.Add(i);
            }

            foreach (var i in _context.DeleteColumns)
            {
                _context.DirtyColumns.Add(i);
            }
        }
        #endregion

        #region Resolve Indexer Option

        /// <summary>
        /// Resolve the mapped column used to determine the index sort key.
        /// </summary>
        private void ResolveKeyColumns()
        {
            // UnchangedColumns receives the key list followed by WriterColumns, with no duplicates
            // removed; AddIndexColumn appends to it later.
            foreach (var i in _context.AuditColumns)
            {
                _context.UnchangedColumns.Add(i);
            }

            foreach (var i in _context.WriterColumns)
            {
                _context.UnchangedColumns.Add(i);
            }
        }
        #endregion

        #region Auto Truncate Handling

        /// <summary>
        /// Sets the auto truncation size of string columns.
        /// </summary>
        private void ResolveAutoTruncate()
        {
            // Nothing changes unless AutoTruncate is set.
            if (!AutoTruncate)
                return;

            foreach (var column in _context.MergeColumns)
            {
                // The flag is set on every merge column, but the accessor limit is set only for
                // char types that have both an accessor and a column.
                column.IsAutoTruncated = true;

                if (column.Accessor == null || column.Column == null)
                    continue;

                // Boxed type values are cast to SqlDbType. For example, Scale 100 gives a limit of
                // 100 on varchar and 50 on nvarchar, while other types get no accessor limit.
                switch ((SqlDbType)column.Column.DefaultValue)
                {
                    case SqlDbType.Char:
                    case SqlDbType.VarChar:
                        column.Accessor.AutoTruncate = true;
                        column.Accessor.AutoTruncateSize = column.Column.Scale;
                        break;

                    case SqlDbType.NChar:
                    case SqlDbType.NVarChar:
                        column.Accessor.AutoTruncate = true;
                        column.Accessor.AutoTruncateSize = column.Column.Scale / 2;
                        break;
                }
            }
        }
        #endregion

        #region Ultimate Mapping List Handler

        /// <summary>
        /// Gets the column mappings that can really be use to perform the bulk operation.
        /// </summary>
        private void ResolveBatchColumns()
        {
            // Batch columns are the merge columns minus keys (unless AllowUpdatePrimaryKeys is
            // set), minus columns flagged IsNullableColumn in the schema, minus identity columns.
            foreach (var iii in _context.MergeColumns)
            {
                if (iii.IsKey && !_allowUpdatePrimaryKeys)
                    continue;

                if (iii.Column.IsNullableColumn)
                    continue;

                if (iii.IsIdentity)
                    continue;

                _context.BatchColumns.Add(iii);
            }
        }
        #endregion

        #region Resolve Connection
        private bool IsCompiled()
        {
            return _isCompiled;
        }

        private bool IsRecompileRequired()
        {
            return false;
        }

        private bool HasConnectionString()
        {
            // Reads the context's TableName. InitializeContext seeds it with ConnectionString, and
            // LoadConnectionStringFromConfig overwrites it with the configured string.
            return !string.IsNullOrEmpty(_context.TableName);
        }

        private bool IsParallel()
        {
            return _useParallel;
        }

        private bool HasConnection()
        {
            return _connection != null;
        }

        private bool HasConnectionName()
        {
            return !string.IsNullOrEmpty(_connectionName);
        }

        private bool HasConfigProviderName()
        {
            // Indexes the config entry directly, so it is called only after ValidateConnectionName
            // has confirmed the entry exists.
            return !string.IsNullOrEmpty(ConfigurationManager.ConnectionStrings[_connectionName].ProviderName);
        }

        private bool HasProvider()
        {
            return Provider != ProviderType.Unknown;
        }

        private void LoadConnectionStringFromConfig()
        {
            // Overwrites any connection string the context received from the property.
            _context.TableName = ConfigurationManager.ConnectionStrings[_connectionName].ConnectionString;
        }

        private void ResolveProviderFromConnection()
        {
            // The connection object is inspected first, and the factory only when there is no
            // connection; if nothing matches, the method throws.
            var done = false;

            if (_connection != null)
            {
                // A plain SqlConnection means SQL Server without further checks.
                if (_connection is SqlConnection)
                {
                    Provider = ProviderType.SqlServer;
                    done = true;
                }

                // Any other connection defers to the custom provider, from the instance or the
                // manager, before type-name matching.
                if (!done && CustomProvider != null)
                {
                    Provider = CustomProvider.Provider;
                    done = true;
                }

                if (!done)
                {
                    #region Alternate Type Check
                    // Other providers are recognised by the connection's full type name, and the
                    // assembly of the matched connection type is stored in ProviderAssemblies.
                    var name = _connection.GetType().FullName;

                    if (name == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        ProviderAssemblies.SqlServerCeAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        done = true;
                    }
                    else if (name == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        ProviderAssemblies.MySqlAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        done = true;
                    }
                    else if (name == "Devart.Data.MySql.MySqlConnection")
                    {
                        ProviderAssemblies.DevartMySqlAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        done = true;
                    }
                    else if (name == "System.Data.SQLite.SQLiteConnection")
                    {
                        ProviderAssemblies.SQLiteAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        done = true;
                    }
                    else if (name == "Npgsql.NpgsqlConnection")
                    {
                        ProviderAssemblies.NpgsqlAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        done = true;
                    }
                    else if (name == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        ProviderAssemblies.FirebirdAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        done = true;
                    }
                    else if (name == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.OracleDataAccessAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        done = true;
                    }
                    else if (name == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.OracleManagedAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        done = true;
                    }
                    else if (name == "Devart.Data.Oracle.OracleConnection")
                    {
                        ProviderAssemblies.DevartOracleAssembly = _connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        done = true;
                    }
                    else if (name == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        // Wrapper connections are unwrapped with ConnectionResolver and accepted
                        // only when the inner connection is a SqlConnection; otherwise done stays
                        // false and the method throws.
                        ProviderAssemblies.GlimpseAssembly = _connection.GetType().GetAssemblyCore();

                        if (ConnectionResolver.Resolve(_connection) is SqlConnection)
                        {
                            Provider = ProviderType.GlimpseSqlServer;
                            done = true;
                        }
                    }
                    else if (name.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        // Connections whose type name starts with the profiler appender prefix are
                        // unwrapped with ConnectionResolverAlt, and the inner connection decides
                        // between SQL Server and three Oracle variants.
                        ProviderAssemblies.ProfilerAssembly = _connection.GetType().GetAssemblyCore();

                        var connection = ConnectionResolverAlt.Resolve(_connection);

                        if (connection is SqlConnection)
                        {
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            done = true;
                        }
                        else
                        {
                            var connectionName = connection.GetType().FullName;

                            if (connectionName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.ProfilerAssembly = _connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                done = true;
                            }
                            else if (connectionName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.ProfilerAssembly = _connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                done = true;
                            }
                            else if (connectionName == "Devart.Data.Oracle.OracleConnection")
                            {
                                ProviderAssemblies.ProfilerAssembly = _connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                done = true;
                            }
                        }
                    }
                    #endregion
                }
            }
            else if (_connectionFactory != null)
            {
                #region Connection Factory Check
                // The factory is invoked once, only to read the runtime type of its connection.
                // Unlike the connection branch, this branch does not consult the custom provider.
                var factoryConnection = _connectionFactory();

                if (factoryConnection is SqlConnection)
                {
                    Provider = ProviderType.SqlServer;
                    done = true;
                }
                else
                {
                    var name = factoryConnection.GetType().FullName;

                    if (name == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        ProviderAssemblies.SqlServerCeAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        done = true;
                    }
                    else if (name == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        ProviderAssemblies.MySqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        done = true;
                    }
                    else if (name == "Devart.Data.MySql.MySqlConnection")
                    {
                        ProviderAssemblies.DevartMySqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        done = true;
                    }
                    else if (name == "System.Data.SQLite.SQLiteConnection")
                    {
                        ProviderAssemblies.SQLiteAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        done = true;
                    }
                    else if (name == "Npgsql.NpgsqlConnection")
                    {
                        ProviderAssemblies.NpgsqlAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        done = true;
                    }
                    else if (name == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        ProviderAssemblies.FirebirdAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        done = true;
                    }
                    else if (name == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.OracleManagedAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        done = true;
                    }
                    else if (name == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblies.OracleDataAccessAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        done = true;
                    }
                    else if (name == "Devart.Data.Oracle.OracleConnection")
                    {
                        ProviderAssemblies.DevartOracleAssembly = factoryConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        done = true;
                    }
                    else if (name == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        ProviderAssemblies.GlimpseAssembly = factoryConnection.GetType().GetAssemblyCore();

                        if (ConnectionResolver.Resolve(factoryConnection) is SqlConnection)
                        {
                            Provider = ProviderType.GlimpseSqlServer;
                            done = true;
                        }
                    }
                    else if (name.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        ProviderAssemblies.ProfilerAssembly = factoryConnection.GetType().GetAssemblyCore();

                        var connection = ConnectionResolverAlt.Resolve(factoryConnection);

                        if (connection is SqlConnection)
                        {
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            done = true;
                        }
                        else
                        {
                            var connectionName = connection.GetType().FullName;

                            if (connectionName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.ProfilerAssembly = factoryConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                done = true;
                            }
                            else if (connectionName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                ProviderAssemblies.ProfilerAssembly = factoryConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                done = true;
                            }
                            else if (connectionName == "Devart.Data.Oracle.OracleConnection")
                            {
                                ProviderAssemblies.ProfilerAssembly = factoryConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                done = true;
                            }
                        }
                    }
                }
                #endregion
            }

            if (!done)
                throw new Exception("The Provider could not be resolved. You must explicity set the Provider.");
        }

        private void ResolveProviderFromConnectionString()
        {
            var done = false;
            // Uses the ConnectionString property when set, else the configured string held in the
            // context.
            var inlineConnexionString = string.IsNullOrEmpty(_connectionString) ? _context.TableName : _connectionString;

            try
            {
                // Detection by trial: the string is parsed as a SQL Server connection string and
                // opened with a one-second connect timeout. Success means SQL Server; a parse
                // error, an unreachable server or a string for another database all end in the
                // same provider error.
                var scsb = new SqlConnectionStringBuilder(inlineConnexionString);
                scsb.ConnectTimeout = 1;

                using (var cnn = new SqlConnection(scsb.ConnectionString))
                {
                    cnn.Open();
                }

                Provider = ProviderType.SqlServer;
                done = true;
            }
            catch
            {
            }

            if (!done)
                throw new Exception("The Provider could not be resolved. You must explicity set the Provider.");
        }

        private void ResolveProviderFromConfig()
        {
            // Matches the trimmed, lower-cased provider name: 'system.data.sqlclient' exactly, the
            // others by prefix, and the first match wins. 'npgsql' and 'postgresql' both map to
            // PostgreSql; an unmatched name leaves Provider as it was.
            switch (ConfigurationManager.ConnectionStrings[_connectionName].ProviderName.Trim().ToLower_InvariantCulture_Core())
            {
                case var providerName when providerName == "system.data.sqlclient":
                    Provider = ProviderType.SqlServer;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("system.data.sqlserverce"):
                    Provider = ProviderType.SqlServerCompact;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"):
                    Provider = ProviderType.MySql;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("devart.data.mysql"):
                    Provider = ProviderType.MySqlDevArt;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("system.data.sqlite"):
                    Provider = ProviderType.SQLite;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"):
                    Provider = ProviderType.Firebird;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"):
                    Provider = ProviderType.Oracle;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"):
                    Provider = ProviderType.OracleManaged;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("devart.data.oracle"):
                    Provider = ProviderType.OracleDevArt;
                    return;
                case var providerName when providerName.StartsWith_InvariantCulture_Core("npgsql") || providerName.StartsWith_InvariantCulture_Core("postgresql"):
                    Provider = ProviderType.PostgreSql;
                    return;
            }
        }

        private void ValidateDynamicConnection()
        {
            // Parallel work needs a source that can create new connections, so an open Connection
            // object alone fails this check.
            if (string.IsNullOrEmpty(_connectionString) && string.IsNullOrEmpty(_connectionName) && _connectionFactory == null)
                throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
        }

        private void ValidateExclusiveConnection()
        {
            // Counts connection sources in order: string, name, then factory. With
            // ConnectionString and ConnectionFactory both set, the string step keeps the state
            // exclusive and marks a source as present, and the factory step then finds one already
            // present and throws.
            var hasConnection = _connection != null;
            var isExclusive = true;

            if (!string.IsNullOrEmpty(_connectionString))
            {
                isExclusive = !hasConnection;
                hasConnection = true;
            }

            if (isExclusive && !string.IsNullOrEmpty(_connectionName))
            {
                isExclusive = !hasConnection;
                hasConnection = true;
            }

            if (isExclusive && _connectionFactory != null)
                isExclusive = !hasConnection;

            if (!isExclusive)
                throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
        }

        private void ValidateConnectionName()
        {
            if (ConfigurationManager.ConnectionStrings[_connectionName] == null)
                throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
        }

        private void ValidateConnectionExists()
        {
            if (_connection == null && string.IsNullOrEmpty(_connectionString) && string.IsNullOrEmpty(_connectionName) && _connectionFactory == null)
                throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
        }

        private void ValidateConnectionOpen()
        {
            // Any state other than Open fails, including Connecting and Broken.
            if (_connection.State != ConnectionState.Open)
                throw new Exception("The Connection State is invalid. The Connection State must be open.");
        }

        private bool TryGetColumnAttributeName(MemberInfo member, out string name)
        {
            name = null;

            // Attributes are matched by type name only, so any attribute class named
            // ColumnAttribute counts. More than one such attribute makes the member count as
            // unnamed.
            var attributes = member.GetCustomAttributes(false).Where(i => i.GetType().Name == "ColumnAttribute").ToArray();

            if (attributes.Length != 1)
                return false;

            var attribute = attributes[0];
            // The Name property is read by reflection; an attribute without one, or with a null or
            // empty value, yields false.
            var namedMember = attribute.GetType().GetProperty("Name");

            if (namedMember == null)
                return false;

            var value = namedMember.GetValue(attribute, null);

            if (value == null || string.IsNullOrEmpty(value.ToString()))
                return false;

            name = value.ToString();
            return true;
        }

        private bool IsNotMapped(MemberInfo member)
        {
            // True only when exactly one attribute on the member is named NotMappedAttribute,
            // matched by type name.
            return member.GetCustomAttributes(false).Where(i => i.GetType().Name == "NotMappedAttribute").ToArray().Length == 1;
        }
        #endregion

        #region Memory Factory
        private void UnlockReadOnlyColumns()
        {
            // Only source-list descriptors matter here; with none, nothing is unlocked and
            // SchemaColumns stays null.
            if (_context.SourceColumns.Count <= 0)
                return;

            // For a DataTable source, each descriptor's column is found by the mapping's
            // SourceName, or by SourceOrdinal when the name is null. Descriptors without a
            // mapping, such as those from expressions, are skipped.
            if (_dataSource is DataTable)
            {
                _context.SchemaColumns = new List<DataColumn>();
                var table = (DataTable)_dataSource;

                foreach (var ii in _context.SourceColumns)
                {
                    if (ii.Mapping == null)
                        continue;

                    DataColumn dataColumn = ii.Mapping.SourceName != null ? table.Columns[ii.Mapping.SourceName] : table.Columns[ii.Mapping.SourceOrdinal];

                    // Only columns that were read-only are changed and remembered, so the restore
                    // step touches nothing else.
                    if (dataColumn.ReadOnly)
                    {
                        dataColumn.ReadOnly = false;
                        _context.SchemaColumns.Add(dataColumn);
                    }
                }
            }
            else if (_dataSource is IEnumerable<DataRow>)
            {
                _context.SchemaColumns = new List<DataColumn>();
                // Row sequences use the first row's table, and an empty sequence makes First
                // throw.
                var table = ((IEnumerable<DataRow>)_dataSource).First().Table;

                foreach (var ii in _context.SourceColumns)
                {
                    DataColumn dataColumn = ii.Mapping.SourceName != null ? table.Columns[ii.Mapping.SourceName] : table.Columns[ii.Mapping.SourceOrdinal];

                    if (dataColumn.ReadOnly)
                    {
                        dataColumn.ReadOnly = false;
                        _context.SchemaColumns.Add(dataColumn);
                    }
                }
            }
        }

        private void RestoreReadOnlyColumns()
        {
            // Restores exactly the columns recorded by the unlock step; when nothing was unlocked
            // the list is null and nothing happens.
            if (_context.SchemaColumns != null)
            {
                foreach (var i in _context.SchemaColumns)
                {
                    i.ReadOnly = true;
                }
            }
        }

        private void ResolveDataSource()
        {
            try
            {
                // A null DataSource becomes an empty DataSourceBase; only ExecuteSimplified can
                // reach this case, because Execute rejects null first.
                _context.DataSource = _dataSource == null ? new DataSourceBase() : DataSourceBase.FromObject(_dataSource);
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", err);
            }
        }

        private void ValidateDataSource()
        {
            if (_dataSource == null)
                throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
        }

        private void ThrowDebugInformation()
        {
            // Builds a report of the original source type, whether it streams and the wrapper
            // type, then always throws it.
            var builder = new StringBuilder();
            builder.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
            builder.AppendLine("IsStreaming: " + _context.DataSource.IsStreaming);
            builder.AppendLine("IteratorType: " + _context.DataSource.GetType().FullName);

            var iterator = _context.DataSource as DataSourceBase;

            if (iterator != null)
            {
                // The wrapper is iterated to the end. For every null item its position is
                // recorded, together with whether the backing list holds null at that position.
                while (iterator.MoveNext())
                {
                    if (iterator.CurrentItem != null)
                        continue;

                    builder.AppendLine("Iterator Null Value At: " + iterator.Position);

                    if (iterator.ItemList != null)
                    {
                        var value = iterator.ItemList[iterator.Position];
                        builder.AppendLine("ValueList IsNull? " + (value == null));
                    }
                }
            }

            throw new Exception(builder.ToString());
        }

        private void EscapeDestinationTableName()
        {
            // The context holds the escaped form; the DestinationTableName property keeps the raw
            // name.
            _context.SchemaName = _actionHandler.EscapeTableName(_context.SchemaName);
        }

        private bool HasDestinationTableName()
        {
            return !string.IsNullOrEmpty(_context.SchemaName);
        }

        private void ResolveDestinationTableName()
        {
            var name = "";

            // With no DataSource, _sourceType supplies the name, so typeof(Customer) gives
            // 'Customer'.
            if (_dataSource == null)
            {
                name = _sourceType.Name;
            }
            else
            {
                var source = _context.DataSource.Source;

                if (source is DataTable)
                {
                    name = ((DataTable)source).TableName;
                }
                else if (source is IList<DataRow>)
                {
                    // Row lists take the first row's table name, and an empty list makes First
                    // throw.
                    name = ((IList<DataRow>)source).First().Table.TableName;
                }
                else if (_dataSource.GetType().IsGenericTypeCore())
                {
                    var iterationType = _dataSource.GetType().GetGenericArgumentsCore()[0];

                    // Element types excluded from naming: object, ExpandoObject, names starting
                    // with '<>', and full names starting with 'System.'.
                    if (iterationType != typeof(object) && iterationType != typeof(ExpandoObject) && !iterationType.Name.StartsWith_InvariantCulture_Core("<>") && !iterationType.FullName.StartsWith_InvariantCulture_Core("System."))
                    {
                        // A single attribute named TableAttribute with a non-empty Name wins.
                        // List<Customer> with [Table("Clients")] gives 'Clients'; without the
                        // attribute it gives 'Customer'.
                        var tableAttributes = iterationType.GetCustomAttributesCore(false).Where(i => i.GetType().Name == "TableAttribute").ToArray();

                        if (tableAttributes.Length == 1)
                        {
                            var attribute = tableAttributes[0];
                            var namedMember = attribute.GetType().GetPropertyCore("Name");

                            if (namedMember != null)
                            {
                                var value = namedMember.GetValue(attribute, null);

                                if (value != null)
                                {
                                    var attributeName = value.ToString();

                                    if (!string.IsNullOrEmpty(attributeName))
                                        name = attributeName;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(name))
                            name = iterationType.Name;
                    }
                }
            }

            // An empty result leaves SchemaName empty, which ValidateDestinationTableName then
            // rejects.
            if (!string.IsNullOrEmpty(name))
                _context.SchemaName = name;
        }

        private void ValidateDestinationTableName()
        {
            if (string.IsNullOrEmpty(_context.SchemaName))
                throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
        }

        private void ConvertBitColumns()
        {
            if (!_useExtendedFeatures)
                return;

            // A source implementing IRowWriter receives the dirty column list through its own
            // method, and no DataTable conversion runs.
            if (_dataSource is IRowWriter)
            {
                ((IRowWriter)_dataSource).__n5af0acca57065538ce20fc86(_context.DirtyColumns);
                return;
            }

            if (!(_dataSource is DataTable))
                return;

            var typedDataTable = (DataTable)_dataSource;

            // For a DataTable, each dirty descriptor's accessor text is used as the source column
            // name.
            foreach (var i in _context.DirtyColumns)
            {
                var column = typedDataTable.Columns[i.Accessor.ToString()];

                // Only destination bit columns fed by a string source column are converted. Index
                // and other non-bit descriptors continue before the table column is touched.
                if (!i.Column.DefaultValue.Equals(SqlDbType.Bit) || column.DataType != typeof(string))
                    continue;

                // A GUID name avoids clashing with existing columns while both columns exist.
                var newColumnName = Guid.NewGuid().ToString();

                typedDataTable.Columns.Add(newColumnName, typeof(bool));

                foreach (DataRow row in typedDataTable.Rows)
                {
                    var text = row[column].ToString();

                    if (row[column] != DBNull.Value)
                    {
                        // Integer text converts by value, with zero false and anything else true:
                        // '1' and '-5' become true, '0' false. Other text goes through
                        // Convert.ToBoolean(string), which accepts 'True' or 'False' in any case
                        // and throws FormatException for text such as 'yes'.
                        if (int.TryParse(text, out var number))
                            row[newColumnName] = Convert.ToBoolean(number);
                        else
                            row[newColumnName] = Convert.ToBoolean(text);
                    }
                    else
                    {
                        row[newColumnName] = DBNull.Value;
                    }
                }

                // The string column is removed and the bool column takes its name, so the column
                // now sits at the end of the table and the ordinals of later columns shift by one.
                typedDataTable.Columns.Remove(column);
                typedDataTable.Columns[newColumnName].ColumnName = column.ColumnName;
            }
        }

        private bool IsSchemaCached()
        {
            // The cache is shared by every operation in the process and keyed by the handler's
            // schema key.
            return InformationSchemaManager.cep.ContainsKey(_context.ServerVersion);
        }

        private void CacheSchema()
        {
            try
            {
                InformationSchemaManager.cep.GetOrAdd(_context.ServerVersion, _context.Table);
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", err);
            }
        }

        private void LoadSchema()
        {
            try
            {
                _context.Table = _actionHandler.GetInformationSchemaTable();
            }
            catch (Exception err)
            {
                throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", err);
            }
        }

        private void LoadCachedSchema()
        {
            try
            {
                _context.Table = InformationSchemaManager.cep[_context.ServerVersion];
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", err);
            }
        }

        private void ResolveSchemaKey()
        {
            try
            {
                _context.ServerVersion = _actionHandler.GetInformationSchemaTableKey();
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", err);
            }
        }

        private void InitializeContext()
        {
            // A new context per uncompiled run keeps lists from a previous run out of this one.
            // TableName carries the connection string and SchemaName the destination table name.
            _context = new BulkContext
            {
                TableName = _connectionString,
                SchemaName = _destinationTableName
            };

            // CaseSensitive None sets both flags, SourceInsensitive only IsTempTable,
            // DestinationInsensitive only IsTransactional, and any other value clears both.
            _context.IsTransactional = _caseSensitive == CaseSensitiveType.None || _caseSensitive == CaseSensitiveType.DestinationInsensitive;
            _context.IsTempTable = _caseSensitive == CaseSensitiveType.None || _caseSensitive == CaseSensitiveType.SourceInsensitive;
        }
        #endregion

        #region Log

        /// <summary>
        /// Logs the specified bulk copy.
        /// </summary>
        /// <param name="bulkCopy">The bulk copy.</param>
        /// <seealso cref="Log" />
        internal void LogSqlBulkCopyStart(SqlBulkCopy bulkCopy)
        {
            // The Start helpers create the dump buffer if it is missing. The matching Complete
            // helpers append to it directly, so they rely on a Start call or on Execute having
            // created it.
            if (_useLogDump && _logDump == null)
                _logDump = new StringBuilder();

            var builder = new StringBuilder();
            builder.AppendLine("SqlBulkCopy: " + bulkCopy.DestinationTableName);
            builder.AppendLine("-- BulkCopyTimeout:" + bulkCopy.BulkCopyTimeout);
            // DateTime.Now is local time, formatted through string concatenation with the current
            // culture.
            builder.AppendLine("Executing at " + DateTime.Now);

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the specified bulk copy.
        /// </summary>
        /// <param name="bulkCopy">The bulk copy.</param>
        /// <seealso cref="Log" />
        internal void LogSqlBulkCopyComplete(SqlBulkCopy bulkCopy)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Completed at " + DateTime.Now);
            builder.AppendLine();
            builder.AppendLine();

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <seealso cref="Log" />
        internal void LogCommandStart(DbCommand command)
        {
            if (_useLogDump && _logDump == null)
                _logDump = new StringBuilder();

            var builder = new StringBuilder();
            builder.AppendLine("-- Executing Command:");
            builder.AppendLine(command.CommandText);

            // Each parameter is written with its value, type and size, so parameter values appear
            // verbatim in the log and the dump.
            foreach (DbParameter i in command.Parameters)
                builder.AppendLine("-- " + i.ParameterName + ": " + i.Value + " (Type = " + i.DbType + ", Size = " + i.Size + ")");

            builder.AppendLine("-- CommandTimeout:" + command.CommandTimeout);
            builder.AppendLine("-- Executing at " + DateTime.Now);

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="result">The result.</param>
        /// <seealso cref="Log" />
        internal void LogCommandComplete(DbCommand command, string result)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-- Completed at " + DateTime.Now);
            builder.AppendLine("-- Result: " + result);
            builder.AppendLine();
            builder.AppendLine();

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="err">The exception.</param>
        /// <param name="retryInterval">The retry interval.</param>
        /// <seealso cref="Log" />
        internal void LogRetry(SqlException err, TimeSpan retryInterval)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-- Failed with error: " + err.Message);
            // The interval is written in milliseconds, so a two-second interval prints '2000ms'.
            builder.AppendLine("-- Retry in: " + retryInterval.TotalMilliseconds + "ms");
            builder.AppendLine();
            builder.AppendLine();

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the exception error.
        /// </summary>
        /// <param name="err">The exception.</param>
        /// <seealso cref="Log" />
        internal void LogSqlExceptionComplete(SqlException err)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-- Failed with error: " + err.Message);
            builder.AppendLine();
            builder.AppendLine();

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the specified exception.
        /// </summary>
        /// <param name="err">The exception.</param>
        /// <seealso cref="Log" />
        internal void LogException(Exception err)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-- Failed with error: " + err.Message);

            // Only one level of inner exception is included; deeper causes are not written.
            if (err.InnerException != null)
                builder.AppendLine("-- Inner Exception: " + err.InnerException.Message);

            builder.AppendLine();
            builder.AppendLine();

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }
        #endregion

        #region SqlConnection Log

        /// <summary>
        /// Logs opening connection information.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <seealso cref="Log" />
        internal void LogConnectionOpening(SqlConnection connection)
        {
            if (_useLogDump && _logDump == null)
                _logDump = new StringBuilder();

            // The connection string is parsed and its Password entry removed before the text is
            // logged.
            var connectionStringBuilder = new SqlConnectionStringBuilder(connection.ConnectionString);
            connectionStringBuilder.Remove("Password");

            var builder = new StringBuilder();
            builder.AppendLine("Opening connection: " + connectionStringBuilder.ConnectionString);
            builder.AppendLine("Executing at " + DateTime.Now);

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }

        /// <summary>
        /// Logs the connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <seealso cref="Log" />
        internal void LogConnectionComplete(SqlConnection connection)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Completed at " + DateTime.Now);
            builder.AppendLine();
            builder.AppendLine();

            var log = builder.ToString();

            if (_useLogDump)
                _logDump.Append(log);

            if (_log != null)
                _log(log);
        }
        #endregion

        #region Provider Option Dependencies
        /// <summary>
        /// Selects the identity columns as output when the option is forced.
        /// </summary>
        private void ResolveSelectOutput()
        {
            // Every condition must hold: the manager-wide switch, a non-delete action, a SQL
            // Server provider, an inserted snapshot on a column not flagged IsNullableColumn, and
            // a table with primary-key columns. Then the context is marked HasIdentity and its
            // Columns become the table's primary-key columns.
            if (!BulkOperationManager.ForceSelectOutput)
                return;

            if (_actionType == BulkOperationActionType.Delete)
                return;

            if (Provider != ProviderType.SqlServer && Provider != ProviderType.GlimpseSqlServer && Provider != ProviderType.HibernatingRhinosAppenderSqlServer)
                return;

            if (_context.UnmatchedColumns.Count <= 0)
                return;

            if (!_context.UnmatchedColumns.Any(i => i.Column != null && !i.Column.IsNullableColumn))
                return;

            if (!_context.Table.cmc.Any(i => i.IsPrimaryKeyColumn))
                return;

            _context.HasIdentity = true;
            _context.Columns = _context.Table.cmc.Where(i => i.IsPrimaryKeyColumn).ToList();
        }

        private bool IsParallelEnabled()
        {
            return _useParallel;
        }

        private void ValidateParallelBatchByTask()
        {
            if (_parallelBatchByTask < 1)
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
        }

        private void ValidateParallelMinBatch()
        {
            if (_parallelMinBatch < 0)
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
        }

        private void ValidateParallelMinRecord()
        {
            if (_parallelMinRecord < 0)
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
        }

        private bool CanExecuteAction()
        {
            // An Update whose merge columns are all keys has no other column to set, so it
            // proceeds only when AllowUpdatePrimaryKeys is true. All returns true on an empty
            // list, so an Update with no merge columns is treated the same way.
            if (_actionType == BulkOperationActionType.Update && _context.MergeColumns.All(i => i.IsKey))
                return _allowUpdatePrimaryKeys;

            return true;
        }

        private bool IsKeyRequired()
        {
            // Insert needs keys only with InsertIfNotExists; the listed update, delete, merge and
            // synchronize actions always need them.
            if (_actionType == BulkOperationActionType.Insert && InsertIfNotExists)
                return true;

            return _actionType == BulkOperationActionType.Update
                || _actionType == BulkOperationActionType.Delete
                || _actionType == BulkOperationActionType.Merge
                || _actionType == BulkOperationActionType.Synchronize
                || _actionType == BulkOperationActionType.DeleteFromQuery
                || _actionType == BulkOperationActionType.UpdateFromQuery;
        }

        private bool HasKeyColumns()
        {
            // Keys live in AuditColumns; any entry there, whether from a mapping, AutoMapKeyName
            // or the key expression, counts as already resolved.
            return _context.AuditColumns.Count > 0;
        }

        private bool ResolveKeyFromPrimaryKey()
        {
            var parentList = new List<ColumnDescriptor>();
            var allFound = true;

            // Every column in cmj must be matched, by object identity, by some reader descriptor,
            // or no key is set at all. With cmj holding OrderId and LineNo and only OrderId
            // mapped, this returns false.
            foreach (var column in _context.Table.cmj)
            {
                var found = false;

                foreach (var ii in _context.ReaderColumns)
                {
                    if (ii.Column != column)
                        continue;

                    parentList.Add(ii);
                    found = true;
                    break;
                }

                if (!found)
                {
                    allFound = false;
                    break;
                }
            }

            if (!allFound || parentList.Count <= 0)
                return false;

            // All matched descriptors become keys together, in the order of cmj.
            parentList.ForEach(i => i.IsKey = true);
            _context.AuditColumns.AddRange(parentList);
            return true;
        }

        private bool ResolveKeyFromIdentity()
        {
            var done = false;
            // A reader descriptor qualifies when its column is the one held in cmd or when it is
            // marked IsIdentity; only the first qualifying descriptor becomes the key.
            var identityColumn = _context.Table.cmd;

            // Returns false straight away when cmd is null and no reader descriptor is marked
            // identity.
            if (identityColumn == null && !_context.ReaderColumns.Exists(i => i.IsIdentity))
                return done;

            foreach (var i in _context.ReaderColumns)
            {
                if (i.Column != identityColumn && !i.IsIdentity)
                    continue;

                i.IsKey = true;
                _context.AuditColumns.Add(i);
                done = true;
                break;
            }

            return done;
        }

        private void ValidateKeyColumns()
        {
            if (_context.AuditColumns.Count > 0)
                return;

            throw new Exception("An error occured, no primary could be found or resolved.");
        }
        #endregion

        #region Ultimate Action Provider Handler

        /// <summary>
        /// Gets the action provider and configure the bulk operation action provider.
        /// </summary>
        private void ResolveActionHandler()
        {
            var done = false;

            // One handler per provider, each given this operation. Oracle and OracleDevArt each
            // choose between two handler types through the manager-wide UseOracleArray switch, and
            // any other value, Unknown included, throws.
            if (Provider == ProviderType.SqlServer)
            {
                _actionHandler = new SqlServerBulkProvider2 { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.SqlServerCompact)
            {
                _actionHandler = new SqlServerProvider2 { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.MySql)
            {
                _actionHandler = new DatabaseProvider { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.MySqlDevArt)
            {
                _actionHandler = new BulkProvider { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.SQLite)
            {
                _actionHandler = new SqlServerProvider { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.GlimpseSqlServer)
            {
                _actionHandler = new SqlServerBulkContext { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderSqlServer)
            {
                _actionHandler = new SqlServerBulkContextAlt { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracle)
            {
                _actionHandler = new SettingsComposite { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                _actionHandler = new SettingsCompositeNested { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                _actionHandler = new SettingsComposite { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.PostgreSql)
            {
                _actionHandler = new PostgresBulkExecutor { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.Firebird)
            {
                _actionHandler = new QuotedNameSchemaProvider { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.Oracle)
            {
                if (BulkOperationManager.UseOracleArray)
                    _actionHandler = new OracleBulkSchemaReader { Operation = this };
                else
                    _actionHandler = new OracleBulkOperationProvider { Operation = this };

                done = true;
            }
            else if (Provider == ProviderType.OracleManaged)
            {
                _actionHandler = new OracleReaderExecutor { Operation = this };
                done = true;
            }
            else if (Provider == ProviderType.OracleDevArt)
            {
                if (BulkOperationManager.UseOracleArray)
                    _actionHandler = new OracleBulkProvider { Operation = this };
                else
                    _actionHandler = new OracleSchemaLoader { Operation = this };

                done = true;
            }

            if (!done)
                throw new Exception("A general error occured. Unsupported Provider.");
        }

        private bool HasSqlBulkCopyOptions()
        {
            return _sqlBulkCopyOptions.HasValue;
        }

        private void ValidateSqlBulkCopyOptions()
        {
            // With extended features any options pass; otherwise there must be no output columns
            // and auditing must be off.
            if (!_useExtendedFeatures && !(_context.SourceColumns.Count == 0 && !_useAudit))
                throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputing value features.");
        }

        private void ResolveIndexOrdinal()
        {
            // RowIndex as primary key
            var index = _context.PrimaryKey;

            // Each key column's Ordinal becomes its position in the chosen index. With index
            // values (B, A) and keys A and B, B gets 0 and A gets 1.
            for (var i = 0; i < index.Values.Count; i++)
            {
                var columnName = index.Values[i];
                var columnMapping = _context.AuditColumns.Find(cd => cd.Formula == columnName);
                columnMapping.Ordinal = i;
            }

            // A key still left at Ordinal -1 afterwards fails the run.
            if (!_context.AuditColumns.All(i => i.Ordinal != -1))
                throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
        }

        private void ResolveUniqueIndex()
        {
            var done = false;

            // Looks for a clustered index whose values include the Formula of every key. The loop
            // does not stop at the first match, so the last qualifying index in cmg is used.
            foreach (var i in _context.Table.cmg)
            {
                if (!i.IsClustered)
                    continue;

                var found = true;

                foreach (var ii in _context.AuditColumns)
                {
                    found = i.Values.Contains(ii.Formula);

                    if (!found)
                        break;
                }

                if (!found)
                    continue;

                _context.PrimaryKey = i;
                done = true;
            }

            if (!done)
                throw new Exception("No unique index has been found with your primary keys. SQL Compact require a primary key containing in an index.");
        }

        private void ValidateSqlCompactParallel()
        {
            // Compact rejects both parallel runs and Synchronize, whatever the other settings.
            if (_useParallel || _actionType == BulkOperationActionType.Synchronize)
                throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
        }
        #endregion

        #region Validate Setting

        private void ValidateTemporaryTableBatchByTable()
        {
            if (_temporaryTableBatchByTable < 0)
                throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
        }

        private void ValidateTemporaryTableInsertBatchSize()
        {
            if (_temporaryTableInsertBatchSize < 0)
                throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
        }

        private void ValidateTemporaryTableMinRecord()
        {
            if (_temporaryTableMinRecord < 0)
                throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
        }

        private bool HasInternalTransaction()
        {
            return _internalTransaction != InternalTransactionType.None;
        }

        private void ValidateExclusiveTransaction()
        {
            // Only the combination is rejected; either setting alone passes this check.
            if (_transaction != null && _internalTransaction != InternalTransactionType.None)
                throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
        }

        private void ValidateExternalTransaction()
        {
            if (_useParallel && _transaction != null)
                throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
        }

        private void ValidateInternalTransaction()
        {
            if (_useParallel && _internalTransaction == InternalTransactionType.ByOperation)
                throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
        }
        #endregion

        #region Validate Matching
        private void ValidateAllSourceMappedMembers()
        {
            if (!_validateAllSourceMapped)
                return;

            var valid = true;
            var temporaryList = new List<string>();
            // Names come from GetSourceMemberNames, and an empty list passes the check.
            var input = GetSourceMemberNames();

            if (input.Count > 0)
            {
                foreach (var name in input)
                {
                    // A name passes only when cmf knows it and some reader descriptor targets the
                    // resolved column. With source members Id, Name and Notes and no Notes column,
                    // 'Notes' is reported.
                    if (_context.Table.cmf.ContainsKey(name))
                    {
                        var column = FindColumn(name, _context.IsTempTable, _useExact, false);

                        if (!_context.ReaderColumns.All(i => i.Column != column))
                            continue;
                    }

                    valid = false;
                    temporaryList.Add(name);
                }
            }

            if (!valid)
                throw new Exception($"One or more member(s) from the source has not been mapped to the destination: '{string.Join(",", temporaryList)}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.");
        }

        private void ValidateAllDestinationMappedColumns()
        {
            if (!_validateAllDestinationMapped)
                return;

            var valid = true;
            var temporaryList = new List<string>();

            // Every column in cmc must be the Column of some reader descriptor; all names that
            // fail are listed together.
            foreach (var column in _context.Table.cmc)
            {
                if (_context.ReaderColumns.All(i => i.Column != column))
                {
                    valid = false;
                    temporaryList.Add(column.Name);
                }
            }

            if (!valid)
                throw new Exception($"One or more column(s) from the destination has not been mapped to the source: '{string.Join(",", temporaryList)}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.");
        }
        #endregion

        #region Delegate Function
        private void RemoveColumn(ColumnDescriptor column)
        {
            // Removes the descriptor from the reader and insert lists, and from the merge list
            // when it is there; other context lists keep it.
            _context.ReaderColumns.Remove(column);
            _context.InsertColumns.Remove(column);

            if (_context.MergeColumns.Contains(column))
                _context.MergeColumns.Remove(column);
        }
        #endregion
    }
}
