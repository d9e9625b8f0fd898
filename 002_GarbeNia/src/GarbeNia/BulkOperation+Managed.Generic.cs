/*
 * Adds the typed side of the generic bulk operation. The constructors record the entity type,
 * point the base class at this class's mapping list and run a global builder hook. Strongly typed
 * expression properties each write an untyped member of the base class as given and cast it back
 * to Expression<Func<TEntity, object>> on read, so the typed and untyped views share one value.
 * ValidateIncludeGraphOptions checks a long fixed set of options on the instance. If any of them
 * is set, it throws an exception that names the options it found.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperation<TEntity>
    {
        #region Managed

        /// <summary>
        /// Starts as an empty list, so a new instance has zero mappings rather than null. The
        /// constructors hand this same list object to InternalColumnMappings, so mappings added
        /// through either reference appear in both. Assigning this field directly, unlike using the
        /// ColumnMappings setter, leaves InternalColumnMappings on the previous list.
        /// </summary>
        public List<ColumnMapping<TEntity>> _internalColumnMapping = new List<ColumnMapping<TEntity>>();

        #region Public Constructors

        /// <summary>
        /// EntityType and the shared mapping list are set before the hook runs. That way the
        /// builder callback sees a typed instance whose ColumnMappings list already exists and can
        /// be added to.
        /// </summary>
        public BulkOperation()
        {
            EntityType = typeof(TEntity);
            InternalColumnMappings = _internalColumnMapping;

            // BulkOperationBuilder is read through the manager type, so it is a static setting
            // rather than per instance. When set, it runs once for each instance that either
            // constructor creates, and its settings are in place before the caller changes
            // anything.
            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                BulkOperationManager.BulkOperationBuilder(this);
            }
        }

        /// <summary>
        /// Follows the same steps as the parameterless constructor and adds the connection
        /// assignment at the end.
        /// </summary>
        public BulkOperation(DbConnection connection)
        {
            EntityType = typeof(TEntity);
            InternalColumnMappings = _internalColumnMapping;

            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                BulkOperationManager.BulkOperationBuilder(this);
            }

            // Assigned after the hook runs, so this argument replaces any value the hook wrote to
            // Connection.
            Connection = connection;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// The setter updates both the field and the base member, so the two references stay on the
        /// same list. ValidateIncludeGraphOptions treats a null list and an empty list the same
        /// way, as not configured.
        /// </summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            set { _internalColumnMapping = value; InternalColumnMappings = value; }
            get { return _internalColumnMapping; }
        }

        /// <summary>
        /// Typed view of ColumnInputLambda. Null stays null. If a value of another type is written
        /// through ColumnInputLambda, this getter's cast throws InvalidCastException. A non-null
        /// value here is enough for HasValidColumnMappings to return true.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnInputLambda; }
            set { ColumnInputLambda = value; }
        }

        /// <summary>
        /// Typed view of ColumnInputOutputLambda. Like ColumnInputExpression, a non-null value
        /// alone makes HasValidColumnMappings return true.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnInputOutputLambda; }
            set { ColumnInputOutputLambda = value; }
        }

        /// <summary>
        /// Hides the untyped ColumnOutputExpression of the base class and shares its backing member.
        /// </summary>
        public new Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            // The cast on read means a value stored through the untyped side must be an
            // Expression<Func<TEntity, object>> or null.
            get { return (Expression<Func<TEntity, object>>)ColumnOutputLambda; }
            set { ColumnOutputLambda = value; }
        }

        /// <summary>
        /// Stored in ByIndexerNameSelector. Code that reads the base class finds this selector
        /// under that member name, not under an AutoMapKey name.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)ByIndexerNameSelector; }
            set { ByIndexerNameSelector = value; }
        }

        /// <summary>
        /// Stored in ByNameSelector, which is a different member from the one behind
        /// AutoMapKeyExpression. Setting the key selector and the identity selector therefore never
        /// overwrite each other.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get { return (Expression<Func<TEntity, object>>)ByNameSelector; }
            set { ByNameSelector = value; }
        }

        /// <summary>
        /// Stored in PrimaryKeyExpression. CoalesceDestinationOnSynchronizeUpdateExpression uses
        /// the separate CoalesceDestinationOnSynchronizeUpdateLambda, so setting one never changes the other.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)PrimaryKeyExpression; }
            set { PrimaryKeyExpression = value; }
        }

        /// <summary>
        /// Backed by SynchronizeDeleteKeyExpression. Writing it replaces the earlier subset
        /// selector, and reading it returns the same object after the cast.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<TEntity, object>>)SynchronizeDeleteKeyExpression; }
            set { SynchronizeDeleteKeyExpression = value; }
        }

        /// <summary>
        /// Typed view of IgnoreOnInsertLambda. The Ignore properties that follow use the same
        /// store-on-write, cast-on-read pattern, and each has its own Lambda member for output,
        /// update, merge insert, merge update, synchronize insert and synchronize update.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnInsertLambda; }
            set { IgnoreOnInsertLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreColumnOutputLambda, which is separate from ColumnOutputLambda behind
        /// ColumnOutputExpression. An output selection and an ignore-output selection can therefore
        /// both be held at once.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreColumnOutputLambda; }
            set { IgnoreColumnOutputLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreOnUpdateLambda, which is distinct from the merge-update and
        /// synchronize-update ignore members below. Setting this property does not change them.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateLambda; }
            set { IgnoreOnUpdateLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreOnMergeInsertLambda. The merge insert and merge update ignore selections
        /// are stored apart, so one can be set and the other left null.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeInsertLambda; }
            set { IgnoreOnMergeInsertLambda = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeUpdateLambda; }
            set { IgnoreOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreOnSynchronizeInsertLambda. It pairs with
        /// IgnoreOnSynchronizeUpdateExpression below, and each of the two has its own member.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeInsertLambda; }
            set { IgnoreOnSynchronizeInsertLambda = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeUpdateLambda; }
            set { IgnoreOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// Merge, update, delete and synchronize each have an AndCondition and an
        /// AndOneNotCondition property, eight in all. Each property has its own Lambda member, so
        /// both members of a pair can be set together without overwriting each other.
        /// </summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)MergeMatchedAndConditionLambda; }
            set { MergeMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)MergeMatchedAndOneNotConditionLambda; }
            set { MergeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Backed by UpdateMatchedAndConditionLambda. It is independent of the merge variant above,
        /// so a merge condition does not carry over to update.
        /// </summary>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)UpdateMatchedAndConditionLambda; }
            set { UpdateMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)UpdateMatchedAndOneNotConditionLambda; }
            set { UpdateMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Backed by DeleteMatchedAndConditionLambda. Like the other condition properties, writing
        /// null clears it and reading a null member returns null.
        /// </summary>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)DeleteMatchedAndConditionLambda; }
            set { DeleteMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)DeleteMatchedAndOneNotConditionLambda; }
            set { DeleteMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Backed by SynchronizeMatchedAndConditionLambda, separate from the merge and update
        /// condition members.
        /// </summary>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndConditionLambda; }
            set { SynchronizeMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndOneNotConditionLambda; }
            set { SynchronizeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The IgnoreOn...MatchedAnd properties mirror the condition properties above, but each
        /// uses its own Ignore-prefixed Lambda member. For example, setting
        /// MergeMatchedAndConditionExpression leaves IgnoreOnMergeMatchedAndConditionExpression
        /// null.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndConditionLambda; }
            set { IgnoreOnMergeMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndOneNotConditionLambda; }
            set { IgnoreOnMergeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreOnDeleteMatchedAndConditionLambda. The delete pair has ignore variants
        /// just as merge, update and synchronize do.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndConditionLambda; }
            set { IgnoreOnDeleteMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set { IgnoreOnDeleteMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreOnUpdateMatchedAndConditionLambda, paired with the OneNot variant below.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndConditionLambda; }
            set { IgnoreOnUpdateMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
            set { IgnoreOnUpdateMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Backed by IgnoreOnSynchronizeMatchedAndConditionLambda. It and its OneNot partner are
        /// the last two ignore-condition properties.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndConditionLambda; }
            set { IgnoreOnSynchronizeMatchedAndConditionLambda = value; }
        }

        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
            set { IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Six coalesce properties follow: a plain variant and a Destination variant for each of
        /// merge update, synchronize update and update. Every one of the six has its own backing
        /// Lambda member.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)CoalesceOnMergeUpdateLambda; }
            set { CoalesceOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// Backed by CoalesceDestinationOnMergeUpdateLambda, so setting the plain merge-update
        /// coalesce above does not set this one.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnMergeUpdateLambda; }
            set { CoalesceDestinationOnMergeUpdateLambda = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)CoalesceOnSynchronizeUpdateLambda; }
            set { CoalesceOnSynchronizeUpdateLambda = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnSynchronizeUpdateLambda; }
            set { CoalesceDestinationOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// Backed by CoalesceOnUpdateLambda. It is separate from the merge and synchronize coalesce
        /// members, so it applies only through this property's own member.
        /// </summary>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)CoalesceOnUpdateLambda; }
            set { CoalesceOnUpdateLambda = value; }
        }

        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)CoalesceDestinationOnUpdateLambda; }
            set { CoalesceDestinationOnUpdateLambda = value; }
        }

        /// <summary>
        /// The four On...InputExpression properties use members without the Lambda suffix:
        /// MergeUpdateInput, MergeInsertInput, SynchronizeUpdateInput and SynchronizeInsertInput.
        /// </summary>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)MergeUpdateInput; }
            set { MergeUpdateInput = value; }
        }

        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)MergeInsertInput; }
            set { MergeInsertInput = value; }
        }

        /// <summary>
        /// Backed by SynchronizeUpdateInput, independent of the merge update input above.
        /// </summary>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)SynchronizeUpdateInput; }
            set { SynchronizeUpdateInput = value; }
        }

        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)SynchronizeInsertInput; }
            set { SynchronizeInsertInput = value; }
        }

        /// <summary>
        /// Stored in ColumnStagingTableFormulaLambda, which is separate from ColumnInputLambda behind
        /// ColumnInputExpression, so both can be set at once.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            get { return (Expression<Func<TEntity, object>>)ColumnStagingTableFormulaLambda; }
            set { ColumnStagingTableFormulaLambda = value; }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Returns normally only when every checked option still has its default: null references,
        /// false flags and a null or empty mapping list. Otherwise it always throws, so a caller
        /// that gets past this call knows nothing here was configured. The method returns no value,
        /// so the exception is the only signal.
        /// </summary>
        internal void ValidateIncludeGraphOptions()
        {
            #region For

            // One large conjunction. A single non-default value among the typed expressions, name
            // lists, untyped Lambda members, formulas, handler members, table names, Oracle hint
            // strings or flags makes it false. Reading the typed properties runs their casts.
            // Booleans count as set only when true.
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
                && (ColumnMappings == null || (ColumnMappings != null && ColumnMappings.Count == 0))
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
                && (_internalColumnMapping == null || (_internalColumnMapping != null && _internalColumnMapping.Count == 0))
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
                && SynchronizeDeleteDestinationTableFilterFormula == null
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
            {
                // The common path: nothing was set on this instance, so validation passes without
                // side effects.
                return;
            }

            // At least one option is set from here on. The names collected below form the
            // exception message, and their order follows the order of the checks.
            List<string> paramNames = new List<string>();

            // Formula strings and flags come first. The order only affects where each name appears
            // in the message text.
            if (InsertNotMatchedAndFormula != null)
                paramNames.Add("InsertNotMatchedAndFormula");
            if (MergeNotMatchedAndFormula != null)
                paramNames.Add("MergeNotMatchedAndFormula");
            if (SynchronizeNotMatchedAndFormula != null)
                paramNames.Add("SynchronizeNotMatchedAndFormula");
            // These four flags count as set only when true. A value of false is the default and
            // adds nothing.
            if (IgnoreOnMergeUpdate)
                paramNames.Add("IgnoreOnMergeUpdate");
            if (IgnoreOnMergeInsert)
                paramNames.Add("IgnoreOnMergeInsert");
            if (SynchronizeIgnoreUpdate)
                paramNames.Add("SynchronizeIgnoreUpdate");
            if (SynchronizeIgnoreInsert)
                paramNames.Add("SynchronizeIgnoreInsert");
            if (IsCheckConstraintOnInsertDisabled)
                paramNames.Add("IsCheckConstraintOnInsertDisabled");
            // Each typed expression getter casts its base member. A base value of the wrong type
            // throws InvalidCastException, both in the condition above and in these checks.
            if (AutoMapIdentityExpression != null)
                paramNames.Add("AutoMapIdentityExpression");
            if (AutoMapKeyExpression != null)
                paramNames.Add("AutoMapKeyExpression");
            if (CoalesceDestinationOnMergeUpdateExpression != null)
                paramNames.Add("CoalesceDestinationOnMergeUpdateExpression");
            if (CoalesceDestinationOnUpdateExpression != null)
                paramNames.Add("CoalesceDestinationOnUpdateExpression");
            if (CoalesceOnMergeUpdateExpression != null)
                paramNames.Add("CoalesceOnMergeUpdateExpression");
            if (CoalesceOnUpdateExpression != null)
                paramNames.Add("CoalesceOnUpdateExpression");
            if (CoalesceDestinationOnSynchronizeUpdateExpression != null)
                paramNames.Add("CoalesceDestinationOnSynchronizeUpdateExpression");
            if (CoalesceOnSynchronizeUpdateExpression != null)
                paramNames.Add("CoalesceOnSynchronizeUpdateExpression");
            if (ColumnInputExpression != null)
                paramNames.Add("ColumnInputExpression");
            if (ColumnInputOutputExpression != null)
                paramNames.Add("ColumnInputOutputExpression");

            // Name lists are tested against null only and their contents are not read. Unlike the
            // mapping list, they do not need a count above zero to be reported.
            if (CoalesceDestinationOnMergeUpdateNames != null)
                paramNames.Add("CoalesceDestinationOnMergeUpdateNames");
            if (CoalesceDestinationOnUpdateNames != null)
                paramNames.Add("CoalesceDestinationOnUpdateNames");
            if (CoalesceOnMergeUpdateNames != null)
                paramNames.Add("CoalesceOnMergeUpdateNames");
            if (CoalesceDestinationOnSynchronizeUpdateNames != null)
                paramNames.Add("CoalesceDestinationOnSynchronizeUpdateNames");
            if (CoalesceOnSynchronizeUpdateNames != null)
                paramNames.Add("CoalesceOnSynchronizeUpdateNames");
            if (CoalesceOnUpdateNames != null)
                paramNames.Add("CoalesceOnUpdateNames");
            if (ColumnInputNames != null)
                paramNames.Add("ColumnInputNames");
            if (ColumnInputOutputNames != null)
                paramNames.Add("ColumnInputOutputNames");

            // Uses the same rule as the condition above. A list with 0 mappings adds nothing,
            // while a list with 2 mappings adds ColumnMappings.
            if (ColumnMappings != null && ColumnMappings.Count != 0)
                paramNames.Add("ColumnMappings");

            if (ColumnOutputExpression != null)
                paramNames.Add("ColumnOutputExpression");
            if (ColumnPrimaryKeyExpression != null)
                paramNames.Add("ColumnPrimaryKeyExpression");
            if (ColumnSynchronizeDeleteKeySubsetExpression != null)
                paramNames.Add("ColumnSynchronizeDeleteKeySubsetExpression");
            // Both the staging-table formula name list and its typed expression are checked.
            // Either one alone is enough to be reported.
            if (ColumnStagingTableFormulaNames != null)
                paramNames.Add("ColumnStagingTableFormulaNames");
            if (ColumnStagingTableFormulaExpression != null)
                paramNames.Add("ColumnStagingTableFormulaExpression");

            if (ColumnOutputNames != null)
                paramNames.Add("ColumnOutputNames");
            if (ColumnPrimaryKeyNames != null)
                paramNames.Add("ColumnPrimaryKeyNames");
            if (ColumnSynchronizeDeleteKeySubsetNames != null)
                paramNames.Add("ColumnSynchronizeDeleteKeySubsetNames");

            // The typed Ignore expressions are reported in order: output, insert, merge insert,
            // the merge and delete condition pairs, merge update, the synchronize group and then
            // update.
            if (IgnoreColumnOutputExpression != null)
                paramNames.Add("IgnoreColumnOutputExpression");
            if (IgnoreOnInsertExpression != null)
                paramNames.Add("IgnoreOnInsertExpression");
            if (IgnoreOnMergeInsertExpression != null)
                paramNames.Add("IgnoreOnMergeInsertExpression");
            if (IgnoreOnMergeMatchedAndConditionExpression != null)
                paramNames.Add("IgnoreOnMergeMatchedAndConditionExpression");
            if (IgnoreOnMergeMatchedAndOneNotConditionExpression != null)
                paramNames.Add("IgnoreOnMergeMatchedAndOneNotConditionExpression");
            if (IgnoreOnDeleteMatchedAndConditionExpression != null)
                paramNames.Add("IgnoreOnDeleteMatchedAndConditionExpression");
            if (IgnoreOnDeleteMatchedAndOneNotConditionExpression != null)
                paramNames.Add("IgnoreOnDeleteMatchedAndOneNotConditionExpression");
            if (IgnoreOnMergeUpdateExpression != null)
                paramNames.Add("IgnoreOnMergeUpdateExpression");
            if (IgnoreOnSynchronizeInsertExpression != null)
                paramNames.Add("IgnoreOnSynchronizeInsertExpression");
            if (IgnoreOnSynchronizeMatchedAndConditionExpression != null)
                paramNames.Add("IgnoreOnSynchronizeMatchedAndConditionExpression");
            if (IgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null)
                paramNames.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
            if (IgnoreOnSynchronizeUpdateExpression != null)
                paramNames.Add("IgnoreOnSynchronizeUpdateExpression");
            if (IgnoreOnUpdateExpression != null)
                paramNames.Add("IgnoreOnUpdateExpression");
            if (IgnoreOnUpdateMatchedAndConditionExpression != null)
                paramNames.Add("IgnoreOnUpdateMatchedAndConditionExpression");
            if (IgnoreOnUpdateMatchedAndOneNotConditionExpression != null)
                paramNames.Add("IgnoreOnUpdateMatchedAndOneNotConditionExpression");

            // The four input expressions and the typed merge condition pair.
            if (OnMergeUpdateInputExpression != null)
                paramNames.Add("OnMergeUpdateInputExpression");
            if (OnMergeInsertInputExpression != null)
                paramNames.Add("OnMergeInsertInputExpression");
            if (OnSynchronizeUpdateInputExpression != null)
                paramNames.Add("OnSynchronizeUpdateInputExpression");
            if (OnSynchronizeInsertInputExpression != null)
                paramNames.Add("OnSynchronizeInsertInputExpression");
            if (MergeMatchedAndConditionExpression != null)
                paramNames.Add("MergeMatchedAndConditionExpression");
            if (MergeMatchedAndOneNotConditionExpression != null)
                paramNames.Add("MergeMatchedAndOneNotConditionExpression");

            // Name-list counterparts of the ignore and condition options. Each is reported under
            // its own property name, so setting both a name list and the matching expression
            // produces two entries.
            if (IgnoreColumnOutputNames != null)
                paramNames.Add("IgnoreColumnOutputNames");
            if (IgnoreOnInsertNames != null)
                paramNames.Add("IgnoreOnInsertNames");
            if (IgnoreOnMergeInsertNames != null)
                paramNames.Add("IgnoreOnMergeInsertNames");
            if (IgnoreOnMergeMatchedAndConditionNames != null)
                paramNames.Add("IgnoreOnMergeMatchedAndConditionNames");
            if (IgnoreOnMergeMatchedAndOneNotConditionNames != null)
                paramNames.Add("IgnoreOnMergeMatchedAndOneNotConditionNames");
            if (IgnoreOnDeleteMatchedAndConditionNames != null)
                paramNames.Add("IgnoreOnDeleteMatchedAndConditionNames");
            if (IgnoreOnDeleteMatchedAndOneNotConditionNames != null)
                paramNames.Add("IgnoreOnDeleteMatchedAndOneNotConditionNames");
            if (IgnoreOnMergeUpdateNames != null)
                paramNames.Add("IgnoreOnMergeUpdateNames");
            if (IgnoreOnSynchronizeInsertNames != null)
                paramNames.Add("IgnoreOnSynchronizeInsertNames");
            if (IgnoreOnSynchronizeMatchedAndConditionNames != null)
                paramNames.Add("IgnoreOnSynchronizeMatchedAndConditionNames");
            if (IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null)
                paramNames.Add("IgnoreOnSynchronizeMatchedAndOneNotConditionNames");
            if (IgnoreOnSynchronizeUpdateNames != null)
                paramNames.Add("IgnoreOnSynchronizeUpdateNames");
            if (IgnoreOnUpdateNames != null)
                paramNames.Add("IgnoreOnUpdateNames");
            if (IgnoreOnUpdateMatchedAndConditionNames != null)
                paramNames.Add("IgnoreOnUpdateMatchedAndConditionNames");
            if (IgnoreOnUpdateMatchedAndOneNotConditionNames != null)
                paramNames.Add("IgnoreOnUpdateMatchedAndOneNotConditionNames");
            if (MergeMatchedAndConditionNames != null)
                paramNames.Add("MergeMatchedAndConditionNames");
            if (MergeMatchedAndOneNotConditionNames != null)
                paramNames.Add("MergeMatchedAndOneNotConditionNames");
            if (OnMergeUpdateInputNames != null)
                paramNames.Add("OnMergeUpdateInputNames");
            if (OnMergeInsertInputNames != null)
                paramNames.Add("OnMergeInsertInputNames");
            if (OnSynchronizeUpdateInputNames != null)
                paramNames.Add("OnSynchronizeUpdateInputNames");
            if (OnSynchronizeInsertInputNames != null)
                paramNames.Add("OnSynchronizeInsertInputNames");
            // The typed condition expressions for synchronize, update and delete, followed by
            // their name lists.
            if (SynchronizeMatchedAndConditionExpression != null)
                paramNames.Add("SynchronizeMatchedAndConditionExpression");
            if (SynchronizeMatchedAndOneNotConditionExpression != null)
                paramNames.Add("SynchronizeMatchedAndOneNotConditionExpression");
            if (UpdateMatchedAndConditionExpression != null)
                paramNames.Add("UpdateMatchedAndConditionExpression");
            if (UpdateMatchedAndOneNotConditionExpression != null)
                paramNames.Add("UpdateMatchedAndOneNotConditionExpression");
            if (DeleteMatchedAndConditionExpression != null)
                paramNames.Add("DeleteMatchedAndConditionExpression");
            if (DeleteMatchedAndOneNotConditionExpression != null)
                paramNames.Add("DeleteMatchedAndOneNotConditionExpression");
            if (SynchronizeMatchedAndConditionNames != null)
                paramNames.Add("SynchronizeMatchedAndConditionNames");
            if (SynchronizeMatchedAndOneNotConditionNames != null)
                paramNames.Add("SynchronizeMatchedAndOneNotConditionNames");
            if (UpdateMatchedAndConditionNames != null)
                paramNames.Add("UpdateMatchedAndConditionNames");
            if (UpdateMatchedAndOneNotConditionNames != null)
                paramNames.Add("UpdateMatchedAndOneNotConditionNames");
            if (DeleteMatchedAndConditionNames != null)
                paramNames.Add("DeleteMatchedAndConditionNames");
            if (DeleteMatchedAndOneNotConditionNames != null)
                paramNames.Add("DeleteMatchedAndOneNotConditionNames");

            // When ColumnMappings and this field share one non-empty list, the message names both
            // ColumnMappings and _internalColumnMapping.
            if (_internalColumnMapping != null && _internalColumnMapping.Count != 0)
                paramNames.Add("_internalColumnMapping");

            // Table names and auto-map settings are reported when non-null, whatever their
            // content.
            if (TemporaryTableSchemaName != null)
                paramNames.Add("TemporaryTableSchemaName");
            if (AutoMapKeyName != null)
                paramNames.Add("AutoMapKeyName");
            if (AutoMapIdentityName != null)
                paramNames.Add("AutoMapIdentityName");
            if (AutoMapValueFactory != null)
                paramNames.Add("AutoMapValueFactory");
            // Having a handler attached to either of these members on this instance is enough to
            // be reported.
            if (BulkOperationExecuted != null)
                paramNames.Add("BulkOperationExecuted");
            if (BulkOperationExecuting != null)
                paramNames.Add("BulkOperationExecuting");
            if (ColumnPrimaryKeyNames != null)
                paramNames.Add("ColumnPrimaryKeyNames");
            if (DestinationTableName != null)
                paramNames.Add("DestinationTableName");
            // The MatchedAnd and PrimaryKeyAnd formulas are checked one by one. The synchronize
            // primary-key formula has separate merge and delete members, and each is reported on
            // its own.
            if (MergeMatchedAndFormula != null)
                paramNames.Add("MergeMatchedAndFormula");
            if (SynchronizeMatchedAndFormula != null)
                paramNames.Add("SynchronizeMatchedAndFormula");
            if (TemporaryTableName != null)
                paramNames.Add("TemporaryTableName");
            if (UpdateMatchedAndFormula != null)
                paramNames.Add("UpdateMatchedAndFormula");
            if (DeleteMatchedAndFormula != null)
                paramNames.Add("DeleteMatchedAndFormula");
            if (UpdatePrimaryKeyAndFormula != null)
                paramNames.Add("UpdatePrimaryKeyAndFormula");
            if (MergePrimaryKeyAndFormula != null)
                paramNames.Add("MergePrimaryKeyAndFormula");
            if (DeletePrimaryKeyAndFormula != null)
                paramNames.Add("DeletePrimaryKeyAndFormula");
            if (InsertPrimaryKeyAndFormula != null)
                paramNames.Add("InsertPrimaryKeyAndFormula");
            if (SynchronizePrimaryKeyAndFormulaMerge != null)
                paramNames.Add("SynchronizePrimaryKeyAndFormulaMerge");
            if (SynchronizePrimaryKeyAndFormulaDelete != null)
                paramNames.Add("SynchronizePrimaryKeyAndFormulaDelete");
            if (ColumnSynchronizeDeleteKeySubsetFormula != null)
                paramNames.Add("ColumnSynchronizeDeleteKeySubsetFormula");
            if (DeleteFromQueryExecuted != null)
                paramNames.Add("DeleteFromQueryExecuted");
            // Two checks share this line: the soft-delete formula first, then the insert
            // staging-table filter formula.
            if (SynchronizeSoftDeleteFormula != null)
                paramNames.Add("SynchronizeSoftDeleteFormula"); if (InsertStagingTableFilterFormula != null)
                paramNames.Add("InsertStagingTableFilterFormula");
            if (UpdateStagingTableFilterFormula != null)
                paramNames.Add("UpdateStagingTableFilterFormula");
            if (DeleteStagingTableFilterFormula != null)
                paramNames.Add("DeleteStagingTableFilterFormula");
            if (MergeStagingTableFilterFormula != null)
                paramNames.Add("MergeStagingTableFilterFormula");
            if (SynchronizeDeleteDestinationTableFilterFormula != null)
                paramNames.Add("SynchronizeDeleteDestinationTableFilterFormula");
            // A flag, reported only when true. ValidateNoDuplicateKey is the last boolean in the
            // list.
            if (ValidateNoDuplicateKey)
                paramNames.Add("ValidateNoDuplicateKey");
            // The six Oracle hint members and the temporary-table append text are compared with
            // null only.
            if (OracleDeleteTableHintSql != null)
                paramNames.Add("OracleDeleteTableHintSql");
            if (OracleInsertTableHintSql != null)
                paramNames.Add("OracleInsertTableHintSql");
            if (OracleUpdateTableHintSql != null)
                paramNames.Add("OracleUpdateTableHintSql");
            if (OracleMergeUpdateTableHintSql != null)
                paramNames.Add("OracleMergeUpdateTableHintSql");
            if (OracleMergeInsertTableHintSql != null)
                paramNames.Add("OracleMergeInsertTableHintSql");
            if (OracleSelectInsertIfNotExistsTableHintSql != null)
                paramNames.Add("OracleSelectInsertIfNotExistsTableHintSql");
            if (TemporaryTableAppendSql != null)
                paramNames.Add("TemporaryTableAppendSql");

            // The untyped Lambda members are reported only when no earlier name was collected. For
            // example, with ColumnInputNames and LambdaInputExpression both set, the message lists
            // only ColumnInputNames.
            if (paramNames.Count == 0)
            {
                if (LambdaCoalesceDestinationOnMergeUpdateExpression != null)
                    paramNames.Add("LambdaCoalesceDestinationOnMergeUpdateExpression");
                if (LambdaCoalesceDestinationOnUpdateExpression != null)
                    paramNames.Add("LambdaCoalesceDestinationOnUpdateExpression");
                if (LambdaCoalesceOnMergeUpdateExpression != null)
                    paramNames.Add("LambdaCoalesceOnMergeUpdateExpression");
                if (LambdaCoalesceOnUpdateExpression != null)
                    paramNames.Add("LambdaCoalesceOnUpdateExpression");
                if (LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null)
                    paramNames.Add("LambdaCoalesceDestinationOnSynchronizeUpdateExpression");
                if (LambdaCoalesceOnSynchronizeUpdateExpression != null)
                    paramNames.Add("LambdaCoalesceOnSynchronizeUpdateExpression");
                if (LambdaIgnoreColumnOutputExpression != null)
                    paramNames.Add("LambdaIgnoreColumnOutputExpression");
                if (LambdaIgnoreOnInsertExpression != null)
                    paramNames.Add("LambdaIgnoreOnInsertExpression");
                if (LambdaIgnoreOnMergeInsertExpression != null)
                    paramNames.Add("LambdaIgnoreOnMergeInsertExpression");
                if (LambdaIgnoreOnMergeMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaIgnoreOnMergeMatchedAndConditionExpression");
                if (LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression");
                if (LambdaIgnoreOnDeleteMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaIgnoreOnDeleteMatchedAndConditionExpression");
                if (LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression");
                if (LambdaIgnoreOnMergeUpdateExpression != null)
                    paramNames.Add("LambdaIgnoreOnMergeUpdateExpression");
                if (LambdaIgnoreOnSynchronizeInsertExpression != null)
                    paramNames.Add("LambdaIgnoreOnSynchronizeInsertExpression");
                if (LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaIgnoreOnSynchronizeMatchedAndConditionExpression");
                if (LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression");
                if (LambdaIgnoreOnSynchronizeUpdateExpression != null)
                    paramNames.Add("LambdaIgnoreOnSynchronizeUpdateExpression");
                if (LambdaIgnoreOnUpdateExpression != null)
                    paramNames.Add("LambdaIgnoreOnUpdateExpression");
                if (LambdaOnMergeUpdateInputExpression != null)
                    paramNames.Add("LambdaOnMergeUpdateInputExpression");
                if (LambdaOnMergeInsertInputExpression != null)
                    paramNames.Add("LambdaOnMergeInsertInputExpression");
                if (LambdaOnSynchronizeUpdateInputExpression != null)
                    paramNames.Add("LambdaOnSynchronizeUpdateInputExpression");
                if (LambdaOnSynchronizeInsertInputExpression != null)
                    paramNames.Add("LambdaOnSynchronizeInsertInputExpression");
                if (LambdaInputExpression != null)
                    paramNames.Add("LambdaInputExpression");
                if (LambdaInputOutputExpression != null)
                    paramNames.Add("LambdaInputOutputExpression");
                if (LambdaMergeMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaMergeMatchedAndConditionExpression");
                if (LambdaMergeMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaMergeMatchedAndOneNotConditionExpression");
                if (LambdaOutputExpression != null)
                    paramNames.Add("LambdaOutputExpression");
                if (LambdaPrimaryKeyExpression != null)
                    paramNames.Add("LambdaPrimaryKeyExpression");
                if (LambdaSynchronizeDeleteKeySubsetExpression != null)
                    paramNames.Add("LambdaSynchronizeDeleteKeySubsetExpression");
                if (LambdaSynchronizeMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaSynchronizeMatchedAndConditionExpression");
                if (LambdaSynchronizeMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaSynchronizeMatchedAndOneNotConditionExpression");
                if (LambdaUpdateMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaUpdateMatchedAndConditionExpression");
                if (LambdaUpdateMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaUpdateMatchedAndOneNotConditionExpression");
                if (LambdaDeleteMatchedAndConditionExpression != null)
                    paramNames.Add("LambdaDeleteMatchedAndConditionExpression");
                if (LambdaDeleteMatchedAndOneNotConditionExpression != null)
                    paramNames.Add("LambdaDeleteMatchedAndOneNotConditionExpression");
                // Last of the untyped checks. It matches LambdaColumnStagingTableFormulaExpression
                // in the condition above.
                if (LambdaColumnStagingTableFormulaExpression != null)
                    paramNames.Add("LambdaColumnStagingTableFormulaExpression");
            }

            // Reached whenever the early return was skipped, so the method never completes
            // normally once any checked option is set. The collected names are joined with a comma
            // and a space, so two names A and B appear as "A, B". The exception type is plain
            // Exception, so callers cannot catch a narrower type.
            throw new Exception("When using `IncludeGraph`, columns related options CANNOT be specified"
                + " outside the `IncludeGraphOperationBuilder` since they depend on the type"
                + " (See: https://docs.example/include-graph)."
            + " "
            + "The following options must be specified inside `IncludeGraphOperationBuilder`: " + string.Join(", ", paramNames));

            #endregion For
        }

        #endregion Public Methods

        #endregion Managed
    }
}
