using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Data.Common;
using System.Threading;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        #region Lambda
        /// <summary>
        /// Every method here has one shape. It passes AddBulkOperationAction a lambda that assigns
        /// the argument to a property of the operation, then returns this. No property is set
        /// during the call itself. The argument is not checked, so a null is stored as null.
        /// </summary>
        public BulkOperationOptions LambdaSynchronizeMatchedAndConditionExpression(LambdaExpression value)
        {
            // The expression is taken as an untyped LambdaExpression. Its parameter count and
            // types are not checked here, so any mismatch can only show up where the expression is
            // read.
            AddBulkOperationAction(it => it.LambdaSynchronizeMatchedAndConditionExpression = value);

            // Returning this lets calls chain. Calling the same method twice records a second
            // setter for the same property; it does not replace the first one here.
            return this;
        }

        /// <summary>
        /// CancellationToken is a struct, so the lambda keeps the copy taken at this call.
        /// Cancelling its CancellationTokenSource after this call is still seen through that copy,
        /// because all copies share the same source.
        /// </summary>
        public BulkOperationOptions LambdaCancellationToken(CancellationToken value)
        {
            // Passing default(CancellationToken) stores a token that never reports cancellation.
            AddBulkOperationAction(it => it.CancellationToken = value);

            return this;
        }

        /// <summary>
        /// This property is separate from the one set by
        /// LambdaSynchronizeMatchedAndConditionExpression. Recording one never clears the other.
        /// </summary>
        public BulkOperationOptions LambdaSynchronizeMatchedAndOneNotConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaSynchronizeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaIgnoreOnMergeMatchedAndConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaIgnoreOnMergeMatchedAndConditionExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaIgnoreOnDeleteMatchedAndConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaIgnoreOnDeleteMatchedAndConditionExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaIgnoreOnSynchronizeMatchedAndConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// Each Lambda* coalesce setter writes a different property from the
        /// Expression&lt;Func&lt;object, object&gt;&gt; setter with the similar name further down.
        /// Calling both records two independent setters.
        /// </summary>
        public BulkOperationOptions LambdaCoalesceOnMergeUpdateExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaCoalesceOnMergeUpdateExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaCoalesceDestinationOnMergeUpdateExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaCoalesceDestinationOnMergeUpdateExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaCoalesceOnSynchronizeUpdateExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaCoalesceOnSynchronizeUpdateExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaCoalesceDestinationOnSynchronizeUpdateExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaCoalesceOnUpdateExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaCoalesceOnUpdateExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaCoalesceDestinationOnUpdateExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaCoalesceDestinationOnUpdateExpression = value);

            return this;
        }

        /// <summary>
        /// The Merge update and Merge insert inputs are separate properties, so each branch must be
        /// set on its own.
        /// </summary>
        public BulkOperationOptions LambdaOnMergeUpdateInputExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaOnMergeUpdateInputExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaOnMergeInsertInputExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaOnMergeInsertInputExpression = value);

            return this;
        }

        /// <summary>
        /// This stores an untyped LambdaExpression. ColumnStagingTableFormulaExpression further
        /// down writes a separate property with the typed form.
        /// </summary>
        public BulkOperationOptions LambdaColumnStagingTableFormulaExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaColumnStagingTableFormulaExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaOnSynchronizeUpdateInputExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaOnSynchronizeUpdateInputExpression = value);

            return this;
        }

        public BulkOperationOptions LambdaOnSynchronizeInsertInputExpression(LambdaExpression value)
        {
            AddBulkOperationAction(it => it.LambdaOnSynchronizeInsertInputExpression = value);

            return this;
        }

        #endregion

        #region Expression

        /// <summary>
        /// These take Expression&lt;Func&lt;object, object&gt;&gt;, so the lambda's parameter is
        /// typed as object. A lambda over an entity must cast that parameter before it can read
        /// members. If the body yields a value type, the compiler adds a Convert to object node to
        /// the tree.
        /// </summary>
        public BulkOperationOptions ColumnInputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.ColumnInputExpression = value);

            return this;
        }

        /// <summary>
        /// Input, output and input-output columns are three separate properties. Naming a column in
        /// one does not add it to the others here.
        /// </summary>
        public BulkOperationOptions ColumnInputOutputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.ColumnInputOutputExpression = value);

            return this;
        }

        public BulkOperationOptions ColumnOutputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.ColumnOutputExpression = value);

            return this;
        }

        /// <summary>
        /// This is a separate property from the one set by ColumnPrimaryKeyNames. Giving keys both
        /// ways records two setters, and nothing here merges or checks them against each other.
        /// </summary>
        public BulkOperationOptions ColumnPrimaryKeyExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.ColumnPrimaryKeyExpression = value);

            return this;
        }

        /// <summary>
        /// This key subset is separate from ColumnPrimaryKeyExpression. Setting it leaves the
        /// primary key setting as it is.
        /// </summary>
        public BulkOperationOptions ColumnSynchronizeDeleteKeySubsetExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.ColumnSynchronizeDeleteKeySubsetExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on the output, they won't have their value in model.
        /// </summary>
        public BulkOperationOptions IgnoreColumnOutputExpression(Expression<Func<object, object>> value)
        {
            // This only records which columns to leave out of the output. It does not touch the
            // Input or Output column settings.
            AddBulkOperationAction(it => it.IgnoreColumnOutputExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore columns on Insert
        /// </summary>
        public BulkOperationOptions IgnoreOnInsertExpression(Expression<Func<object, object>> value)
        {
            // Insert, update, merge and synchronize each have their own ignore property. Ignoring
            // a column for one operation does not ignore it for the others.
            AddBulkOperationAction(it => it.IgnoreOnInsertExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore columns on Update
        /// </summary>
        public BulkOperationOptions IgnoreOnUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnUpdateExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore columns on Merge Insert
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeInsertExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeInsertExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore columns on Merge Update
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeUpdateExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore columns on Synchronize Insert
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeInsertExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeInsertExpression = value);

            return this;
        }

        /// <summary>
        /// Ignore columns on Synchronize Update
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeUpdateExpression = value);

            return this;
        }

        /// <summary>
        /// The list where <see cref="AuditEntry"/> will be set
        /// </summary>
        public BulkOperationOptions AuditEntries(List<AuditEntry> value)
        {
            // The lambda assigns the caller's own list reference; no copy is taken at this point.
            // A null list is stored as null, like any other argument.
            AddBulkOperationAction(it => it.AuditEntries = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions MergeMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            // Each Matched condition comes in a pair: an And property and a OneNot property.
            // Setting one of the pair leaves the other as it was.
            AddBulkOperationAction(it => it.MergeMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions MergeMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.MergeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions UpdateMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.UpdateMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions UpdateMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.UpdateMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions DeleteMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.DeleteMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions DeleteMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.DeleteMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions SynchronizeMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.SynchronizeMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before performing the update or delete action.
        /// </summary>
        public BulkOperationOptions SynchronizeMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.SynchronizeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before ignoring the merge value.
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before ignoring the merge value.
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// AuditMode is recorded on its own. This call does not set UseAudit.
        /// </summary>
        public BulkOperationOptions AuditMode(AuditModeType value)
        {
            AddBulkOperationAction(it => it.AuditMode = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before ignoring the delete value.
        /// </summary>
        public BulkOperationOptions IgnoreOnDeleteMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            // The Delete ignore conditions are separate from the DeleteMatched conditions above,
            // even though both apply to matched rows.
            AddBulkOperationAction(it => it.IgnoreOnDeleteMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before ignoring the delete value.
        /// </summary>
        public BulkOperationOptions IgnoreOnDeleteMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before ignoring the update value.
        /// </summary>
        public BulkOperationOptions IgnoreOnUpdateMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnUpdateMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before ignoring the update value.
        /// </summary>
        public BulkOperationOptions IgnoreOnUpdateMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be true before ignoring the synchronize value.
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeMatchedAndConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeMatchedAndConditionExpression = value);

            return this;
        }

        /// <summary>
        /// A condition to be false before ignoring the synchronize value.
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeMatchedAndOneNotConditionExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceOnMergeUpdateExpression(Expression<Func<object, object>> value)
        {
            // The source-first and destination-first coalesce settings are separate properties.
            // Both can be recorded for the same operation, and this class does not reject that.
            AddBulkOperationAction(it => it.CoalesceOnMergeUpdateExpression = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceDestinationOnMergeUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.CoalesceDestinationOnMergeUpdateExpression = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceOnSynchronizeUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.CoalesceOnSynchronizeUpdateExpression = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceDestinationOnSynchronizeUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.CoalesceDestinationOnSynchronizeUpdateExpression = value);

            return this;
        }

        /// <summary>
        /// Indicates to UseAudit or not
        /// </summary>
        public BulkOperationOptions UseAudit(bool value)
        {
            // Passing false records an explicit false assignment. That is not the same as never
            // calling this method, which records no setter at all.
            AddBulkOperationAction(it => it.UseAudit = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceOnUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.CoalesceOnUpdateExpression = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceDestinationOnUpdateExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.CoalesceDestinationOnUpdateExpression = value);

            return this;
        }

        /// <summary>
        /// The expression for the Merge Update command
        /// </summary>
        public BulkOperationOptions OnMergeUpdateInputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.OnMergeUpdateInputExpression = value);

            return this;
        }

        /// <summary>
        /// The expression for the Merge Insert command
        /// </summary>
        public BulkOperationOptions OnMergeInsertInputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.OnMergeInsertInputExpression = value);

            return this;
        }

        /// <summary>
        /// The expression for the Synchronize Update command
        /// </summary>
        public BulkOperationOptions OnSynchronizeUpdateInputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.OnSynchronizeUpdateInputExpression = value);

            return this;
        }

        /// <summary>
        /// The expression for the Synchronize Insert command
        /// </summary>
        public BulkOperationOptions OnSynchronizeInsertInputExpression(Expression<Func<object, object>> value)
        {
            AddBulkOperationAction(it => it.OnSynchronizeInsertInputExpression = value);

            return this;
        }

        /// <summary>
        /// The formula expression for the column of the staging table.
        /// </summary>
        public BulkOperationOptions ColumnStagingTableFormulaExpression(Expression<Func<object, object>> value)
        {
            // This is the typed counterpart of LambdaColumnStagingTableFormulaExpression, but it
            // writes a different property.
            AddBulkOperationAction(it => it.ColumnStagingTableFormulaExpression = value);

            return this;
        }
        #endregion

        #region Property
        /// <summary>
        /// List of <see cref="ColumnMapping"/>
        /// </summary>
        public BulkOperationOptions ColumnMappings(List<ColumnMapping> value)
        {
            // The list is captured by reference. Items added to it after this call, but before the
            // setter runs, are present when the setter assigns it.
            AddBulkOperationAction(it => it.ColumnMappings = value);

            return this;
        }

        /// <summary>
        /// Indicates to Coalesce the column an incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions OnMergeUpdateUseCoalesce(bool value)
        {
            // These flags are separate from the coalesce name and expression lists. Setting a flag
            // does not fill those lists, and filling a list does not set a flag.
            AddBulkOperationAction(it => it.OnMergeUpdateUseCoalesce = value);

            return this;
        }

        /// <summary>
        /// Indicates to Coalesce the column against the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions OnMergeUpdateUseCoalesceDestination(bool value)
        {
            AddBulkOperationAction(it => it.OnMergeUpdateUseCoalesceDestination = value);

            return this;
        }

        /// <summary>
        /// Indicates to Coalesce the column an incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions OnUpdateUseCoalesce(bool value)
        {
            AddBulkOperationAction(it => it.OnUpdateUseCoalesce = value);

            return this;
        }

        /// <summary>
        /// Indicates to Coalesce the column against the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions OnUpdateUseCoalesceDestination(bool value)
        {
            AddBulkOperationAction(it => it.OnUpdateUseCoalesceDestination = value);

            return this;
        }

        /// <summary>
        /// Indicates to Coalesce the column an incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions OnSynchronizeUpdateUseCoalesce(bool value)
        {
            AddBulkOperationAction(it => it.OnSynchronizeUpdateUseCoalesce = value);

            return this;
        }

        /// <summary>
        /// Indicates to Coalesce the column against the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions OnSynchronizeUpdateUseCoalesceDestination(bool value)
        {
            AddBulkOperationAction(it => it.OnSynchronizeUpdateUseCoalesceDestination = value);

            return this;
        }

        /// <summary>
        /// Any value of the enum type can be passed, including an undefined numeric cast. There is
        /// no range check here.
        /// </summary>
        public BulkOperationOptions DefaultValueResolution(DefaultValueResolutionType value)
        {
            AddBulkOperationAction(it => it.DefaultValueResolution = value);

            return this;
        }

        /// <summary>
        ///	Indicates whether existing transaction should be used. When <b>true</b>, it won't use the existing transaction; When <b>false</b> it will try to searching for an existing transaction.
        /// </summary>
        public BulkOperationOptions UseInternalTransaction(bool value)
        {
            // The flag is only recorded here. Which transaction is actually used is decided where
            // the operation runs.
            AddBulkOperationAction(it => it.UseInternalTransaction = value);

            return this;
        }

        /// <summary>
        /// Indicates to match various cases or different words for columns with underscores. e.G. a Data Table column named Birth_Date will match a Database column named BirthDate when this is set to true.
        /// </summary>
        public BulkOperationOptions MatchNamesWithUnderscores(bool value)
        {
            // MatchNamesWithUnderscores, UseSmartMatchNames and MatchNameFactory set three
            // separate properties. How they combine is not decided in this class.
            AddBulkOperationAction(it => it.MatchNamesWithUnderscores = value);

            return this;
        }

        /// <summary>
        /// A lambda expression with a string as input and another as output use for matching names.
        /// </summary>
        public BulkOperationOptions MatchNameFactory(Func<string, string> value)
        {
            // This is a compiled delegate, not an expression tree, so it cannot be inspected like
            // the Expression arguments. Whatever its closure holds stays alive as long as the
            // recorded setter does.
            AddBulkOperationAction(it => it.MatchNameFactory = value);

            return this;
        }

        /// <summary>
        /// Indicates to match various cases or different words for columns. e.G. a Data Table could be called 'Customers' and the Database table '[Bulk Operations].[Customer]'
        /// </summary>
        public BulkOperationOptions UseSmartMatchNames(bool value)
        {
            AddBulkOperationAction(it => it.UseSmartMatchNames = value);

            return this;
        }

        /// <summary>
        /// The enum value is stored as given, with no range check.
        /// </summary>
        public BulkOperationOptions AutoMap(AutoMapType value)
        {
            AddBulkOperationAction(it => it.AutoMap = value);

            return this;
        }

        /// <summary>
        /// Input column names
        /// </summary>
        public BulkOperationOptions ColumnInputNames(List<string> value)
        {
            // Name lists are stored as given. Duplicates, empty strings, differences in case and
            // an empty list all pass through this method unchanged.
            AddBulkOperationAction(it => it.ColumnInputNames = value);

            return this;
        }

        /// <summary>
        /// Input Output column names
        /// </summary>
        public BulkOperationOptions ColumnInputOutputNames(List<string> value)
        {
            AddBulkOperationAction(it => it.ColumnInputOutputNames = value);

            return this;
        }

        /// <summary>
        /// Output column names
        /// </summary>
        public BulkOperationOptions ColumnOutputNames(List<string> value)
        {
            AddBulkOperationAction(it => it.ColumnOutputNames = value);

            return this;
        }

        /// <summary>
        /// PrimaryKey column names
        /// </summary>
        public BulkOperationOptions ColumnPrimaryKeyNames(List<string> value)
        {
            // This is a separate property from the one set by ColumnPrimaryKeyExpression. Passing
            // an empty list records an empty list, not null.
            AddBulkOperationAction(it => it.ColumnPrimaryKeyNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to use when deleting
        /// </summary>
        public BulkOperationOptions ColumnSynchronizeDeleteKeySubsetNames(List<string> value)
        {
            // This names the columns for the synchronize delete subset. It is separate from
            // ColumnPrimaryKeyNames, and recording it does not change that list.
            AddBulkOperationAction(it => it.ColumnSynchronizeDeleteKeySubsetNames = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on merge insert
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeInsertNames(List<string> value)
        {
            // Merge insert and merge update ignore lists are separate. A column that should be
            // skipped in both needs to be in both lists.
            AddBulkOperationAction(it => it.IgnoreOnMergeInsertNames = value);

            return this;
        }

        /// <summary>
        /// The name is stored exactly as given. Null, empty and surrounding spaces are not rejected
        /// or trimmed here.
        /// </summary>
        public BulkOperationOptions AutoMapKeyName(string value)
        {
            AddBulkOperationAction(it => it.AutoMapKeyName = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on merge update
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeUpdateNames = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on sync insert
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeInsertNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeInsertNames = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on sync update
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeUpdateNames = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on insert
        /// </summary>
        public BulkOperationOptions IgnoreOnInsertNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnInsertNames = value);

            return this;
        }

        /// <summary>
        /// Ignore the columns on update
        /// </summary>
        public BulkOperationOptions IgnoreOnUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnUpdateNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when both conditions are true when mergin data
        /// </summary>
        public BulkOperationOptions MergeMatchedAndConditionNames(List<string> value)
        {
            // The Names forms of the matched conditions write properties apart from the Expression
            // forms above. Setting both for the same operation records two setters.
            AddBulkOperationAction(it => it.MergeMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when one one condition is false when mergin data
        /// </summary>
        public BulkOperationOptions MergeMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.MergeMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when both conditions are true when updating data
        /// </summary>
        public BulkOperationOptions UpdateMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.UpdateMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when one one condition is false when updating data
        /// </summary>
        public BulkOperationOptions UpdateMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.UpdateMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column namewhen to match only when both conditions are true when deleting data
        /// </summary>
        public BulkOperationOptions DeleteMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.DeleteMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// Like AutoMapKeyName, this string is stored exactly as given, with no validation.
        /// </summary>
        public BulkOperationOptions AutoMapIdentityName(string value)
        {
            AddBulkOperationAction(it => it.AutoMapIdentityName = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when one one condition is false when deleting data
        /// </summary>
        public BulkOperationOptions DeleteMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.DeleteMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when both conditions are true when sync data
        /// </summary>
        public BulkOperationOptions SynchronizeMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.SynchronizeMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name when to match only when one one condition is false when sync data
        /// </summary>
        public BulkOperationOptions SynchronizeMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.SynchronizeMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be true before ignoring the merge value
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be false before ignoring the merge value
        /// </summary>
        public BulkOperationOptions IgnoreOnMergeMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnMergeMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be true before ignoring the delete value
        /// </summary>
        public BulkOperationOptions IgnoreOnDeleteMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnDeleteMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be false before ignoring the delete value
        /// </summary>
        public BulkOperationOptions IgnoreOnDeleteMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnDeleteMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be true before ignoring the update value
        /// </summary>
        public BulkOperationOptions IgnoreOnUpdateMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnUpdateMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be false before ignoring the update value
        /// </summary>
        public BulkOperationOptions IgnoreOnUpdateMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnUpdateMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be true before ignoring the synchronize value
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeMatchedAndConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeMatchedAndConditionNames = value);

            return this;
        }

        /// <summary>
        /// List of column name for the condition to be false before ignoring the synchronize value
        /// </summary>
        public BulkOperationOptions IgnoreOnSynchronizeMatchedAndOneNotConditionNames(List<string> value)
        {
            AddBulkOperationAction(it => it.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceOnMergeUpdateNames(List<string> value)
        {
            // These coalesce name lists are separate from both the Expression forms and the Lambda
            // forms. All three can be recorded for one operation.
            AddBulkOperationAction(it => it.CoalesceOnMergeUpdateNames = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceDestinationOnMergeUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.CoalesceDestinationOnMergeUpdateNames = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceOnSynchronizeUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.CoalesceOnSynchronizeUpdateNames = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceDestinationOnSynchronizeUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.CoalesceDestinationOnSynchronizeUpdateNames = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the incomming value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceOnUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.CoalesceOnUpdateNames = value);

            return this;
        }

        /// <summary>
        ///     A list of column name where the destination value is prioritized unless it's null or empty.
        /// </summary>
        public BulkOperationOptions CoalesceDestinationOnUpdateNames(List<string> value)
        {
            AddBulkOperationAction(it => it.CoalesceDestinationOnUpdateNames = value);

            return this;
        }
        #endregion
    }
}
