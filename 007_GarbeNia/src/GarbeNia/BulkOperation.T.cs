/*
 * Ties the untyped bulk operation settings to one entity type and gives typed entry points for
 * delete, insert, merge, synchronize and update. Each typed call stores its list in SourceData on
 * the instance and then runs the inherited parameterless operation of the same name. The async
 * forms first store the token in CancellationToken and then run the typed call on the thread pool.
 * Every expression property is a typed view that casts a member held by the base class, and
 * ColumnMappings shares one list with ObjectMappings. ValidateColumnOptions reads most of these
 * settings and either returns when none is set or throws, naming the ones that are set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Provides bulk delete, insert, merge, synchronize and update operations targeting a specific entity type.
    /// </summary>
    /// <typeparam name="TEntity">
    /// The entity type to operate on.
    /// </typeparam>
    public class BulkOperation<TEntity> : BulkOperation where TEntity : class
    {
        #region Constructor

        /// <summary>
        /// List behind ColumnMappings. The constructors give this same list object to
        /// ObjectMappings, so mappings added under either name end up in one list. Assigning this
        /// public field directly, unlike the ColumnMappings setter, leaves ObjectMappings pointing
        /// at the old list. It starts empty, and both HasColumnSpecification and
        /// ValidateColumnOptions treat an empty list as no mappings.
        /// </summary>
        public List<ColumnMapping<TEntity>> _internalColumnMapping = new List<ColumnMapping<TEntity>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BulkOperation{TEntity}"/> class.
        /// </summary>
        public BulkOperation()
        {
            // Set before the builder hook runs, so the hook already sees the entity type and this
            // instance's mapping list.
            EntityType = typeof(TEntity);
            // ObjectMappings now refers to the same list object as _internalColumnMapping rather
            // than to a copy, so mappings added later through ColumnMappings are also visible
            // through ObjectMappings.
            ObjectMappings = _internalColumnMapping;

            // Optional global hook on BulkOperationManager. When it is null, no shared
            // configuration is applied. Otherwise it runs once for each new instance, after the
            // two assignments above, and anything the caller assigns after construction overrides
            // what the hook set.
            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                // The hook receives the fully typed instance. Any column option it sets is read
                // later by ValidateColumnOptions exactly like a caller-set one, so a hook that
                // sets such options makes that method throw as well.
                BulkOperationManager.BulkOperationBuilder(this);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BulkOperation&lt;TEntity&gt;"/> class with the specified database connection.
        /// </summary>
        /// <param name="connection">
        /// The <see cref="System.Data.Common.DbConnection"/> to use for the bulk operation.
        /// </param>
        public BulkOperation(System.Data.Common.DbConnection connection)
        {
            // Same steps as the parameterless constructor. They are repeated here instead of
            // chained, so a change to one constructor has to be copied into the other to keep both
            // kinds of instance alike.
            EntityType = typeof(TEntity);
            ObjectMappings = _internalColumnMapping;

            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                BulkOperationManager.BulkOperationBuilder(this);
            }

            // Assigned after the builder hook. A connection passed here therefore replaces any
            // Connection2 the hook set, and the hook cannot see this connection while it runs.
            Connection2 = connection;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the collection of column mappings to use for the bulk operation.
        /// </summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            // Returns the list itself, so callers add mappings in place. It is the same object
            // that ObjectMappings refers to.
            get { return _internalColumnMapping; }
            // Updates both references so they keep naming the same list. HasColumnSpecification
            // reads Count on this value with no null check, so a null assigned here makes that
            // call throw NullReferenceException, whereas ValidateColumnOptions tests for null
            // first.
            set { _internalColumnMapping = value; ObjectMappings = value; }
        }

        /// <summary>
        /// Delete the entity array from the database.
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        public virtual void BulkDelete(List<TEntity> datasource)
        {
            // SourceData is instance state read by the parameterless BulkDelete, so it has to be
            // assigned before that call. Each later typed call on the same instance replaces it.
            SourceData = datasource;
            // Runs the inherited overload, which works from the SourceData assigned just above.
            // The list reference is handed over unchanged, so a null or empty list reaches that
            // overload exactly as given.
            BulkDelete();
        }

        /// <summary>
        /// Delete the entity array from the database asynchronously
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored on the instance before the task starts, so the value is in place when the
            // operation runs. It stays set after the task ends, and later calls on this instance
            // see it until another async call replaces it.
            CancellationToken = cancellationToken;
            // Task.Run uses the token only before the delegate starts: if the token is already
            // cancelled, the returned task ends cancelled and BulkDelete never runs. Once the
            // delegate is running, stopping depends on code that reads the CancellationToken
            // property. Exceptions thrown by BulkDelete surface through the returned task.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Insert the entity array to the database.
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        public virtual void BulkInsert(List<TEntity> datasource)
        {
            // Same two steps as BulkDelete: the list goes into SourceData, and then the inherited
            // parameterless BulkInsert runs on it.
            SourceData = datasource;
            // The inherited call reads SourceData from the instance, not from this parameter, so
            // assigning SourceData elsewhere between the two steps would change which list is
            // inserted.
            BulkInsert();
        }

        /// <summary>
        /// Insert the entity array to the database asynchronously
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public virtual Task BulkInsertAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored before Task.Run so the running insert can read it from the CancellationToken
            // property.
            CancellationToken = cancellationToken;
            // The lambda calls the virtual typed BulkInsert, so an override of that method also
            // takes effect for the async form. The insert itself runs synchronously on a
            // thread-pool thread.
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Merges an entity array to the database.
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        public virtual void BulkMerge(List<TEntity> datasource)
        {
            // Replaces whatever list an earlier typed call left on this instance.
            SourceData = datasource;
            // Runs the inherited merge on the list just stored.
            BulkMerge();
        }

        /// <summary>
        /// Merges an entity array to the database asynchronously
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public virtual Task BulkMergeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // CancellationToken and SourceData are both shared instance fields. If two async calls
            // overlap on one instance, each field holds the value of whichever call wrote it last.
            CancellationToken = cancellationToken;
            // If the token is already cancelled, the returned task is cancelled and no merge
            // starts.
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Synchronizes an entity array to the database.
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            // Same pattern again: the list is stored first, then the inherited parameterless
            // BulkSynchronize runs.
            SourceData = datasource;
            // The inherited call receives no argument and works only from SourceData.
            BulkSynchronize();
        }

        /// <summary>
        /// Synchronizes an entity array to the database asynchronously
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Written before the task is queued, so the token is available to the synchronize run
            // through the CancellationToken property.
            CancellationToken = cancellationToken;
            // Runs the virtual typed BulkSynchronize on the thread pool. Its exceptions, or its
            // cancellation before start, show up on the returned task.
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>
        /// Updates the entity array to the database.
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        public virtual void BulkUpdate(List<TEntity> datasource)
        {
            // The last of the five typed wrappers, with the same order: store SourceData, then
            // call the inherited operation.
            SourceData = datasource;
            // Runs the inherited update on the list just stored.
            BulkUpdate();
        }

        /// <summary>
        /// Updates the entity array to the database asynchronously
        /// </summary>
        /// <param name="datasource">The List of entities</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stored on the instance, so it stays set after this task finishes.
            CancellationToken = cancellationToken;
            // As with the other async forms, the token passed here only prevents the start. A
            // token cancelled after the update begins has an effect only through code that reads
            // CancellationToken.
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Reports whether the caller has chosen any columns. It returns false only when
        /// ColumnMappings is empty and neither an input selection nor an input-output selection is
        /// present, where each counts as absent when its expression is null and its name list is
        /// null or empty. Output, primary-key and ignore selections play no part in this test.
        /// </summary>
        internal override bool HasColumnSpecification()
        {
            // Count is read without a null check, so this relies on ColumnMappings holding a list.
            // A single mapping is enough to skip straight to returning true.
            if (ColumnMappings.Count == 0)
            {
                // An empty ColumnInputNames list counts as absent, the same as null. Example: with
                // no mappings, ColumnInputExpression null and ColumnInputNames an empty list, this
                // test passes and the input-output check comes next.
                if (ColumnInputExpression == null && (ColumnInputNames == null || ColumnInputNames.Count == 0))
                {
                    // Same rule for the input-output pair. Example: if ColumnInputOutputNames
                    // holds one name, this test fails and the method falls through to return true.
                    if (ColumnInputOutputExpression == null && (ColumnInputOutputNames == null || ColumnInputOutputNames.Count == 0))
                    {
                        // Reached only when none of the three sources holds anything.
                        return false;
                    }
                }
            }

            // Reached as soon as any one of the three sources is non-empty.
            return true;
        }

        /// <summary>
        /// Gets or sets the input column expression.
        /// </summary>
        /// <value>
        /// The input column expression.
        /// </value>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // The cast reads the base member: a null value gives null, and a value that is an
            // expression over another type throws InvalidCastException. HasColumnSpecification and
            // ValidateColumnOptions both read this getter, so such a value makes them throw too.
            // Every getter below uses the same cast pattern.
            get { return (Expression<Func<TEntity, object>>)InputExpressionValue; }
            // Writes the base member directly. Assigning null clears the selection, and
            // HasColumnSpecification then looks only at ColumnInputNames for the input part.
            set { InputExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the input output column expression.
        /// </summary>
        /// <value>
        /// The input output column expression.
        /// </value>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            // Setting InputOutputExpressionValue through the base class changes this property too,
            // because they are the same storage. HasColumnSpecification and ValidateColumnOptions
            // read it through this property.
            get { return (Expression<Func<TEntity, object>>)InputOutputExpressionValue; }
            // Assigning null clears the selection, after which HasColumnSpecification looks only
            // at ColumnInputOutputNames for this part.
            set { InputOutputExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the output column expression.
        /// </summary>
        /// <value>
        /// The output column expression.
        /// </value>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            // HasColumnSpecification does not read this property, so selecting output columns
            // alone does not count as a column choice there. ValidateColumnOptions does report it,
            // under its own name.
            get { return (Expression<Func<TEntity, object>>)ColumnOutputExpressionValue; }
            // A value set here already has the target type, so it always reads back through the
            // getter without a cast failure.
            set { ColumnOutputExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the auto map key expression.
        /// </summary>
        /// <value>
        /// The auto map key expression.
        /// </value>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            // ValidateColumnOptions reports this as AutoMapKeyExpression. AutoMapKeyName is a
            // separate member reported under its own name, so setting both lists two entries.
            get { return (Expression<Func<TEntity, object>>)AutoMapKeyExpressionValue; }
            // Assigning null clears the selection, and the property no longer counts as set in
            // ValidateColumnOptions.
            set { AutoMapKeyExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the identity of the auto map properties.
        /// </summary>
        /// <value>
        /// The auto map identity.
        /// </value>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            // Reported as AutoMapIdentityExpression, separately from AutoMapIdentityName and
            // AutoMapValueFactory, each of which also counts as a set option when non-null.
            get { return (Expression<Func<TEntity, object>>)AutoMapIdentityExpressionValue; }
            // Writes the base member that the getter above casts back.
            set { AutoMapIdentityExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the column primary key expression.
        /// </summary>
        /// <value>
        /// The column primary key expression.
        /// </value>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            // Reported as ColumnPrimaryKeyExpression. ColumnPrimaryKeyNames and the per-operation
            // PrimaryKeyAndFormula members are tested separately, so each one that is set adds its
            // own name to the message.
            get { return (Expression<Func<TEntity, object>>)ColumnPrimaryKeyExpressionValue; }
            // Null clears the key selection for ValidateColumnOptions.
            set { ColumnPrimaryKeyExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the subset of columns to be used for key detection on Synchronize.
        /// </summary>
        /// <value>
        /// The synchronize delete key subset expression.
        /// </value>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            // Reported as ColumnSynchronizeDeleteKeySubsetExpression.
            // ColumnSynchronizeDeleteKeySubsetNames, ColumnSynchronizeDeleteKeySubsetFormula and
            // LambdaSynchronizeDeleteKeySubsetExpression are tested as separate members, the last
            // only in the fallback pass.
            get { return (Expression<Func<TEntity, object>>)ColumnSynchronizeDeleteKeySubsetExpressionValue; }
            set { ColumnSynchronizeDeleteKeySubsetExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on Insert column expression.
        /// </summary>
        /// <value>
        /// The ignore on insert column expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            // When non-null this property is reported in the first pass of ValidateColumnOptions.
            // LambdaIgnoreOnInsertExpression is tested only in the fallback pass, which is skipped
            // once the first pass has found anything.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnInsertExpressionValue; }
            set { IgnoreOnInsertExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on column output expression.
        /// </summary>
        /// <value>
        /// The ignore on column output expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            // Reported as IgnoreColumnOutputExpression, next to IgnoreColumnOutputNames. Both are
            // tested in the first pass, so both names appear when both are set.
            get { return (Expression<Func<TEntity, object>>)IgnoreColumnOutputExpressionValue; }
            set { IgnoreColumnOutputExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on Update column expression.
        /// </summary>
        /// <value>
        /// The ignore on update column expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            // Reported as IgnoreOnUpdateExpression. The matched-condition ignore settings for
            // update are separate properties and are reported separately.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateExpressionValue; }
            set { IgnoreOnUpdateExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on merge insert column expression.
        /// </summary>
        /// <value>
        /// The ignore on merge insert column expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            // This expression and the IgnoreOnMergeInsert flag are different members: the
            // expression counts when non-null, the flag only when true.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeInsertExpressionValue; }
            set { IgnoreOnMergeInsertExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on merge update column expression.
        /// </summary>
        /// <value>
        /// The ignore on merge update column expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            // Separate from the IgnoreOnMergeUpdate flag in the same way, and both can appear
            // together in the message.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeUpdateExpressionValue; }
            set { IgnoreOnMergeUpdateExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on synchronize insert column expression.
        /// </summary>
        /// <value>
        /// The ignore on synchronize insert column expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            // Distinct from the SynchronizeIgnoreInsert flag. ValidateColumnOptions tests each of
            // them on its own.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeInsertExpressionValue; }
            set { IgnoreOnSynchronizeInsertExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on synchronize update column expression.
        /// </summary>
        /// <value>
        /// The ignore on synchronize update column expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            // Distinct from the SynchronizeIgnoreUpdate flag. Either one alone is enough to make
            // ValidateColumnOptions throw.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeUpdateExpressionValue; }
            set { IgnoreOnSynchronizeUpdateExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the merge matched and condition expression.
        /// </summary>
        /// <value>
        /// The merge matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            // Expression form of the merge matched condition. MergeMatchedAndConditionNames and
            // MergeMatchedAndFormula are separate members, and each is reported when non-null.
            get { return (Expression<Func<TEntity, object>>)MergeMatchedAndConditionExpressionValue; }
            set { MergeMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the merge matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The merge matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            // Uses its own base member, separate from the one behind
            // MergeMatchedAndConditionExpression, so both can be set at once and both are
            // reported.
            get { return (Expression<Func<TEntity, object>>)MergeMatchedAndOneNotConditionExpressionValue; }
            set { MergeMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the update matched and condition expression.
        /// </summary>
        /// <value>
        /// The update matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            // Reported as UpdateMatchedAndConditionExpression. UpdateMatchedAndFormula is tested
            // separately among the formula settings.
            get { return (Expression<Func<TEntity, object>>)UpdateMatchedAndConditionExpressionValue; }
            set { UpdateMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the update matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The update matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            // Separate member from UpdateMatchedAndConditionExpression, reported under this name.
            get { return (Expression<Func<TEntity, object>>)UpdateMatchedAndOneNotConditionExpressionValue; }
            set { UpdateMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the delete matched and condition expression.
        /// </summary>
        /// <value>
        /// The delete matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            // Reported as DeleteMatchedAndConditionExpression. DeleteMatchedAndFormula and
            // DeleteMatchedAndConditionNames are further separate settings.
            get { return (Expression<Func<TEntity, object>>)DeleteMatchedAndConditionExpressionValue; }
            set { DeleteMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the Delete matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The Delete matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            // Has its own base member, and a Lambda-named counterpart that is tested only in the
            // fallback pass.
            get { return (Expression<Func<TEntity, object>>)DeleteMatchedAndOneNotConditionExpressionValue; }
            set { DeleteMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the synchronize matched and condition expression.
        /// </summary>
        /// <value>
        /// The synchronize matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            // Reported as SynchronizeMatchedAndConditionExpression. SynchronizeMatchedAndFormula
            // is a separate member checked among the formulas.
            get { return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndConditionExpressionValue; }
            set { SynchronizeMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the synchronize matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The synchronize matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            // Separate member from SynchronizeMatchedAndConditionExpression, reported under this
            // name.
            get { return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndOneNotConditionExpressionValue; }
            set { SynchronizeMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on merge matched and condition expression.
        /// </summary>
        /// <value>
        /// The ignore on merge matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            // Different member from MergeMatchedAndConditionExpression: setting one does not
            // change what the other property returns.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndConditionExpressionValue; }
            set { IgnoreOnMergeMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on merge matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The ignore on merge matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            // Paired in ValidateColumnOptions with IgnoreOnMergeMatchedAndOneNotConditionNames,
            // and each of the two is reported on its own.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndOneNotConditionExpressionValue; }
            set { IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on delete matched and condition expression.
        /// </summary>
        /// <value>
        /// The ignore on delete matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            // Reported as IgnoreOnDeleteMatchedAndConditionExpression. Its Lambda-named
            // counterpart is checked only in the fallback pass.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndConditionExpressionValue; }
            set { IgnoreOnDeleteMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on Delete matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The ignore on Delete matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            // Paired with IgnoreOnDeleteMatchedAndOneNotConditionNames, and both are tested in the
            // first pass.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue; }
            set { IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on update matched and condition expression.
        /// </summary>
        /// <value>
        /// The ignore on update matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            // Reported as IgnoreOnUpdateMatchedAndConditionExpression, next to
            // IgnoreOnUpdateMatchedAndConditionNames.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndConditionExpressionValue; }
            set { IgnoreOnUpdateMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on update matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The ignore on update matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            // Reported under this name when non-null, like the other ignore settings.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue; }
            set { IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on synchronize matched and condition expression.
        /// </summary>
        /// <value>
        /// The ignore on synchronize matched and condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            // Reported as IgnoreOnSynchronizeMatchedAndConditionExpression. Its Lambda-named
            // counterpart is tested only in the fallback pass.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndConditionExpressionValue; }
            set { IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignore on synchronize matched and one not condition expression.
        /// </summary>
        /// <value>
        /// The ignore on synchronize matched and one not condition expression.
        /// </value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            // Last of the matched-condition ignore settings, reported under this name when
            // non-null.
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue; }
            set { IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce on merge update expression.
        /// </summary>
        /// <value>
        /// The coalesce on merge update expression.
        /// </value>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            // Reads CoalesceOnMergeUpdateExpressionValue, a different member from
            // LambdaCoalesceOnMergeUpdateExpression, which ValidateColumnOptions tests only in its
            // fallback pass.
            get { return (Expression<Func<TEntity, object>>)CoalesceOnMergeUpdateExpressionValue; }
            set { CoalesceOnMergeUpdateExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on merge update expression.
        /// </summary>
        /// <value>
        /// The coalesce destination on merge update expression.
        /// </value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            // Likewise reads a Value member, not LambdaCoalesceDestinationOnMergeUpdateExpression,
            // which is reported only when the first pass finds nothing.
            get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnMergeUpdateExpressionValue; }
            set { CoalesceDestinationOnMergeUpdateExpressionValue = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce on synchronize update expression.
        /// </summary>
        /// <value>
        /// The coalesce on synchronize update expression.
        /// </value>
        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            // Unlike the merge coalesce properties, this getter reads
            // LambdaCoalesceOnSynchronizeUpdateExpression itself. ValidateColumnOptions reads it
            // first through this property, so a non-null value is reported under this property's
            // name in the first pass.
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceOnSynchronizeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on synchronize update expression.
        /// </summary>
        /// <value>
        /// The coalesce destination on synchronize update expression.
        /// </value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            // Also backed directly by a Lambda-named member,
            // LambdaCoalesceDestinationOnSynchronizeUpdateExpression. A mistyped value there
            // throws InvalidCastException from this getter as soon as ValidateColumnOptions
            // evaluates its combined test.
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceDestinationOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce on update expression.
        /// </summary>
        /// <value>
        /// The coalesce on update expression.
        /// </value>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            // Backed by LambdaCoalesceOnUpdateExpression. Assigning here and assigning that member
            // directly change the same value.
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceOnUpdateExpression; }
            set { LambdaCoalesceOnUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on update expression.
        /// </summary>
        /// <value>
        /// The coalesce destination on update expression.
        /// </value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            // Backed by LambdaCoalesceDestinationOnUpdateExpression, so reading and writing
            // through this property or through that member give the same result.
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceDestinationOnUpdateExpression; }
            set { LambdaCoalesceDestinationOnUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the on merge update input expression.
        /// </summary>
        /// <value>
        /// The on merge update input expression.
        /// </value>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            // Backed by LambdaOnMergeUpdateInputExpression. The separate OnMergeUpdateInputNames
            // list is tested on its own in ValidateColumnOptions.
            get { return (Expression<Func<TEntity, object>>)LambdaOnMergeUpdateInputExpression; }
            set { LambdaOnMergeUpdateInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets the on merge insert input expression.
        /// </summary>
        /// <value>
        /// The on merge insert input expression.
        /// </value>
        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            // Backed by LambdaOnMergeInsertInputExpression. A non-null value is reported as
            // OnMergeInsertInputExpression in the first pass.
            get { return (Expression<Func<TEntity, object>>)LambdaOnMergeInsertInputExpression; }
            set { LambdaOnMergeInsertInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets the on synchronize update input expression.
        /// </summary>
        /// <value>
        /// The on synchronize update input expression.
        /// </value>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            // Backed by LambdaOnSynchronizeUpdateInputExpression, with
            // OnSynchronizeUpdateInputNames as a separate name-based setting.
            get { return (Expression<Func<TEntity, object>>)LambdaOnSynchronizeUpdateInputExpression; }
            set { LambdaOnSynchronizeUpdateInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets the on synchronize insert input expression.
        /// </summary>
        /// <value>
        /// The on synchronize insert input expression.
        /// </value>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            // Backed by LambdaOnSynchronizeInsertInputExpression. Like the other Lambda-backed
            // properties, it is reported under this property's name when set.
            get { return (Expression<Func<TEntity, object>>)LambdaOnSynchronizeInsertInputExpression; }
            set { LambdaOnSynchronizeInsertInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets the column staging table formula expression.
        /// </summary>
        /// <value>
        /// The column staging table formula expression.
        /// </value>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            // Stored in ColumnStagingTableFormulaExpressionValue, a different slot from the one behind
            // ColumnInputExpression, so the two selections are kept independently.
            get { return (Expression<Func<TEntity, object>>)ColumnStagingTableFormulaExpressionValue; }
            // ValidateColumnOptions reports this as ColumnStagingTableFormulaExpression in the
            // first pass, while LambdaColumnStagingTableFormulaExpression is checked only in the
            // fallback pass.
            set { ColumnStagingTableFormulaExpressionValue = value; }
        }

        /// <summary>
        /// Typed view over _postConfiguration.
        /// </summary>
        public Action<BulkOperation<TEntity>> PostConfiguration
        {
            // The cast throws InvalidCastException if _postConfiguration holds a delegate for
            // another type argument. ValidateColumnOptions reads the field directly, so that cast
            // does not run there.
            get { return (Action<BulkOperation<TEntity>>)_postConfiguration; }
            // Any non-null delegate assigned here makes ValidateColumnOptions throw and list it as
            // _postConfiguration.
            set { _postConfiguration = value; }
        }

        #endregion

        /// <summary>
        /// Returns quietly when none of the tested settings is present. Otherwise it always throws,
        /// after collecting the names of the settings it found, so it has no normal return once any
        /// setting is set.
        /// </summary>
        internal void ValidateColumnOptions()
        {
            // True when any tested setting differs from its default. Reference settings count when
            // non-null, flags such as ValidateNoDuplicateKey count when true, and ColumnMappings
            // and _internalColumnMapping count only when non-empty. Typed properties are read
            // through their getters here, so a mistyped base value throws InvalidCastException
            // from this expression before any message is built. Every term has a matching check in
            // the two passes below, so at least one name has been collected by the time of the
            // throw.
            var hasColumnOptions = AutoMapIdentityExpression != null
                || AutoMapKeyExpression != null
                || CoalesceDestinationOnMergeUpdateExpression != null
                || CoalesceDestinationOnUpdateExpression != null
                || CoalesceOnMergeUpdateExpression != null
                || CoalesceOnUpdateExpression != null
                || CoalesceDestinationOnSynchronizeUpdateExpression != null
                || CoalesceOnSynchronizeUpdateExpression != null
                || ColumnInputExpression != null
                || ColumnInputOutputExpression != null
                || ColumnStagingTableFormulaNames != null
                || ColumnStagingTableFormulaExpression != null
                || LambdaColumnStagingTableFormulaExpression != null
                || CoalesceDestinationOnMergeUpdateNames != null
                || CoalesceDestinationOnUpdateNames != null
                || CoalesceOnMergeUpdateNames != null
                || CoalesceOnSynchronizeUpdateNames != null
                || CoalesceDestinationOnSynchronizeUpdateNames != null
                || CoalesceOnUpdateNames != null
                || ColumnInputNames != null
                || ColumnInputOutputNames != null
                || (ColumnMappings != null && ColumnMappings.Count != 0)
                || ColumnOutputExpression != null
                || ColumnPrimaryKeyExpression != null
                || ColumnSynchronizeDeleteKeySubsetExpression != null
                || ColumnPrimaryKeyNames != null
                || ColumnOutputNames != null
                || ColumnSynchronizeDeleteKeySubsetNames != null
                || IgnoreColumnOutputExpression != null
                || IgnoreOnInsertExpression != null
                || IgnoreOnMergeInsertExpression != null
                || IgnoreOnMergeMatchedAndConditionExpression != null
                || IgnoreOnMergeMatchedAndOneNotConditionExpression != null
                || IgnoreOnDeleteMatchedAndConditionExpression != null
                || IgnoreOnDeleteMatchedAndOneNotConditionExpression != null
                || IgnoreOnMergeUpdateExpression != null
                || IgnoreOnSynchronizeInsertExpression != null
                || IgnoreOnSynchronizeMatchedAndConditionExpression != null
                || IgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null
                || IgnoreOnSynchronizeUpdateExpression != null
                || IgnoreOnUpdateExpression != null
                || IgnoreOnUpdateMatchedAndConditionExpression != null
                || IgnoreOnUpdateMatchedAndOneNotConditionExpression != null
                || OnMergeUpdateInputExpression != null
                || OnMergeInsertInputExpression != null
                || OnSynchronizeUpdateInputExpression != null
                || OnSynchronizeInsertInputExpression != null
                || MergeMatchedAndConditionExpression != null
                || MergeMatchedAndOneNotConditionExpression != null
                || IgnoreColumnOutputNames != null
                || IgnoreOnInsertNames != null
                || IgnoreOnMergeInsertNames != null
                || IgnoreOnMergeMatchedAndConditionNames != null
                || IgnoreOnMergeMatchedAndOneNotConditionNames != null
                || IgnoreOnDeleteMatchedAndConditionNames != null
                || IgnoreOnDeleteMatchedAndOneNotConditionNames != null
                || IgnoreOnMergeUpdateNames != null
                || IgnoreOnSynchronizeInsertNames != null
                || IgnoreOnSynchronizeMatchedAndConditionNames != null
                || IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null
                || IgnoreOnSynchronizeUpdateNames != null
                || IgnoreOnUpdateNames != null
                || IgnoreOnUpdateMatchedAndConditionNames != null
                || IgnoreOnUpdateMatchedAndOneNotConditionNames != null
                || OnMergeUpdateInputNames != null
                || OnMergeInsertInputNames != null
                || OnSynchronizeUpdateInputNames != null
                || OnSynchronizeInsertInputNames != null
                || MergeMatchedAndConditionNames != null
                || MergeMatchedAndOneNotConditionNames != null
                || IsCheckConstraintOnInsertDisabled
                || _postConfiguration != null
                || SynchronizeMatchedAndConditionExpression != null
                || SynchronizeMatchedAndOneNotConditionExpression != null
                || UpdateMatchedAndConditionExpression != null
                || UpdateMatchedAndOneNotConditionExpression != null
                || DeleteMatchedAndConditionExpression != null
                || DeleteMatchedAndOneNotConditionExpression != null
                || SynchronizeMatchedAndConditionNames != null
                || SynchronizeMatchedAndOneNotConditionNames != null
                || UpdateMatchedAndConditionNames != null
                || UpdateMatchedAndOneNotConditionNames != null
                || DeleteMatchedAndConditionNames != null
                || DeleteMatchedAndOneNotConditionNames != null
                || InsertStagingTableFilterFormula != null
                || UpdateStagingTableFilterFormula != null
                || DeleteStagingTableFilterFormula != null
                || MergeStagingTableFilterFormula != null
                || (_internalColumnMapping != null && _internalColumnMapping.Count != 0)
                || TemporaryTableSchemaName != null
                || AutoMapKeyName != null
                || AutoMapIdentityName != null
                || AutoMapValueFactory != null
                || BulkOperationExecuted != null
                || BulkOperationExecuting != null
                || ColumnPrimaryKeyNames != null
                || DestinationTableName != null
                || LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null
                || LambdaCoalesceOnSynchronizeUpdateExpression != null
                || LambdaCoalesceDestinationOnMergeUpdateExpression != null
                || LambdaCoalesceDestinationOnUpdateExpression != null
                || LambdaCoalesceOnMergeUpdateExpression != null
                || LambdaCoalesceOnUpdateExpression != null
                || LambdaIgnoreOnInsertExpression != null
                || LambdaIgnoreColumnOutputExpression != null
                || LambdaIgnoreOnMergeInsertExpression != null
                || LambdaIgnoreOnMergeMatchedAndConditionExpression != null
                || LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null
                || LambdaIgnoreOnDeleteMatchedAndConditionExpression != null
                || LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null
                || LambdaIgnoreOnMergeUpdateExpression != null
                || LambdaIgnoreOnSynchronizeInsertExpression != null
                || LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null
                || LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null
                || LambdaIgnoreOnSynchronizeUpdateExpression != null
                || LambdaIgnoreOnUpdateExpression != null
                || LambdaOnMergeUpdateInputExpression != null
                || LambdaOnMergeInsertInputExpression != null
                || LambdaOnSynchronizeUpdateInputExpression != null
                || LambdaOnSynchronizeInsertInputExpression != null
                || LambdaInputExpression != null
                || LambdaInputOutputExpression != null
                || LambdaMergeMatchedAndConditionExpression != null
                || LambdaMergeMatchedAndOneNotConditionExpression != null
                || LambdaOutputExpression != null
                || LambdaPrimaryKeyExpression != null
                || LambdaSynchronizeDeleteKeySubsetExpression != null
                || LambdaSynchronizeMatchedAndConditionExpression != null
                || LambdaSynchronizeMatchedAndOneNotConditionExpression != null
                || LambdaUpdateMatchedAndConditionExpression != null
                || LambdaUpdateMatchedAndOneNotConditionExpression != null
                || LambdaDeleteMatchedAndConditionExpression != null
                || LambdaDeleteMatchedAndOneNotConditionExpression != null
                || MergeMatchedAndFormula != null
                || SynchronizeMatchedAndFormula != null
                || TemporaryTableName != null
                || UpdateMatchedAndFormula != null
                || DeleteMatchedAndFormula != null
                || UpdatePrimaryKeyAndFormula != null
                || MergePrimaryKeyAndFormula != null
                || DeletePrimaryKeyAndFormula != null
                || InsertPrimaryKeyAndFormula != null
                || SynchronizePrimaryKeyAndFormulaMerge != null
                || SynchronizePrimaryKeyAndFormulaDelete != null
                || ColumnSynchronizeDeleteKeySubsetFormula != null
                || SynchronizeSoftDeleteFormula != null
                || SynchronizeDeleteDestinationTableFilterFormula != null
                || DeleteFromQueryExecuted != null
                || IgnoreOnMergeUpdate
                || IgnoreOnMergeInsert
                || SynchronizeIgnoreUpdate
                || SynchronizeIgnoreInsert
                || ValidateNoDuplicateKey
                || InsertNotMatchedAndFormula != null
                || MergeNotMatchedAndFormula != null
                || SynchronizeNotMatchedAndFormula != null
                || OracleDeleteTableHintSql != null
                || OracleInsertTableHintSql != null
                || OracleUpdateTableHintSql != null
                || OracleMergeUpdateTableHintSql != null
                || OracleMergeInsertTableHintSql != null
                || OracleSelectInsertIfNotExistsTableHintSql != null
                || TemporaryTableAppendSql != null;

            // Nothing is set: an operation with default options passes, including one whose
            // mapping list exists but is empty.
            if (!hasColumnOptions)
            {
                return;
            }

            // Names are added in the order of the checks below, not the order of the terms above,
            // and that is the order shown in the message. Example: with IgnoreOnMergeUpdate true
            // and DestinationTableName set, the list becomes IgnoreOnMergeUpdate,
            // DestinationTableName.
            List<string> exceptionTexts = new List<string>();
            // The three NotMatched formulas are tested first, and each counts only when non-null.
            if (InsertNotMatchedAndFormula != null)
            {
                exceptionTexts.Add("InsertNotMatchedAndFormula");
            }

            if (MergeNotMatchedAndFormula != null)
            {
                exceptionTexts.Add("MergeNotMatchedAndFormula");
            }

            if (SynchronizeNotMatchedAndFormula != null)
            {
                exceptionTexts.Add("SynchronizeNotMatchedAndFormula");
            }

            // Flags are reported only when true; false is their default state here.
            if (IgnoreOnMergeUpdate)
            {
                exceptionTexts.Add("IgnoreOnMergeUpdate");
            }

            if (IgnoreOnMergeInsert)
            {
                exceptionTexts.Add("IgnoreOnMergeInsert");
            }

            if (SynchronizeIgnoreUpdate)
            {
                exceptionTexts.Add("SynchronizeIgnoreUpdate");
            }

            if (SynchronizeIgnoreInsert)
            {
                exceptionTexts.Add("SynchronizeIgnoreInsert");
            }

            // This flag is reported only when true, like the four flags above.
            if (IsCheckConstraintOnInsertDisabled)
            {
                exceptionTexts.Add("IsCheckConstraintOnInsertDisabled");
            }

            // Typed expression properties from here on are read a second time through their
            // getters, and each cast runs again.
            if (AutoMapIdentityExpression != null)
            {
                exceptionTexts.Add("AutoMapIdentityExpression");
            }

            if (AutoMapKeyExpression != null)
            {
                exceptionTexts.Add("AutoMapKeyExpression");
            }

            if (CoalesceDestinationOnMergeUpdateExpression != null)
            {
                exceptionTexts.Add("CoalesceDestinationOnMergeUpdateExpression");
            }

            if (CoalesceDestinationOnUpdateExpression != null)
            {
                exceptionTexts.Add("CoalesceDestinationOnUpdateExpression");
            }

            if (CoalesceOnMergeUpdateExpression != null)
            {
                exceptionTexts.Add("CoalesceOnMergeUpdateExpression");
            }

            if (CoalesceOnUpdateExpression != null)
            {
                exceptionTexts.Add("CoalesceOnUpdateExpression");
            }

            if (CoalesceDestinationOnSynchronizeUpdateExpression != null)
            {
                exceptionTexts.Add("CoalesceDestinationOnSynchronizeUpdateExpression");
            }

            if (CoalesceOnSynchronizeUpdateExpression != null)
            {
                exceptionTexts.Add("CoalesceOnSynchronizeUpdateExpression");
            }

            // Reported whenever non-null, even though HasColumnSpecification could also see this
            // same value.
            if (ColumnInputExpression != null)
            {
                exceptionTexts.Add("ColumnInputExpression");
            }

            if (ColumnInputOutputExpression != null)
            {
                exceptionTexts.Add("ColumnInputOutputExpression");
            }

            if (CoalesceDestinationOnMergeUpdateNames != null)
            {
                exceptionTexts.Add("CoalesceDestinationOnMergeUpdateNames");
            }

            if (CoalesceDestinationOnUpdateNames != null)
            {
                exceptionTexts.Add("CoalesceDestinationOnUpdateNames");
            }

            if (CoalesceOnMergeUpdateNames != null)
            {
                exceptionTexts.Add("CoalesceOnMergeUpdateNames");
            }

            if (CoalesceDestinationOnSynchronizeUpdateNames != null)
            {
                exceptionTexts.Add("CoalesceDestinationOnSynchronizeUpdateNames");
            }

            if (CoalesceOnSynchronizeUpdateNames != null)
            {
                exceptionTexts.Add("CoalesceOnSynchronizeUpdateNames");
            }

            if (CoalesceOnUpdateNames != null)
            {
                exceptionTexts.Add("CoalesceOnUpdateNames");
            }

            // Name lists are reported when non-null even if empty, unlike ColumnMappings.
            // HasColumnSpecification, by contrast, treats an empty ColumnInputNames as absent.
            if (ColumnInputNames != null)
            {
                exceptionTexts.Add("ColumnInputNames");
            }

            if (ColumnInputOutputNames != null)
            {
                exceptionTexts.Add("ColumnInputOutputNames");
            }

            // An empty mapping list is not reported. With one or more mappings, both this entry
            // and the _internalColumnMapping entry further down are added, because ColumnMappings
            // returns that same list.
            if (ColumnMappings != null)
            {
                if (ColumnMappings.Count > 0)
                {
                    exceptionTexts.Add("ColumnMappings");
                }
            }

            if (ColumnOutputExpression != null)
            {
                exceptionTexts.Add("ColumnOutputExpression");
            }

            if (ColumnPrimaryKeyExpression != null)
            {
                exceptionTexts.Add("ColumnPrimaryKeyExpression");
            }

            if (ColumnSynchronizeDeleteKeySubsetExpression != null)
            {
                exceptionTexts.Add("ColumnSynchronizeDeleteKeySubsetExpression");
            }

            // Name-based staging formula setting, reported separately from the expression form
            // checked next.
            if (ColumnStagingTableFormulaNames != null)
            {
                exceptionTexts.Add("ColumnStagingTableFormulaNames");
            }

            if (ColumnStagingTableFormulaExpression != null)
            {
                exceptionTexts.Add("ColumnStagingTableFormulaExpression");
            }

            if (ColumnOutputNames != null)
            {
                exceptionTexts.Add("ColumnOutputNames");
            }

            // ColumnPrimaryKeyNames is tested here and again among the auto-map settings below, so
            // when it is set it appears twice in the message.
            if (ColumnPrimaryKeyNames != null)
            {
                exceptionTexts.Add("ColumnPrimaryKeyNames");
            }

            if (ColumnSynchronizeDeleteKeySubsetNames != null)
            {
                exceptionTexts.Add("ColumnSynchronizeDeleteKeySubsetNames");
            }

            // The ignore settings follow: expression forms first, then name lists, each reported
            // when non-null.
            if (IgnoreColumnOutputExpression != null)
            {
                exceptionTexts.Add("IgnoreColumnOutputExpression");
            }

            if (IgnoreOnInsertExpression != null)
            {
                exceptionTexts.Add("IgnoreOnInsertExpression");
            }

            if (IgnoreOnMergeInsertExpression != null)
            {
                exceptionTexts.Add("IgnoreOnMergeInsertExpression");
            }

            if (IgnoreOnMergeMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnMergeMatchedAndConditionExpression");
            }

            if (IgnoreOnMergeMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnMergeMatchedAndOneNotConditionExpression");
            }

            if (IgnoreOnDeleteMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnDeleteMatchedAndConditionExpression");
            }

            if (IgnoreOnDeleteMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnDeleteMatchedAndOneNotConditionExpression");
            }

            if (IgnoreOnMergeUpdateExpression != null)
            {
                exceptionTexts.Add("IgnoreOnMergeUpdateExpression");
            }

            if (IgnoreOnSynchronizeInsertExpression != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeInsertExpression");
            }

            if (IgnoreOnSynchronizeMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeMatchedAndConditionExpression");
            }

            if (IgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
            }

            if (IgnoreOnSynchronizeUpdateExpression != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeUpdateExpression");
            }

            if (IgnoreOnUpdateExpression != null)
            {
                exceptionTexts.Add("IgnoreOnUpdateExpression");
            }

            if (IgnoreOnUpdateMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnUpdateMatchedAndConditionExpression");
            }

            if (IgnoreOnUpdateMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("IgnoreOnUpdateMatchedAndOneNotConditionExpression");
            }

            if (OnMergeUpdateInputExpression != null)
            {
                exceptionTexts.Add("OnMergeUpdateInputExpression");
            }

            if (OnMergeInsertInputExpression != null)
            {
                exceptionTexts.Add("OnMergeInsertInputExpression");
            }

            if (OnSynchronizeUpdateInputExpression != null)
            {
                exceptionTexts.Add("OnSynchronizeUpdateInputExpression");
            }

            if (OnSynchronizeInsertInputExpression != null)
            {
                exceptionTexts.Add("OnSynchronizeInsertInputExpression");
            }

            if (MergeMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("MergeMatchedAndConditionExpression");
            }

            if (MergeMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("MergeMatchedAndOneNotConditionExpression");
            }

            // Name-list counterparts of the ignore expressions above. Each is tested on its own,
            // so setting the expression and the names for one case produces two entries.
            if (IgnoreColumnOutputNames != null)
            {
                exceptionTexts.Add("IgnoreColumnOutputNames");
            }

            if (IgnoreOnInsertNames != null)
            {
                exceptionTexts.Add("IgnoreOnInsertNames");
            }

            if (IgnoreOnMergeInsertNames != null)
            {
                exceptionTexts.Add("IgnoreOnMergeInsertNames");
            }

            if (IgnoreOnMergeMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnMergeMatchedAndConditionNames");
            }

            if (IgnoreOnMergeMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnMergeMatchedAndOneNotConditionNames");
            }

            if (IgnoreOnDeleteMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnDeleteMatchedAndConditionNames");
            }

            if (IgnoreOnDeleteMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnDeleteMatchedAndOneNotConditionNames");
            }

            if (IgnoreOnMergeUpdateNames != null)
            {
                exceptionTexts.Add("IgnoreOnMergeUpdateNames");
            }

            if (IgnoreOnSynchronizeInsertNames != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeInsertNames");
            }

            if (IgnoreOnSynchronizeMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeMatchedAndConditionNames");
            }

            if (IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionNames");
            }

            if (IgnoreOnSynchronizeUpdateNames != null)
            {
                exceptionTexts.Add("IgnoreOnSynchronizeUpdateNames");
            }

            if (IgnoreOnUpdateNames != null)
            {
                exceptionTexts.Add("IgnoreOnUpdateNames");
            }

            if (IgnoreOnUpdateMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnUpdateMatchedAndConditionNames");
            }

            if (IgnoreOnUpdateMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("IgnoreOnUpdateMatchedAndOneNotConditionNames");
            }

            if (MergeMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("MergeMatchedAndConditionNames");
            }

            if (MergeMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("MergeMatchedAndOneNotConditionNames");
            }

            if (OnMergeUpdateInputNames != null)
            {
                exceptionTexts.Add("OnMergeUpdateInputNames");
            }

            if (OnMergeInsertInputNames != null)
            {
                exceptionTexts.Add("OnMergeInsertInputNames");
            }

            if (OnSynchronizeUpdateInputNames != null)
            {
                exceptionTexts.Add("OnSynchronizeUpdateInputNames");
            }

            if (OnSynchronizeInsertInputNames != null)
            {
                exceptionTexts.Add("OnSynchronizeInsertInputNames");
            }

            // Reported under the field name. The PostConfiguration property reads this same field.
            if (_postConfiguration != null)
            {
                exceptionTexts.Add("_postConfiguration");
            }

            if (SynchronizeMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("SynchronizeMatchedAndConditionExpression");
            }

            if (SynchronizeMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("SynchronizeMatchedAndOneNotConditionExpression");
            }

            if (UpdateMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("UpdateMatchedAndConditionExpression");
            }

            if (UpdateMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("UpdateMatchedAndOneNotConditionExpression");
            }

            if (DeleteMatchedAndConditionExpression != null)
            {
                exceptionTexts.Add("DeleteMatchedAndConditionExpression");
            }

            if (DeleteMatchedAndOneNotConditionExpression != null)
            {
                exceptionTexts.Add("DeleteMatchedAndOneNotConditionExpression");
            }

            if (SynchronizeMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("SynchronizeMatchedAndConditionNames");
            }

            if (SynchronizeMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("SynchronizeMatchedAndOneNotConditionNames");
            }

            if (UpdateMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("UpdateMatchedAndConditionNames");
            }

            if (UpdateMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("UpdateMatchedAndOneNotConditionNames");
            }

            if (DeleteMatchedAndConditionNames != null)
            {
                exceptionTexts.Add("DeleteMatchedAndConditionNames");
            }

            if (DeleteMatchedAndOneNotConditionNames != null)
            {
                exceptionTexts.Add("DeleteMatchedAndOneNotConditionNames");
            }

            // Same list as ColumnMappings, so this adds a second entry whenever that one was
            // added.
            if (_internalColumnMapping != null)
            {
                if (_internalColumnMapping.Count > 0)
                {
                    exceptionTexts.Add("_internalColumnMapping");
                }
            }

            // Table and naming settings are reported like column options, so setting only
            // DestinationTableName or TemporaryTableName is enough to make this method throw.
            if (TemporaryTableSchemaName != null)
            {
                exceptionTexts.Add("TemporaryTableSchemaName");
            }

            if (AutoMapKeyName != null)
            {
                exceptionTexts.Add("AutoMapKeyName");
            }

            if (AutoMapIdentityName != null)
            {
                exceptionTexts.Add("AutoMapIdentityName");
            }

            if (AutoMapValueFactory != null)
            {
                exceptionTexts.Add("AutoMapValueFactory");
            }

            // Event or callback members count as options too: a non-null BulkOperationExecuted or
            // BulkOperationExecuting is reported just like a column setting.
            if (BulkOperationExecuted != null)
            {
                exceptionTexts.Add("BulkOperationExecuted");
            }

            if (BulkOperationExecuting != null)
            {
                exceptionTexts.Add("BulkOperationExecuting");
            }

            // Second test of ColumnPrimaryKeyNames.
            if (ColumnPrimaryKeyNames != null)
            {
                exceptionTexts.Add("ColumnPrimaryKeyNames");
            }

            if (DestinationTableName != null)
            {
                exceptionTexts.Add("DestinationTableName");
            }

            if (MergeMatchedAndFormula != null)
            {
                exceptionTexts.Add("MergeMatchedAndFormula");
            }

            if (SynchronizeMatchedAndFormula != null)
            {
                exceptionTexts.Add("SynchronizeMatchedAndFormula");
            }

            if (TemporaryTableName != null)
            {
                exceptionTexts.Add("TemporaryTableName");
            }

            if (UpdateMatchedAndFormula != null)
            {
                exceptionTexts.Add("UpdateMatchedAndFormula");
            }

            if (DeleteMatchedAndFormula != null)
            {
                exceptionTexts.Add("DeleteMatchedAndFormula");
            }

            // Per-operation PrimaryKeyAndFormula members, each reported when non-null,
            // independently of ColumnPrimaryKeyExpression.
            if (UpdatePrimaryKeyAndFormula != null)
            {
                exceptionTexts.Add("UpdatePrimaryKeyAndFormula");
            }

            if (MergePrimaryKeyAndFormula != null)
            {
                exceptionTexts.Add("MergePrimaryKeyAndFormula");
            }

            if (DeletePrimaryKeyAndFormula != null)
            {
                exceptionTexts.Add("DeletePrimaryKeyAndFormula");
            }

            if (InsertPrimaryKeyAndFormula != null)
            {
                exceptionTexts.Add("InsertPrimaryKeyAndFormula");
            }

            if (SynchronizePrimaryKeyAndFormulaMerge != null)
            {
                exceptionTexts.Add("SynchronizePrimaryKeyAndFormulaMerge");
            }

            if (SynchronizePrimaryKeyAndFormulaDelete != null)
            {
                exceptionTexts.Add("SynchronizePrimaryKeyAndFormulaDelete");
            }

            if (ColumnSynchronizeDeleteKeySubsetFormula != null)
            {
                exceptionTexts.Add("ColumnSynchronizeDeleteKeySubsetFormula");
            }

            // A non-null DeleteFromQueryExecuted counts as an option like the other callbacks.
            if (DeleteFromQueryExecuted != null)
            {
                exceptionTexts.Add("DeleteFromQueryExecuted");
            }

            if (SynchronizeSoftDeleteFormula != null)
            {
                exceptionTexts.Add("SynchronizeSoftDeleteFormula");
            }

            // Staging-table filter formulas for each operation kind count when non-null.
            if (InsertStagingTableFilterFormula != null)
            {
                exceptionTexts.Add("InsertStagingTableFilterFormula");
            }

            if (UpdateStagingTableFilterFormula != null)
            {
                exceptionTexts.Add("UpdateStagingTableFilterFormula");
            }

            if (DeleteStagingTableFilterFormula != null)
            {
                exceptionTexts.Add("DeleteStagingTableFilterFormula");
            }

            if (MergeStagingTableFilterFormula != null)
            {
                exceptionTexts.Add("MergeStagingTableFilterFormula");
            }

            if (SynchronizeDeleteDestinationTableFilterFormula != null)
            {
                exceptionTexts.Add("SynchronizeDeleteDestinationTableFilterFormula");
            }

            // Last flag; like the others it counts only when true.
            if (ValidateNoDuplicateKey)
            {
                exceptionTexts.Add("ValidateNoDuplicateKey");
            }

            // Each table hint setting counts when non-null, whatever it holds.
            if (OracleDeleteTableHintSql != null)
            {
                exceptionTexts.Add("OracleDeleteTableHintSql");
            }

            if (OracleInsertTableHintSql != null)
            {
                exceptionTexts.Add("OracleInsertTableHintSql");
            }

            if (OracleUpdateTableHintSql != null)
            {
                exceptionTexts.Add("OracleUpdateTableHintSql");
            }

            if (OracleMergeUpdateTableHintSql != null)
            {
                exceptionTexts.Add("OracleMergeUpdateTableHintSql");
            }

            if (OracleMergeInsertTableHintSql != null)
            {
                exceptionTexts.Add("OracleMergeInsertTableHintSql");
            }

            if (OracleSelectInsertIfNotExistsTableHintSql != null)
            {
                exceptionTexts.Add("OracleSelectInsertIfNotExistsTableHintSql");
            }

            // Last check of the first pass.
            if (TemporaryTableAppendSql != null)
            {
                exceptionTexts.Add("TemporaryTableAppendSql");
            }

            // Fallback pass: Lambda-named members are reported only when the first pass found
            // nothing, so they never add to a list that already has names. Example: if
            // LambdaInputExpression is the only non-null member and ColumnInputExpression reads
            // null, the first pass yields no names and this pass adds LambdaInputExpression.
            if (exceptionTexts.Count == 0)
            {
                // Merge coalesce Lambda members, distinct from the Value members behind the merge
                // coalesce properties.
                if (LambdaCoalesceDestinationOnMergeUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaCoalesceDestinationOnMergeUpdateExpression");
                }

                if (LambdaCoalesceDestinationOnUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaCoalesceDestinationOnUpdateExpression");
                }

                if (LambdaCoalesceOnMergeUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaCoalesceOnMergeUpdateExpression");
                }

                // LambdaCoalesceOnUpdateExpression is also the member behind
                // CoalesceOnUpdateExpression, which the first pass already tested.
                if (LambdaCoalesceOnUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaCoalesceOnUpdateExpression");
                }

                if (LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaCoalesceDestinationOnSynchronizeUpdateExpression");
                }

                if (LambdaCoalesceOnSynchronizeUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaCoalesceOnSynchronizeUpdateExpression");
                }

                // Lambda-named counterparts of the ignore settings, in the same order as their
                // typed forms in the first pass.
                if (LambdaIgnoreColumnOutputExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreColumnOutputExpression");
                }

                if (LambdaIgnoreOnInsertExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnInsertExpression");
                }

                if (LambdaIgnoreOnMergeInsertExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnMergeInsertExpression");
                }

                if (LambdaIgnoreOnMergeMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnMergeMatchedAndConditionExpression");
                }

                if (LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression");
                }

                if (LambdaIgnoreOnDeleteMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnDeleteMatchedAndConditionExpression");
                }

                if (LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression");
                }

                if (LambdaIgnoreOnMergeUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnMergeUpdateExpression");
                }

                if (LambdaIgnoreOnSynchronizeInsertExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnSynchronizeInsertExpression");
                }

                if (LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnSynchronizeMatchedAndConditionExpression");
                }

                if (LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
                }

                if (LambdaIgnoreOnSynchronizeUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnSynchronizeUpdateExpression");
                }

                if (LambdaIgnoreOnUpdateExpression != null)
                {
                    exceptionTexts.Add("LambdaIgnoreOnUpdateExpression");
                }

                // These four Lambda members are the ones behind the On*InputExpression properties
                // of this class.
                if (LambdaOnMergeUpdateInputExpression != null)
                {
                    exceptionTexts.Add("LambdaOnMergeUpdateInputExpression");
                }

                if (LambdaOnMergeInsertInputExpression != null)
                {
                    exceptionTexts.Add("LambdaOnMergeInsertInputExpression");
                }

                if (LambdaOnSynchronizeUpdateInputExpression != null)
                {
                    exceptionTexts.Add("LambdaOnSynchronizeUpdateInputExpression");
                }

                if (LambdaOnSynchronizeInsertInputExpression != null)
                {
                    exceptionTexts.Add("LambdaOnSynchronizeInsertInputExpression");
                }

                // LambdaInputExpression and LambdaInputOutputExpression are tested here, while
                // ColumnInputExpression and ColumnInputOutputExpression in the first pass read
                // InputExpressionValue and InputOutputExpressionValue.
                if (LambdaInputExpression != null)
                {
                    exceptionTexts.Add("LambdaInputExpression");
                }

                if (LambdaInputOutputExpression != null)
                {
                    exceptionTexts.Add("LambdaInputOutputExpression");
                }

                if (LambdaMergeMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaMergeMatchedAndConditionExpression");
                }

                if (LambdaMergeMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaMergeMatchedAndOneNotConditionExpression");
                }

                if (LambdaOutputExpression != null)
                {
                    exceptionTexts.Add("LambdaOutputExpression");
                }

                // Lambda counterparts of the key, matched-condition and delete-key-subset
                // settings, each reported under its own name.
                if (LambdaPrimaryKeyExpression != null)
                {
                    exceptionTexts.Add("LambdaPrimaryKeyExpression");
                }

                if (LambdaSynchronizeDeleteKeySubsetExpression != null)
                {
                    exceptionTexts.Add("LambdaSynchronizeDeleteKeySubsetExpression");
                }

                if (LambdaSynchronizeMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaSynchronizeMatchedAndConditionExpression");
                }

                if (LambdaSynchronizeMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaSynchronizeMatchedAndOneNotConditionExpression");
                }

                if (LambdaUpdateMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaUpdateMatchedAndConditionExpression");
                }

                if (LambdaUpdateMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaUpdateMatchedAndOneNotConditionExpression");
                }

                if (LambdaDeleteMatchedAndConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaDeleteMatchedAndConditionExpression");
                }

                if (LambdaDeleteMatchedAndOneNotConditionExpression != null)
                {
                    exceptionTexts.Add("LambdaDeleteMatchedAndOneNotConditionExpression");
                }

                // Last fallback check. This member is separate from
                // ColumnStagingTableFormulaExpression, which the first pass reports.
                if (LambdaColumnStagingTableFormulaExpression != null)
                {
                    exceptionTexts.Add("LambdaColumnStagingTableFormulaExpression");
                }
            }

            // Reached whenever the combined test was true, since nothing else leaves the method.
            // The collected names are joined with a comma and a space after the fixed text, which
            // says these options must be set inside IncludeGraphOperationBuilder. The base
            // Exception type is thrown, so a catch clause for a more specific type does not catch
            // it.
            throw new Exception("When using `IncludeGraph`, columns related options CANNOT be specified outside the `IncludeGraphOperationBuilder` since they depend on the type (See: https://docs.example/include-graph). The following options must be specified inside `IncludeGraphOperationBuilder`: " + string.Join(", ", exceptionTexts));
        }
    }
}
