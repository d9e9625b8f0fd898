/*
 * Gives a bulk operation a typed face for one entity type. Constructors record the type, point the
 * base mappings at this class's list and run the optional global builder hook. Typed list calls
 * park the list in RawDataSource and then run the base parameterless operation; the async forms
 * store the token on the instance and run the sync form through Task.Run. Query calls leave their
 * query, update lambda and action type in base fields before Execute2, then read RowsAffected;
 * BuildSourceQuery and BuildSelectCommand later unpack those fields. The expression properties are
 * typed views of untyped base lambdas, and CopyConfigurationTo copies settings out after checking
 * that no type-bound column option is set.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// A class that represents a BulkOperation for a specific TEntity type.
    /// </summary>
    /// <typeparam name="TEntity">Type of entity for this operation.</typeparam>
    public class BulkOperation<TEntity> : BulkOperation where TEntity : class
    {
        #region Internal Columns
        /// <summary>
        /// Holds the column mappings for TEntity. The constructors and the ColumnMappings setter
        /// also assign this list to base.ObjectMappings, so a mapping added through either member
        /// lands in one list. Assigning a new list straight to this public field leaves
        /// base.ObjectMappings on the old list, so replacing the list should go through the
        /// ColumnMappings setter. EnsureNoColumnOptionsForIncludeGraph and
        /// HasAnyColumnConfiguration both treat a non-empty list as a column option.
        /// </summary>
        public List<ColumnMapping<TEntity>> _internalColumnMapping = new List<ColumnMapping<TEntity>>(); // Columns

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the calling bulk operation.
        /// </summary>
        public BulkOperation()
        {
            // Set before the builder hook runs, so a builder that inspects the operation already
            // sees TEntity as its entity type.
            base.EntityType = typeof(TEntity);
            // From here on the field and base.ObjectMappings are the same list, so mappings the
            // builder adds below through either member are visible through both.
            base.ObjectMappings = _internalColumnMapping;

            // The global builder is optional. With none registered, the operation keeps its
            // defaults. It is called after the two assignments above, so it works on an operation
            // that is already typed and already has its mapping list.
            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                // Receives this instance, so every setting the builder makes becomes the starting
                // configuration of this operation, which the caller may then override property by
                // property.
                BulkOperationManager.BulkOperationBuilder(this);
            }
        }
        /// <summary>
        /// Initializes the calling bulk operation with a connection.
        /// </summary>
        /// <param name="connection">An open DbConnection.</param>
        public BulkOperation(System.Data.Common.DbConnection connection)
        {
            // Uses the same set-up order as the parameterless constructor: entity type first, then
            // the shared mapping list, then the builder hook.
            base.EntityType = typeof(TEntity);
            base.ObjectMappings = _internalColumnMapping;

            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                // Runs before the connection below is stored, so a connection set by the builder
                // does not survive this constructor.
                BulkOperationManager.BulkOperationBuilder(this);
            }

            // Assigned last, so the passed connection replaces any connection the builder hook
            // set. The parameter is documented as an open connection, and nothing in this
            // constructor opens or tests it.
            Connection2 = connection;
        }

        #endregion

        #region Bulk Operations

        /// <summary>
        /// Deletes the entities of the data source.
        /// </summary>
        /// <param name="datasource">The entities to delete.</param>
        public virtual void BulkDelete(List<TEntity> datasource)
        {
            // The base BulkDelete takes no arguments, so the list reaches it only through
            // RawDataSource, and it has to be stored before the call. The value stays on the
            // instance after the call returns and is copied on by CopyConfigurationTo.
            RawDataSource = datasource;
            BulkDelete();
        }

        /// <summary>
        /// Deletes the entities of the data source asynchronously.
        /// </summary>
        /// <param name="datasource">The entities to delete.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored on the instance on the calling thread, before the task is queued, so the
            // token is already in place when the operation runs on the worker.
            OperationCancellation = cancellationToken;
            // Runs the synchronous overload on the thread pool; that overload sets RawDataSource
            // on the worker. If the token is already cancelled when Task.Run is called, the task
            // ends cancelled and BulkDelete never starts. With the default token the work is
            // simply queued and cannot be cancelled by Task.Run.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Inserts the entities of the data source.
        /// </summary>
        /// <param name="datasource">The entities to insert.</param>
        public virtual void BulkInsert(List<TEntity> datasource)
        {
            // Same hand-off as BulkDelete: the list goes into RawDataSource and the base
            // BulkInsert picks the data up from instance state, so the order of these two lines
            // matters.
            RawDataSource = datasource;
            BulkInsert();
        }

        /// <summary>
        /// Inserts the entities of the data source asynchronously.
        /// </summary>
        /// <param name="datasource">The entities to insert.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token and, once the worker runs, the data source both live in instance fields,
            // so each new call on this instance overwrites the values stored by the previous one.
            OperationCancellation = cancellationToken;
            // The returned task completes when BulkInsert returns and faults with whatever
            // exception BulkInsert throws.
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Merges the entities of the data source.
        /// </summary>
        /// <param name="datasource">The entities to merge.</param>
        public virtual void BulkMerge(List<TEntity> datasource)
        {
            // Stores the list for the base BulkMerge, which is called without arguments on the
            // next line.
            RawDataSource = datasource;
            BulkMerge();
        }

        /// <summary>
        /// Merges the entities of the data source asynchronously.
        /// </summary>
        /// <param name="datasource">The entities to merge.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Recorded before Task.Run so the merge can see the token while it runs.
            OperationCancellation = cancellationToken;
            // The sync BulkMerge overload runs on a pool thread; a token cancelled before this
            // call keeps it from starting at all.
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Synchronizes the entities of the data source.
        /// </summary>
        /// <param name="datasource">The entities to synchronize.</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // Stores the list for the base BulkSynchronize; as with the other typed calls, the
            // list must be set before the parameterless call.
            RawDataSource = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Synchronizes the entities of the data source asynchronously.
        /// </summary>
        /// <param name="datasource">The entities to synchronize.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Set on the instance first, for the same reason as in the other async wrappers.
            OperationCancellation = cancellationToken;
            // Delegates to the synchronous BulkSynchronize overload on the thread pool, so
            // synchronizing and its setting of RawDataSource happen on the worker.
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Updates the entities of the data source.
        /// </summary>
        /// <param name="datasource">The entities to update.</param>
        public virtual void BulkUpdate(List<TEntity> datasource)
        {
            // Stores the list for the base BulkUpdate, which receives the data only through this
            // property.
            RawDataSource = datasource;
            BulkUpdate();
        }

        /// <summary>
        /// Updates the entities of the data source asynchronously.
        /// </summary>
        /// <param name="datasource">The entities to update.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Recorded on the instance so the update can observe the token during its run.
            OperationCancellation = cancellationToken;
            // The task wraps the synchronous BulkUpdate overload; an exception thrown there
            // surfaces when the task is awaited.
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        #endregion

        #region Query Operations

        /// <summary>
        /// Form for callers that already hold untyped queries: the filter query goes into
        /// CachedValue, the source query into ExtraState, and IsCached is set. Unlike the public
        /// overload, CachedValue holds an IQueryable here rather than the Func that
        /// BuildSourceQuery and BuildSelectCommand cast it back to.
        /// </summary>
        internal virtual int DeleteFromQuery(IQueryable sourceQuery, IQueryable filterQuery)
        {
            IsCached = true;
            CachedValue = filterQuery;
            ExtraState = sourceQuery;
            // Records which action the run is for; it is set after the inputs so that all fields
            // are in place before Execute2.
            ActionType = BulkOperationActionType.DeleteFromQuery;
            // Execute2 takes no arguments, so the action type and the query inputs reach it only
            // through the fields assigned above.
            Execute2();
            // Read from the instance after Execute2 returns, so it reports this run unless another
            // call on the same instance runs in between.
            return RowsAffected;
        }

        /// <summary>
        /// Deletes the rows returned by the query.
        /// </summary>
        /// <param name="query">The query selecting the rows to delete.</param>
        /// <returns>The number of rows affected.</returns>
        public virtual int DeleteFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query)
        {
            // Stores the caller's Func, which BuildSourceQuery and BuildSelectCommand later apply
            // to the table. IsCached and ExtraState are not touched, so if the internal overload
            // ran earlier on this instance they still hold the values it set.
            CachedValue = query;
            ActionType = BulkOperationActionType.DeleteFromQuery;
            // Runs the delete with the fields set above; the row count is then read back from
            // RowsAffected.
            Execute2();
            return RowsAffected;
        }

        internal virtual Task<int> DeleteFromQueryAsync(IQueryable sourceQuery, IQueryable filterQuery, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored before the task is queued, like in the public async wrappers.
            OperationCancellation = cancellationToken;
            // Runs the internal synchronous overload on a pool thread, so the untyped queries are
            // stored on the worker before Execute2 runs.
            return Task.Run(() => DeleteFromQuery(sourceQuery, filterQuery), cancellationToken);
        }

        /// <summary>
        /// Deletes the rows returned by the query asynchronously.
        /// </summary>
        /// <param name="query">The query selecting the rows to delete.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The number of rows affected.</returns>
        public virtual Task<int> DeleteFromQueryAsync(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token goes onto the instance before the work is queued.
            OperationCancellation = cancellationToken;
            // The task's result is the row count returned by the synchronous DeleteFromQuery.
            return Task.Run(() => DeleteFromQuery(query), cancellationToken);
        }

        internal override IQueryable BuildSourceQuery(BulkDataContext context)
        {
            // Casts back to the Func stored by the public DeleteFromQuery or UpdateFromQuery. If
            // CachedValue holds anything else, such as the IQueryable the internal overloads
            // store, this cast throws InvalidCastException.
            var query = (Func<IQueryable<TEntity>, IEnumerable<TEntity>>)CachedValue;
            // The whole TEntity table of the given context is the starting point that the stored
            // Func narrows.
            IQueryable<TEntity> source = context.GetTable<TEntity>().AsQueryable();
            // Example: a Func q => q.Where(e => e.Id > 10) turns the table into table.Where(e =>
            // e.Id > 10). If the Func returns an IEnumerable that is not an IQueryable,
            // AsQueryable wraps it in an in-memory EnumerableQuery instead of a provider query.
            source = query(source).AsQueryable();
            return source;
        }

        internal override DbCommand BuildSelectCommand(BulkDataContext context, Type[] typeArguments, LambdaExpression selector)
        {
            // Rebuilds the same filtered source as BuildSourceQuery; the two steps must stay in
            // step so that the select command covers the same rows the operation works on.
            var query = (Func<IQueryable<TEntity>, IEnumerable<TEntity>>)CachedValue;
            IQueryable<TEntity> source = context.GetTable<TEntity>().AsQueryable();
            source = query(source).AsQueryable();

            // Builds a call to Queryable.Select on the filtered source. typeArguments gives
            // Select's two generic arguments, source type then result type, e.g. typeof(TEntity)
            // and typeof(int) for a selector e => e.Id; if they do not match the selector,
            // Expression.Call throws. The source is embedded as a constant, and Expression.Call
            // quotes the selector lambda to fit Select's expression parameter.
            var selectCall = Expression.Call(typeof(Queryable), "Select", typeArguments, Expression.Constant(source), selector);
            // Wraps the call in a parameterless lambda, compiles it and invokes it to obtain the
            // projected IQueryable. Select on an IQueryable is deferred, so this step builds the
            // query without reading any rows.
            var selectQuery = (IQueryable)Expression.Lambda(selectCall).Compile().DynamicInvoke();
            // The context turns the projected query into a DbCommand, which is returned without
            // being executed.
            return context.GetCommand(selectQuery);
        }

        internal virtual int UpdateFromQuery(IQueryable sourceQuery, IQueryable filterQuery, Expression<Func<TEntity, TEntity>> updateExpression)
        {
            // The same untyped layout as the internal DeleteFromQuery: IsCached set, filter in
            // CachedValue, source in ExtraState.
            IsCached = true;
            CachedValue = filterQuery;
            ExtraState = sourceQuery;
            // ResultValue keeps the whole lambda and ResultExpression its body. For e => new Item
            // { Qty = 0 } the body is the member-init expression that names the assigned members.
            // A null updateExpression throws on the next line, after the fields above have already
            // been overwritten.
            ResultValue = updateExpression;
            ResultExpression = updateExpression.Body;
            ActionType = BulkOperationActionType.UpdateFromQuery;
            // Execute2 reads the action type, the filter and the update lambda from the fields set
            // above.
            Execute2();
            return RowsAffected;
        }

        /// <summary>
        /// Updates the rows returned by the query.
        /// </summary>
        /// <param name="query">The query selecting the rows to update.</param>
        /// <param name="updateExpression">The expression giving the new values.</param>
        /// <returns>The number of rows affected.</returns>
        public virtual int UpdateFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query, Expression<Func<TEntity, TEntity>> updateExpression)
        {
            // Same layout as the internal overload minus IsCached and ExtraState, which keep
            // whatever values they held before this call.
            CachedValue = query;
            ResultValue = updateExpression;
            // A null updateExpression throws here, after CachedValue and ResultValue have already
            // been replaced.
            ResultExpression = updateExpression.Body;
            ActionType = BulkOperationActionType.UpdateFromQuery;
            // With all inputs stored, Execute2 runs the update and sets RowsAffected, which is
            // returned next.
            Execute2();
            return RowsAffected;
        }

        internal virtual Task<int> UpdateFromQueryAsync(IQueryable sourceQuery, IQueryable filterQuery, Expression<Func<TEntity, TEntity>> updateExpression, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored before the task starts, so the internal update can see the token.
            OperationCancellation = cancellationToken;
            // Runs the internal synchronous overload on a pool thread and yields its row count.
            return Task.Run(() => UpdateFromQuery(sourceQuery, filterQuery, updateExpression), cancellationToken);
        }

        /// <summary>
        /// Updates the rows returned by the query asynchronously.
        /// </summary>
        /// <param name="query">The query selecting the rows to update.</param>
        /// <param name="updateExpression">The expression giving the new values.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The number of rows affected.</returns>
        public virtual Task<int> UpdateFromQueryAsync(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query, Expression<Func<TEntity, TEntity>> updateExpression, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token goes onto the instance before the work is queued.
            OperationCancellation = cancellationToken;
            // The task wraps the public synchronous UpdateFromQuery, so a null update expression
            // surfaces as a faulted task rather than an exception from this call.
            return Task.Run(() => UpdateFromQuery(query, updateExpression), cancellationToken);
        }

        #endregion

        #region ColumnMappings

        /// <summary>
        /// Gets or sets the column mappings.
        /// </summary>
        /// <value>The column mappings.</value>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            // Returns the list itself, so a caller can add mappings in place and they are seen
            // through base.ObjectMappings too.
            get { return _internalColumnMapping; }
            // Replaces this class's field and the base ObjectMappings, so both keep referencing the
            // same list.
            set { _internalColumnMapping = value; base.ObjectMappings = value; }
        }

        /// <summary>
        /// Gets or sets the columns included as input only.
        /// </summary>
        /// <value>The column input expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // A typed view of the untyped base member. Reading casts the stored lambda: null reads
            // as null, but a lambda of another delegate type stored through the base member makes
            // the getter throw InvalidCastException.
            get { return (Expression<Func<TEntity, object>>)base.ColumnInputLambda; }
            set { base.ColumnInputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns included as input and output.
        /// </summary>
        /// <value>The column input output expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            // Follows the same typed-view pattern. Every expression property in this region is
            // tested by EnsureNoColumnOptionsForIncludeGraph, so a non-null value makes
            // CopyConfigurationTo throw.
            get { return (Expression<Func<TEntity, object>>)base.ColumnInputOutputLambda; }
            set { base.ColumnInputOutputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns included as output only.
        /// </summary>
        /// <value>The column output expression.</value>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            // Setting this output expression alone does not make HasAnyColumnConfiguration return
            // true, since that method looks only at mappings and the input and input-output
            // members.
            get { return (Expression<Func<TEntity, object>>)base.ColumnOutputLambda; }
            set { base.ColumnOutputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the column to include when auto map is key.
        /// </summary>
        /// <value>The column auto key expression.</value>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            // Stored in the base member AutoMapKeyLambda.
            get { return (Expression<Func<TEntity, object>>)base.AutoMapKeyLambda; }
            set { base.AutoMapKeyLambda = value; }
        }

        /// <summary>
        /// Gets or sets the column to include when auto map is identity.
        /// </summary>
        /// <value>The column identity expression.</value>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            // Stored in the base member AutoMapIdentityLambda.
            get { return (Expression<Func<TEntity, object>>)base.AutoMapIdentityLambda; }
            set { base.AutoMapIdentityLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to include in the primary key.
        /// </summary>
        /// <value>The primary key expression.</value>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            // Stored in the base member ColumnPrimaryKeyLambda.
            get { return (Expression<Func<TEntity, object>>)base.ColumnPrimaryKeyLambda; }
            set { base.ColumnPrimaryKeyLambda = value; }
        }

        /// <summary>
        /// Gets or sets the column to use for the Synchronize delete key subset.
        /// </summary>
        /// <value>The synchronize delete key subset expression.</value>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            // Stored in its own base member; the name-based ColumnSynchronizeDeleteKeySubsetNames
            // is a separate member, and EnsureNoColumnOptionsForIncludeGraph tests both.
            get { return (Expression<Func<TEntity, object>>)base.ColumnSynchronizeDeleteKeySubsetLambda; }
            set { base.ColumnSynchronizeDeleteKeySubsetLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing an insert using an expression.
        /// </summary>
        /// <value>The ignore on insert expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            // The lambda is stored, not evaluated: the getter hands back the same expression
            // object that was set, and nothing in this class compiles or runs it.
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnInsertLambda; }
            set { base.IgnoreOnInsertLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing a column output.
        /// </summary>
        /// <value>The ignore column output expression.</value>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            // Like the other ignore options, this one has a name-based counterpart,
            // IgnoreColumnOutputNames, and a Lambda-prefixed base member, and the include-graph
            // check tests all three.
            get { return (Expression<Func<TEntity, object>>)base.IgnoreColumnOutputLambda; }
            set { base.IgnoreColumnOutputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing an update using an expression.
        /// </summary>
        /// <value>The ignore on update expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnUpdateLambda; }
            set { base.IgnoreOnUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing a merge insert.
        /// </summary>
        /// <value>The ignore on merge insert expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnMergeInsertLambda; }
            set { base.IgnoreOnMergeInsertLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing a merge update.
        /// </summary>
        /// <value>The ignore on merge update expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnMergeUpdateLambda; }
            set { base.IgnoreOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing a synchronize insert.
        /// </summary>
        /// <value>The ignore on synchronize insert expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnSynchronizeInsertLambda; }
            set { base.IgnoreOnSynchronizeInsertLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore when doing a synchronize update.
        /// </summary>
        /// <value>The ignore on synchronize update expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnSynchronizeUpdateLambda; }
            set { base.IgnoreOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and condition.
        /// </summary>
        /// <value>The merge matched and condition expression.</value>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            // The merge, update, delete and synchronize matched conditions each come as an
            // and-condition plus a one-not-condition, and every one of them is kept in its own
            // base member.
            get { return (Expression<Func<TEntity, object>>)base.MergeMatchedAndConditionLambda; }
            set { base.MergeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and not condition.
        /// </summary>
        /// <value>The merge matched and not condition expression.</value>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            // Independent of MergeMatchedAndConditionExpression; setting one leaves the other as
            // it was.
            get { return (Expression<Func<TEntity, object>>)base.MergeMatchedAndOneNotConditionLambda; }
            set { base.MergeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and condition for update.
        /// </summary>
        /// <value>The update matched and condition expression.</value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.UpdateMatchedAndConditionLambda; }
            set { base.UpdateMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and not condition for update.
        /// </summary>
        /// <value>The update matched and not condition expression.</value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.UpdateMatchedAndOneNotConditionLambda; }
            set { base.UpdateMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and condition for delete.
        /// </summary>
        /// <value>The delete matched and condition expression.</value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.DeleteMatchedAndConditionLambda; }
            set { base.DeleteMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and not condition for delete.
        /// </summary>
        /// <value>The delete matched and not condition expression.</value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.DeleteMatchedAndOneNotConditionLambda; }
            set { base.DeleteMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and condition.
        /// </summary>
        /// <value>The synchronize matched and condition expression.</value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.SynchronizeMatchedAndConditionLambda; }
            set { base.SynchronizeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the matched and not condition.
        /// </summary>
        /// <value>The synchronize matched and not condition expression.</value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.SynchronizeMatchedAndOneNotConditionLambda; }
            set { base.SynchronizeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during merge matched and condition.
        /// </summary>
        /// <value>The ignore on merge matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            // The ignore-on-matched options mirror the matched conditions above, one per condition
            // and per action.
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnMergeMatchedAndConditionLambda; }
            set { base.IgnoreOnMergeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during merge matched and not condition.
        /// </summary>
        /// <value>The ignore on merge matched and not condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnMergeMatchedAndOneNotConditionLambda; }
            set { base.IgnoreOnMergeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during delete matched and condition.
        /// </summary>
        /// <value>The ignore on delete matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnDeleteMatchedAndConditionLambda; }
            set { base.IgnoreOnDeleteMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during delete matched and not condition.
        /// </summary>
        /// <value>The ignore on delete matched and condition NOT expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set { base.IgnoreOnDeleteMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during update matched and condition.
        /// </summary>
        /// <value>The ignore on update matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnUpdateMatchedAndConditionLambda; }
            set { base.IgnoreOnUpdateMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during update matched and not condition.
        /// </summary>
        /// <value>The ignore on update matched and condition NOT expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
            set { base.IgnoreOnUpdateMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during synchronize matched and condition.
        /// </summary>
        /// <value>The ignore on synchronize matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnSynchronizeMatchedAndConditionLambda; }
            set { base.IgnoreOnSynchronizeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to ignore during synchronize matched and not condition.
        /// </summary>
        /// <value>The ignore on synchronize matched and condition NOT expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
            set { base.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to coalesce on merge update.
        /// </summary>
        /// <value>The coalesce on merge update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            // The coalesce options come in pairs, source and destination, for merge, synchronize
            // and plain update. Each is kept in its own base member, so setting one leaves its
            // partner null.
            get { return (Expression<Func<TEntity, object>>)base.CoalesceOnMergeUpdateLambda; }
            set { base.CoalesceOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to coalesce destination on merge update.
        /// </summary>
        /// <value>The coalesce destination on merge update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.CoalesceDestinationOnMergeUpdateLambda; }
            set { base.CoalesceDestinationOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to coalesce on synchronize update.
        /// </summary>
        /// <value>The coalesce on synchronize update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.CoalesceOnSynchronizeUpdateLambda; }
            set { base.CoalesceOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to coalesce destination on synchronize update.
        /// </summary>
        /// <value>The coalesce destination on synchronize update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.CoalesceDestinationOnSynchronizeUpdateLambda; }
            set { base.CoalesceDestinationOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to coalesce on update.
        /// </summary>
        /// <value>The coalesce on update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.CoalesceOnUpdateLambda; }
            set { base.CoalesceOnUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the columns to coalesce destination on update.
        /// </summary>
        /// <value>The coalesce destination on update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.CoalesceDestinationOnUpdateLambda; }
            set { base.CoalesceDestinationOnUpdateLambda = value; }
        }

        /// <summary>
        /// Gets or sets the on merge update input.
        /// </summary>
        /// <value>The merge update input expression.</value>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            // The four OnMerge and OnSynchronize input expressions follow the same pattern and are
            // tested one by one in EnsureNoColumnOptionsForIncludeGraph, both in its guard and in
            // the list of names it reports.
            get { return (Expression<Func<TEntity, object>>)base.OnMergeUpdateInputLambda; }
            set { base.OnMergeUpdateInputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the on merge insert input.
        /// </summary>
        /// <value>The merge insert input expression.</value>
        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.OnMergeInsertInputLambda; }
            set { base.OnMergeInsertInputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the on synchronize update input.
        /// </summary>
        /// <value>The synchronize update input expression.</value>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.OnSynchronizeUpdateInputLambda; }
            set { base.OnSynchronizeUpdateInputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the on synchronize insert input.
        /// </summary>
        /// <value>The synchronize insert input expression.</value>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.OnSynchronizeInsertInputLambda; }
            set { base.OnSynchronizeInsertInputLambda = value; }
        }

        /// <summary>
        /// Gets or sets the column for the staging table formula.
        /// </summary>
        /// <value>The column staging table formula expression.</value>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            // EnsureNoColumnOptionsForIncludeGraph tests this together with
            // ColumnStagingTableFormulaNames and LambdaColumnStagingTableFormulaExpression; the
            // Lambda member is reported only when no other option is set.
            get { return (Expression<Func<TEntity, object>>)base.ColumnStagingTableFormulaLambda; }
            set { base.ColumnStagingTableFormulaLambda = value; }
        }

        #endregion

        #region Action

        /// <summary>
        /// Represents a custom action.
        /// </summary>
        public Action<BulkOperation<TEntity>> PostConfiguration
        {
            // Typed view of the base _postConfiguration field; the getter casts, so a delegate of
            // another type stored there throws InvalidCastException. A non-null value makes
            // EnsureNoColumnOptionsForIncludeGraph throw, and CopyConfigurationTo clears the field
            // on the target.
            get { return (Action<BulkOperation<TEntity>>)this._postConfiguration; }
            set { this._postConfiguration = value; }
        }

        #endregion

        #region Internal

        internal void CopyConfigurationTo(BulkOperation bulkOperation)
        {
            // Runs before any assignment, so when a type-bound column option is set the exception
            // leaves the target untouched. The check runs on every copy, whether or not
            // include-graph is in use.
            EnsureNoColumnOptionsForIncludeGraph();

            // The target may reuse type information when the source either asked for it or has
            // already initialized. IncludeGraphSetting is then reset so the target runs its own
            // initialization for its own entity type.
            bulkOperation.UseTypeCache = this.UseTypeCache || this.IncludeGraphSetting;
            bulkOperation.IncludeGraphSetting = false;
            // From here on settings are assigned member by member from this instance. A setting
            // added to the base class must also be listed here, or the target keeps its own value
            // for it.
            bulkOperation.IsReadCommitted = this.IsReadCommitted;
            bulkOperation.AutoResolveNames = this.AutoResolveNames;
            bulkOperation.AllowDuplicateKeysSetting = this.AllowDuplicateKeysSetting;
            bulkOperation.AllowUpdatePrimaryKeysSetting = this.AllowUpdatePrimaryKeysSetting;
            bulkOperation.AuditEntryList = this.AuditEntryList;
            bulkOperation.AuditAppendMode = this.AuditAppendMode;
            bulkOperation.AuditModeSetting = this.AuditModeSetting;
            bulkOperation.AutoMap2 = this.AutoMap2;
            bulkOperation.IsFinalized = this.IsFinalized;
            bulkOperation.AutoTruncateSetting = this.AutoTruncateSetting;
            bulkOperation.BatchDelayIntervalValue = this.BatchDelayIntervalValue;
            bulkOperation.BatchSize2 = this.BatchSize2;
            bulkOperation.BatchTimeoutValue = this.BatchTimeoutValue;
            bulkOperation.AllowDuplicates = this.AllowDuplicates;
            // The target gets the token stored by the last async call on this instance, so
            // cancelling that token's source is seen by the target as well.
            bulkOperation.OperationCancellation = this.OperationCancellation;
            bulkOperation.IsDeferred2 = this.IsDeferred2;
            bulkOperation.KeepSourceOrder = this.KeepSourceOrder;
            bulkOperation.CaseSensitivity = this.CaseSensitivity;
            bulkOperation.CommandParameterAddRowIndexSetting = this.CommandParameterAddRowIndexSetting;
            bulkOperation.CommandParameterPrefixSetting = this.CommandParameterPrefixSetting;
            bulkOperation.CommandParameterSuffixSetting = this.CommandParameterSuffixSetting;
            // Connection, connection factory, connection name and connection string all come
            // across, so the target uses the same database settings; Transaction is copied further
            // down.
            bulkOperation.Connection2 = this.Connection2;
            bulkOperation.ConnectionFactory2 = this.ConnectionFactory2;
            bulkOperation.ConnectionNameSetting = this.ConnectionNameSetting;
            bulkOperation.ConnectionStringSetting = this.ConnectionStringSetting;
            bulkOperation.CustomProviderInstance = this.CustomProviderInstance;
            // The target receives the same RawDataSource value, which is the list stored by the
            // last typed call on this instance.
            bulkOperation.RawDataSource = this.RawDataSource;
            bulkOperation.Debug1Setting = this.Debug1Setting;
            bulkOperation.defaultResolution = this.defaultResolution;
            bulkOperation.ErrorMode = this.ErrorMode;
            // Errors is handed over as the same value, so errors recorded through the target end
            // up in whatever Errors refers to on this instance.
            bulkOperation.Errors = this.Errors;
            bulkOperation.ForceSelectRequested = this.ForceSelectRequested;
            bulkOperation.ForceSync = this.ForceSync;
            bulkOperation.HasColumnEncryptedSetting = this.HasColumnEncryptedSetting;
            bulkOperation.InsertIfNotExistsSetting = this.InsertIfNotExistsSetting;
            bulkOperation.InsertKeepIdentitySetting = this.InsertKeepIdentitySetting;
            bulkOperation.TransactionMode = this.TransactionMode;
            bulkOperation.IsReadOnlySetting = this.IsReadOnlySetting;
            bulkOperation._isDapperPlus = this._isDapperPlus;
            bulkOperation.LogFormatter = this.LogFormatter;
            bulkOperation.DebugWriter = this.DebugWriter;
            bulkOperation.Log = this.Log;
            bulkOperation.MergeKeepIdentitySetting = this.MergeKeepIdentitySetting;
            bulkOperation.OnMergeUpdateUseCoalesceSetting = this.OnMergeUpdateUseCoalesceSetting;
            bulkOperation.OnMergeUpdateUseCoalesceDestinationSetting = this.OnMergeUpdateUseCoalesceDestinationSetting;
            bulkOperation.OnSynchronizeUpdateUseCoalesceSetting = this.OnSynchronizeUpdateUseCoalesceSetting;
            bulkOperation.OnSynchronizeUpdateUseCoalesceDestinationSetting = this.OnSynchronizeUpdateUseCoalesceDestinationSetting;
            bulkOperation.OnUpdateUseCoalesceSetting = this.OnUpdateUseCoalesceSetting;
            bulkOperation.OnUpdateUseCoalesceDestinationSetting = this.OnUpdateUseCoalesceDestinationSetting;
            bulkOperation.ParallelBatchTaskValue = this.ParallelBatchTaskValue;
            bulkOperation.ParallelMinBatchValue = this.ParallelMinBatchValue;
            bulkOperation.ParallelMinRecordValue = this.ParallelMinRecordValue;
            bulkOperation.Provider2 = this.Provider2;
            bulkOperation.Resolution = this.Resolution;
            bulkOperation.RetryCountSetting = this.RetryCountSetting;
            bulkOperation.RetryInterval = this.RetryInterval;
            bulkOperation.SqlBulkCopyOptionsSetting = this.SqlBulkCopyOptionsSetting;
            bulkOperation.SynchronizeKeepidentitySetting = this.SynchronizeKeepidentitySetting;
            bulkOperation.SynchronizeOnlyDeleteSetting = this.SynchronizeOnlyDeleteSetting;
            bulkOperation.TemporaryTableBatchByTableSetting = this.TemporaryTableBatchByTableSetting;
            bulkOperation.TemporaryTableInsertBatchSizeSetting = this.TemporaryTableInsertBatchSizeSetting;
            bulkOperation.TemporaryTableIsMemorySetting = this.TemporaryTableIsMemorySetting;
            bulkOperation.TemporaryTableSchemaNameSetting = this.TemporaryTableSchemaNameSetting;
            bulkOperation.TemporaryTablePersistSetting = this.TemporaryTablePersistSetting;
            bulkOperation.UseTableLockSetting = this.UseTableLockSetting;
            // Copied together with TransactionMode and IsolationLevel, so the target runs under
            // the same transaction settings.
            bulkOperation.Transaction = this.Transaction;
            bulkOperation.UnsafeModeSetting = this.UnsafeModeSetting;
            bulkOperation.AuditEnabled = this.AuditEnabled;
            bulkOperation.AuditAppendMode = this.AuditAppendMode;
            bulkOperation.UseRowsAffectedSetting = this.UseRowsAffectedSetting;
            bulkOperation.IsReadOnly = this.IsReadOnly;

            // The target's AuditAppendMode was set from this instance just above, so this test
            // follows this instance's mode; AuditEntryList is assigned again when it is true.
            if (bulkOperation.AuditAppendMode)
            {
                bulkOperation.AuditEntryList = this.AuditEntryList;
            }

            bulkOperation.UseCompileSetting = this.UseCompileSetting;
            bulkOperation.CaptureSql = this.CaptureSql;
            bulkOperation.UseOracleGlobalSequenceIndexTableSetting = this.UseOracleGlobalSequenceIndexTableSetting;
            bulkOperation.UseParallelSetting = this.UseParallelSetting;
            bulkOperation.UsePermanentTableSetting = this.UsePermanentTableSetting;
            bulkOperation.ValidateAllDestinationMappedSetting = this.ValidateAllDestinationMappedSetting;
            bulkOperation.ValidateAllSourceMappedSetting = this.ValidateAllSourceMappedSetting;
            bulkOperation.SynchronizeSoftDeleteFormulaSetting = this.SynchronizeSoftDeleteFormulaSetting;
            bulkOperation.DisableSqlBulkCopyDirectSetting = this.DisableSqlBulkCopyDirectSetting;
            bulkOperation.MatchNamesWithUnderscoresSetting = this.MatchNamesWithUnderscoresSetting;
            // The source and target column lists and the excluded names are handed over as they
            // are, so name matching on the target starts from the same lists.
            bulkOperation.SourceTableColumns = this.SourceTableColumns;
            bulkOperation.TargetTableColumns = this.TargetTableColumns;
            bulkOperation.ExcludedNames = this.ExcludedNames;
            bulkOperation.MatchNameFactorySetting = this.MatchNameFactorySetting;
            bulkOperation.UseSmartMatchNamesSetting = this.UseSmartMatchNamesSetting;
            bulkOperation.TemporaryTableCreateSetting = this.TemporaryTableCreateSetting;
            bulkOperation.UseCompression = this.UseCompression;
            bulkOperation._StreamSize = this._StreamSize;
            bulkOperation.ForceUpdateUnmodifiedValuesSetting = this.ForceUpdateUnmodifiedValuesSetting;
            bulkOperation.IncludeJunctionTableSetting = this.IncludeJunctionTableSetting;
            bulkOperation.SkipPropagationAndAcceptChangesSetting = this.SkipPropagationAndAcceptChangesSetting;
            bulkOperation.DisableStoredProcedureSetting = this.DisableStoredProcedureSetting;
            bulkOperation._isLinqToSql = this._isLinqToSql;
            bulkOperation.IsolationLevel = this.IsolationLevel;
            bulkOperation.ContextFactory = this.ContextFactory;
            bulkOperation.TestExecuteAsyncSetting = this.TestExecuteAsyncSetting;
            bulkOperation.IsSqlServer = this.IsSqlServer;
            bulkOperation.IsOrdered = this.IsOrdered;
            bulkOperation.ForceOutputFromUnmodifiedRowSetting = this.ForceOutputFromUnmodifiedRowSetting;
            bulkOperation.InternalOptions = this.InternalOptions;
            bulkOperation.DisableTemporaryTableClusteredIndexSetting = this.DisableTemporaryTableClusteredIndexSetting;
            bulkOperation.DestinationSchemaNameSetting = this.DestinationSchemaNameSetting;
            bulkOperation.TemporaryTableUseSameNameSetting = this.TemporaryTableUseSameNameSetting;
            bulkOperation.UseTempDbForColumnEncryptedSetting = this.UseTempDbForColumnEncryptedSetting;
            bulkOperation.IsTimed = this.IsTimed;
            // IsTimed and ExecutionTimer come across together, so the target takes this instance's
            // timer value.
            bulkOperation.ExecutionTimer = this.ExecutionTimer;
            bulkOperation.DisablePrimaryKeyNullCheckSetting = this.DisablePrimaryKeyNullCheckSetting;
            bulkOperation.DisableDotCheckForEscapeTableNameSetting = this.DisableDotCheckForEscapeTableNameSetting;
            bulkOperation.UsePostgreSqlGetInformationSchema2Setting = this.UsePostgreSqlGetInformationSchema2Setting;
            bulkOperation.Timeout = this.Timeout;
            bulkOperation.UsePostgreSqlInsertOverridingSystemValueSetting = this.UsePostgreSqlInsertOverridingSystemValueSetting;
            bulkOperation.UsePostgreSqlInsertOverridingUserValueSetting = this.UsePostgreSqlInsertOverridingUserValueSetting;
            bulkOperation.DisableInformationSchemaCacheSetting = this.DisableInformationSchemaCacheSetting;
            bulkOperation.TableHintSqlSetting = this.TableHintSqlSetting;
            bulkOperation.QueryHintSetting = this.QueryHintSetting;
            // IncludeGraph is copied while IncludeGraphSetting was set to false on the target
            // above; the two are separate members.
            bulkOperation.IncludeGraph = this.IncludeGraph;
            bulkOperation.UsePostgreSqlInsertOnConflictDoNothing = this.UsePostgreSqlInsertOnConflictDoNothing;
            bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting = this.UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting;
            // Clears the post-configuration action and the executed and executing settings on the
            // target, whatever it held before; for _postConfiguration the check at the top already
            // required null on this instance.
            bulkOperation._postConfiguration = null;
            bulkOperation.BulkOperationExecutedSetting = null;
            bulkOperation.BulkOperationExecutingSetting = null;
            bulkOperation.Completed = this.Completed;
            bulkOperation.UsePostgreSqlUnprepareSetting = this.UsePostgreSqlUnprepareSetting;
        }

        internal void EnsureNoColumnOptionsForIncludeGraph()
        {
            // Fast path: returns when every listed option is null, has zero entries, or is false.
            // Boolean switches such as ValidateNoDuplicateKey and
            // IsCheckConstraintOnInsertDisabled count as set when true. A member added to this
            // guard also needs a line in the name list below; otherwise setting it alone throws
            // with an empty list of names.
            if (AutoMapIdentityExpression == null
                && AutoMapKeyExpression == null
                && CoalesceDestinationOnMergeUpdateExpression == null
                && CoalesceDestinationOnUpdateExpression == null
                && CoalesceOnMergeUpdateExpression == null
                && CoalesceOnUpdateExpression == null
                && CoalesceDestinationOnSynchronizeUpdateExpression == null
                && CoalesceOnSynchronizeUpdateExpression == null
                && ColumnInputExpression == null
                && ColumnInputOutputExpression == null
                && ColumnStagingTableFormulaNames == null
                && ColumnStagingTableFormulaExpression == null
                && LambdaColumnStagingTableFormulaExpression == null
                && CoalesceDestinationOnMergeUpdateNames == null
                && CoalesceDestinationOnUpdateNames == null
                && CoalesceOnMergeUpdateNames == null
                && CoalesceOnSynchronizeUpdateNames == null
                && CoalesceDestinationOnSynchronizeUpdateNames == null
                && CoalesceOnUpdateNames == null
                && ColumnInputNames == null
                && ColumnInputOutputNames == null
                && (ColumnMappings == null || ColumnMappings.Count == 0)
                && ColumnOutputExpression == null
                && ColumnPrimaryKeyExpression == null
                && ColumnSynchronizeDeleteKeySubsetExpression == null
                && ColumnPrimaryKeyNames == null
                && ColumnOutputNames == null
                && ColumnSynchronizeDeleteKeySubsetNames == null
                && IgnoreColumnOutputExpression == null
                && IgnoreOnInsertExpression == null
                && IgnoreOnMergeInsertExpression == null
                && IgnoreOnMergeMatchedAndConditionExpression == null
                && IgnoreOnMergeMatchedAndOneNotConditionExpression == null
                && IgnoreOnDeleteMatchedAndConditionExpression == null
                && IgnoreOnDeleteMatchedAndOneNotConditionExpression == null
                && IgnoreOnMergeUpdateExpression == null
                && IgnoreOnSynchronizeInsertExpression == null
                && IgnoreOnSynchronizeMatchedAndConditionExpression == null
                && IgnoreOnSynchronizeMatchedAndOneNotConditionExpression == null
                && IgnoreOnSynchronizeUpdateExpression == null
                && IgnoreOnUpdateExpression == null
                && IgnoreOnUpdateMatchedAndConditionExpression == null
                && IgnoreOnUpdateMatchedAndOneNotConditionExpression == null
                && OnMergeUpdateInputExpression == null
                && OnMergeInsertInputExpression == null
                && OnSynchronizeUpdateInputExpression == null
                && OnSynchronizeInsertInputExpression == null
                && MergeMatchedAndConditionExpression == null
                && MergeMatchedAndOneNotConditionExpression == null
                && IgnoreColumnOutputNames == null
                && IgnoreOnInsertNames == null
                && IgnoreOnMergeInsertNames == null
                && IgnoreOnMergeMatchedAndConditionNames == null
                && IgnoreOnMergeMatchedAndOneNotConditionNames == null
                && IgnoreOnDeleteMatchedAndConditionNames == null
                && IgnoreOnDeleteMatchedAndOneNotConditionNames == null
                && IgnoreOnMergeUpdateNames == null
                && IgnoreOnSynchronizeInsertNames == null
                && IgnoreOnSynchronizeMatchedAndConditionNames == null
                && IgnoreOnSynchronizeMatchedAndOneNotConditionNames == null
                && IgnoreOnSynchronizeUpdateNames == null
                && IgnoreOnUpdateNames == null
                && IgnoreOnUpdateMatchedAndConditionNames == null
                && IgnoreOnUpdateMatchedAndOneNotConditionNames == null
                && MergeMatchedAndConditionNames == null
                && MergeMatchedAndOneNotConditionNames == null
                && OnMergeUpdateInputNames == null
                && OnMergeInsertInputNames == null
                && OnSynchronizeUpdateInputNames == null
                && OnSynchronizeInsertInputNames == null
                && IsCheckConstraintOnInsertDisabled == false
                && _postConfiguration == null
                && SynchronizeMatchedAndConditionExpression == null
                && SynchronizeMatchedAndOneNotConditionExpression == null
                && UpdateMatchedAndConditionExpression == null
                && UpdateMatchedAndOneNotConditionExpression == null
                && DeleteMatchedAndConditionExpression == null
                && DeleteMatchedAndOneNotConditionExpression == null
                && SynchronizeMatchedAndConditionNames == null
                && SynchronizeMatchedAndOneNotConditionNames == null
                && UpdateMatchedAndConditionNames == null
                && UpdateMatchedAndOneNotConditionNames == null
                && DeleteMatchedAndConditionNames == null
                && DeleteMatchedAndOneNotConditionNames == null
                && (_internalColumnMapping == null || _internalColumnMapping.Count == 0)
                && TemporaryTableSchemaName == null
                && AutoMapKeyName == null
                && AutoMapIdentityName == null
                && AutoMapValueFactory == null
                && BulkOperationExecuted == null
                && BulkOperationExecuting == null
                && ColumnPrimaryKeyNames == null
                && DestinationTableName == null
                && LambdaCoalesceDestinationOnSynchronizeUpdateExpression == null
                && LambdaCoalesceOnSynchronizeUpdateExpression == null
                && LambdaCoalesceDestinationOnMergeUpdateExpression == null
                && LambdaCoalesceDestinationOnUpdateExpression == null
                && LambdaCoalesceOnMergeUpdateExpression == null
                && LambdaCoalesceOnUpdateExpression == null
                && LambdaIgnoreOnInsertExpression == null
                && LambdaIgnoreColumnOutputExpression == null
                && LambdaIgnoreOnMergeInsertExpression == null
                && LambdaIgnoreOnMergeMatchedAndConditionExpression == null
                && LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression == null
                && LambdaIgnoreOnDeleteMatchedAndConditionExpression == null
                && LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression == null
                && LambdaIgnoreOnMergeUpdateExpression == null
                && LambdaIgnoreOnSynchronizeInsertExpression == null
                && LambdaIgnoreOnSynchronizeMatchedAndConditionExpression == null
                && LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression == null
                && LambdaIgnoreOnSynchronizeUpdateExpression == null
                && LambdaIgnoreOnUpdateExpression == null
                && LambdaOnMergeUpdateInputExpression == null
                && LambdaOnMergeInsertInputExpression == null
                && LambdaOnSynchronizeUpdateInputExpression == null
                && LambdaOnSynchronizeInsertInputExpression == null
                && LambdaInputExpression == null
                && LambdaInputOutputExpression == null
                && LambdaMergeMatchedAndConditionExpression == null
                && LambdaMergeMatchedAndOneNotConditionExpression == null
                && LambdaOutputExpression == null
                && LambdaPrimaryKeyExpression == null
                && LambdaSynchronizeDeleteKeySubsetExpression == null
                && LambdaSynchronizeMatchedAndConditionExpression == null
                && LambdaSynchronizeMatchedAndOneNotConditionExpression == null
                && LambdaUpdateMatchedAndConditionExpression == null
                && LambdaUpdateMatchedAndOneNotConditionExpression == null
                && LambdaDeleteMatchedAndConditionExpression == null
                && LambdaDeleteMatchedAndOneNotConditionExpression == null
                && MergeMatchedAndFormula == null
                && SynchronizeMatchedAndFormula == null
                && TemporaryTableName == null
                && UpdateMatchedAndFormula == null
                && DeleteMatchedAndFormula == null
                && UpdatePrimaryKeyAndFormula == null
                && MergePrimaryKeyAndFormula == null
                && DeletePrimaryKeyAndFormula == null
                && InsertPrimaryKeyAndFormula == null
                && SynchronizePrimaryKeyAndFormulaMerge == null
                && SynchronizePrimaryKeyAndFormulaDelete == null
                && ColumnSynchronizeDeleteKeySubsetFormula == null
                && DeleteFromQueryExecuted == null
                && SynchronizeSoftDeleteFormula == null
                && InsertStagingTableFilterFormula == null
                && UpdateStagingTableFilterFormula == null
                && DeleteStagingTableFilterFormula == null
                && MergeStagingTableFilterFormula == null
                && SynchronizeDeleteDestinationTableFilterFormula == null
                && ValidateNoDuplicateKey == false
                && IgnoreOnMergeUpdate == false
                && IgnoreOnMergeInsert == false
                && SynchronizeIgnoreUpdate == false
                && SynchronizeIgnoreInsert == false
                && InsertNotMatchedAndFormula == null
                && MergeNotMatchedAndFormula == null
                && SynchronizeNotMatchedAndFormula == null
                && OracleDeleteTableHintSql == null
                && OracleInsertTableHintSql == null
                && OracleUpdateTableHintSql == null
                && OracleMergeUpdateTableHintSql == null
                && OracleMergeInsertTableHintSql == null
                && OracleSelectInsertIfNotExistsTableHintSql == null
                && TemporaryTableAppendSql == null
                )
            {
                // Nothing type-bound is configured, so the caller may go on copying settings.
                return;
            }

            // Collects, in a fixed order, the names of the options that are set, for the error
            // message. Example: with ColumnInputExpression and IgnoreOnInsertNames set, the list
            // becomes ColumnInputExpression, IgnoreOnInsertNames.
            var planner = new List<string>();

            // This pass starts with the not-matched formulas and the boolean switches, in a
            // different order from the guard; the order only affects how the message reads.
            if(InsertNotMatchedAndFormula != null) { planner.Add(nameof(InsertNotMatchedAndFormula)); }
            if(MergeNotMatchedAndFormula != null) { planner.Add(nameof(MergeNotMatchedAndFormula)); }
            if(SynchronizeNotMatchedAndFormula != null) { planner.Add(nameof(SynchronizeNotMatchedAndFormula)); }
            // Boolean switches are reported when true, matching the guard, which requires them to
            // be false.
            if(IgnoreOnMergeUpdate == true) { planner.Add(nameof(IgnoreOnMergeUpdate)); }
            if(IgnoreOnMergeInsert == true) { planner.Add(nameof(IgnoreOnMergeInsert)); }
            if(SynchronizeIgnoreUpdate == true) { planner.Add(nameof(SynchronizeIgnoreUpdate)); }
            if(SynchronizeIgnoreInsert == true) { planner.Add(nameof(SynchronizeIgnoreInsert)); }
            if(IsCheckConstraintOnInsertDisabled == true) { planner.Add(nameof(IsCheckConstraintOnInsertDisabled)); }
            if (AutoMapIdentityExpression != null) { planner.Add(nameof(AutoMapIdentityExpression)); }
            if (AutoMapKeyExpression != null) { planner.Add(nameof(AutoMapKeyExpression)); }
            if (CoalesceDestinationOnMergeUpdateExpression != null) { planner.Add(nameof(CoalesceDestinationOnMergeUpdateExpression)); }
            if (CoalesceDestinationOnUpdateExpression != null) { planner.Add(nameof(CoalesceDestinationOnUpdateExpression)); }
            if (CoalesceOnMergeUpdateExpression != null) { planner.Add(nameof(CoalesceOnMergeUpdateExpression)); }
            if (CoalesceOnUpdateExpression != null) { planner.Add(nameof(CoalesceOnUpdateExpression)); }
            if (CoalesceDestinationOnSynchronizeUpdateExpression != null) { planner.Add(nameof(CoalesceDestinationOnSynchronizeUpdateExpression)); }
            if (CoalesceOnSynchronizeUpdateExpression != null) { planner.Add(nameof(CoalesceOnSynchronizeUpdateExpression)); }
            if (ColumnInputExpression != null) { planner.Add(nameof(ColumnInputExpression)); }
            if (ColumnInputOutputExpression != null) { planner.Add(nameof(ColumnInputOutputExpression)); }
            if (CoalesceDestinationOnMergeUpdateNames != null) { planner.Add(nameof(CoalesceDestinationOnMergeUpdateNames)); }
            if (CoalesceDestinationOnUpdateNames != null) { planner.Add(nameof(CoalesceDestinationOnUpdateNames)); }
            if (CoalesceOnMergeUpdateNames != null) { planner.Add(nameof(CoalesceOnMergeUpdateNames)); }
            if (CoalesceDestinationOnSynchronizeUpdateNames != null) { planner.Add(nameof(CoalesceDestinationOnSynchronizeUpdateNames)); }
            if (CoalesceOnSynchronizeUpdateNames != null) { planner.Add(nameof(CoalesceOnSynchronizeUpdateNames)); }
            if (CoalesceOnUpdateNames != null) { planner.Add(nameof(CoalesceOnUpdateNames)); }
            if (ColumnInputNames != null) { planner.Add(nameof(ColumnInputNames)); }
            if (ColumnInputOutputNames != null) { planner.Add(nameof(ColumnInputOutputNames)); }
            // ColumnMappings and _internalColumnMapping usually refer to the same list, so a
            // non-empty mapping list normally appears under both names.
            if (ColumnMappings != null && ColumnMappings.Count > 0) { planner.Add(nameof(ColumnMappings)); }
            if (ColumnOutputExpression != null) { planner.Add(nameof(ColumnOutputExpression)); }
            if (ColumnPrimaryKeyExpression != null) { planner.Add(nameof(ColumnPrimaryKeyExpression)); }
            if (ColumnSynchronizeDeleteKeySubsetExpression != null) { planner.Add(nameof(ColumnSynchronizeDeleteKeySubsetExpression)); }
            if (ColumnStagingTableFormulaNames != null) { planner.Add(nameof(ColumnStagingTableFormulaNames)); }
            if (ColumnStagingTableFormulaExpression != null) { planner.Add(nameof(ColumnStagingTableFormulaExpression)); }
            if (ColumnOutputNames != null) { planner.Add(nameof(ColumnOutputNames)); }
            if (ColumnPrimaryKeyNames != null) { planner.Add(nameof(ColumnPrimaryKeyNames)); }
            if (ColumnSynchronizeDeleteKeySubsetNames != null) { planner.Add(nameof(ColumnSynchronizeDeleteKeySubsetNames)); }
            if (IgnoreColumnOutputExpression != null) { planner.Add(nameof(IgnoreColumnOutputExpression)); }
            if (IgnoreOnInsertExpression != null) { planner.Add(nameof(IgnoreOnInsertExpression)); }
            if (IgnoreOnMergeInsertExpression != null) { planner.Add(nameof(IgnoreOnMergeInsertExpression)); }
            if (IgnoreOnMergeMatchedAndConditionExpression != null) { planner.Add(nameof(IgnoreOnMergeMatchedAndConditionExpression)); }
            if (IgnoreOnMergeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(IgnoreOnMergeMatchedAndOneNotConditionExpression)); }
            if (IgnoreOnDeleteMatchedAndConditionExpression != null) { planner.Add(nameof(IgnoreOnDeleteMatchedAndConditionExpression)); }
            if (IgnoreOnDeleteMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(IgnoreOnDeleteMatchedAndOneNotConditionExpression)); }
            if (IgnoreOnMergeUpdateExpression != null) { planner.Add(nameof(IgnoreOnMergeUpdateExpression)); }
            if (IgnoreOnSynchronizeInsertExpression != null) { planner.Add(nameof(IgnoreOnSynchronizeInsertExpression)); }
            if (IgnoreOnSynchronizeMatchedAndConditionExpression != null) { planner.Add(nameof(IgnoreOnSynchronizeMatchedAndConditionExpression)); }
            if (IgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(IgnoreOnSynchronizeMatchedAndOneNotConditionExpression)); }
            if (IgnoreOnSynchronizeUpdateExpression != null) { planner.Add(nameof(IgnoreOnSynchronizeUpdateExpression)); }
            if (IgnoreOnUpdateExpression != null) { planner.Add(nameof(IgnoreOnUpdateExpression)); }
            if (IgnoreOnUpdateMatchedAndConditionExpression != null) { planner.Add(nameof(IgnoreOnUpdateMatchedAndConditionExpression)); }
            if (IgnoreOnUpdateMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(IgnoreOnUpdateMatchedAndOneNotConditionExpression)); }
            if (OnMergeUpdateInputExpression != null) { planner.Add(nameof(OnMergeUpdateInputExpression)); }
            if (OnMergeInsertInputExpression != null) { planner.Add(nameof(OnMergeInsertInputExpression)); }
            if (OnSynchronizeUpdateInputExpression != null) { planner.Add(nameof(OnSynchronizeUpdateInputExpression)); }
            if (OnSynchronizeInsertInputExpression != null) { planner.Add(nameof(OnSynchronizeInsertInputExpression)); }
            if (MergeMatchedAndConditionExpression != null) { planner.Add(nameof(MergeMatchedAndConditionExpression)); }
            if (MergeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(MergeMatchedAndOneNotConditionExpression)); }
            if (IgnoreColumnOutputNames != null) { planner.Add(nameof(IgnoreColumnOutputNames)); }
            if (IgnoreOnInsertNames != null) { planner.Add(nameof(IgnoreOnInsertNames)); }
            if (IgnoreOnMergeInsertNames != null) { planner.Add(nameof(IgnoreOnMergeInsertNames)); }
            if (IgnoreOnMergeMatchedAndConditionNames != null) { planner.Add(nameof(IgnoreOnMergeMatchedAndConditionNames)); }
            if (IgnoreOnMergeMatchedAndOneNotConditionNames != null) { planner.Add(nameof(IgnoreOnMergeMatchedAndOneNotConditionNames)); }
            if (IgnoreOnDeleteMatchedAndConditionNames != null) { planner.Add(nameof(IgnoreOnDeleteMatchedAndConditionNames)); }
            if (IgnoreOnDeleteMatchedAndOneNotConditionNames != null) { planner.Add(nameof(IgnoreOnDeleteMatchedAndOneNotConditionNames)); }
            if (IgnoreOnMergeUpdateNames != null) { planner.Add(nameof(IgnoreOnMergeUpdateNames)); }
            if (IgnoreOnSynchronizeInsertNames != null) { planner.Add(nameof(IgnoreOnSynchronizeInsertNames)); }
            if (IgnoreOnSynchronizeMatchedAndConditionNames != null) { planner.Add(nameof(IgnoreOnSynchronizeMatchedAndConditionNames)); }
            if (IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null) { planner.Add(nameof(IgnoreOnSynchronizeMatchedAndOneNotConditionNames)); }
            if (IgnoreOnSynchronizeUpdateNames != null) { planner.Add(nameof(IgnoreOnSynchronizeUpdateNames)); }
            if (IgnoreOnUpdateNames != null) { planner.Add(nameof(IgnoreOnUpdateNames)); }
            if (IgnoreOnUpdateMatchedAndConditionNames != null) { planner.Add(nameof(IgnoreOnUpdateMatchedAndConditionNames)); }
            if (IgnoreOnUpdateMatchedAndOneNotConditionNames != null) { planner.Add(nameof(IgnoreOnUpdateMatchedAndOneNotConditionNames)); }
            if (MergeMatchedAndConditionNames != null) { planner.Add(nameof(MergeMatchedAndConditionNames)); }
            if (MergeMatchedAndOneNotConditionNames != null) { planner.Add(nameof(MergeMatchedAndOneNotConditionNames)); }
            if (OnMergeUpdateInputNames != null) { planner.Add(nameof(OnMergeUpdateInputNames)); }
            if (OnMergeInsertInputNames != null) { planner.Add(nameof(OnMergeInsertInputNames)); }
            if (OnSynchronizeUpdateInputNames != null) { planner.Add(nameof(OnSynchronizeUpdateInputNames)); }
            if (OnSynchronizeInsertInputNames != null) { planner.Add(nameof(OnSynchronizeInsertInputNames)); }
            // Reported by its field name, not as PostConfiguration.
            if (_postConfiguration != null) { planner.Add(nameof(_postConfiguration)); }
            if (SynchronizeMatchedAndConditionExpression != null) { planner.Add(nameof(SynchronizeMatchedAndConditionExpression)); }
            if (SynchronizeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(SynchronizeMatchedAndOneNotConditionExpression)); }
            if (UpdateMatchedAndConditionExpression != null) { planner.Add(nameof(UpdateMatchedAndConditionExpression)); }
            if (UpdateMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(UpdateMatchedAndOneNotConditionExpression)); }
            if (DeleteMatchedAndConditionExpression != null) { planner.Add(nameof(DeleteMatchedAndConditionExpression)); }
            if (DeleteMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(DeleteMatchedAndOneNotConditionExpression)); }
            if (SynchronizeMatchedAndConditionNames != null) { planner.Add(nameof(SynchronizeMatchedAndConditionNames)); }
            if (SynchronizeMatchedAndOneNotConditionNames != null) { planner.Add(nameof(SynchronizeMatchedAndOneNotConditionNames)); }
            if (UpdateMatchedAndConditionNames != null) { planner.Add(nameof(UpdateMatchedAndConditionNames)); }
            if (UpdateMatchedAndOneNotConditionNames != null) { planner.Add(nameof(UpdateMatchedAndOneNotConditionNames)); }
            if (DeleteMatchedAndConditionNames != null) { planner.Add(nameof(DeleteMatchedAndConditionNames)); }
            if (DeleteMatchedAndOneNotConditionNames != null) { planner.Add(nameof(DeleteMatchedAndOneNotConditionNames)); }
            if (_internalColumnMapping != null && _internalColumnMapping.Count > 0) { planner.Add(nameof(_internalColumnMapping)); }
            if (TemporaryTableSchemaName != null) { planner.Add(nameof(TemporaryTableSchemaName)); }
            if (AutoMapKeyName != null) { planner.Add(nameof(AutoMapKeyName)); }
            if (AutoMapIdentityName != null) { planner.Add(nameof(AutoMapIdentityName)); }
            if (AutoMapValueFactory != null) { planner.Add(nameof(AutoMapValueFactory)); }
            if (BulkOperationExecuted != null) { planner.Add(nameof(BulkOperationExecuted)); }
            if (BulkOperationExecuting != null) { planner.Add(nameof(BulkOperationExecuting)); }
            if (ColumnPrimaryKeyNames != null) { planner.Add(nameof(ColumnPrimaryKeyNames)); }
            if (DestinationTableName != null) { planner.Add(nameof(DestinationTableName)); }
            if (MergeMatchedAndFormula != null) { planner.Add(nameof(MergeMatchedAndFormula)); }
            if (SynchronizeMatchedAndFormula != null) { planner.Add(nameof(SynchronizeMatchedAndFormula)); }
            if (TemporaryTableName != null) { planner.Add(nameof(TemporaryTableName)); }
            if (UpdateMatchedAndFormula != null) { planner.Add(nameof(UpdateMatchedAndFormula)); }
            if (DeleteMatchedAndFormula != null) { planner.Add(nameof(DeleteMatchedAndFormula)); }
            if (UpdatePrimaryKeyAndFormula != null) { planner.Add(nameof(UpdatePrimaryKeyAndFormula)); }
            if (MergePrimaryKeyAndFormula != null) { planner.Add(nameof(MergePrimaryKeyAndFormula)); }
            if (DeletePrimaryKeyAndFormula != null) { planner.Add(nameof(DeletePrimaryKeyAndFormula)); }
            if (InsertPrimaryKeyAndFormula != null) { planner.Add(nameof(InsertPrimaryKeyAndFormula)); }
            if (SynchronizePrimaryKeyAndFormulaMerge != null) { planner.Add(nameof(SynchronizePrimaryKeyAndFormulaMerge)); }
            if (SynchronizePrimaryKeyAndFormulaDelete != null) { planner.Add(nameof(SynchronizePrimaryKeyAndFormulaDelete)); }
            if (ColumnSynchronizeDeleteKeySubsetFormula != null) { planner.Add(nameof(ColumnSynchronizeDeleteKeySubsetFormula)); }
            if (DeleteFromQueryExecuted != null) { planner.Add(nameof(DeleteFromQueryExecuted)); }
            if (SynchronizeSoftDeleteFormula != null) { planner.Add(nameof(SynchronizeSoftDeleteFormula)); }
            if (InsertStagingTableFilterFormula != null) { planner.Add(nameof(InsertStagingTableFilterFormula)); }
            if (UpdateStagingTableFilterFormula != null) { planner.Add(nameof(UpdateStagingTableFilterFormula)); }
            if (DeleteStagingTableFilterFormula != null) { planner.Add(nameof(DeleteStagingTableFilterFormula)); }
            if (MergeStagingTableFilterFormula != null) { planner.Add(nameof(MergeStagingTableFilterFormula)); }
            if (SynchronizeDeleteDestinationTableFilterFormula != null) { planner.Add(nameof(SynchronizeDeleteDestinationTableFilterFormula)); }
            if (ValidateNoDuplicateKey == true) { planner.Add(nameof(ValidateNoDuplicateKey)); }
            if (OracleDeleteTableHintSql != null) { planner.Add(nameof(OracleDeleteTableHintSql)); }
            if (OracleInsertTableHintSql != null) { planner.Add(nameof(OracleInsertTableHintSql)); }
            if (OracleUpdateTableHintSql != null) { planner.Add(nameof(OracleUpdateTableHintSql)); }
            if (OracleMergeUpdateTableHintSql != null) { planner.Add(nameof(OracleMergeUpdateTableHintSql)); }
            if (OracleMergeInsertTableHintSql != null) { planner.Add(nameof(OracleMergeInsertTableHintSql)); }
            if (OracleSelectInsertIfNotExistsTableHintSql != null) { planner.Add(nameof(OracleSelectInsertIfNotExistsTableHintSql)); }
            if (TemporaryTableAppendSql != null) { planner.Add(nameof(TemporaryTableAppendSql)); }

            // Lambda-prefixed members are listed only when none of the options above are set; when
            // both kinds are set, the message names just the first kind. Example: with only
            // LambdaInputExpression set, the first pass adds nothing and this pass yields
            // LambdaInputExpression.
            if (planner.Count == 0)
            {
                if (LambdaCoalesceDestinationOnMergeUpdateExpression != null) { planner.Add(nameof(LambdaCoalesceDestinationOnMergeUpdateExpression)); }
                if (LambdaCoalesceDestinationOnUpdateExpression != null) { planner.Add(nameof(LambdaCoalesceDestinationOnUpdateExpression)); }
                if (LambdaCoalesceOnMergeUpdateExpression != null) { planner.Add(nameof(LambdaCoalesceOnMergeUpdateExpression)); }
                if (LambdaCoalesceOnUpdateExpression != null) { planner.Add(nameof(LambdaCoalesceOnUpdateExpression)); }
                if (LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null) { planner.Add(nameof(LambdaCoalesceDestinationOnSynchronizeUpdateExpression)); }
                if (LambdaCoalesceOnSynchronizeUpdateExpression != null) { planner.Add(nameof(LambdaCoalesceOnSynchronizeUpdateExpression)); }
                if (LambdaIgnoreColumnOutputExpression != null) { planner.Add(nameof(LambdaIgnoreColumnOutputExpression)); }
                if (LambdaIgnoreOnInsertExpression != null) { planner.Add(nameof(LambdaIgnoreOnInsertExpression)); }
                if (LambdaIgnoreOnMergeInsertExpression != null) { planner.Add(nameof(LambdaIgnoreOnMergeInsertExpression)); }
                if (LambdaIgnoreOnMergeMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaIgnoreOnMergeMatchedAndConditionExpression)); }
                if (LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression)); }
                if (LambdaIgnoreOnDeleteMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaIgnoreOnDeleteMatchedAndConditionExpression)); }
                if (LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression)); }
                if (LambdaIgnoreOnMergeUpdateExpression != null) { planner.Add(nameof(LambdaIgnoreOnMergeUpdateExpression)); }
                if (LambdaIgnoreOnSynchronizeInsertExpression != null) { planner.Add(nameof(LambdaIgnoreOnSynchronizeInsertExpression)); }
                if (LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaIgnoreOnSynchronizeMatchedAndConditionExpression)); }
                if (LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression)); }
                if (LambdaIgnoreOnSynchronizeUpdateExpression != null) { planner.Add(nameof(LambdaIgnoreOnSynchronizeUpdateExpression)); }
                if (LambdaIgnoreOnUpdateExpression != null) { planner.Add(nameof(LambdaIgnoreOnUpdateExpression)); }
                if (LambdaOnMergeUpdateInputExpression != null) { planner.Add(nameof(LambdaOnMergeUpdateInputExpression)); }
                if (LambdaOnMergeInsertInputExpression != null) { planner.Add(nameof(LambdaOnMergeInsertInputExpression)); }
                if (LambdaOnSynchronizeUpdateInputExpression != null) { planner.Add(nameof(LambdaOnSynchronizeUpdateInputExpression)); }
                if (LambdaOnSynchronizeInsertInputExpression != null) { planner.Add(nameof(LambdaOnSynchronizeInsertInputExpression)); }
                if (LambdaInputExpression != null) { planner.Add(nameof(LambdaInputExpression)); }
                if (LambdaInputOutputExpression != null) { planner.Add(nameof(LambdaInputOutputExpression)); }
                if (LambdaMergeMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaMergeMatchedAndConditionExpression)); }
                if (LambdaMergeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaMergeMatchedAndOneNotConditionExpression)); }
                if (LambdaOutputExpression != null) { planner.Add(nameof(LambdaOutputExpression)); }
                if (LambdaPrimaryKeyExpression != null) { planner.Add(nameof(LambdaPrimaryKeyExpression)); }
                if (LambdaSynchronizeDeleteKeySubsetExpression != null) { planner.Add(nameof(LambdaSynchronizeDeleteKeySubsetExpression)); }
                if (LambdaSynchronizeMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaSynchronizeMatchedAndConditionExpression)); }
                if (LambdaSynchronizeMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaSynchronizeMatchedAndOneNotConditionExpression)); }
                if (LambdaUpdateMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaUpdateMatchedAndConditionExpression)); }
                if (LambdaUpdateMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaUpdateMatchedAndOneNotConditionExpression)); }
                if (LambdaDeleteMatchedAndConditionExpression != null) { planner.Add(nameof(LambdaDeleteMatchedAndConditionExpression)); }
                if (LambdaDeleteMatchedAndOneNotConditionExpression != null) { planner.Add(nameof(LambdaDeleteMatchedAndOneNotConditionExpression)); }
                if (LambdaColumnStagingTableFormulaExpression != null) { planner.Add(nameof(LambdaColumnStagingTableFormulaExpression)); }
            }

            // Reached whenever the guard above failed. The exception is a plain Exception whose
            // message ends with the collected names joined by a comma and a space.
            throw new Exception("When using `IncludeGraph`, columns related options CANNOT be specified outside the `IncludeGraphOperationBuilder` since they depend on the type (See: https://bulk-docs.example/include-graph). The following options must be specified inside `IncludeGraphOperationBuilder`: " + string.Join(", ", planner));
        }

        internal override bool HasAnyColumnConfiguration()
        {
            // Returns false only when there are no mappings and no input or input-output
            // selection, either by expression or by name; an empty name list counts as none.
            // Output, key and ignore options are not looked at, so ColumnOutputExpression alone
            // still gives false. ColumnMappings is read without a null test, so it has to hold a
            // list here. Example: a ColumnInputNames list with one name gives true.
            if (ColumnMappings.Count <= 0 &&
                   ColumnInputExpression == null &&
                   (ColumnInputNames == null || ColumnInputNames.Count <= 0) &&
                   ColumnInputOutputExpression == null &&
                   (ColumnInputOutputNames == null || ColumnInputOutputNames.Count <= 0))
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
