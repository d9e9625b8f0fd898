using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{
    /// <summary>An BulkOperation for the type 'TEntity'.</summary>
    /// <typeparam name="TEntity">The type of entity for which set operations are to be performed.</typeparam>
    public class BulkOperation<TEntity> : BulkOperation where TEntity : class
    {
        /// <summary>
        /// The exclude and include filters are stored as expressions that map one entity to a query
        /// over the same type. They stay internal, are exposed only through the internal wrappers
        /// below, and are rejected by ThrowForUnsupportedOptions when set.
        /// </summary>
        internal Expression<Func<TEntity, IQueryable<TEntity>>> excludeFilterExpression;

        /// <summary>
        /// This field backs IncludeFilterExpression. A non-null value is enough to make
        /// ThrowForUnsupportedOptions throw.
        /// </summary>
        internal Expression<Func<TEntity, IQueryable<TEntity>>> includeFilterExpression;

        /// <summary>
        /// This returns true when any explicit column selection is present: a mapping, an input or
        /// input-output expression, or a non-empty input or input-output names list. Output-only
        /// selections are not considered here.
        /// </summary>
        internal override bool HasDefaultColumnSelection()
        {
            // InputExpression
            if (ColumnMappings.Count > 0 ||
                ColumnInputExpression != null || // input
                ColumnInputNames != null && ColumnInputNames.Count > 0 ||
                ColumnInputOutputExpression != null || // inputoutput
                ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0)
            {
                // A single present selection is enough, because the checks are joined with ||. An
                // empty names list counts as absent here, unlike in ThrowForUnsupportedOptions.
                return true;
            }

            // With no mappings and no input or input-output selection set, the result is false.
            return false;
        }

        /// <summary>
        /// This list is created at construction, so ColumnMappings starts out empty rather than
        /// null. The empty list passes both the default-selection test and the option check.
        /// </summary>
        public List<ColumnMapping<TEntity>> _internalColumnMapping = new List<ColumnMapping<TEntity>>();

        /// <summary>Initialize the BulkOperation class.</summary>
        public BulkOperation() : base()
        {
            // EntityType is assigned before the global builder runs, so a builder delegate can
            // read the entity type of the instance it configures.
            EntityType = typeof(TEntity);
            // objectSources is pointed at the same list instance that ColumnMappings returns.
            // Mappings added through ColumnMappings.Add are therefore visible through
            // objectSources as well.
            objectSources = _internalColumnMapping;

            // Apply global configuration
            if(BulkOperationManager.BulkOperationBuilder != null) BulkOperationManager.BulkOperationBuilder(this);
        }

        /// <summary>Initialize the BulkOperation class with a DbConnection.</summary>
        /// <param name="connection">The connection.</param>
        public BulkOperation(DbConnection connection) : this() { Connection = connection; }

        /// <summary>
        /// Get or set the column mappings.
        /// </summary>
        public List<ColumnMapping<TEntity>> ColumnMappings { get { return _internalColumnMapping; } set { _internalColumnMapping = value; objectSources = value; } }

        /// <summary>
        /// Input
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression { get { return (Expression<Func<TEntity, object>>)ColumnInputExpressionValue; } set { ColumnInputExpressionValue = value; } }

        /// <summary>
        /// Input and output
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression { get { return (Expression<Func<TEntity, object>>)ColumnInputOutputExpressionValue; } set { ColumnInputOutputExpressionValue = value; } }

        /// <summary>
        /// Output
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnOutputExpression { get { return (Expression<Func<TEntity, object>>)ColumnOutputExpressionValue; } set { ColumnOutputExpressionValue = value; } }

        /// <summary>
        /// Input used for AddOrUpdate (Create or Update)
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnAddOrUpdateInputExpression { get { return (Expression<Func<TEntity, object>>)ColumnAddOrUpdateInputExpressionValue; } set { ColumnAddOrUpdateInputExpressionValue = value; } } // input

        /// <summary>
        /// Output used for AddOrUpdate (Create or Update)
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnAddOrUpdateOutputExpression { get { return (Expression<Func<TEntity, object>>)ColumnAddOrUpdateOutputExpressionValue; } set { ColumnAddOrUpdateOutputExpressionValue = value; } }

        /// <summary>
        /// Input and output used for AddOrUpdate (Create or Update)
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnAddOrUpdateInputOutputExpression { get { return (Expression<Func<TEntity, object>>)ColumnAddOrUpdateInputOutputExpressionValue; } set { ColumnAddOrUpdateInputOutputExpressionValue = value; } }

        /// <summary>
        /// Primary key used for the query filter.
        /// </summary>
        public Expression<Func<TEntity, object>> QueryFilterPrimaryKeyExpression { get { return (Expression<Func<TEntity, object>>)QueryFilterPrimaryKeyExpressionValue; } set { QueryFilterPrimaryKeyExpressionValue = value; } }

        /// <summary>
        /// Key used by the auto mapping.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression { get { return (Expression<Func<TEntity, object>>)AutoMapKeyExpressionValue; } set { AutoMapKeyExpressionValue = value; } }

        /// <summary>
        /// Identity used by the auto mapping.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression { get { return (Expression<Func<TEntity, object>>)AutoMapIdentityExpressionValue; } set { AutoMapIdentityExpressionValue = value; } }

        /// <summary>
        /// Primary key used for specific operation on SQL Server (OUTPUT DELETED for example)
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression { get { return (Expression<Func<TEntity, object>>)ColumnPrimaryKeyExpressionValue; } set { ColumnPrimaryKeyExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to define the keys involved in the delete synchronization.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression { get { return (Expression<Func<TEntity, object>>)ColumnSynchronizeDeleteKeySubsetExpressionValue; } set { ColumnSynchronizeDeleteKeySubsetExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored on insert.
        /// </summary>
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.IgnoreOnInsertExpression = x => new { x.ID };
        /// await bulk.BulkInsertAsync(movieList);
        /// </example>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnInsertExpressionValue; } set { IgnoreOnInsertExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored when retrieve the output value after insert.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression { get { return (Expression<Func<TEntity, object>>)IgnoreColumnOutputExpressionValue; } set { IgnoreColumnOutputExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored on update.
        /// </summary>
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.IgnoreOnUpdateExpression = x => new { x.ID };
        /// await bulk.BulkUpdateAsync(movieList);
        /// </example>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateExpressionValue; } set { IgnoreOnUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored on merge insert.
        /// </summary>
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.IgnoreOnMergeInsertExpression = x => new { x.ID };
        /// await bulk.BulkMergeAsync(movieList);
        /// </example>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeInsertExpressionValue; } set { IgnoreOnMergeInsertExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored on merge update.
        /// </summary>
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.IgnoreOnMergeUpdateExpression = x => new { x.ID };
        /// await bulk.BulkMergeAsync(movieList);
        /// </example>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeUpdateExpressionValue; } set { IgnoreOnMergeUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored on insert when synchronize.
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.IgnoreOnSynchronizeInsertExpression = x => new { x.ID };
        /// await bulk.BulkSynchronizeAsync(movieList);
        /// </example>
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeInsertExpressionValue; } set { IgnoreOnSynchronizeInsertExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to specify the columns that are to be ignored on update when synchronize.
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.IgnoreOnSynchronizeUpdateExpression = x => new { x.ID };
        /// await bulk.BulkSynchronizeAsync(movieList);
        /// </example>
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeUpdateExpressionValue; } set { IgnoreOnSynchronizeUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set a And condition for merge matched.
        /// </summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)MergeMatchedAndConditionExpressionValue; } set { MergeMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition for merge matched
        /// </summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)MergeMatchedAndOneNotConditionExpressionValue; } set { MergeMatchedAndOneNotConditionExpressionValue = value; } }
        /// <summary>
        /// Get or set a And condition for update matched.
        /// </summary>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)UpdateMatchedAndConditionExpressionValue; } set { UpdateMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition for update matched
        /// </summary>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)UpdateMatchedAndOneNotConditionExpressionValue; } set { UpdateMatchedAndOneNotConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And condition for delete matched.
        /// </summary>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)DeleteMatchedAndConditionExpressionValue; } set { DeleteMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition for delete matched
        /// </summary>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)DeleteMatchedAndOneNotConditionExpressionValue; } set { DeleteMatchedAndOneNotConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And condition for synchronize matched.
        /// </summary>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndConditionExpressionValue; } set { SynchronizeMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition for synchronize matched
        /// </summary>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndOneNotConditionExpressionValue; } set { SynchronizeMatchedAndOneNotConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And condition ignored on merge matched.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndConditionExpressionValue; } set { IgnoreOnMergeMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition ignored on merge matched
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value; } }
        /// <summary>
        /// Get or set a And condition ignored on delete matched.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndConditionExpressionValue; } set { IgnoreOnDeleteMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition ignored on delete matched
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And condition ignored on update matched.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndConditionExpressionValue; } set { IgnoreOnUpdateMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition ignored on update matched
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And condition ignored on synchronize matched.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndConditionExpressionValue; } set { IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set a And Not condition ignored on synchronize matched
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to to define COALESCE value for merge update.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression { get { return (Expression<Func<TEntity, object>>)CoalesceOnMergeUpdateExpressionValue; } set { CoalesceOnMergeUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to to define COALESCE destination for merge update.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression { get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnMergeUpdateExpressionValue; } set { CoalesceDestinationOnMergeUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to to define COALESCE value for synchronize update.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression { get { return (Expression<Func<TEntity, object>>)CoalesceOnSynchronizeUpdateExpressionValue; } set { CoalesceOnSynchronizeUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to to define COALESCE destination for synchronize update.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression { get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnSynchronizeUpdateExpressionValue; } set { CoalesceDestinationOnSynchronizeUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to to define COALESCE value for update.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression { get { return (Expression<Func<TEntity, object>>)CoalesceOnUpdateExpressionValue; } set { CoalesceOnUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to to define COALESCE destination for update.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression { get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnUpdateExpressionValue; } set { CoalesceDestinationOnUpdateExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to defines the columns to input on merge update.
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.OnMergeUpdateInputExpression = x => new { ID = 0 };
        /// await bulk.BulkMergeAsync(movieList);
        /// </example>
        /// </summary>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression { get { return (Expression<Func<TEntity, object>>)OnMergeUpdateInputExpressionValue; } set { OnMergeUpdateInputExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to defines the columns to input on merge insert if a row is not matched.
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.OnMergeInsertInputExpression = x => new { ID = 0 };
        /// await bulk.BulkMergeAsync(movieList);
        /// </example>
        /// </summary>
        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression { get { return (Expression<Func<TEntity, object>>)OnMergeInsertInputExpressionValue; } set { OnMergeInsertInputExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to defines the columns to input on synchronize update.
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.OnSynchronizeUpdateInputExpression = x => new { ID = 0 };
        /// await bulk.BulkSynchronizeAsync(movieList);
        /// </example>
        /// </summary>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression { get { return (Expression<Func<TEntity, object>>)OnSynchronizeUpdateInputExpressionValue; } set { OnSynchronizeUpdateInputExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to defines the columns to input on synchronize insert if a row is not matched.
        /// <example>
        /// var bulk = new BulkOperation&lt;Movie&gt;(connection) { DestinationTableName = "movie" };
        /// bulk.OnSynchronizeInsertInputExpression = x => new { ID = 0 };
        /// await bulk.BulkSynchronizeAsync(movieList);
        /// </example>
        /// </summary>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression { get { return (Expression<Func<TEntity, object>>)OnSynchronizeInsertInputExpressionValue; } set { OnSynchronizeInsertInputExpressionValue = value; } }

        /// <summary>
        /// Get or set an expression to define the formula columns of the staging table.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression { get { return (Expression<Func<TEntity, object>>)ColumnStagingTableFormulaExpressionValue; } set { ColumnStagingTableFormulaExpressionValue = value; } }

        /// <summary>
        /// Property used to add post configuration.
        /// </summary>
        public Action<BulkOperation<TEntity>> PostConfiguration { get { return (Action<BulkOperation<TEntity>>)_postConfiguration; } set { _postConfiguration = value; } }

        /// <summary>Deletes rows of a specified table by matching delete using a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        public virtual void BulkDelete(List<TEntity> datasource)
        {
            // SourceData is stored on the instance before the base operation runs, because the
            // parameterless BulkDelete reads its rows from there. Two operations running on one
            // instance at the same time would overwrite each other's data.
            DataSource = datasource;
            BulkDelete();
        }

        /// <summary>Asynchronously deletes rows of a specified table by matching delete using a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        /// <param name="cancellationToken">An optional token to cancel the asynchronous operation. The default value is None.</param>
        /// <returns>A Task instance that represents the asynchronous operation.</returns>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            // The token is stored on the instance before the task starts, so the synchronous
            // operation running inside the task can observe it. A later call on the same instance
            // replaces it.
            CancellationToken = cancellationToken;
            // Task.Run receives the same token. If it is already cancelled when Task.Run is
            // called, the task ends as canceled and the delete never starts. Once the delegate is
            // running, cancellation depends only on the stored CancellationToken being checked.
            return Task.Run(() => { BulkDelete(datasource); }, cancellationToken);
        }

        /// <summary>Inserts rows into a specified table by matching insert using a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        public virtual void BulkInsert(List<TEntity> datasource)
        {
            // The rows are handed over through SourceData, so the instance keeps a reference to
            // this list after the call returns.
            DataSource = datasource;
            BulkInsert();
        }

        /// <summary>Asynchronously inserts rows into a specified table by matching insert using a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        /// <param name="cancellationToken">An optional token to cancel the asynchronous operation. The default value is None.</param>
        /// <returns>A Task instance that represents the asynchronous operation.</returns>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            // The token is stored before scheduling, for the same reason as in the other async
            // wrappers. The instance-wide CancellationToken applies to whichever operation runs
            // next on this instance.
            CancellationToken = cancellationToken;
            // The insert runs on a thread-pool thread. Exceptions thrown by BulkInsert, including
            // the option check, surface when the returned task is awaited, not at this call.
            return Task.Run(() => { BulkInsert(datasource); }, cancellationToken);
        }

        /// <summary>Update/Insert the destination table from a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        public virtual void BulkMerge(List<TEntity> datasource)
        {
            // SourceData is set before BulkMerge so the parameterless overload merges exactly this
            // list.
            DataSource = datasource;
            BulkMerge();
        }

        /// <summary>Update/Insert the destination table from a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        /// <param name="cancellationToken">An optional token to cancel the asynchronous operation. The default value is None.</param>
        /// <returns>A Task instance that represents the asynchronous operation.</returns>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            // The token is stored before Task.Run, because the merge inside the task reads the
            // instance value, not this parameter.
            CancellationToken = cancellationToken;
            // A token that is already cancelled makes the task end as canceled without running the
            // merge.
            return Task.Run(() => { BulkMerge(datasource); }, cancellationToken);
        }

        /// <summary>Update/Delete/Insert the destination table from a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // SourceData is set before BulkSynchronize so the synchronize works on this list of
            // rows.
            DataSource = datasource;
            BulkSynchronize();
        }

        /// <summary>Update/Delete/Insert the destination table from a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        /// <param name="cancellationToken">An optional token to cancel the asynchronous operation. The default value is None.</param>
        /// <returns>A Task instance that represents the asynchronous operation.</returns>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            // The token is stored on the instance before scheduling, so the synchronize running
            // inside the task sees it.
            CancellationToken = cancellationToken;
            // The synchronize runs as a blocking call on a thread-pool thread. The task completes
            // only when that call returns or throws.
            return Task.Run(() => { BulkSynchronize(datasource); }, cancellationToken);
        }

        /// <summary>Update rows of a specified table by matching update using a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        public virtual void BulkUpdate(List<TEntity> datasource)
        {
            // SourceData is set before BulkUpdate so the parameterless overload updates exactly
            // these rows.
            DataSource = datasource;
            BulkUpdate();
        }

        /// <summary>Update rows of a specified table by matching update using a data source argument.</summary>
        /// <param name="datasource">The data source.</param>
        /// <param name="cancellationToken">An optional token to cancel the asynchronous operation. The default value is None.</param>
        /// <returns>A Task instance that represents the asynchronous operation.</returns>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = new CancellationToken())
        {
            // The token is stored first, so the update running inside the task can read it from
            // the instance.
            CancellationToken = cancellationToken;
            // Passing the token to Task.Run only prevents the start. A cancellation after start
            // has to be observed by the update itself.
            return Task.Run(() => { BulkUpdate(datasource); }, cancellationToken);
        }

        /// <summary>
        /// This wrapper adds no logic over the field. The option check reads it through this
        /// property, so the field and the property always agree.
        /// </summary>
        internal Expression<Func<TEntity, IQueryable<TEntity>>> ExcludeFilterExpression
        {
            get { return excludeFilterExpression; }
            set { excludeFilterExpression = value; }
        }

        /// <summary>
        /// This is the same pass-through as ExcludeFilterExpression, but for the include filter,
        /// and the same rejection rule applies.
        /// </summary>
        internal Expression<Func<TEntity, IQueryable<TEntity>>> IncludeFilterExpression
        {
            get { return includeFilterExpression; }
            set { includeFilterExpression = value; }
        }

        /// <summary>
        /// This check throws when any option on this instance is set that has to be given per
        /// related entity type. It does not return a status, so callers that reach it with options
        /// set get an exception instead of a partial run.
        /// </summary>
        internal void ThrowForUnsupportedOptions()
        {
            // The whole option check is one negated conjunction, so it trips as soon as any single
            // option differs from its default: a non-null reference, a non-empty mapping list, or
            // a boolean set to true. The Names lists count as set once they are non-null, even
            // when empty. Only ColumnMappings and _internalColumnMapping are judged by Count, so
            // an empty mapping list still passes. A new option needs a term here and a matching
            // error.Add below. A term without a matching entry throws with an option list that
            // does not name it, or is empty if nothing else is set.
            if (!(AutoMapIdentityExpression == null && AutoMapKeyExpression == null &&
                CoalesceDestinationOnMergeUpdateExpression == null &&
                CoalesceDestinationOnUpdateExpression == null &&


                CoalesceOnMergeUpdateExpression == null &&
                CoalesceOnUpdateExpression == null &&

                CoalesceDestinationOnSynchronizeUpdateExpression == null &&
                CoalesceOnSynchronizeUpdateExpression == null &&

                ColumnInputExpression == null && // input
                ColumnInputOutputExpression == null && // inputoutput


                ColumnAddOrUpdateInputExpression == null && // input
                ColumnAddOrUpdateInputOutputExpression == null &&
                ColumnAddOrUpdateOutputExpression == null &&

                ColumnAddOrUpdateInputNames == null && // input
                ColumnAddOrUpdateInputOutputNames == null &&
                ColumnAddOrUpdateOutputNames == null &&
                QueryFilterPrimaryKeyExpression == null && QueryFilterPrimaryKeyNames == null &&

                ColumnInputExpression == null && // input
                ColumnInputOutputExpression == null && // inputoutput



                ColumnStagingTableFormulaNames == null &&
                ColumnStagingTableFormulaExpression == null &&
                LambdaColumnStagingTableFormulaExpression == null &&

                CoalesceDestinationOnMergeUpdateNames == null &&
                CoalesceDestinationOnUpdateNames == null &&

                CoalesceOnMergeUpdateNames == null &&

                CoalesceOnSynchronizeUpdateNames == null &&
                CoalesceDestinationOnSynchronizeUpdateNames == null &&
                CoalesceOnUpdateNames == null &&
                ColumnInputNames == null && ColumnInputOutputNames == null && (ColumnMappings == null || ColumnMappings.Count == 0) &&
                ColumnOutputExpression == null &&

                ColumnPrimaryKeyExpression == null &&
                ColumnSynchronizeDeleteKeySubsetExpression == null &&
                ColumnPrimaryKeyNames == null &&
                ColumnOutputNames == null &&
                ColumnSynchronizeDeleteKeySubsetNames == null &&
                IgnoreColumnOutputExpression == null && IgnoreOnInsertExpression == null && IgnoreOnMergeInsertExpression == null &&
                IgnoreOnMergeMatchedAndConditionExpression == null && IgnoreOnMergeMatchedAndOneNotConditionExpression == null &&
                IgnoreOnDeleteMatchedAndConditionExpression == null && IgnoreOnDeleteMatchedAndOneNotConditionExpression == null &&
                IgnoreOnMergeUpdateExpression == null && IgnoreOnSynchronizeInsertExpression == null &&
                IgnoreOnSynchronizeMatchedAndConditionExpression == null && IgnoreOnSynchronizeMatchedAndOneNotConditionExpression == null &&
                IgnoreOnSynchronizeUpdateExpression == null && IgnoreOnUpdateExpression == null &&
                IgnoreOnUpdateMatchedAndConditionExpression == null && IgnoreOnUpdateMatchedAndOneNotConditionExpression == null &&
                OnMergeUpdateInputExpression == null && OnMergeInsertInputExpression == null &&
                OnSynchronizeUpdateInputExpression == null && OnSynchronizeInsertInputExpression == null &&
                MergeMatchedAndConditionExpression == null && MergeMatchedAndOneNotConditionExpression == null &&
                IgnoreColumnOutputNames == null && IgnoreOnInsertNames == null && IgnoreOnMergeInsertNames == null &&
                IgnoreOnMergeMatchedAndConditionNames == null && IgnoreOnMergeMatchedAndOneNotConditionNames == null &&
                IgnoreOnDeleteMatchedAndConditionNames == null && IgnoreOnDeleteMatchedAndOneNotConditionNames == null &&
                IgnoreOnMergeUpdateNames == null && IgnoreOnSynchronizeInsertNames == null &&
                IgnoreOnSynchronizeMatchedAndConditionNames == null && IgnoreOnSynchronizeMatchedAndOneNotConditionNames == null &&
                IgnoreOnSynchronizeUpdateNames == null && IgnoreOnUpdateNames == null &&
                IgnoreOnUpdateMatchedAndConditionNames == null && IgnoreOnUpdateMatchedAndOneNotConditionNames == null &&
                MergeMatchedAndConditionNames == null && MergeMatchedAndOneNotConditionNames == null &&
                OnMergeUpdateInputNames == null && OnMergeInsertInputNames == null &&
                OnSynchronizeUpdateInputNames == null && OnSynchronizeInsertInputNames == null &&
                !IsCheckConstraintOnInsertDisabled &&

                _postConfiguration == null &&

                SynchronizeMatchedAndConditionExpression == null && SynchronizeMatchedAndOneNotConditionExpression == null &&
                UpdateMatchedAndConditionExpression == null && UpdateMatchedAndOneNotConditionExpression == null &&
                DeleteMatchedAndConditionExpression == null && DeleteMatchedAndOneNotConditionExpression == null &&
                SynchronizeMatchedAndConditionNames == null && SynchronizeMatchedAndOneNotConditionNames == null &&
                UpdateMatchedAndConditionNames == null && UpdateMatchedAndOneNotConditionNames == null &&
                DeleteMatchedAndConditionNames == null && DeleteMatchedAndOneNotConditionNames == null &&
                (_internalColumnMapping == null || _internalColumnMapping.Count == 0) &&
                TemporaryTableSchemaName == null &&
                AutoMapKeyName == null &&
                AutoMapIdentityName == null &&
                AutoMapValueFactory == null &&
                BulkOperationExecuted == null &&
                BulkOperationExecuting == null &&
                ColumnPrimaryKeyNames == null &&
                DestinationTableName == null &&
                LambdaCoalesceDestinationOnSynchronizeUpdateExpression == null &&
                LambdaCoalesceOnSynchronizeUpdateExpression == null &&
                LambdaCoalesceDestinationOnMergeUpdateExpression == null &&
                LambdaCoalesceDestinationOnUpdateExpression == null &&
                LambdaCoalesceOnMergeUpdateExpression == null &&
                LambdaCoalesceOnUpdateExpression == null &&
                LambdaIgnoreOnInsertExpression == null &&
                LambdaIgnoreColumnOutputExpression == null &&
                LambdaIgnoreOnMergeInsertExpression == null &&
                LambdaIgnoreOnMergeMatchedAndConditionExpression == null &&
                LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression == null &&
                LambdaIgnoreOnDeleteMatchedAndConditionExpression == null &&
                LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression == null &&
                LambdaIgnoreOnMergeUpdateExpression == null &&
                LambdaIgnoreOnSynchronizeInsertExpression == null &&
                LambdaIgnoreOnSynchronizeMatchedAndConditionExpression == null &&
                LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression == null &&
                LambdaIgnoreOnSynchronizeUpdateExpression == null &&
                LambdaIgnoreOnUpdateExpression == null &&
                LambdaOnMergeUpdateInputExpression == null &&
                LambdaOnMergeInsertInputExpression == null &&
                LambdaOnSynchronizeUpdateInputExpression == null &&
                LambdaOnSynchronizeInsertInputExpression == null &&
                LambdaInputExpression == null &&
                LambdaInputOutputExpression == null &&

                LambdaAddOrUpdateInputExpression == null &&
                LambdaAddOrUpdateInputOutputExpression == null &&
                LambdaAddOrUpdateOutputExpression == null &&

                LambdaQueryFilterPrimaryKeyExpression == null &&

                QueryFilterPrimaryKeyAndFormula == null &&
                LambdaInputOutputExpression == null &&
                LambdaMergeMatchedAndConditionExpression == null &&
                LambdaMergeMatchedAndOneNotConditionExpression == null &&
                LambdaOutputExpression == null &&
                LambdaPrimaryKeyExpression == null &&
                LambdaSynchronizeDeleteKeySubsetExpression == null &&
                LambdaSynchronizeMatchedAndConditionExpression == null &&
                LambdaSynchronizeMatchedAndOneNotConditionExpression == null &&
                LambdaUpdateMatchedAndConditionExpression == null &&
                LambdaUpdateMatchedAndOneNotConditionExpression == null &&
                LambdaDeleteMatchedAndConditionExpression == null &&
                LambdaDeleteMatchedAndOneNotConditionExpression == null &&
                MergeMatchedAndFormula == null &&
                SynchronizeMatchedAndFormula == null &&
                TemporaryTableName == null &&
                UpdateMatchedAndFormula == null &&
                DeleteMatchedAndFormula == null &&
                UpdatePrimaryKeyAndFormula == null &&
                MergePrimaryKeyAndFormula == null &&
                DeletePrimaryKeyAndFormula == null &&
                InsertPrimaryKeyAndFormula == null &&

                QueryFilterPrimaryKeyAndFormula == null &&

                SynchronizePrimaryKeyAndFormulaMerge == null &&
                SynchronizePrimaryKeyAndFormulaDelete == null &&
                ColumnSynchronizeDeleteKeySubsetFormula == null &&

                DeleteFromQueryExecuted == null &&

                SynchronizeSoftDeleteFormula == null &&
                InsertStagingTableFilterFormula == null &&
                UpdateStagingTableFilterFormula == null &&
                DeleteStagingTableFilterFormula == null &&
                MergeStagingTableFilterFormula == null &&
                SynchronizeDeleteDestinationTableFilterFormula == null &&

                !IgnoreOnMergeUpdate &&

                !IgnoreOnMergeInsert &&

                !SynchronizeIgnoreUpdate &&

                !SynchronizeIgnoreInsert &&
                !ValidateNoDuplicateKey &&
                InsertNotMatchedAndFormula == null &&
                MergeNotMatchedAndFormula == null &&
                SynchronizeNotMatchedAndFormula == null &&


                ExcludeFilterExpression == null &&
                IncludeFilterExpression == null &&

                OracleDeleteTableHintSql == null &&
                OracleInsertTableHintSql == null &&
                OracleUpdateTableHintSql == null &&
                OracleMergeUpdateTableHintSql == null &&
                OracleMergeInsertTableHintSql == null &&
                OracleSelectInsertIfNotExistsTableHintSql == null &&
                TemporaryTableAppendSql == null))
            {
                // The entries are collected before throwing so that one failure reports every
                // offending option at once, instead of stopping at the first one found.
                var error = new List<string>();

                // The include and exclude filters are reported under the names
                // "UseThisQueryEFCoreForFilterExclud" and "UseThisQueryEFCoreForFilterInclud", not
                // under their property names. Code that matches on the message has to use these
                // strings as they stand.
                if (ExcludeFilterExpression != null)
                {
                    error.Add("UseThisQueryEFCoreForFilterExclud");
                }

                if (IncludeFilterExpression != null)
                {
                    error.Add("UseThisQueryEFCoreForFilterInclud");
                }

                // The not-matched formulas are checked right after the filters, so they are listed
                // early in the message.
                if (InsertNotMatchedAndFormula != null)
                {
                    error.Add("InsertNotMatchedAndFormula");
                }

                if (MergeNotMatchedAndFormula != null)
                {
                    error.Add("MergeNotMatchedAndFormula");
                }

                if (SynchronizeNotMatchedAndFormula != null)
                {
                    error.Add("SynchronizeNotMatchedAndFormula");
                }

                // Boolean options are reported only when true, because false is their default and
                // counts as not set in the condition above.
                if (IgnoreOnMergeUpdate) error.Add("IgnoreOnMergeUpdate");
                if (IgnoreOnMergeInsert) error.Add("IgnoreOnMergeInsert");
                if (SynchronizeIgnoreUpdate) error.Add("SynchronizeIgnoreUpdate");
                if (SynchronizeIgnoreInsert) error.Add("SynchronizeIgnoreInsert");
                // IsCheckConstraintOnInsertDisabled is checked with the same rule as the flags
                // above it: true is rejected and false passes.
                if (IsCheckConstraintOnInsertDisabled) error.Add("IsCheckConstraintOnInsertDisabled");

                // From here on, each typed expression property is read through its getter, which
                // casts the base slot to Expression<Func<TEntity, object>>. A null slot casts to
                // null and passes. A slot that holds a different delegate type makes the getter
                // throw an InvalidCastException before this message is built.
                if (AutoMapIdentityExpression != null) error.Add("AutoMapIdentityExpression");
                if (AutoMapKeyExpression != null) error.Add("AutoMapKeyExpression");
                if (CoalesceDestinationOnMergeUpdateExpression != null) error.Add("CoalesceDestinationOnMergeUpdateExpression");
                if (CoalesceDestinationOnUpdateExpression != null) error.Add("CoalesceDestinationOnUpdateExpression");
                if (CoalesceOnMergeUpdateExpression != null) error.Add("CoalesceOnMergeUpdateExpression");
                if (CoalesceOnUpdateExpression != null) error.Add("CoalesceOnUpdateExpression");
                if (CoalesceDestinationOnSynchronizeUpdateExpression != null) error.Add("CoalesceDestinationOnSynchronizeUpdateExpression");
                if (CoalesceOnSynchronizeUpdateExpression != null) error.Add("CoalesceOnSynchronizeUpdateExpression");
                // ColumnInputExpression and ColumnInputOutputExpression are listed once here, even
                // though the condition above tests them twice.
                if (ColumnInputExpression != null) error.Add("ColumnInputExpression");
                if (ColumnInputOutputExpression != null) error.Add("ColumnInputOutputExpression");
                if (ColumnAddOrUpdateInputExpression != null) error.Add("ColumnAddOrUpdateInputExpression");
                if (ColumnAddOrUpdateInputOutputExpression != null) error.Add("ColumnAddOrUpdateInputOutputExpression");
                if (ColumnAddOrUpdateOutputExpression != null) error.Add("ColumnAddOrUpdateOutputExpression");
                if (ColumnAddOrUpdateInputNames != null) error.Add("ColumnAddOrUpdateInputNames");
                if (ColumnAddOrUpdateInputOutputNames != null) error.Add("ColumnAddOrUpdateInputOutputNames");
                if (ColumnAddOrUpdateOutputNames != null) error.Add("ColumnAddOrUpdateOutputNames");
                // A query-filter primary key can be given as an expression or as names. Either one
                // is reported under its own name.
                if (QueryFilterPrimaryKeyExpression != null) error.Add("QueryFilterPrimaryKeyExpression");
                if (QueryFilterPrimaryKeyNames != null) error.Add("QueryFilterPrimaryKeyNames");
                if (CoalesceDestinationOnMergeUpdateNames != null) error.Add("CoalesceDestinationOnMergeUpdateNames");
                if (CoalesceDestinationOnUpdateNames != null) error.Add("CoalesceDestinationOnUpdateNames");
                if (CoalesceOnMergeUpdateNames != null) error.Add("CoalesceOnMergeUpdateNames");
                if (CoalesceDestinationOnSynchronizeUpdateNames != null) error.Add("CoalesceDestinationOnSynchronizeUpdateNames");
                if (CoalesceOnSynchronizeUpdateNames != null) error.Add("CoalesceOnSynchronizeUpdateNames");
                if (CoalesceOnUpdateNames != null) error.Add("CoalesceOnUpdateNames");
                if (ColumnInputNames != null) error.Add("ColumnInputNames");
                if (ColumnInputOutputNames != null) error.Add("ColumnInputOutputNames");
                // This uses the same Count rule as the condition. A null or empty ColumnMappings
                // adds nothing, so an empty list never shows up in the message.
                if (ColumnMappings != null && ColumnMappings.Count != 0) error.Add("ColumnMappings");
                if (ColumnOutputExpression != null) error.Add("ColumnOutputExpression");
                if (ColumnPrimaryKeyExpression != null) error.Add("ColumnPrimaryKeyExpression");
                if (ColumnSynchronizeDeleteKeySubsetExpression != null) error.Add("ColumnSynchronizeDeleteKeySubsetExpression");
                // The staging-table formula options are rejected in both their names form and
                // their expression form. The lambda form is reported only in the second pass
                // below.
                if (ColumnStagingTableFormulaNames != null) error.Add("ColumnStagingTableFormulaNames");
                if (ColumnStagingTableFormulaExpression != null) error.Add("ColumnStagingTableFormulaExpression");
                if (ColumnOutputNames != null) error.Add("ColumnOutputNames");
                if (ColumnPrimaryKeyNames != null) error.Add("ColumnPrimaryKeyNames");
                if (ColumnSynchronizeDeleteKeySubsetNames != null) error.Add("ColumnSynchronizeDeleteKeySubsetNames");
                if (IgnoreColumnOutputExpression != null) error.Add("IgnoreColumnOutputExpression");
                if (IgnoreOnInsertExpression != null) error.Add("IgnoreOnInsertExpression");
                if (IgnoreOnMergeInsertExpression != null) error.Add("IgnoreOnMergeInsertExpression");
                if (IgnoreOnMergeMatchedAndConditionExpression != null) error.Add("IgnoreOnMergeMatchedAndConditionExpression");
                if (IgnoreOnMergeMatchedAndOneNotConditionExpression != null) error.Add("IgnoreOnMergeMatchedAndOneNotConditionExpression");
                if (IgnoreOnDeleteMatchedAndConditionExpression != null) error.Add("IgnoreOnDeleteMatchedAndConditionExpression");
                if (IgnoreOnDeleteMatchedAndOneNotConditionExpression != null) error.Add("IgnoreOnDeleteMatchedAndOneNotConditionExpression");
                if (IgnoreOnMergeUpdateExpression != null) error.Add("IgnoreOnMergeUpdateExpression");
                if (IgnoreOnSynchronizeInsertExpression != null) error.Add("IgnoreOnSynchronizeInsertExpression");
                if (IgnoreOnSynchronizeMatchedAndConditionExpression != null) error.Add("IgnoreOnSynchronizeMatchedAndConditionExpression");
                if (IgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null) error.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
                if (IgnoreOnSynchronizeUpdateExpression != null) error.Add("IgnoreOnSynchronizeUpdateExpression");
                if (IgnoreOnUpdateExpression != null) error.Add("IgnoreOnUpdateExpression");
                if (IgnoreOnUpdateMatchedAndConditionExpression != null) error.Add("IgnoreOnUpdateMatchedAndConditionExpression");
                if (IgnoreOnUpdateMatchedAndOneNotConditionExpression != null) error.Add("IgnoreOnUpdateMatchedAndOneNotConditionExpression");

                // The On*InputExpression options are the merge and synchronize input selections.
                // Like the ignore options, any non-null value is rejected.
                if (OnMergeUpdateInputExpression != null) error.Add("OnMergeUpdateInputExpression");
                if (OnMergeInsertInputExpression != null) error.Add("OnMergeInsertInputExpression");
                if (OnSynchronizeUpdateInputExpression != null) error.Add("OnSynchronizeUpdateInputExpression");
                if (OnSynchronizeInsertInputExpression != null) error.Add("OnSynchronizeInsertInputExpression");
                // Merge matched conditions are checked separately from the ignore-on-merge-matched
                // conditions above, so both kinds can appear in one message.
                if (MergeMatchedAndConditionExpression != null) error.Add("MergeMatchedAndConditionExpression");
                if (MergeMatchedAndOneNotConditionExpression != null) error.Add("MergeMatchedAndOneNotConditionExpression");

                // The Names variants mirror the expression variants. Setting an option either way,
                // by expression or by names, is rejected the same way.
                if (IgnoreColumnOutputNames != null) error.Add("IgnoreColumnOutputNames");
                if (IgnoreOnInsertNames != null) error.Add("IgnoreOnInsertNames");
                if (IgnoreOnMergeInsertNames != null) error.Add("IgnoreOnMergeInsertNames");
                if (IgnoreOnMergeMatchedAndConditionNames != null) error.Add("IgnoreOnMergeMatchedAndConditionNames");
                if (IgnoreOnMergeMatchedAndOneNotConditionNames != null) error.Add("IgnoreOnMergeMatchedAndOneNotConditionNames");
                if (IgnoreOnDeleteMatchedAndConditionNames != null) error.Add("IgnoreOnDeleteMatchedAndConditionNames");
                if (IgnoreOnDeleteMatchedAndOneNotConditionNames != null) error.Add("IgnoreOnDeleteMatchedAndOneNotConditionNames");
                if (IgnoreOnMergeUpdateNames != null) error.Add("IgnoreOnMergeUpdateNames");
                if (IgnoreOnSynchronizeInsertNames != null) error.Add("IgnoreOnSynchronizeInsertNames");
                if (IgnoreOnSynchronizeMatchedAndConditionNames != null) error.Add("IgnoreOnSynchronizeMatchedAndConditionNames");
                if (IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null) error.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionNames");
                if (IgnoreOnSynchronizeUpdateNames != null) error.Add("IgnoreOnSynchronizeUpdateNames");
                if (IgnoreOnUpdateNames != null) error.Add("IgnoreOnUpdateNames");
                if (IgnoreOnUpdateMatchedAndConditionNames != null) error.Add("IgnoreOnUpdateMatchedAndConditionNames");
                if (IgnoreOnUpdateMatchedAndOneNotConditionNames != null) error.Add("IgnoreOnUpdateMatchedAndOneNotConditionNames");
                if (MergeMatchedAndConditionNames != null) error.Add("MergeMatchedAndConditionNames");
                if (MergeMatchedAndOneNotConditionNames != null) error.Add("MergeMatchedAndOneNotConditionNames");
                if (OnMergeUpdateInputNames != null) error.Add("OnMergeUpdateInputNames");
                if (OnMergeInsertInputNames != null) error.Add("OnMergeInsertInputNames");
                if (OnSynchronizeUpdateInputNames != null) error.Add("OnSynchronizeUpdateInputNames");
                if (OnSynchronizeInsertInputNames != null) error.Add("OnSynchronizeInsertInputNames");

                // The field name _postConfiguration is reported rather than PostConfiguration,
                // because it is checked through the base field. Any post-configuration delegate
                // trips the check, whatever its type.
                if (_postConfiguration != null) error.Add("_postConfiguration");

                // The matched-condition expressions and names for synchronize, update and delete
                // follow the same null-means-unset rule as the merge ones.
                if (SynchronizeMatchedAndConditionExpression != null) error.Add("SynchronizeMatchedAndConditionExpression");
                if (SynchronizeMatchedAndOneNotConditionExpression != null) error.Add("SynchronizeMatchedAndOneNotConditionExpression");
                if (UpdateMatchedAndConditionExpression != null) error.Add("UpdateMatchedAndConditionExpression");
                if (UpdateMatchedAndOneNotConditionExpression != null) error.Add("UpdateMatchedAndOneNotConditionExpression");
                if (DeleteMatchedAndConditionExpression != null) error.Add("DeleteMatchedAndConditionExpression");
                if (DeleteMatchedAndOneNotConditionExpression != null) error.Add("DeleteMatchedAndOneNotConditionExpression");
                if (SynchronizeMatchedAndConditionNames != null) error.Add("SynchronizeMatchedAndConditionNames");
                if (SynchronizeMatchedAndOneNotConditionNames != null) error.Add("SynchronizeMatchedAndOneNotConditionNames");
                if (UpdateMatchedAndConditionNames != null) error.Add("UpdateMatchedAndConditionNames");
                if (UpdateMatchedAndOneNotConditionNames != null) error.Add("UpdateMatchedAndOneNotConditionNames");
                if (DeleteMatchedAndConditionNames != null) error.Add("DeleteMatchedAndConditionNames");
                if (DeleteMatchedAndOneNotConditionNames != null) error.Add("DeleteMatchedAndOneNotConditionNames");
                // _internalColumnMapping is the field behind ColumnMappings, so a non-empty
                // mapping list usually appears twice, once as "ColumnMappings" and once as
                // "_internalColumnMapping".
                if (_internalColumnMapping != null && _internalColumnMapping.Count != 0) error.Add("_internalColumnMapping");
                // The temporary-table schema and table names count as set when non-null, including
                // an empty string.
                if (TemporaryTableSchemaName != null) error.Add("TemporaryTableSchemaName");
                // The auto-map key and identity names, and the value factory, are rejected here in
                // addition to the AutoMapKeyExpression and AutoMapIdentityExpression checks above.
                if (AutoMapKeyName != null) error.Add("AutoMapKeyName");
                if (AutoMapIdentityName != null) error.Add("AutoMapIdentityName");
                if (AutoMapValueFactory != null) error.Add("AutoMapValueFactory");
                if (BulkOperationExecuted != null) error.Add("BulkOperationExecuted");
                if (BulkOperationExecuting != null) error.Add("BulkOperationExecuting");
                if (ColumnPrimaryKeyNames != null) error.Add("ColumnPrimaryKeyNames");
                // DestinationTableName is rejected too, so the table must not be named here when
                // this check runs. A name assigned by the global builder in the constructor also
                // counts as set.
                if (DestinationTableName != null) error.Add("DestinationTableName");
                if (MergeMatchedAndFormula != null) error.Add("MergeMatchedAndFormula");
                if (SynchronizeMatchedAndFormula != null) error.Add("SynchronizeMatchedAndFormula");
                if (TemporaryTableName != null) error.Add("TemporaryTableName");
                if (UpdateMatchedAndFormula != null) error.Add("UpdateMatchedAndFormula");
                if (DeleteMatchedAndFormula != null) error.Add("DeleteMatchedAndFormula");
                // The primary-key and formulas for each operation are rejected individually, so
                // the message shows which operation they were set for.
                if (UpdatePrimaryKeyAndFormula != null) error.Add("UpdatePrimaryKeyAndFormula");
                if (MergePrimaryKeyAndFormula != null) error.Add("MergePrimaryKeyAndFormula");
                if (DeletePrimaryKeyAndFormula != null) error.Add("DeletePrimaryKeyAndFormula");
                if (InsertPrimaryKeyAndFormula != null) error.Add("InsertPrimaryKeyAndFormula");
                if (QueryFilterPrimaryKeyAndFormula != null) error.Add("QueryFilterPrimaryKeyAndFormula");
                if (SynchronizePrimaryKeyAndFormulaMerge != null) error.Add("SynchronizePrimaryKeyAndFormulaMerge");
                if (SynchronizePrimaryKeyAndFormulaDelete != null) error.Add("SynchronizePrimaryKeyAndFormulaDelete");
                if (ColumnSynchronizeDeleteKeySubsetFormula != null) error.Add("ColumnSynchronizeDeleteKeySubsetFormula");

                // Event-style callbacks such as DeleteFromQueryExecuted, BulkOperationExecuting
                // and BulkOperationExecuted also trip the check. Any non-null handler is enough.
                if (DeleteFromQueryExecuted != null) error.Add("DeleteFromQueryExecuted");

                // The staging-table filter formulas and the synchronize soft-delete formula are
                // strings. A non-null value is rejected whatever it contains.
                if (SynchronizeSoftDeleteFormula != null) error.Add("SynchronizeSoftDeleteFormula");
                if (InsertStagingTableFilterFormula != null) error.Add("InsertStagingTableFilterFormula");
                if (UpdateStagingTableFilterFormula != null) error.Add("UpdateStagingTableFilterFormula");
                if (DeleteStagingTableFilterFormula != null) error.Add("DeleteStagingTableFilterFormula");
                if (MergeStagingTableFilterFormula != null) error.Add("MergeStagingTableFilterFormula");
                if (SynchronizeDeleteDestinationTableFilterFormula != null) error.Add("SynchronizeDeleteDestinationTableFilterFormula");
                // ValidateNoDuplicateKey is a flag, so only true is reported. The default of false
                // passes.
                if (ValidateNoDuplicateKey) error.Add("ValidateNoDuplicateKey");

                // The Oracle table hints and TemporaryTableAppendSql are raw SQL strings. Any
                // non-null value is rejected, including an empty string.
                if (OracleDeleteTableHintSql != null) error.Add("OracleDeleteTableHintSql");
                if (OracleInsertTableHintSql != null) error.Add("OracleInsertTableHintSql");
                if (OracleUpdateTableHintSql != null) error.Add("OracleUpdateTableHintSql");
                if (OracleMergeUpdateTableHintSql != null) error.Add("OracleMergeUpdateTableHintSql");
                if (OracleMergeInsertTableHintSql != null) error.Add("OracleMergeInsertTableHintSql");
                if (OracleSelectInsertIfNotExistsTableHintSql != null) error.Add("OracleSelectInsertIfNotExistsTableHintSql");
                if (TemporaryTableAppendSql != null) error.Add("TemporaryTableAppendSql");

                // The Lambda* options are reported only when none of the options above produced an
                // entry, so the message lists either the typed and named options or the lambda
                // ones, never both. When only lambda options are set they are the whole list. When
                // a typed option is also set, the lambda options that are set are left out of the
                // message even though they also tripped the condition.
                if (error.Count == 0)
                {
                    // This second pass is entered only when the first pass added nothing, so each
                    // Lambda* check here can assume no typed option is set.
                    if (LambdaCoalesceDestinationOnMergeUpdateExpression != null) error.Add("LambdaCoalesceDestinationOnMergeUpdateExpression");
                    if (LambdaCoalesceDestinationOnUpdateExpression != null) error.Add("LambdaCoalesceDestinationOnUpdateExpression");
                    if (LambdaCoalesceOnMergeUpdateExpression != null) error.Add("LambdaCoalesceOnMergeUpdateExpression");
                    if (LambdaCoalesceOnUpdateExpression != null) error.Add("LambdaCoalesceOnUpdateExpression");
                    if (LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null) error.Add("LambdaCoalesceDestinationOnSynchronizeUpdateExpression");
                    if (LambdaCoalesceOnSynchronizeUpdateExpression != null) error.Add("LambdaCoalesceOnSynchronizeUpdateExpression");
                    if (LambdaIgnoreColumnOutputExpression != null) error.Add("LambdaIgnoreColumnOutputExpression");
                    if (LambdaIgnoreOnInsertExpression != null) error.Add("LambdaIgnoreOnInsertExpression");
                    if (LambdaIgnoreOnMergeInsertExpression != null) error.Add("LambdaIgnoreOnMergeInsertExpression");
                    if (LambdaIgnoreOnMergeMatchedAndConditionExpression != null) error.Add("LambdaIgnoreOnMergeMatchedAndConditionExpression");
                    if (LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null) error.Add("LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression");
                    if (LambdaIgnoreOnDeleteMatchedAndConditionExpression != null) error.Add("LambdaIgnoreOnDeleteMatchedAndConditionExpression");
                    if (LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null) error.Add("LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression");
                    if (LambdaIgnoreOnMergeUpdateExpression != null) error.Add("LambdaIgnoreOnMergeUpdateExpression");
                    if (LambdaIgnoreOnSynchronizeInsertExpression != null) error.Add("LambdaIgnoreOnSynchronizeInsertExpression");
                    if (LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null) error.Add("LambdaIgnoreOnSynchronizeMatchedAndConditionExpression");
                    if (LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null) error.Add("LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
                    if (LambdaIgnoreOnSynchronizeUpdateExpression != null) error.Add("LambdaIgnoreOnSynchronizeUpdateExpression");
                    if (LambdaIgnoreOnUpdateExpression != null) error.Add("LambdaIgnoreOnUpdateExpression");
                    if (LambdaOnMergeUpdateInputExpression != null) error.Add("LambdaOnMergeUpdateInputExpression");
                    if (LambdaOnMergeInsertInputExpression != null) error.Add("LambdaOnMergeInsertInputExpression");
                    if (LambdaOnSynchronizeUpdateInputExpression != null) error.Add("LambdaOnSynchronizeUpdateInputExpression");
                    if (LambdaOnSynchronizeInsertInputExpression != null) error.Add("LambdaOnSynchronizeInsertInputExpression");
                    if (LambdaInputExpression != null) error.Add("LambdaInputExpression");
                    if (LambdaInputOutputExpression != null) error.Add("LambdaInputOutputExpression");
                    if (LambdaAddOrUpdateInputExpression != null) error.Add("LambdaAddOrUpdateInputExpression");
                    if (LambdaAddOrUpdateInputOutputExpression != null) error.Add("LambdaAddOrUpdateInputOutputExpression");
                    if (LambdaAddOrUpdateOutputExpression != null) error.Add("LambdaAddOrUpdateOutputExpression");
                    if (LambdaQueryFilterPrimaryKeyExpression != null) error.Add("LambdaQueryFilterPrimaryKeyExpression");
                    if (LambdaMergeMatchedAndConditionExpression != null) error.Add("LambdaMergeMatchedAndConditionExpression");
                    if (LambdaMergeMatchedAndOneNotConditionExpression != null) error.Add("LambdaMergeMatchedAndOneNotConditionExpression");
                    if (LambdaOutputExpression != null) error.Add("LambdaOutputExpression");
                    if (LambdaPrimaryKeyExpression != null) error.Add("LambdaPrimaryKeyExpression");
                    if (LambdaSynchronizeDeleteKeySubsetExpression != null) error.Add("LambdaSynchronizeDeleteKeySubsetExpression");
                    if (LambdaSynchronizeMatchedAndConditionExpression != null) error.Add("LambdaSynchronizeMatchedAndConditionExpression");
                    if (LambdaSynchronizeMatchedAndOneNotConditionExpression != null) error.Add("LambdaSynchronizeMatchedAndOneNotConditionExpression");
                    if (LambdaUpdateMatchedAndConditionExpression != null) error.Add("LambdaUpdateMatchedAndConditionExpression");
                    if (LambdaUpdateMatchedAndOneNotConditionExpression != null) error.Add("LambdaUpdateMatchedAndOneNotConditionExpression");
                    if (LambdaDeleteMatchedAndConditionExpression != null) error.Add("LambdaDeleteMatchedAndConditionExpression");
                    if (LambdaDeleteMatchedAndOneNotConditionExpression != null) error.Add("LambdaDeleteMatchedAndOneNotConditionExpression");
                    // The staging-table formula lambda is the last option checked, so it appears
                    // last whenever it is set.
                    if (LambdaColumnStagingTableFormulaExpression != null) error.Add("LambdaColumnStagingTableFormulaExpression");
                }

                // A plain Exception is thrown rather than a typed one, so callers can only tell
                // this failure apart from others by its message. The names are joined with ", " in
                // the order they were added above. For example, with IgnoreOnInsertExpression and
                // DestinationTableName set, the message ends with "IgnoreOnInsertExpression,
                // DestinationTableName". Reordering the checks changes the message text that
                // callers may match on.
                throw new Exception("Oops! For the options below, you need to use the `IncludeGraphOperationBuilder` (https://bulkdocs.example/include-graph#includegraphoperationbuilde) and specify the related entity type because those options depend on the current saved entity type (usually happens when using IncludeGraph, TPC, TPH, or TPT inheritance). Following options must be specified inside `IncludeGraphOperationBuilder`: " + string.Join(", ", error));
            }
        }
    }
}
