/*
 * Gives a non-generic bulk operation a typed front end for one entity class and exposes typed,
 * expression-based column options. Each list method stores the entities in DataSource2 and then
 * calls the matching inherited parameterless operation. Each Async method stores the cancellation
 * token on the instance and runs the synchronous method through Task.Run. The query-based delete
 * and update methods store a query delegate, action type and update expression in shared base
 * fields, call ExecuteOperation and return RowsAffected. The BuildQueryable and BuildCommand
 * overrides later turn that stored delegate back into a query against a MappingDataContext.
 * CopySettingsTo first runs ValidateIncludeGraphOptions, which throws if any type-bound option is
 * set, and then copies the remaining settings into another operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{
    /// <summary>
    /// Represents a bulk operation on a specific entity type.
    /// This class provides asynchronous and synchronous methods to perform bulk operations for entities of the specified type.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity on which the operation is performed.</typeparam>
    public class BulkOperation<TEntity> : BulkOperation
        where TEntity : class
    {
        /// <summary>
        /// Deletes a list of entities from the database in a single bulk operation.
        /// This method allows efficient mass deletion of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be deleted from the database.</param>
        public virtual void BulkDelete(List<TEntity> datasource)
        {
            // The list reaches the inherited parameterless BulkDelete only through DataSource2,
            // because that call takes no arguments. The assignment must therefore come first, and
            // nothing here checks the list for null or emptiness before storing it.
            DataSource2 = datasource;
            BulkDelete();
        }

        /// <summary>
        /// Asynchronously deletes a list of entities from the database in a single bulk operation.
        /// This method allows efficient mass deletion of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be deleted from the database.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default)
        {
            // The token goes into the instance field OperationCancellationToken before the work is
            // queued, so the operation running on the pool thread sees it. Two overlapping calls
            // on one instance overwrite each other's token and DataSource2, because both live on
            // the instance.
            OperationCancellationToken = cancellationToken;
            // Task.Run uses the token only to skip starting the delegate when it is already
            // canceled. Once BulkDelete is running, stopping depends on code that reads
            // OperationCancellationToken. An exception from BulkDelete faults the returned task
            // instead of being thrown from this method.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Inserts a list of entities into the database in a single bulk operation.
        /// This method allows efficient mass insertion of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be inserted into the database.</param>
        public virtual void BulkInsert(List<TEntity> datasource)
        {
            // This is the same hand-off as BulkDelete: the entities are passed only through
            // DataSource2, so the field is written before the argument-less inherited BulkInsert
            // runs.
            DataSource2 = datasource;
            BulkInsert();
        }

        /// <summary>
        /// Asynchronously inserts a list of entities into the database in a single bulk operation.
        /// This method allows efficient mass insertion of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be inserted into the database.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default)
        {
            // This is set before Task.Run for the same reason as in BulkDeleteAsync: the
            // background BulkInsert reads no token parameter, only the instance field.
            OperationCancellationToken = cancellationToken;
            // The returned task completes when BulkInsert(datasource) returns on a pool thread.
            // Awaiting it is the only way to observe failures.
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Merges a list of entities with the database in a single bulk operation.
        /// This method allows efficient mass merging of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be merged with the database.</param>
        public virtual void BulkMerge(List<TEntity> datasource)
        {
            // DataSource2 is the only channel for the list. Calling the parameterless BulkMerge
            // without this assignment would pass the list nowhere.
            DataSource2 = datasource;
            BulkMerge();
        }

        /// <summary>
        /// Asynchronously merges a list of entities with the database in a single bulk operation.
        /// This method allows efficient mass merging of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be merged with the database.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default)
        {
            // The token is stored on the instance first, so the background BulkMerge and any
            // settings copied later from this instance by CopySettingsTo carry it.
            OperationCancellationToken = cancellationToken;
            // The work runs synchronously inside the pool thread. The returned task only wraps
            // that call and adds no parallelism within the merge itself.
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Synchronizes a list of entities with the database in a single bulk operation.
        /// SQL Synchronize command will INSERT, UPDATE, and DELETE data.
        /// </summary>
        /// <param name="datasource">The list of entities to be synchronized with the database.</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // This follows the same store-then-call order as the other list methods: the entities
            // become DataSource2 and the inherited parameterless BulkSynchronize is invoked with
            // no arguments.
            DataSource2 = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Asynchronously synchronizes a list of entities with the database in a single bulk operation.
        /// SQL Synchronize command will INSERT, UPDATE, and DELETE data.
        /// </summary>
        /// <param name="datasource">The list of entities to be synchronized with the database.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default)
        {
            // The cancellation token is published through the shared field before queuing, as in
            // the other Async wrappers.
            OperationCancellationToken = cancellationToken;
            // Task.Run's token can only prevent the delegate from starting. Cancellation after
            // BulkSynchronize begins relies on the stored OperationCancellationToken.
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Update a list of entities in the database in a single bulk operation.
        /// This method allows efficient mass updating of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be updated in the database.</param>
        public virtual void BulkUpdate(List<TEntity> datasource)
        {
            // The entities are passed to the parameterless BulkUpdate by writing DataSource2
            // first, as in the other list methods.
            DataSource2 = datasource;
            BulkUpdate();
        }

        /// <summary>
        /// Asynchronously updates a list of entities from the database in a single bulk operation.
        /// This method allows efficient mass updating of entities by executing one bulk operation.
        /// </summary>
        /// <param name="datasource">The list of entities to be updated in the database.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default)
        {
            // The token is stored on the instance before queuing, so BulkUpdate running on the
            // pool thread uses this call's token.
            OperationCancellationToken = cancellationToken;
            // Exceptions from BulkUpdate surface through the returned task. Overlapping calls on
            // the same instance share DataSource2 and the token.
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Delete data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="i">TThe IQueryable to delete from.</param>
        /// <param name="s">The IQueryable to select from</param>
        /// <returns>The number of rows deleted.</returns>
        internal virtual int DeleteFromQuery(IQueryable i, IQueryable s)
        {
            // Only the two internal query overloads set IsDefaultSet, and in this class that flag
            // is the one marker that DefaultValue holds an IQueryable rather than a delegate. The
            // public overloads do not reset IsDefaultSet or CachedValue, so those values stay on
            // the instance after a call.
            IsDefaultSet = true;
            ActionType = BulkOperationActionType.DeleteFromQuery;
            // CachedValue receives the query to delete from and DefaultValue the query to select
            // from. ExecuteOperation takes no arguments, so all input must be placed in these
            // fields before it runs.
            CachedValue = i;
            DefaultValue = s;
            // ExecuteOperation runs synchronously on the current thread. Whatever it leaves in
            // RowsAffected is returned as the deleted-row count.
            ExecuteOperation();
            return RowsAffected;
        }

        /// <summary>
        /// Delete data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="query">The query where only selected entities will be deleted.</param>
        /// <returns>The number of rows deleted.</returns>
        public virtual int DeleteFromQuery(
            Func<IQueryable<TEntity>, IEnumerable<TEntity>> query)
        {
            // The delegate is not invoked here. BuildQueryable and BuildCommand later cast
            // DefaultValue back to this exact Func type and apply it to a fresh table query.
            DefaultValue = query;
            ActionType = BulkOperationActionType.DeleteFromQuery;
            // ActionType is set before ExecuteOperation because that call reads its instructions
            // from instance state only. RowsAffected then holds the count for this run.
            ExecuteOperation();
            return RowsAffected;
        }

        /// <summary>
        /// [This Method is Asynchronous] Delete data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="query">The query where only selected entities will be deleted.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task<int> DeleteFromQueryAsync(
            Func<IQueryable<TEntity>, IEnumerable<TEntity>> query,
            CancellationToken cancellationToken = default)
        {
            // The token is stored before the delegate is queued, so the DeleteFromQuery call on
            // the pool thread runs with it.
            OperationCancellationToken = cancellationToken;
            // The Task<int> result is the RowsAffected value returned by the synchronous overload.
            // A failure inside it faults the task.
            return Task.Run(() => DeleteFromQuery(query), cancellationToken);
        }

        /// <summary>
        /// [This Method is Asynchronous] Delete data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="i">TThe IQueryable to delete from.</param>
        /// <param name="s">The IQueryable to select from.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        internal virtual Task<int> DeleteFromQueryAsync(
            IQueryable i, IQueryable s,
            CancellationToken cancellationToken = default)
        {
            // This mirrors the public async overload but goes through the two-query form, so
            // IsDefaultSet and CachedValue are also written on the instance.
            OperationCancellationToken = cancellationToken;
            // The delegate captures i and s, and DeleteFromQuery(i, s) stores them into
            // CachedValue and DefaultValue on the pool thread before executing.
            return Task.Run(() => DeleteFromQuery(i, s), cancellationToken);
        }

        /// <summary>
        /// Rebuilds the filtered query from the stored delegate. It starts from a fresh
        /// context.GetTable&lt;TEntity&gt;() each time, so the delegate must only compose on its
        /// argument and must not depend on an earlier result.
        /// </summary>
        internal override IQueryable BuildQueryable(MappingDataContext context)
        {
            // The cast requires DefaultValue to hold the delegate stored by the public
            // DeleteFromQuery or UpdateFromQuery overloads. An IQueryable stored by the internal
            // overloads makes this explicit cast throw InvalidCastException.
            var nQuery = (Func<IQueryable<TEntity>, IEnumerable<TEntity>>)DefaultValue;
            IQueryable<TEntity> query = context.GetTable<TEntity>().AsQueryable();
            // If the delegate returns an IQueryable, such as q => q.Where(x => ...), AsQueryable
            // returns that same query and it stays translatable. If it returns an in-memory
            // sequence, such as the result of ToList, AsQueryable wraps it in an EnumerableQuery
            // instead.
            query = nQuery(query).AsQueryable();

            return query;
        }


        /// <summary>
        /// Turns the stored query delegate into a database command projected through
        /// selectExpression. The types array supplies the generic arguments for Queryable.Select,
        /// in the order source element type then result type.
        /// </summary>
        internal override DbCommand BuildCommand(MappingDataContext context, Type[] types,
            LambdaExpression selectExpression)
        {
            // This cast has the same precondition as in BuildQueryable: DefaultValue must be the
            // Func stored by a public query overload.
            var nQuery = (Func<IQueryable<TEntity>, IEnumerable<TEntity>>)DefaultValue;
            IQueryable<TEntity> query = context.GetTable<TEntity>().AsQueryable();
            // The table query is rebuilt and filtered here rather than reusing a result of
            // BuildQueryable, so each call applies the delegate to its own fresh table query.
            query = nQuery(query).AsQueryable();

            // Expression.Call looks up Queryable.Select by name with the given type arguments and
            // binds the overload that fits the argument shapes. For example, types {TEntity, int}
            // with selectExpression x => x.Id builds query.Select(x => x.Id). The wrapping
            // parameterless lambda is compiled and DynamicInvoke runs it, which only composes the
            // IQueryable and reads no rows.
            var sQuery = (IQueryable)Expression.Lambda(
                Expression.Call(typeof(Queryable),
                    "Select",
                    types,
                    Expression.Constant(query),
                    selectExpression)).Compile().DynamicInvoke();

            // The composed projection is passed to context.GetCommand. Nothing in this method
            // enumerates the query, so building the command does not touch the data.
            return context.GetCommand(sQuery);
        }

        /// <summary>
        /// Update data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="i">TThe IQueryable to update from.</param>
        /// <param name="s">The IQueryable to select from</param>
        /// <param name="updateExpression">The update expression.</param>
        /// <returns>The number of rows updated.</returns>
        internal virtual int UpdateFromQuery(
            IQueryable i,
            IQueryable s,
            Expression<Func<TEntity, TEntity>> updateExpression)
        {
            // As in the internal DeleteFromQuery, IsDefaultSet marks that DefaultValue will hold
            // the select query s and not a delegate. CachedValue takes the target query i.
            IsDefaultSet = true;
            ActionType = BulkOperationActionType.UpdateFromQuery;
            // FilterExpression gets only the lambda body and ExtraData the whole lambda. For x =>
            // new Order { Status = 2 }, FilterExpression is the member-init expression new Order {
            // Status = 2 }, while ExtraData also keeps the parameter x.
            FilterExpression = updateExpression.Body;
            ExtraData = updateExpression;
            CachedValue = i;
            DefaultValue = s;
            // Every input is placed on the instance before ExecuteOperation, which takes no
            // arguments, and the updated-row count is read from RowsAffected afterwards.
            ExecuteOperation();
            return RowsAffected;
        }

        /// <summary>
        /// Update data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="query">The query where only selected entities will be updated.</param>
        /// <param name="updateExpression">The update expression.</param>
        /// <returns>The number of rows updated.</returns>
        public virtual int UpdateFromQuery(
            Func<IQueryable<TEntity>, IEnumerable<TEntity>> query,
            Expression<Func<TEntity, TEntity>> updateExpression)
        {
            // The whole update lambda goes to ExtraData and its body to FilterExpression, the same
            // split as in the internal overload, so both forms leave these fields in the same
            // shape.
            ExtraData = updateExpression;
            FilterExpression = updateExpression.Body;
            // The selection delegate is stored unevaluated in DefaultValue, where BuildQueryable
            // and BuildCommand expect it. IsDefaultSet is not touched here.
            DefaultValue = query;
            ActionType = BulkOperationActionType.UpdateFromQuery;
            // ExecuteOperation runs with ActionType UpdateFromQuery. Its result is only available
            // through RowsAffected, which is returned directly.
            ExecuteOperation();
            return RowsAffected;
        }

        /// <summary>
        /// [This Method is Asynchronous] Update data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="i">The IQueryable to update from.</param>
        /// <param name="s">The IQueryable to select from</param>
        /// <param name="updateExpression">The update expression.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        internal virtual Task<int> UpdateFromQueryAsync(
            IQueryable i,
            IQueryable s,
            Expression<Func<TEntity, TEntity>> updateExpression,
            CancellationToken cancellationToken = default)
        {
            // The token is stored before queuing, so the two-query UpdateFromQuery running on the
            // pool thread sees it.
            OperationCancellationToken = cancellationToken;
            // The returned Task<int> carries RowsAffected from the synchronous call. Concurrent
            // calls on one instance overwrite each other's CachedValue, DefaultValue and update
            // expression fields.
            return Task.Run(() => UpdateFromQuery(i, s, updateExpression), cancellationToken);
        }

        /// <summary>
        /// [This Method is Asynchronous] Update data from a IQueryable related to this entity type in the database.
        /// </summary>
        /// <param name="query">The query where only selected entities will be updated.</param>
        /// <param name="updateExpression">The update expression.</param>
        /// <param name="cancellationToken">An optional token to propagate notifications that the operation should be canceled.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual Task<int> UpdateFromQueryAsync(
            Func<IQueryable<TEntity>, IEnumerable<TEntity>> query,
            Expression<Func<TEntity, TEntity>> updateExpression,
            CancellationToken cancellationToken = default)
        {
            // The token is placed on the instance first, as in every other Async wrapper in this
            // class.
            OperationCancellationToken = cancellationToken;
            // The delegate captures query and updateExpression and hands them to the synchronous
            // public overload on a pool thread.
            return Task.Run(() => UpdateFromQuery(query, updateExpression), cancellationToken);
        }

        /// <summary>
        /// Returns true as soon as one column setting is present: a non-empty ColumnMappings list,
        /// a ColumnInputExpression or ColumnInputOutputExpression, or a non-empty ColumnInputNames
        /// or ColumnInputOutputNames list. A name list that exists but is empty counts as absent.
        /// </summary>
        internal override bool HasNoColumnConfiguration()
        {
            // ColumnMappings is read without a null check, so it must be non-null here. Because &&
            // binds tighter than ||, each "Names != null && Names.Count > 0" pair is evaluated as
            // one unit, which keeps Count from being read on a null list.
            return ColumnMappings.Count > 0
                   || ColumnInputExpression != null
                   || ColumnInputNames != null && ColumnInputNames.Count > 0
                   || ColumnInputOutputExpression != null
                   || ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
        }

        #region BulkOperation

        /// <summary>
        /// This list is the backing store of ColumnMappings and is also assigned to the base
        /// ObjectMappings. Assigning this public field directly, instead of through ColumnMappings,
        /// leaves ObjectMappings on the previous list.
        /// </summary>
        public List<ColumnMapping<TEntity>> _internalColumnMapping = new List<ColumnMapping<TEntity>>();

        /// <summary>
        /// Initializes a new instance of the BulkOperation class.
        /// </summary>
        public BulkOperation()
        {
            // EntityType and ObjectMappings are set before the builder callback runs, so the
            // callback already sees the entity type and the live mapping list.
            EntityType = typeof(TEntity);
            ObjectMappings = _internalColumnMapping;

            // BulkOperationManager.BulkOperationBuilder is a static hook applied to every new
            // instance, and the null check makes it optional. Anything it configures is in place
            // before the caller's own settings.
            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                BulkOperationManager.BulkOperationBuilder(this);
            }
        }

        /// <summary>
        /// Initializes a new instance of the BulkOperation class.
        /// </summary>
        /// <param name = "connection">The connection to use to execute the bulk operation.</param>
        public BulkOperation(DbConnection connection)
        {
            // This overload uses the same initialization order as the parameterless constructor,
            // so the builder hook sees a consistent instance.
            EntityType = typeof(TEntity);
            ObjectMappings = _internalColumnMapping;

            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                BulkOperationManager.BulkOperationBuilder(this);
            }

            // Connection2 is assigned after the builder hook runs, so the connection passed here
            // replaces any Connection2 the hook may have set.
            Connection2 = connection;
        }

        #region Column Options
        /// <summary>
        /// This property wraps _internalColumnMapping, which the base class also sees as
        /// ObjectMappings.
        /// </summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            get { return _internalColumnMapping; }
            // The setter updates both the field and ObjectMappings, so the base class and this
            // class keep pointing at the same list. Assigning null through it makes
            // HasNoColumnConfiguration throw when it reads Count.
            set { _internalColumnMapping = value; ObjectMappings = value; }
        }
        #endregion


        #region Column List

        /// <summary>
        /// Typed view over the base slot ColumnInputExpression3. The getter's explicit cast returns
        /// null for an empty slot and throws InvalidCastException if the slot holds an expression
        /// of another type set through the base class. HasNoColumnConfiguration and
        /// ValidateIncludeGraphOptions both read this property.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnInputExpression3; }
            set { ColumnInputExpression3 = value; }
        }

        /// <summary>
        /// Typed view over ColumnInputOutputExpression2. A non-null value makes
        /// HasNoColumnConfiguration return true and makes ValidateIncludeGraphOptions reject the
        /// instance.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnInputOutputExpression2; }
            set { ColumnInputOutputExpression2 = value; }
        }

        /// <summary>
        /// Backed by ColumnOutputExpression2. ValidateIncludeGraphOptions reports it under the name
        /// ColumnOutputExpression, not under the slot name.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnOutputExpression2; }
            set { ColumnOutputExpression2 = value; }
        }

        /// <summary>
        /// Stored in the base slot IncludeColumnSelector, whose name differs from the property's.
        /// Code reading that slot directly works with this same value.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)IncludeColumnSelector; }
            set { IncludeColumnSelector = value; }
        }

        /// <summary>
        /// Stored in the base slot ExcludeColumnSelector. Setting it through either name makes
        /// ValidateIncludeGraphOptions throw.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExcludeColumnSelector; }
            set { ExcludeColumnSelector = value; }
        }

        /// <summary>
        /// Backed by ExpressionMap04. The numbered ExpressionMapNN slots are mapped one-to-one to
        /// the properties below, so two properties never share a slot.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap04; }
            set { ExpressionMap04 = value; }
        }

        /// <summary>
        /// Backed by ExpressionMap05. Both this expression and
        /// ColumnSynchronizeDeleteKeySubsetNames are among the settings the include-graph check
        /// rejects.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap05; }
            set { ExpressionMap05 = value; }
        }

        /// <summary>
        /// Stored in the slot DefaultColumnExpression, not in a numbered ExpressionMap slot. The
        /// getter casts it back to the typed form.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)DefaultColumnExpression; }
            set { DefaultColumnExpression = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap06; }
            set { ExpressionMap06 = value; }
        }

        /// <summary>
        /// Backed by ExpressionMap12. ExpressionMap11 is not used by any property in this class.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap12; }
            set { ExpressionMap12 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap07; }
            set { ExpressionMap07 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap08; }
            set { ExpressionMap08 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap09; }
            set { ExpressionMap09 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap10; }
            set { ExpressionMap10 = value; }
        }

        /// <summary>
        /// Backed by ExpressionMap13. This property and the other matched-and-condition properties
        /// below are listed by their property names in the validation message.
        /// </summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap13; }
            set { ExpressionMap13 = value; }
        }

        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap14; }
            set { ExpressionMap14 = value; }
        }

        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap15; }
            set { ExpressionMap15 = value; }
        }

        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap16; }
            set { ExpressionMap16 = value; }
        }

        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap17; }
            set { ExpressionMap17 = value; }
        }

        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap18; }
            set { ExpressionMap18 = value; }
        }

        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap19; }
            set { ExpressionMap19 = value; }
        }

        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap20; }
            set { ExpressionMap20 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap21; }
            set { ExpressionMap21 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap22; }
            set { ExpressionMap22 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap23; }
            set { ExpressionMap23 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap24; }
            set { ExpressionMap24 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap25; }
            set { ExpressionMap25 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap26; }
            set { ExpressionMap26 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap27; }
            set { ExpressionMap27 = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap28; }
            set { ExpressionMap28 = value; }
        }

        /// <summary>
        /// Backed by ExpressionMap29. The coalesce expressions take slots 29 to 33, and the
        /// destination-on-update variant below breaks that sequence.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap29; }
            set { ExpressionMap29 = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap30; }
            set { ExpressionMap30 = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap31; }
            set { ExpressionMap31 = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap32; }
            set { ExpressionMap32 = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap33; }
            set { ExpressionMap33 = value; }
        }

        /// <summary>
        /// Stored in ComputedColumnExpression rather than in ExpressionMap34. Code reading
        /// ComputedColumnExpression directly gets this value.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)ComputedColumnExpression; }
            set { ComputedColumnExpression = value; }
        }

        /// <summary>
        /// Backed by ExpressionMap35. Slots 35 to 38 hold the four insert and update input
        /// expressions for merge and synchronize.
        /// </summary>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap35; }
            set { ExpressionMap35 = value; }
        }

        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap36; }
            set { ExpressionMap36 = value; }
        }

        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap37; }
            set { ExpressionMap37 = value; }
        }

        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ExpressionMap38; }
            set { ExpressionMap38 = value; }
        }

        /// <summary>
        /// Stored in ColumnInputExpression2, a different slot from ColumnInputExpression, which
        /// uses ColumnInputExpression3. Setting one does not affect the other.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnInputExpression2; }
            set { ColumnInputExpression2 = value; }
        }

        #endregion

        /// <summary>
        /// Gets or sets the post configuration.
        /// </summary>
        /// <value>The post configuration.</value>
        public Action<BulkOperation<TEntity>> PostConfiguration
        {
            // The getter casts the base field _postConfiguration, so a delegate of any other type
            // stored there through the base class throws InvalidCastException. A non-null value
            // blocks CopySettingsTo, and copied operations have it reset to null.
            get { return (Action<BulkOperation<TEntity>>)_postConfiguration; }
            set { _postConfiguration = value; }
        }

        /// <summary>
        /// Copies the general, non-column settings of this instance onto another operation. None of
        /// the typed column expressions or name lists are copied, because the validation below
        /// refuses to proceed while any of them is set.
        /// </summary>
        internal void CopySettingsTo(BulkOperation operation)
        {
            // Validation runs before any assignment. If a type-bound option is present, it throws
            // and operation is left exactly as it was.
            ValidateIncludeGraphOptions();

            // The target is made retryable when this instance is either retryable or tracked. For
            // example, IsRetryable false and IsTracked true give the target IsRetryable true.
            operation.IsRetryable = IsRetryable || IsTracked;

            // Tracking is always switched off on the target, whatever this instance has, so
            // IsTracked here only influences IsRetryable above.
            operation.IsTracked = false;
            operation.IsCommitted = IsCommitted;
            operation.IsSetIdentity = IsSetIdentity;
            operation.HasComputed = HasComputed;

            operation.ExcludePrimaryKeys = ExcludePrimaryKeys;
            operation.AuditEntries2 = AuditEntries2;
            operation.AppendAudit = AppendAudit;
            operation.AuditMode2 = AuditMode2;

            operation.AutoMapMode = AutoMapMode;
            operation.IsAliased = IsAliased;
            operation.IsIndexed = IsIndexed;
            operation.UseOutputClause = UseOutputClause;

            operation.BatchDelayValue = BatchDelayValue;
            operation.BatchSize2 = BatchSize2;
            operation.CommandTimeout = CommandTimeout;
            operation.EnableStreaming = EnableStreaming;

            // The token stored by an Async wrapper on this instance is passed on, so the target
            // observes the same cancellation.
            operation.OperationCancellationToken = OperationCancellationToken;
            operation.UseMergeOutput = UseMergeOutput;
            operation.HasOutputMapping = HasOutputMapping;
            operation.CaseSensitivity = CaseSensitivity;

            operation.SkipCache = SkipCache;
            operation.ConnectionStringName = ConnectionStringName;
            operation.ProviderName = ProviderName;
            // The target gets the same connection, connection factory, provider and connection
            // string values, so it works against the same database as this instance.
            operation.Connection2 = Connection2;

            operation.ConnectionFactory2 = ConnectionFactory2;
            operation.ConfiguredConnectionName = ConfiguredConnectionName;
            operation.ConnectionStringValue = ConnectionStringValue;
            operation.Provider2 = Provider2;

            // The target receives the same DataSource2 value as this instance, so it operates on
            // the entities set by the last list method called here.
            operation.DataSource2 = DataSource2;
            operation.IsCopyEnabled = IsCopyEnabled;
            operation.resolvedDefaultValueMode = resolvedDefaultValueMode;
            operation.ErrorMode = ErrorMode;

            // Errors and the error mode travel to the target, so errors it records land in
            // whatever Errors holds on this instance.
            operation.Errors = Errors;
            operation.IsMapped = IsMapped;
            operation.UseDefaultSchema = UseDefaultSchema;
            operation.IsReadOnly2 = IsReadOnly2;

            operation.IsSynchronized = IsSynchronized;
            operation.IsTraced = IsTraced;
            operation.TransactionKind = TransactionKind;
            operation.IsSorted = IsSorted;

            operation._isDapperPlus = _isDapperPlus;
            operation.CommandLogWriter = CommandLogWriter;
            operation.ErrorWriter = ErrorWriter;
            operation.SqlBuilder = SqlBuilder;

            operation.IsCached = IsCached;
            operation.Option01 = Option01;
            operation.Option02 = Option02;
            operation.Option05 = Option05;

            operation.Option06 = Option06;
            operation.Option03 = Option03;
            operation.Option04 = Option04;
            // The parallel batching option and the retry and timeout settings that follow are
            // copied verbatim, with no adjustment for the target.
            operation.parallelBatchByTask = parallelBatchByTask;

            // The row and error counters start on the target at this instance's current values,
            // not at zero.
            operation.RowCount = RowCount;
            operation.ErrorCount = ErrorCount;
            operation.DatabaseProvider = DatabaseProvider;
            operation.Resolution = Resolution;

            operation.LockTimeout = LockTimeout;
            operation.Delay = Delay;
            operation.MaxRetries = MaxRetries;
            operation.IsCompiled = IsCompiled;

            operation.IsHinted = IsHinted;
            operation.TimeoutSeconds = TimeoutSeconds;
            operation.RetryDelay = RetryDelay;
            operation.IsFiltered = IsFiltered;

            operation.IsOrdered = IsOrdered;
            operation.IsCaseFolded = IsCaseFolded;
            operation.IsGrouped = IsGrouped;
            operation.IsSkipped = IsSkipped;

            // ActiveTransaction is copied with the other transaction settings, so the target runs
            // inside the same transaction context as this instance.
            operation.ActiveTransaction = ActiveTransaction;
            operation.IsAutoCommit = IsAutoCommit;
            operation.AuditDisabled = AuditDisabled;
            operation.AppendAudit = AppendAudit;

            operation.IsInserting = IsInserting;
            operation.IsDeleting = IsDeleting;
            // AppendAudit was already copied from this instance, so this branch depends on the
            // source's value.
            if (operation.AppendAudit)
            {
                operation.AuditEntries2 = AuditEntries2;
            }
            operation.IsEnabled = IsEnabled;

            operation.IsPrepared = IsPrepared;
            operation.IsBuffering = IsBuffering;
            operation.IsIdentityFirst = IsIdentityFirst;

            operation.DisableMemorySource = DisableMemorySource;
            operation.IsTransactional = IsTransactional;
            operation.IsSavepointed = IsSavepointed;

            operation.IsRolledBack = IsRolledBack;
            operation.TextValue20 = TextValue20;
            operation.IsMatched = IsMatched;

            operation.Option07 = Option07;
            operation.SourceColumns = SourceColumns;
            operation.TargetColumns = TargetColumns;

            operation.IgnoredNames = IgnoredNames;
            operation.NameTransform = NameTransform;
            operation.SkipValidation = SkipValidation;

            operation.IsTruncated = IsTruncated;
            operation.IsJournaled = IsJournaled;
            operation._StreamSize = _StreamSize;

            operation.ForceRecreate = ForceRecreate;
            operation.IsTrimmed = IsTrimmed;
            operation.IsStreamed = IsStreamed;

            operation.IsConfigured = IsConfigured;
            operation._isLinqToSql = _isLinqToSql;
            operation.Isolation = Isolation;

            // The context selector and provider are copied, so the target resolves its context in
            // the same way as this instance.
            operation.ContextSelector = ContextSelector;
            operation.ContextProvider = ContextProvider;
            operation.UseTransaction = UseTransaction;

            operation.IsPlanned = IsPlanned;
            operation.IsDistinct = IsDistinct;
            operation.IsTableLocked = IsTableLocked;

            operation.InternalOptions = InternalOptions;
            operation.IsWriteBack = IsWriteBack;
            operation.ObjectSuffix = ObjectSuffix;

            operation.IsDryRun = IsDryRun;
            operation.IsPaged = IsPaged;
            operation.IsSchemaQualified = IsSchemaQualified;

            // The SqlStopwatch value is passed on, so timing recorded by the target uses the same
            // value as this instance.
            operation.SqlStopwatch = SqlStopwatch;
            operation.IsSequenced = IsSequenced;
            operation.HasOutput = HasOutput;

            operation.LockTable = LockTable;
            operation.Timeout = Timeout;
            operation.ShowProgress = ShowProgress;

            operation.CheckConstraints = CheckConstraints;
            operation.IsUpdating = IsUpdating;
            operation.BatchTimeoutValue = BatchTimeoutValue;

            operation.SortOrder = SortOrder;
            operation.TagText = TagText;
            operation.FireTriggers = FireTriggers;

            operation.ReturnIdentity = ReturnIdentity;
            // Post-configuration and the before and after execute callbacks are cleared on the
            // target, so user callbacks attached to the target are dropped. FinishedCallback, by
            // contrast, is copied just below.
            operation._postConfiguration = null;
            operation.AfterExecute = null;

            operation.BeforeExecute = null;
            operation.FinishedCallback = FinishedCallback;
            operation.SkipDefaults = SkipDefaults;
        }

        /// <summary>
        /// Throws when any type-bound option is set. These include the typed expressions, the name
        /// lists, column mappings, formulas, table names, event handlers and hint SQL, as well as
        /// the boolean options IgnoreOnMergeUpdate, IgnoreOnMergeInsert, SynchronizeIgnoreUpdate,
        /// SynchronizeIgnoreInsert, ValidateNoDuplicateKey and IsCheckConstraintOnInsertDisabled.
        /// Returning normally means none of them is set.
        /// </summary>
        internal void ValidateIncludeGraphOptions()
        {
            // This guard is the fast path. Each typed property getter here performs its cast, so a
            // wrongly typed slot throws InvalidCastException before the descriptive exception
            // below. ColumnMappings and _internalColumnMapping count as unset when null or empty.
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
                && OnMergeUpdateInputNames == null
                && OnMergeInsertInputNames == null
                && OnSynchronizeUpdateInputNames == null
                && OnSynchronizeInsertInputNames == null
                && MergeMatchedAndConditionNames == null
                && MergeMatchedAndOneNotConditionNames == null
                && !IsCheckConstraintOnInsertDisabled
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
                && InsertStagingTableFilterFormula == null
                && UpdateStagingTableFilterFormula == null
                && DeleteStagingTableFilterFormula == null
                && MergeStagingTableFilterFormula == null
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
                && SynchronizeSoftDeleteFormula == null
                && SynchronizeDeleteDestinationTableFilterFormula == null
                && DeleteFromQueryExecuted == null
                && !IgnoreOnMergeUpdate
                && !IgnoreOnMergeInsert
                && !SynchronizeIgnoreUpdate
                && !SynchronizeIgnoreInsert
                && !ValidateNoDuplicateKey
                && InsertNotMatchedAndFormula == null
                && MergeNotMatchedAndFormula == null
                && SynchronizeNotMatchedAndFormula == null
                && OracleDeleteTableHintSql == null
                && OracleInsertTableHintSql == null
                && OracleUpdateTableHintSql == null
                && OracleMergeUpdateTableHintSql == null
                && OracleMergeInsertTableHintSql == null
                && OracleSelectInsertIfNotExistsTableHintSql == null
                && TemporaryTableAppendSql == null)
                return;

            // From here on, at least one option is known to be set. The names of the set options
            // are collected in code order, so the message lists them in a fixed order rather than
            // in the order they were assigned.
            var extraProperties = new List<string>();
            // The not-matched formulas come first in the message. For example, only
            // MergeNotMatchedAndFormula set gives the list "MergeNotMatchedAndFormula".
            if (InsertNotMatchedAndFormula != null)
            {
                extraProperties.Add("InsertNotMatchedAndFormula");
            }

            if (MergeNotMatchedAndFormula != null)
            {
                extraProperties.Add("MergeNotMatchedAndFormula");
            }

            if (SynchronizeNotMatchedAndFormula != null)
            {
                extraProperties.Add("SynchronizeNotMatchedAndFormula");
            }

            // The boolean options are listed when true rather than when non-null. A false value,
            // their default, never appears in the message.
            if (IgnoreOnMergeUpdate)
            {
                extraProperties.Add("IgnoreOnMergeUpdate");
            }

            if (IgnoreOnMergeInsert)
            {
                extraProperties.Add("IgnoreOnMergeInsert");
            }

            if (SynchronizeIgnoreUpdate)
            {
                extraProperties.Add("SynchronizeIgnoreUpdate");
            }

            if (SynchronizeIgnoreInsert)
            {
                extraProperties.Add("SynchronizeIgnoreInsert");
            }

            // IsCheckConstraintOnInsertDisabled is the one flag in the guard negated for the
            // opposite purpose: the guard requires it to be false, so a true value is reported.
            if (IsCheckConstraintOnInsertDisabled)
            {
                extraProperties.Add("IsCheckConstraintOnInsertDisabled");
            }

            // The typed expression properties are listed by their public property names, such as
            // AutoMapIdentityExpression, not by the base slots they read, such as
            // ExcludeColumnSelector.
            if (AutoMapIdentityExpression != null)
            {
                extraProperties.Add("AutoMapIdentityExpression");
            }

            if (AutoMapKeyExpression != null)
            {
                extraProperties.Add("AutoMapKeyExpression");
            }

            if (CoalesceDestinationOnMergeUpdateExpression != null)
            {
                extraProperties.Add("CoalesceDestinationOnMergeUpdateExpression");
            }

            if (CoalesceDestinationOnUpdateExpression != null)
            {
                extraProperties.Add("CoalesceDestinationOnUpdateExpression");
            }

            if (CoalesceOnMergeUpdateExpression != null)
            {
                extraProperties.Add("CoalesceOnMergeUpdateExpression");
            }

            if (CoalesceOnUpdateExpression != null)
            {
                extraProperties.Add("CoalesceOnUpdateExpression");
            }

            if (CoalesceDestinationOnSynchronizeUpdateExpression != null)
            {
                extraProperties.Add("CoalesceDestinationOnSynchronizeUpdateExpression");
            }

            if (CoalesceOnSynchronizeUpdateExpression != null)
            {
                extraProperties.Add("CoalesceOnSynchronizeUpdateExpression");
            }

            if (ColumnInputExpression != null)
            {
                extraProperties.Add("ColumnInputExpression");
            }

            if (ColumnInputOutputExpression != null)
            {
                extraProperties.Add("ColumnInputOutputExpression");
            }


            // The column name lists are listed whenever they are non-null, even when empty, which
            // matches the guard's plain null checks.
            if (CoalesceDestinationOnMergeUpdateNames != null)
            {
                extraProperties.Add("CoalesceDestinationOnMergeUpdateNames");
            }

            if (CoalesceDestinationOnUpdateNames != null)
            {
                extraProperties.Add("CoalesceDestinationOnUpdateNames");
            }

            if (CoalesceOnMergeUpdateNames != null)
            {
                extraProperties.Add("CoalesceOnMergeUpdateNames");
            }

            if (CoalesceDestinationOnSynchronizeUpdateNames != null)
            {
                extraProperties.Add("CoalesceDestinationOnSynchronizeUpdateNames");
            }

            if (CoalesceOnSynchronizeUpdateNames != null)
            {
                extraProperties.Add("CoalesceOnSynchronizeUpdateNames");
            }

            if (CoalesceOnUpdateNames != null)
            {
                extraProperties.Add("CoalesceOnUpdateNames");
            }

            if (ColumnInputNames != null)
            {
                extraProperties.Add("ColumnInputNames");
            }

            if (ColumnInputOutputNames != null)
            {
                extraProperties.Add("ColumnInputOutputNames");
            }

            // ColumnMappings is listed only when it has entries, consistent with the guard.
            // Because it returns _internalColumnMapping, a non-empty list is normally also
            // reported under "_internalColumnMapping" further down.
            if (ColumnMappings != null && ColumnMappings.Count > 0)
            {
                extraProperties.Add("ColumnMappings");
            }

            if (ColumnOutputExpression != null)
            {
                extraProperties.Add("ColumnOutputExpression");
            }

            if (ColumnPrimaryKeyExpression != null)
            {
                extraProperties.Add("ColumnPrimaryKeyExpression");
            }

            if (ColumnSynchronizeDeleteKeySubsetExpression != null)
            {
                extraProperties.Add("ColumnSynchronizeDeleteKeySubsetExpression");
            }

            // The staging-table formula options, as a name list and as an expression, are reported
            // under separate names, since they live in separate members.
            if (ColumnStagingTableFormulaNames != null)
            {
                extraProperties.Add("ColumnStagingTableFormulaNames");
            }

            if (ColumnStagingTableFormulaExpression != null)
            {
                extraProperties.Add("ColumnStagingTableFormulaExpression");
            }

            if (ColumnOutputNames != null)
            {
                extraProperties.Add("ColumnOutputNames");
            }

            if (ColumnPrimaryKeyNames != null)
            {
                extraProperties.Add("ColumnPrimaryKeyNames");
            }

            if (ColumnSynchronizeDeleteKeySubsetNames != null)
            {
                extraProperties.Add("ColumnSynchronizeDeleteKeySubsetNames");
            }

            // The ignore-related expressions follow, each checked independently, so several can
            // appear in one message.
            if (IgnoreColumnOutputExpression != null)
            {
                extraProperties.Add("IgnoreColumnOutputExpression");
            }

            if (IgnoreOnInsertExpression != null)
            {
                extraProperties.Add("IgnoreOnInsertExpression");
            }

            if (IgnoreOnMergeInsertExpression != null)
            {
                extraProperties.Add("IgnoreOnMergeInsertExpression");
            }

            if (IgnoreOnMergeMatchedAndConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnMergeMatchedAndConditionExpression");
            }

            if (IgnoreOnMergeMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnMergeMatchedAndOneNotConditionExpression");
            }

            if (IgnoreOnDeleteMatchedAndConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnDeleteMatchedAndConditionExpression");
            }

            if (IgnoreOnDeleteMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnDeleteMatchedAndOneNotConditionExpression");
            }

            if (IgnoreOnMergeUpdateExpression != null)
            {
                extraProperties.Add("IgnoreOnMergeUpdateExpression");
            }

            if (IgnoreOnSynchronizeInsertExpression != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeInsertExpression");
            }

            if (IgnoreOnSynchronizeMatchedAndConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeMatchedAndConditionExpression");
            }

            if (IgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
            }

            if (IgnoreOnSynchronizeUpdateExpression != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeUpdateExpression");
            }

            if (IgnoreOnUpdateExpression != null)
            {
                extraProperties.Add("IgnoreOnUpdateExpression");
            }

            if (IgnoreOnUpdateMatchedAndConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnUpdateMatchedAndConditionExpression");
            }

            if (IgnoreOnUpdateMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("IgnoreOnUpdateMatchedAndOneNotConditionExpression");
            }

            if (OnMergeUpdateInputExpression != null)
            {
                extraProperties.Add("OnMergeUpdateInputExpression");
            }

            if (OnMergeInsertInputExpression != null)
            {
                extraProperties.Add("OnMergeInsertInputExpression");
            }

            if (OnSynchronizeUpdateInputExpression != null)
            {
                extraProperties.Add("OnSynchronizeUpdateInputExpression");
            }

            if (OnSynchronizeInsertInputExpression != null)
            {
                extraProperties.Add("OnSynchronizeInsertInputExpression");
            }

            if (MergeMatchedAndConditionExpression != null)
            {
                extraProperties.Add("MergeMatchedAndConditionExpression");
            }

            if (MergeMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("MergeMatchedAndOneNotConditionExpression");
            }

            if (IgnoreColumnOutputNames != null)
            {
                extraProperties.Add("IgnoreColumnOutputNames");
            }

            if (IgnoreOnInsertNames != null)
            {
                extraProperties.Add("IgnoreOnInsertNames");
            }

            if (IgnoreOnMergeInsertNames != null)
            {
                extraProperties.Add("IgnoreOnMergeInsertNames");
            }

            if (IgnoreOnMergeMatchedAndConditionNames != null)
            {
                extraProperties.Add("IgnoreOnMergeMatchedAndConditionNames");
            }

            if (IgnoreOnMergeMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("IgnoreOnMergeMatchedAndOneNotConditionNames");
            }

            if (IgnoreOnDeleteMatchedAndConditionNames != null)
            {
                extraProperties.Add("IgnoreOnDeleteMatchedAndConditionNames");
            }

            if (IgnoreOnDeleteMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("IgnoreOnDeleteMatchedAndOneNotConditionNames");
            }

            if (IgnoreOnMergeUpdateNames != null)
            {
                extraProperties.Add("IgnoreOnMergeUpdateNames");
            }

            if (IgnoreOnSynchronizeInsertNames != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeInsertNames");
            }

            if (IgnoreOnSynchronizeMatchedAndConditionNames != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeMatchedAndConditionNames");
            }

            if (IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionNames");
            }

            if (IgnoreOnSynchronizeUpdateNames != null)
            {
                extraProperties.Add("IgnoreOnSynchronizeUpdateNames");
            }

            if (IgnoreOnUpdateNames != null)
            {
                extraProperties.Add("IgnoreOnUpdateNames");
            }

            if (IgnoreOnUpdateMatchedAndConditionNames != null)
            {
                extraProperties.Add("IgnoreOnUpdateMatchedAndConditionNames");
            }

            if (IgnoreOnUpdateMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("IgnoreOnUpdateMatchedAndOneNotConditionNames");
            }

            if (MergeMatchedAndConditionNames != null)
            {
                extraProperties.Add("MergeMatchedAndConditionNames");
            }

            if (MergeMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("MergeMatchedAndOneNotConditionNames");
            }

            if (OnMergeUpdateInputNames != null)
            {
                extraProperties.Add("OnMergeUpdateInputNames");
            }

            if (OnMergeInsertInputNames != null)
            {
                extraProperties.Add("OnMergeInsertInputNames");
            }

            if (OnSynchronizeUpdateInputNames != null)
            {
                extraProperties.Add("OnSynchronizeUpdateInputNames");
            }

            if (OnSynchronizeInsertInputNames != null)
            {
                extraProperties.Add("OnSynchronizeInsertInputNames");
            }

            // Post-configuration is reported under the field name "_postConfiguration", since the
            // check reads the field and not the PostConfiguration property.
            if (_postConfiguration != null)
            {
                extraProperties.Add("_postConfiguration");
            }

            if (SynchronizeMatchedAndConditionExpression != null)
            {
                extraProperties.Add("SynchronizeMatchedAndConditionExpression");
            }

            if (SynchronizeMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("SynchronizeMatchedAndOneNotConditionExpression");
            }

            if (UpdateMatchedAndConditionExpression != null)
            {
                extraProperties.Add("UpdateMatchedAndConditionExpression");
            }

            if (UpdateMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("UpdateMatchedAndOneNotConditionExpression");
            }

            if (DeleteMatchedAndConditionExpression != null)
            {
                extraProperties.Add("DeleteMatchedAndConditionExpression");
            }

            if (DeleteMatchedAndOneNotConditionExpression != null)
            {
                extraProperties.Add("DeleteMatchedAndOneNotConditionExpression");
            }

            if (SynchronizeMatchedAndConditionNames != null)
            {
                extraProperties.Add("SynchronizeMatchedAndConditionNames");
            }

            if (SynchronizeMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("SynchronizeMatchedAndOneNotConditionNames");
            }

            if (UpdateMatchedAndConditionNames != null)
            {
                extraProperties.Add("UpdateMatchedAndConditionNames");
            }

            if (UpdateMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("UpdateMatchedAndOneNotConditionNames");
            }

            if (DeleteMatchedAndConditionNames != null)
            {
                extraProperties.Add("DeleteMatchedAndConditionNames");
            }

            if (DeleteMatchedAndOneNotConditionNames != null)
            {
                extraProperties.Add("DeleteMatchedAndOneNotConditionNames");
            }

            // The raw mapping field is checked for a non-empty list, the same condition the guard
            // uses for it.
            if (_internalColumnMapping != null && _internalColumnMapping.Count > 0)
            {
                extraProperties.Add("_internalColumnMapping");
            }

            // Table-name and schema settings also count as type-bound here, so
            // TemporaryTableSchemaName, TemporaryTableName and DestinationTableName all block the
            // copy.
            if (TemporaryTableSchemaName != null)
            {
                extraProperties.Add("TemporaryTableSchemaName");
            }

            if (AutoMapKeyName != null)
            {
                extraProperties.Add("AutoMapKeyName");
            }

            if (AutoMapIdentityName != null)
            {
                extraProperties.Add("AutoMapIdentityName");
            }

            if (AutoMapValueFactory != null)
            {
                extraProperties.Add("AutoMapValueFactory");
            }

            // The executed and executing event handlers are rejected as well, so per-operation
            // callbacks must be attached inside the include-graph builder.
            if (BulkOperationExecuted != null)
            {
                extraProperties.Add("BulkOperationExecuted");
            }

            if (BulkOperationExecuting != null)
            {
                extraProperties.Add("BulkOperationExecuting");
            }

            if (ColumnPrimaryKeyNames != null)
            {
                extraProperties.Add("ColumnPrimaryKeyNames");
            }

            // DestinationTableName is reported whenever it is non-null, including an empty string,
            // because only null is tested.
            if (DestinationTableName != null)
            {
                extraProperties.Add("DestinationTableName");
            }

            if (MergeMatchedAndFormula != null)
            {
                extraProperties.Add("MergeMatchedAndFormula");
            }

            if (SynchronizeMatchedAndFormula != null)
            {
                extraProperties.Add("SynchronizeMatchedAndFormula");
            }

            if (TemporaryTableName != null)
            {
                extraProperties.Add("TemporaryTableName");
            }

            if (UpdateMatchedAndFormula != null)
            {
                extraProperties.Add("UpdateMatchedAndFormula");
            }

            if (DeleteMatchedAndFormula != null)
            {
                extraProperties.Add("DeleteMatchedAndFormula");
            }

            if (UpdatePrimaryKeyAndFormula != null)
            {
                extraProperties.Add("UpdatePrimaryKeyAndFormula");
            }

            if (MergePrimaryKeyAndFormula != null)
            {
                extraProperties.Add("MergePrimaryKeyAndFormula");
            }

            if (DeletePrimaryKeyAndFormula != null)
            {
                extraProperties.Add("DeletePrimaryKeyAndFormula");
            }

            if (InsertPrimaryKeyAndFormula != null)
            {
                extraProperties.Add("InsertPrimaryKeyAndFormula");
            }

            if (SynchronizePrimaryKeyAndFormulaMerge != null)
            {
                extraProperties.Add("SynchronizePrimaryKeyAndFormulaMerge");
            }

            if (SynchronizePrimaryKeyAndFormulaDelete != null)
            {
                extraProperties.Add("SynchronizePrimaryKeyAndFormulaDelete");
            }

            if (ColumnSynchronizeDeleteKeySubsetFormula != null)
            {
                extraProperties.Add("ColumnSynchronizeDeleteKeySubsetFormula");
            }

            // The delete-from-query executed handler is listed among the formulas, which follow
            // their own fixed order.
            if (DeleteFromQueryExecuted != null)
            {
                extraProperties.Add("DeleteFromQueryExecuted");
            }

            if (SynchronizeSoftDeleteFormula != null)
            {
                extraProperties.Add("SynchronizeSoftDeleteFormula");
            }

            // The staging-table filter formulas for insert, update, delete and merge are each
            // listed separately when set.
            if (InsertStagingTableFilterFormula != null)
            {
                extraProperties.Add("InsertStagingTableFilterFormula");
            }

            if (UpdateStagingTableFilterFormula != null)
            {
                extraProperties.Add("UpdateStagingTableFilterFormula");
            }

            if (DeleteStagingTableFilterFormula != null)
            {
                extraProperties.Add("DeleteStagingTableFilterFormula");
            }

            if (MergeStagingTableFilterFormula != null)
            {
                extraProperties.Add("MergeStagingTableFilterFormula");
            }

            if (SynchronizeDeleteDestinationTableFilterFormula != null)
            {
                extraProperties.Add("SynchronizeDeleteDestinationTableFilterFormula");
            }

            // ValidateNoDuplicateKey is reported when true, matching the guard's negated check.
            if (ValidateNoDuplicateKey)
            {
                extraProperties.Add("ValidateNoDuplicateKey");
            }

            // The table hint SQL strings are checked only for null, so an empty string still
            // counts as set and is listed.
            if (OracleDeleteTableHintSql != null)
            {
                extraProperties.Add("OracleDeleteTableHintSql");
            }

            if (OracleInsertTableHintSql != null)
            {
                extraProperties.Add("OracleInsertTableHintSql");
            }

            if (OracleUpdateTableHintSql != null)
            {
                extraProperties.Add("OracleUpdateTableHintSql");
            }

            if (OracleMergeUpdateTableHintSql != null)
            {
                extraProperties.Add("OracleMergeUpdateTableHintSql");
            }

            if (OracleMergeInsertTableHintSql != null)
            {
                extraProperties.Add("OracleMergeInsertTableHintSql");
            }

            if (OracleSelectInsertIfNotExistsTableHintSql != null)
            {
                extraProperties.Add("OracleSelectInsertIfNotExistsTableHintSql");
            }

            // TemporaryTableAppendSql is the last option checked before the lambda fallback.
            if (TemporaryTableAppendSql != null)
            {
                extraProperties.Add("TemporaryTableAppendSql");
            }

            // Check for Lambda Expression
            if (extraProperties.Count == 0)
            {
                // The Lambda-prefixed options are only collected when nothing else was found. For
                // example, with IgnoreOnInsertExpression and LambdaInputExpression both set, the
                // message names only IgnoreOnInsertExpression.
                if (LambdaCoalesceDestinationOnMergeUpdateExpression != null)
                {
                    extraProperties.Add("LambdaCoalesceDestinationOnMergeUpdateExpression");
                }

                if (LambdaCoalesceDestinationOnUpdateExpression != null)
                {
                    extraProperties.Add("LambdaCoalesceDestinationOnUpdateExpression");
                }

                if (LambdaCoalesceOnMergeUpdateExpression != null)
                {
                    extraProperties.Add("LambdaCoalesceOnMergeUpdateExpression");
                }

                if (LambdaCoalesceOnUpdateExpression != null)
                {
                    extraProperties.Add("LambdaCoalesceOnUpdateExpression");
                }

                if (LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null)
                {
                    extraProperties.Add("LambdaCoalesceDestinationOnSynchronizeUpdateExpression");
                }

                if (LambdaCoalesceOnSynchronizeUpdateExpression != null)
                {
                    extraProperties.Add("LambdaCoalesceOnSynchronizeUpdateExpression");
                }

                if (LambdaIgnoreColumnOutputExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreColumnOutputExpression");
                }

                if (LambdaIgnoreOnInsertExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnInsertExpression");
                }

                if (LambdaIgnoreOnMergeInsertExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnMergeInsertExpression");
                }

                if (LambdaIgnoreOnMergeMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnMergeMatchedAndConditionExpression");
                }

                if (LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression");
                }

                if (LambdaIgnoreOnDeleteMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnDeleteMatchedAndConditionExpression");
                }

                if (LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression");
                }

                if (LambdaIgnoreOnMergeUpdateExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnMergeUpdateExpression");
                }


                if (LambdaIgnoreOnSynchronizeInsertExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnSynchronizeInsertExpression");
                }

                if (LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnSynchronizeMatchedAndConditionExpression");
                }

                if (LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
                }

                if (LambdaIgnoreOnSynchronizeUpdateExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnSynchronizeUpdateExpression");
                }

                if (LambdaIgnoreOnUpdateExpression != null)
                {
                    extraProperties.Add("LambdaIgnoreOnUpdateExpression");
                }

                if (LambdaOnMergeUpdateInputExpression != null)
                {
                    extraProperties.Add("LambdaOnMergeUpdateInputExpression");
                }

                if (LambdaOnMergeInsertInputExpression != null)
                {
                    extraProperties.Add("LambdaOnMergeInsertInputExpression");
                }

                if (LambdaOnSynchronizeUpdateInputExpression != null)
                {
                    extraProperties.Add("LambdaOnSynchronizeUpdateInputExpression");
                }

                if (LambdaOnSynchronizeInsertInputExpression != null)
                {
                    extraProperties.Add("LambdaOnSynchronizeInsertInputExpression");
                }

                if (LambdaInputExpression != null)
                {
                    extraProperties.Add("LambdaInputExpression");
                }

                if (LambdaInputOutputExpression != null)
                {
                    extraProperties.Add("LambdaInputOutputExpression");
                }

                if (LambdaMergeMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaMergeMatchedAndConditionExpression");
                }

                if (LambdaMergeMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaMergeMatchedAndOneNotConditionExpression");
                }

                if (LambdaOutputExpression != null)
                {
                    extraProperties.Add("LambdaOutputExpression");
                }

                if (LambdaPrimaryKeyExpression != null)
                {
                    extraProperties.Add("LambdaPrimaryKeyExpression");
                }

                if (LambdaSynchronizeDeleteKeySubsetExpression != null)
                {
                    extraProperties.Add("LambdaSynchronizeDeleteKeySubsetExpression");
                }

                if (LambdaSynchronizeMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaSynchronizeMatchedAndConditionExpression");
                }

                if (LambdaSynchronizeMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaSynchronizeMatchedAndOneNotConditionExpression");
                }

                if (LambdaUpdateMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaUpdateMatchedAndConditionExpression");
                }

                if (LambdaUpdateMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaUpdateMatchedAndOneNotConditionExpression");
                }

                if (LambdaDeleteMatchedAndConditionExpression != null)
                {
                    extraProperties.Add("LambdaDeleteMatchedAndConditionExpression");
                }

                if (LambdaDeleteMatchedAndOneNotConditionExpression != null)
                {
                    extraProperties.Add("LambdaDeleteMatchedAndOneNotConditionExpression");
                }

                // The staging-table formula lambda is the final fallback name. The guard also
                // checks it, so setting it alone still reaches the exception and is named in the
                // message.
                if (LambdaColumnStagingTableFormulaExpression != null)
                {
                    extraProperties.Add("LambdaColumnStagingTableFormulaExpression");
                }
            }

            // Throws a plain System.Exception whose message ends with the collected names joined
            // by ", ". For example, IgnoreOnInsertExpression and DestinationTableName set together
            // give "...: IgnoreOnInsertExpression, DestinationTableName".
            throw new Exception(
                "When using `IncludeGraph`, columns related options CANNOT be specified outside the `IncludeGraphOperationBuilder` since they depend on the type (See: https://docs.bulk-library.example/include-graph). The following options must be specified inside `IncludeGraphOperationBuilder`: " +
                string.Join(", ", extraProperties));
        }
    }

    #endregion
}
