namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Text;
    using System.Reflection;
    using System.Data.Entity;
    using Z.EntityFramework.Extensions;


    /// <summary>
    /// Bulk Operation Options Pattern is used to avoid breaking changes when new methods/properties are added.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Define which columns must be used to determine if a record DeleteMatched vs DeleteMatchedAndOneNotCondition
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames { get { return Action(i => i.DeleteMatchedAndOneNotConditionNames = DeleteMatchedAndOneNotConditionNames); } set { Action(i => i.DeleteMatchedAndOneNotConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record SynchronizeMatched vs SynchronizeMatchedAndCondition
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames { get { return Action(i => i.SynchronizeMatchedAndConditionNames = SynchronizeMatchedAndConditionNames); } set { Action(i => i.SynchronizeMatchedAndConditionNames = value); } }

        /// <summary>
        /// Specifies the identity expression to use when auto re-mapping the EntityKey replace the returned identity value.
        /// </summary>
        public System.Linq.Expressions.Expression<Func<object, object>> AutoMapIdentityExpression { get { return Action(i => i.AutoMapIdentityExpression = AutoMapIdentityExpression); } set { Action(i => i.AutoMapIdentityExpression = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record SynchronizeMatched vs SynchronizeMatchedAndOneNotCondition
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames { get { return Action(i => i.SynchronizeMatchedAndOneNotConditionNames = SynchronizeMatchedAndOneNotConditionNames); } set { Action(i => i.SynchronizeMatchedAndOneNotConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnMergeMatched vs IgnoreOnMergeMatchedAndCondition
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames { get { return Action(i => i.IgnoreOnMergeMatchedAndConditionNames = IgnoreOnMergeMatchedAndConditionNames); } set { Action(i => i.IgnoreOnMergeMatchedAndConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnMergeMatched vs IgnoreOnMergeMatchedAndOneNotCondition
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames { get { return Action(i => i.IgnoreOnMergeMatchedAndOneNotConditionNames = IgnoreOnMergeMatchedAndOneNotConditionNames); } set { Action(i => i.IgnoreOnMergeMatchedAndOneNotConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnDeleteMatched vs IgnoreOnDeleteMatchedAndCondition
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames { get { return Action(i => i.IgnoreOnDeleteMatchedAndConditionNames = IgnoreOnDeleteMatchedAndConditionNames); } set { Action(i => i.IgnoreOnDeleteMatchedAndConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnDeleteMatched vs IgnoreOnDeleteMatchedAndOneNotCondition
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get { return Action(i => i.IgnoreOnDeleteMatchedAndOneNotConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNames); } set { Action(i => i.IgnoreOnDeleteMatchedAndOneNotConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnUpdateMatched vs IgnoreOnUpdateMatchedAndCondition
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get { return Action(i => i.IgnoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNames); } set { Action(i => i.IgnoreOnUpdateMatchedAndConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnUpdateMatched vs IgnoreOnUpdateMatchedAndOneNotCondition
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get { return Action(i => i.IgnoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames); } set { Action(i => i.IgnoreOnUpdateMatchedAndOneNotConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnSynchronizeMatched vs IgnoreOnSynchronizeMatchedAndCondition
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get { return Action(i => i.IgnoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames); } set { Action(i => i.IgnoreOnSynchronizeMatchedAndConditionNames = value); } }

        /// <summary>
        /// Define which columns must be used to determine if a record IgnoreOnSynchronizeMatched vs IgnoreOnSynchronizeMatchedAndOneNotCondition
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get { return Action(i => i.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames); } set { Action(i => i.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value); } }

        /// <summary>
        /// Use UpdateColumnNames values for source table column value and DestinationTableName values for destination table column value only on conflict for these columns.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames { get { return Action(i => i.CoalesceOnMergeUpdateNames = CoalesceOnMergeUpdateNames); } set { Action(i => i.CoalesceOnMergeUpdateNames = value); } }

        /// <summary>
        /// Delegate that takes a string and an object and returns an object. Like every member of
        /// this class, both accessors hand Action a lambda that assigns to a member of the same
        /// name on i. The type of i must therefore expose a settable AutoMapValueFactory with a
        /// compatible delegate type, or this line will not compile. Adding, renaming or retyping a
        /// member here means making the same change on that type.
        /// </summary>
        public Func<string, object, object> AutoMapValueFactory { get { return Action(i => i.AutoMapValueFactory = AutoMapValueFactory); } set { Action(i => i.AutoMapValueFactory = value); } }

        /// <summary>
        /// Use UpdateColumnNames values for source table column value only on conflict for these columns.
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames { get { return Action(i => i.CoalesceDestinationOnMergeUpdateNames = CoalesceDestinationOnMergeUpdateNames); } set { Action(i => i.CoalesceDestinationOnMergeUpdateNames = value); } }

        /// <summary>
        /// Use UpdateColumnNames values for source table column value and DestinationTableName values for destination table column value only on conflict for these columns.
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames { get { return Action(i => i.CoalesceOnSynchronizeUpdateNames = CoalesceOnSynchronizeUpdateNames); } set { Action(i => i.CoalesceOnSynchronizeUpdateNames = value); } }

        /// <summary>
        /// Use UpdateColumnNames values for source table column value only on conflict for these columns.
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get { return Action(i => i.CoalesceDestinationOnSynchronizeUpdateNames = CoalesceDestinationOnSynchronizeUpdateNames); } set { Action(i => i.CoalesceDestinationOnSynchronizeUpdateNames = value); } }

        /// <summary>
        /// Use UpdateColumnNames values for source table column value and Destination table column value only on conflict for these columns.
        /// </summary>
        public List<string> CoalesceOnUpdateNames { get { return Action(i => i.CoalesceOnUpdateNames = CoalesceOnUpdateNames); } set { Action(i => i.CoalesceOnUpdateNames = value); } }

        /// <summary>
        /// Use UpdateColumnNames values for source table column value only on conflict for these columns.
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames { get { return Action(i => i.CoalesceDestinationOnUpdateNames = CoalesceDestinationOnUpdateNames); } set { Action(i => i.CoalesceDestinationOnUpdateNames = value); } }

        /// <summary>
        /// Specifies which property names to use during the OnMergeUpdate Input Table Type.
        /// </summary>
        public List<string> OnMergeUpdateInputNames { get { return Action(i => i.OnMergeUpdateInputNames = OnMergeUpdateInputNames); } set { Action(i => i.OnMergeUpdateInputNames = value); } }

        /// <summary>
        /// Specifies which property names to use during the OnMergeInsert Input Table Type.
        /// </summary>
        public List<string> OnMergeInsertInputNames { get { return Action(i => i.OnMergeInsertInputNames = OnMergeInsertInputNames); } set { Action(i => i.OnMergeInsertInputNames = value); } }

        /// <summary>
        /// Specifies which property names to use during the OnSynchronizeUpdate Input Table Type.
        /// </summary>
        public List<string> OnSynchronizeUpdateInputNames { get { return Action(i => i.OnSynchronizeUpdateInputNames = OnSynchronizeUpdateInputNames); } set { Action(i => i.OnSynchronizeUpdateInputNames = value); } }

        /// <summary>
        /// Specifies which property names to use during the OnSynchronizeInsert Input Table Type.
        /// </summary>
        public List<string> OnSynchronizeInsertInputNames { get { return Action(i => i.OnSynchronizeInsertInputNames = OnSynchronizeInsertInputNames); } set { Action(i => i.OnSynchronizeInsertInputNames = value); } }

        /// <summary>
        /// Postpone setting column formula such as WKT_TEXT evaluation to the staging table. This will use the value send from the client column value.
        /// </summary>
        public List<string> ColumnStagingTableFormulaNames { get { return Action(i => i.ColumnStagingTableFormulaNames = ColumnStagingTableFormulaNames); } set { Action(i => i.ColumnStagingTableFormulaNames = value); } }

        /// <summary>
        /// Gets or sets the option to automatically map column using Reflection when <paramref name="valuesFactory" /> is null for BulkInsert and InsertOrUpdate methods.
        /// </summary>
        public Action<string, GarbeNia.ColumnMapping> AutoMapColumnBuilder { get { return Action(i => i.AutoMapColumnBuilder = AutoMapColumnBuilder); } set { Action(i => i.AutoMapColumnBuilder = value); } }

        /// <summary>
        /// Gets or sets the option to exclude columns when <paramref name="valuesFactory" /> is null for BulkInsert and InsertOrUpdate methods.
        /// </summary>
        public List<string> IgnoreColumnOutputNames { get { return Action(i => i.IgnoreColumnOutputNames = IgnoreColumnOutputNames); } set { Action(i => i.IgnoreColumnOutputNames = value); } }

        /// <summary>
        /// Specifies the option to include or exclude the execute method row index within the parameter name suffix.
        /// </summary>
        public bool CommandParameterAddRowIndex { get { return Action(i => i.CommandParameterAddRowIndex = CommandParameterAddRowIndex); } set { Action(i => i.CommandParameterAddRowIndex = value); } }

        /// <summary>
        /// Get or set the prefix to use for parameter name 
        /// </summary>
        public string CommandParameterPrefix { get { return Action(i => i.CommandParameterPrefix = CommandParameterPrefix); } set { Action(i => i.CommandParameterPrefix = value); } }

        /// <summary>
        /// Get or set the suffix to use for parameter name 
        /// </summary>
        public string CommandParameterSuffix { get { return Action(i => i.CommandParameterSuffix = CommandParameterSuffix); } set { Action(i => i.CommandParameterSuffix = value); } }

        /// <summary>
        /// Specifies if you absolutely want to use expression compilation without any check. If the compilation fails the method will throw an exception. Default is false.
        /// </summary>
        public bool UseCompile { get { return Action(i => i.UseCompile = UseCompile); } set { Action(i => i.UseCompile = value); } }

        /// <summary>
        /// Specifies the connection. Make sure to use same connection type such as and do not set both ConnectionFactory, ConnectionName, and ConnectionString. If the connection is null, ContextOptions.Database.Connection will be used if context is still accessible.
        /// </summary>
        /// <value>The connection.</value>
        public System.Data.Common.DbConnection Connection { get { return Action(i => i.Connection = Connection); } set { Action(i => i.Connection = value); } }

        /// <summary>
        /// Specifies the connection name from the config file for the connection string. Make sure to use same connection type such as and do not set both ConnectionFactory, ConnectionName, and ConnectionString. If the connection is null, ContextOptions.Database.Connection will be used if context is still accessible.
        /// </summary>
        public string ConnectionName { get { return Action(i => i.ConnectionName = ConnectionName); } set { Action(i => i.ConnectionName = value); } }

        /// <summary>
        /// Specifies the connection string. Make sure to use same connection type such as and do not set both ConnectionFactory, ConnectionName, and ConnectionString. If the connection is null, ContextOptions.Database.Connection will be used if context is still accessible.
        /// </summary>
        /// <example>
        /// <code>options.ConnectionString="Server=(local);Database=Test;Uid=..;Pwd=..;"</code>
        /// </example>
        /// <value>The connection.</value>
        public string ConnectionString { get { return Action(i => i.ConnectionString = ConnectionString); } set { Action(i => i.ConnectionString = value); } }

        /// <summary>
        /// Specifies the connection factory to use to create connection strings per thread/async/operation.
        /// </summary>
        /// <value>The connection.</value>
        public System.Func<System.Data.Common.DbConnection> ConnectionFactory { get { return Action(i => i.ConnectionFactory = ConnectionFactory); } set { Action(i => i.ConnectionFactory = value); } }

        /// <summary>
        /// Specifies a custom provider in order to use a different database that Entity Framework does not support by default.
        /// </summary>
        public GarbeNia.CustomProvider CustomProvider { get { return Action(i => i.CustomProvider = CustomProvider); } set { Action(i => i.CustomProvider = value); } }

        /// <summary>
        /// Specifies that we want to use a different source as opposed to an SQL statement or Table name when the provider supports it.
        /// </summary>
        public object DataSource { get { return Action(i => i.DataSource = DataSource); } set { Action(i => i.DataSource = value); } }

        /// <summary>
        /// Do DebugWriteLine on sql.
        /// </summary>
        public bool Debug1 { get { return Action(i => i.Debug1 = Debug1); } set { Action(i => i.Debug1 = value); } }

        /// <summary>
        /// Specifies the destination table (or view) to write the bulk insert data to.
        /// </summary>
        public string DestinationTableName { get { return Action(i => i.DestinationTableName = DestinationTableName); } set { Action(i => i.DestinationTableName = value); } }

        /// <summary>
        /// Specifies the destination schema to write the bulk insert data to. This will override the active schema if used (Hint: do not include "[]").
        /// </summary>
        public string DestinationSchemaName { get { return Action(i => i.DestinationSchemaName = DestinationSchemaName); } set { Action(i => i.DestinationSchemaName = value); } }

        /// <summary>
        /// Disable Dot Check for Escape Table Name.
        /// </summary>
        public bool DisableDotCheckForEscapeTableName { get { return Action(i => i.DisableDotCheckForEscapeTableName = DisableDotCheckForEscapeTableName); } set { Action(i => i.DisableDotCheckForEscapeTableName = value); } }

        /// <summary>
        /// Pause the executing thread for the specified number of milliseconds after a batch, if more batches to be send.
        /// </summary>
        public int BatchDelayInterval { get { return Action(i => i.BatchDelayInterval = BatchDelayInterval); } set { Action(i => i.BatchDelayInterval = value); } }

        /// <summary>
        /// Specifies whether all parent relationships will be included or if you want to explicitly choose which entity to include to the bulk.
        /// </summary>
        public bool IncludeGraph { get { return Action(i => i.IncludeGraph = IncludeGraph); } set { Action(i => i.IncludeGraph = value); } }

        /// <summary>
        /// Use this method to specify the bulk operations to execute with the graph one to many relathionship hierarchy.
        /// </summary>
        public System.Action<GarbeNia.BulkOperation> IncludeGraphOperationBuilder { get { return Action(i => i.IncludeGraphOperationBuilder = IncludeGraphOperationBuilder); } set { Action(i => i.IncludeGraphOperationBuilder = value); } }

        /// <summary>
        /// Specifies whether we need to auto re-map the output identity but using ColumnName and Direction output. The default is false.
        /// </summary>
        public bool AutoMapOutputDirection { get { return Action(i => i.AutoMapOutputDirection = AutoMapOutputDirection); } set { Action(i => i.AutoMapOutputDirection = value); } }

        /// <summary>
        /// Specifies the <paramref name="BatchDelete" /> option to change the behavior of BatchDelete.
        /// </summary>
        public Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilder { get { return Action(i => i.BatchDeleteBuilder = BatchDeleteBuilder); } set { Action(i => i.BatchDeleteBuilder = value); } }

        /// <summary>
        /// Specifies the <paramref name="BatchUpdate" /> option to change the behavior of BatchUpdate.
        /// </summary>
        public Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilder { get { return Action(i => i.BatchUpdateBuilder = BatchUpdateBuilder); } set { Action(i => i.BatchUpdateBuilder = value); } }

        /// <summary>
        /// Specifies a new context factory to use. The new context is use only during KeyAndForeignKey resolution. This occur where the identity is sent to child entities.
        /// </summary>
        public Func<System.Data.Entity.DbContext, System.Data.Entity.DbContext> ContextFactory { get { return Action(i => i.ContextFactory = ContextFactory); } set { Action(i => i.ContextFactory = value); } }

        /// <summary>
        /// Post configuration action which occurs just before the invocation of the bulk operation executor.
        /// </summary>
        public Action<GarbeNia.BulkOperation> PostConfiguration { get { return Action(i => i.PostConfiguration = PostConfiguration); } set { Action(i => i.PostConfiguration = value); } }

        /// <summary>
        /// Specifies the number of items in the array to be sent at one time when used with table-valued types. Default value is 1000.
        /// </summary>
        public int BatchSize { get { return Action(i => i.BatchSize = BatchSize); } set { Action(i => i.BatchSize = value); } }

        /// <summary>
        /// With a multithreaded application, create multiple BulkOperation for each thread but set this options only for 1 BulkOperation. Concurrency will then be managed by Mutex. The concurrency is fully managed at application level.
        /// </summary>
        public bool AllowConcurrency { get { return Action(i => i.AllowConcurrency = AllowConcurrency); } set { Action(i => i.AllowConcurrency = value); } }

        /// <summary>
        /// Specifies whether stored procedure are not used if the provider supports a storedprocedure instead of inline SQL.
        /// </summary>
        public bool DisableStoredProcedure { get { return Action(i => i.DisableStoredProcedure = DisableStoredProcedure); } set { Action(i => i.DisableStoredProcedure = value); } }

        /// <summary>
        /// Specifies whether all self-referencing table such as one-to-many relationship linking to the same table will be sent as a unique table instead of including all rows.
        /// </summary>
        public bool IncludeJunctionTable { get { return Action(i => i.IncludeJunctionTable = IncludeJunctionTable); } set { Action(i => i.IncludeJunctionTable = value); } }

        /// <summary>
        /// Specifies whether we need to absolutely force the update of the Unmodified entities. By default, the library identifies if an  Unmodified entity has some value changes and accept changes without sending it to the database server. This optimize performance, considerably.
        /// </summary>
        public Nullable<bool> ForceUpdateUnmodifiedValues { get { return Action(i => i.ForceUpdateUnmodifiedValues = ForceUpdateUnmodifiedValues); } set { Action(i => i.ForceUpdateUnmodifiedValues = value); } }

        /// <summary>
        /// Specifies the entity type instead of using collection and values factories where we do not need to write complex code.
        /// </summary>
        public System.Type EntityType { get { return Action(i => i.EntityType = EntityType); } set { Action(i => i.EntityType = value); } }

        /// <summary>
        /// Prevent the context from accepting changes implicitly when SaveChanges is invoked after a bulk operation.
        /// </summary>
        public bool SkipPropagationAndAcceptChanges { get { return Action(i => i.SkipPropagationAndAcceptChanges = SkipPropagationAndAcceptChanges); } set { Action(i => i.SkipPropagationAndAcceptChanges = value); } }

        /// <summary>
        /// Specifies the maximum concurrent SQL command that we can send for a non combinable command. A combinable command can be used along other to create one batch such as Bulk Operations but an Insert command cannot include a Delete command.
        /// </summary>
        public int StreamSize { get { return Action(i => i.StreamSize = StreamSize); } set { Action(i => i.StreamSize = value); } }

        /// <summary>
        /// Specifies maximum number of commands that can be combined within a bulk operation
        /// </summary>
        public int CombineMaxCommand { get { return Action(i => i.CombineMaxCommand = CombineMaxCommand); } set { Action(i => i.CombineMaxCommand = value); } }

        /// <summary>
        /// Specifies the exception mode such as standard, warning (message), or silent.
        /// </summary>
        public ErrorModeType ErrorMode { get { return Action(i => i.ErrorMode = ErrorMode); } set { Action(i => i.ErrorMode = value); } }

        /// <summary>
        /// Returns a list of issues according to the ErrorMode. Warning mode returns BulkData with divergent data
        /// </summary>
        /// <value>The errors.</value>
        public List<BulkOperationError> Errors { get { return Action(i => i.Errors = Errors); } set { Action(i => i.Errors = value); } }

        /// <summary>
        /// Specifies the method to execute before the bulk operation occur.
        /// </summary>
        public Action<GarbeNia.BulkOperation> BulkOperationExecuting { get { return Action(i => i.BulkOperationExecuting = BulkOperationExecuting); } set { Action(i => i.BulkOperationExecuting = value); } }

        /// <summary>
        /// Specifies the method to execute after the bulk operation occur.
        /// </summary>
        public Action<GarbeNia.BulkOperation> BulkOperationExecuted { get { return Action(i => i.BulkOperationExecuted = BulkOperationExecuted); } set { Action(i => i.BulkOperationExecuted = value); } }

        /// <summary>
        /// Specifies the method to execute after the DeleteFromQuery occur.
        /// </summary>
        public Action<GarbeNia.BulkOperation> DeleteFromQueryExecuted { get { return Action(i => i.DeleteFromQueryExecuted = DeleteFromQueryExecuted); } set { Action(i => i.DeleteFromQueryExecuted = value); } }

        /// <summary>
        /// Specifies whether to force rows affected validation.
        /// </summary>
        public bool ForceRowsAffectedValidation { get { return Action(i => i.ForceRowsAffectedValidation = ForceRowsAffectedValidation); } set { Action(i => i.ForceRowsAffectedValidation = value); } }

        /// <summary>
        /// Specifies the maximum number of seconds to wait before timing out each batch.
        /// </summary>
        public int BatchTimeout { get { return Action(i => i.BatchTimeout = BatchTimeout); } set { Action(i => i.BatchTimeout = value); } }

        /// <summary>
        /// Code to filter the data in the staging table on insert and update:<para></para> 
        /// E.g.: MyColumn > 100.
        /// </summary>
        public string MergeStagingTableFilterFormula { get { return Action(i => i.MergeStagingTableFilterFormula = MergeStagingTableFilterFormula); } set { Action(i => i.MergeStagingTableFilterFormula = value); } }

        /// <summary>
        /// Code to filter the data in the staging table on insert:<para></para> 
        /// E.g.: "MyColumn > 100".
        /// </summary>
        public string InsertStagingTableFilterFormula { get { return Action(i => i.InsertStagingTableFilterFormula = InsertStagingTableFilterFormula); } set { Action(i => i.InsertStagingTableFilterFormula = value); } }

        /// <summary>
        /// Code to filter the data in the staging table on update:<para></para> 
        /// E.g.: "MyColumn > 100".
        /// </summary>
        public string UpdateStagingTableFilterFormula { get { return Action(i => i.UpdateStagingTableFilterFormula = UpdateStagingTableFilterFormula); } set { Action(i => i.UpdateStagingTableFilterFormula = value); } }

        /// <summary>
        /// Code to filter the data in the staging table on delete:<para></para> 
        /// E.g.: "MyColumn > 100".
        /// </summary>
        public string DeleteStagingTableFilterFormula { get { return Action(i => i.DeleteStagingTableFilterFormula = DeleteStagingTableFilterFormula); } set { Action(i => i.DeleteStagingTableFilterFormula = value); } }

        /// <summary>
        /// Code to filter the data in the staging table on the synchronize delete part. Useful to partition synchronize on a date parameter for improved performance.<para></para> 
        /// E.g.: "DestinationTable.MyColumn > @MyParameter". Any LINQ shared parameter can be used.
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula { get { return Action(i => i.SynchronizeDeleteDestinationTableFilterFormula = SynchronizeDeleteDestinationTableFilterFormula); } set { Action(i => i.SynchronizeDeleteDestinationTableFilterFormula = value); } }

        /// <summary>
        /// Code to filter the data in the staging table on the synchronize delete part. Useful to partition synchronize on a date parameter for improved performance.<para></para> 
        /// E.g.: "IsDeleted = 0". Any LINQ shared parameter can be used.
        /// </summary>
        public string SynchronizeSoftDeleteFormula { get { return Action(i => i.SynchronizeSoftDeleteFormula = SynchronizeSoftDeleteFormula); } set { Action(i => i.SynchronizeSoftDeleteFormula = value); } }

        /// <summary>
        /// NotMatched And Conditional Formula.
        /// </summary>
        public string InsertNotMatchedAndFormula { get { return Action(i => i.InsertNotMatchedAndFormula = InsertNotMatchedAndFormula); } set { Action(i => i.InsertNotMatchedAndFormula = value); } }

        /// <summary>
        /// NotMatched And Conditional Formula.
        /// </summary>
        public string MergeNotMatchedAndFormula { get { return Action(i => i.MergeNotMatchedAndFormula = MergeNotMatchedAndFormula); } set { Action(i => i.MergeNotMatchedAndFormula = value); } }

        /// <summary>
        /// NotMatched And Conditional Formula.
        /// </summary>
        public string SynchronizeNotMatchedAndFormula { get { return Action(i => i.SynchronizeNotMatchedAndFormula = SynchronizeNotMatchedAndFormula); } set { Action(i => i.SynchronizeNotMatchedAndFormula = value); } }

        /// <summary>
        /// Matched And Conditional Formula.
        /// </summary>
        public string MergeMatchedAndFormula { get { return Action(i => i.MergeMatchedAndFormula = MergeMatchedAndFormula); } set { Action(i => i.MergeMatchedAndFormula = value); } }

        /// <summary>
        /// Matched And Conditional Formula.
        /// </summary>
        public string SynchronizeMatchedAndFormula { get { return Action(i => i.SynchronizeMatchedAndFormula = SynchronizeMatchedAndFormula); } set { Action(i => i.SynchronizeMatchedAndFormula = value); } }

        /// <summary>
        /// Matched And Conditional Formula.
        /// </summary>
        public string UpdateMatchedAndFormula { get { return Action(i => i.UpdateMatchedAndFormula = UpdateMatchedAndFormula); } set { Action(i => i.UpdateMatchedAndFormula = value); } }

        /// <summary>
        /// Matched And Conditional Formula.
        /// </summary>
        public string DeleteMatchedAndFormula { get { return Action(i => i.DeleteMatchedAndFormula = DeleteMatchedAndFormula); } set { Action(i => i.DeleteMatchedAndFormula = value); } }

        /// <summary>
        /// Primary Key Conditional Formula.
        /// </summary>
        public string UpdatePrimaryKeyAndFormula { get { return Action(i => i.UpdatePrimaryKeyAndFormula = UpdatePrimaryKeyAndFormula); } set { Action(i => i.UpdatePrimaryKeyAndFormula = value); } }

        /// <summary>
        /// Primary Key Conditional Formula.
        /// </summary>
        public string MergePrimaryKeyAndFormula { get { return Action(i => i.MergePrimaryKeyAndFormula = MergePrimaryKeyAndFormula); } set { Action(i => i.MergePrimaryKeyAndFormula = value); } }

        /// <summary>
        /// Primary Key Conditional Formula.
        /// </summary>
        public string InsertPrimaryKeyAndFormula { get { return Action(i => i.InsertPrimaryKeyAndFormula = InsertPrimaryKeyAndFormula); } set { Action(i => i.InsertPrimaryKeyAndFormula = value); } }

        /// <summary>
        /// Primary Key Conditional Formula.
        /// </summary>
        public string DeletePrimaryKeyAndFormula { get { return Action(i => i.DeletePrimaryKeyAndFormula = DeletePrimaryKeyAndFormula); } set { Action(i => i.DeletePrimaryKeyAndFormula = value); } }

        /// <summary>
        /// Primary Key Conditional Formula.
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaDelete { get { return Action(i => i.SynchronizePrimaryKeyAndFormulaDelete = SynchronizePrimaryKeyAndFormulaDelete); } set { Action(i => i.SynchronizePrimaryKeyAndFormulaDelete = value); } }

        /// <summary>
        /// Specifies whether an action is case sensitive.
        /// </summary>
        public CaseSensitiveType CaseSensitive { get { return Action(i => i.CaseSensitive = CaseSensitive); } set { Action(i => i.CaseSensitive = value); } }

        /// <summary>
        /// Primary Key Conditional Formula.
        /// </summary>
        public string SynchronizePrimaryKeyAndFormulaMerge { get { return Action(i => i.SynchronizePrimaryKeyAndFormulaMerge = SynchronizePrimaryKeyAndFormulaMerge); } set { Action(i => i.SynchronizePrimaryKeyAndFormulaMerge = value); } }

        /// <summary>
        /// Code to filter the column delete in the key subset on custom conditions.<para></para> 
        /// E.g.: "MyColumn > 100".
        /// </summary>
        public string ColumnSynchronizeDeleteKeySubsetFormula { get { return Action(i => i.ColumnSynchronizeDeleteKeySubsetFormula = ColumnSynchronizeDeleteKeySubsetFormula); } set { Action(i => i.ColumnSynchronizeDeleteKeySubsetFormula = value); } }

        /// <summary>
        /// Specifies whether we want to use the value of the database Stopwatch for better query execution time or use the .NET Stopwatch.
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime { get { return Action(i => i.UseStopwatchForSqlExecutingTime = UseStopwatchForSqlExecutingTime); } set { Action(i => i.UseStopwatchForSqlExecutingTime = value); } }

        /// <summary>
        /// Specifies whether we want to use the value of the database Stopwatch for better query execution time or use the .NET Stopwatch.
        /// </summary>
        public System.Diagnostics.Stopwatch StopwatchForSqlExecutingTime { get { return Action(i => i.StopwatchForSqlExecutingTime = StopwatchForSqlExecutingTime); } set { Action(i => i.StopwatchForSqlExecutingTime = value); } }

        /// <summary>
        /// Specifies the action to write code trace. Used to easily debug code.
        /// </summary>
        public Action<string> Log { get { return Action(i => i.Log = Log); } set { Action(i => i.Log = value); } }

        /// <summary>
        /// Specifies the StringBuilder to write code trace. Used to easily debug code.
        /// </summary>
        public StringBuilder LogDump { get { return Action(i => i.LogDump = LogDump); } set { Action(i => i.LogDump = value); } }

        /// <summary>
        /// Specifies whether to write code trace or not in the LogDump StringBuilder. Used to easily debug code..
        /// </summary>
        public bool UseLogDump { get { return Action(i => i.UseLogDump = UseLogDump); } set { Action(i => i.UseLogDump = value); } }

        /// <summary>
        /// Specifies the action to manipulate the Log before it gets excecuted.
        /// </summary>
        public Action<object, StringBuilder> AddLogExecuting { get { return Action(i => i.AddLogExecuting = AddLogExecuting); } set { Action(i => i.AddLogExecuting = value); } }

        /// <summary>
        /// Specifies whether to ignore on merge update. This also take IgnoreOnMergeUpdateNames condition into account.
        /// </summary>
        public bool IgnoreOnMergeUpdate { get { return Action(i => i.IgnoreOnMergeUpdate = IgnoreOnMergeUpdate); } set { Action(i => i.IgnoreOnMergeUpdate = value); } }

        /// <summary>
        /// Specifies whether to ignore on merge insert. This also take IgnoreOnMergeInsertNames condition into account.
        /// </summary>
        public bool IgnoreOnMergeInsert { get { return Action(i => i.IgnoreOnMergeInsert = IgnoreOnMergeInsert); } set { Action(i => i.IgnoreOnMergeInsert = value); } }

        /// <summary>
        /// Specifies to test the operation without changing the database data. Optimize speed for testing.
        /// </summary>
        public bool TestExecuteAsync { get { return Action(i => i.TestExecuteAsync = TestExecuteAsync); } set { Action(i => i.TestExecuteAsync = value); } }

        /// <summary>
        /// Specifies whether to generate and insert the next sequence number on each call instead of calling NEXTVAL twice.
        /// </summary>
        public bool UseOracleGlobalSequenceIndexTable { get { return Action(i => i.UseOracleGlobalSequenceIndexTable = UseOracleGlobalSequenceIndexTable); } set { Action(i => i.UseOracleGlobalSequenceIndexTable = value); } }

        /// <summary>
        /// Specifies custom SQL to insert in the generated SQL.
        /// </summary>
        public string OracleInsertTableHintSql { get { return Action(i => i.OracleInsertTableHintSql = OracleInsertTableHintSql); } set { Action(i => i.OracleInsertTableHintSql = value); } }

        /// <summary>
        /// Specifies custom SQL to insert in the generated SQL.
        /// </summary>
        public string OracleSelectInsertIfNotExistsTableHintSql { get { return Action(i => i.OracleSelectInsertIfNotExistsTableHintSql = OracleSelectInsertIfNotExistsTableHintSql); } set { Action(i => i.OracleSelectInsertIfNotExistsTableHintSql = value); } }

        /// <summary>
        /// Specifies custom SQL to insert in the generated SQL.
        /// </summary>
        public string OracleUpdateTableHintSql { get { return Action(i => i.OracleUpdateTableHintSql = OracleUpdateTableHintSql); } set { Action(i => i.OracleUpdateTableHintSql = value); } }

        /// <summary>
        /// Specifies custom SQL to insert in the generated SQL.
        /// </summary>
        public string OracleDeleteTableHintSql { get { return Action(i => i.OracleDeleteTableHintSql = OracleDeleteTableHintSql); } set { Action(i => i.OracleDeleteTableHintSql = value); } }

        /// <summary>
        /// Specifies custom SQL to insert in the generated SQL.
        /// </summary>
        public string OracleMergeInsertTableHintSql { get { return Action(i => i.OracleMergeInsertTableHintSql = OracleMergeInsertTableHintSql); } set { Action(i => i.OracleMergeInsertTableHintSql = value); } }

        /// <summary>
        /// Specifies custom SQL to update in the generated SQL.
        /// </summary>
        public string OracleMergeUpdateTableHintSql { get { return Action(i => i.OracleMergeUpdateTableHintSql = OracleMergeUpdateTableHintSql); } set { Action(i => i.OracleMergeUpdateTableHintSql = value); } }

        /// <summary>
        /// Specifies whether to force select output when library assumed the bulk operation does not return data.
        /// </summary>
        public bool ForceSelectOutput { get { return Action(i => i.ForceSelectOutput = ForceSelectOutput); } set { Action(i => i.ForceSelectOutput = value); } }

        /// <summary>
        /// Specifies an estimation of parallel batch by task according to the machine processor count used for BulkInsertOptimized, BulkMerge, and BulkSynchronize.
        /// </summary>
        public int ParallelBatchByTask { get { return Action(i => i.ParallelBatchByTask = ParallelBatchByTask); } set { Action(i => i.ParallelBatchByTask = value); } }

        /// <summary>
        /// Specifies the minimum parallel batch size used for BulkInsertOptimized, BulkMerge, and BulkSynchronize.
        /// </summary>
        public int ParallelMinBatch { get { return Action(i => i.ParallelMinBatch = ParallelMinBatch); } set { Action(i => i.ParallelMinBatch = value); } }

        /// <summary>
        /// Specifies the minimum parallel record count used for BulkInsertOptimized, BulkMerge, and BulkSynchronize. Under this threddshold, the library generate only one parallel batch. Above this, the library will generate N batch by task.
        /// </summary>
        public int ParallelMinRecord { get { return Action(i => i.ParallelMinRecord = ParallelMinRecord); } set { Action(i => i.ParallelMinRecord = value); } }

        /// <summary>
        /// Specifies whether we use Parallel for BulkInsertOptimized, BulkMerge, and BulkSynchronize. Parallel execution can be slower when the records to be sent are small or the connection speed is slow.
        /// </summary>
        public bool UseParallel { get { return Action(i => i.UseParallel = UseParallel); } set { Action(i => i.UseParallel = value); } }

        /// <summary>
        /// OVERRIDING SYSTEM VALUE is used when inserting value into system columns such as identity columns.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue { get { return Action(i => i.UsePostgreSqlInsertOverridingSystemValue = UsePostgreSqlInsertOverridingSystemValue); } set { Action(i => i.UsePostgreSqlInsertOverridingSystemValue = value); } }

        /// <summary>
        /// DO UPDATE SET is normally used when inserting a record into non system column sucn as Merge. If set to false, it uses DO NOTHING instead.
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate { get { return Action(i => i.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = UsePostgreOnMergeSqlInsertOnConflictDoUpdate); } set { Action(i => i.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = value); } }

        /// <summary>
        /// OVERRIDING USER VALUE is used when inserting value into non system columns in a DO UPDATE SET statement, it will use the value insert instead of the update.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue { get { return Action(i => i.UsePostgreSqlInsertOverridingUserValue = UsePostgreSqlInsertOverridingUserValue); } set { Action(i => i.UsePostgreSqlInsertOverridingUserValue = value); } }

        /// <summary>
        /// Timeout for data that can not be write in x seconds before aborting the task using .NET Stopwatch.
        /// </summary>
        public System.TimeSpan PostgreSqlBinaryImportTimeout { get { return Action(i => i.PostgreSqlBinaryImportTimeout = PostgreSqlBinaryImportTimeout); } set { Action(i => i.PostgreSqlBinaryImportTimeout = value); } }

        /// <summary>
        /// Specify if the import can be done without throwing errors on duplicate.
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing { get { return Action(i => i.UsePostgreSqlInsertOnConflictDoNothing = UsePostgreSqlInsertOnConflictDoNothing); } set { Action(i => i.UsePostgreSqlInsertOnConflictDoNothing = value); } }

        /// <summary>
        /// Specify if timezone is needed for date when using Npgsql provider.
        /// </summary>
        public bool UsePostgreSqlTimeZone { get { return Action(i => i.UsePostgreSqlTimeZone = UsePostgreSqlTimeZone); } set { Action(i => i.UsePostgreSqlTimeZone = value); } }

        /// <summary>
        /// PostgreSQL-specific switch, grouped with the UsePostgreSql* options around it. Its
        /// getter and setter follow the same Action pattern as theirs, so the matching member must
        /// exist on the type of i.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity { get { return Action(i => i.DisablePostgreSqlSpecializedCastForIdentity = DisablePostgreSqlSpecializedCastForIdentity); } set { Action(i => i.DisablePostgreSqlSpecializedCastForIdentity = value); } }

        /// <summary>
        /// PostgreSQL-specific switch. Its name carries a trailing 2, so it is a separate member
        /// from any similarly named option and is forwarded on its own through Action.
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2 { get { return Action(i => i.UsePostgreSqlGetInformationSchema2 = UsePostgreSqlGetInformationSchema2); } set { Action(i => i.UsePostgreSqlGetInformationSchema2 = value); } }

        /// <summary>
        /// PostgreSQL-specific switch forwarded through Action. Like the other bool members here,
        /// it has no validation in this class.
        /// </summary>
        public bool UsePostgreSqlUnprepare { get { return Action(i => i.UsePostgreSqlUnprepare = UsePostgreSqlUnprepare); } set { Action(i => i.UsePostgreSqlUnprepare = value); } }

        /// <summary>
        /// Can handle duplicate keys.
        /// </summary>
        public bool AllowDuplicateKeys { get { return Action(i => i.AllowDuplicateKeys = AllowDuplicateKeys); } set { Action(i => i.AllowDuplicateKeys = value); } }

        /// <summary>
        /// Can handle Primary Key update.
        /// </summary>
        public bool AllowUpdatePrimaryKeys { get { return Action(i => i.AllowUpdatePrimaryKeys = AllowUpdatePrimaryKeys); } set { Action(i => i.AllowUpdatePrimaryKeys = value); } }

        /// <summary>
        /// Support operation such as BulkInsert that can insert a record only if doesn't exists.
        /// </summary>
        public bool InsertIfNotExists { get { return Action(i => i.InsertIfNotExists = InsertIfNotExists); } set { Action(i => i.InsertIfNotExists = value); } }

        /// <summary>
        /// Disable Primary Key NULL check.
        /// </summary>
        public bool DisablePrimaryKeyNullCheck { get { return Action(i => i.DisablePrimaryKeyNullCheck = DisablePrimaryKeyNullCheck); } set { Action(i => i.DisablePrimaryKeyNullCheck = value); } }

        /// <summary>
        /// Holds a ProviderType value, forwarded through Action like the other members. This class
        /// does not compute it from Connection, ConnectionString, ConnectionFactory or
        /// ProviderAssembly. Each of those is stored on its own.
        /// </summary>
        public ProviderType Provider { get { return Action(i => i.Provider = Provider); } set { Action(i => i.Provider = value); } }

        /// <summary>
        /// Holds a System.Reflection.Assembly. It is read and written through Action in the same
        /// way as Provider above it. Nothing in this class ties the two values together, so setting
        /// one does not change the other.
        /// </summary>
        public System.Reflection.Assembly ProviderAssembly { get { return Action(i => i.ProviderAssembly = ProviderAssembly); } set { Action(i => i.ProviderAssembly = value); } }

        /// <summary>
        /// Specifies the option to use when there's a conflict within the Entity Framework context.
        /// </summary>
        public ResolutionType Resolution { get { return Action(i => i.Resolution = Resolution); } set { Action(i => i.Resolution = value); } }

        /// <summary>
        /// Specifies whether we need to absolutely force the insert/update trigger resolution after bulk operation. This is used only for triggers reporting back data.
        /// </summary>
        public bool ForceTriggerResolution { get { return Action(i => i.ForceTriggerResolution = ForceTriggerResolution); } set { Action(i => i.ForceTriggerResolution = value); } }

        /// <summary>
        /// Disable Information Schema cache .
        /// </summary>
        public bool DisableInformationSchemaCache { get { return Action(i => i.DisableInformationSchemaCache = DisableInformationSchemaCache); } set { Action(i => i.DisableInformationSchemaCache = value); } }

        /// <summary>
        /// Ge the result of the bulk operation.
        /// </summary>
        public ResultInfo ResultInfo { get { return Action(i => i.ResultInfo = ResultInfo); } set { Action(i => i.ResultInfo = value); } }

        /// <summary>
        /// Return the number of rows affected from the bulk operation, defined as the sum of IsertedRows, UpdatedRows, and DeletedRows.
        /// </summary>
        public int RowsAffected { get { return Action(i => i.RowsAffected = RowsAffected); } set { Action(i => i.RowsAffected = value); } }

        private sealed partial class RowsAffectedSetter
        {
            /// <summary>
            /// This public field sits on a private nested class, so only code inside
            /// BulkOperationOptions can reach it, including the class's other partial declarations.
            /// Because RowsAffectedSetter is sealed, nothing can derive from it. Because it is
            /// partial, it may be given further members elsewhere in this type.
            /// </summary>
            public bool RowsAffected2;
        }
    }
}
