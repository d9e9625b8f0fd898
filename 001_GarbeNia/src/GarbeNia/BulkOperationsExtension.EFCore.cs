using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the coalesce on update.
        /// </summary>
        /// <value>The coalesce on update.</value>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression
        {
            // Write-only property: the value is not stored on this object but captured in a lambda
            // appended to AutoMapperPostConfigAction. Nothing reaches the bulk operation until
            // that delegate is invoked on it, so reading the option back from here is impossible
            // by design.
            set { this.AutoMapperPostConfigAction += i => i.CoalesceOnUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on update.
        /// </summary>
        /// <value>The coalesce destination on update.</value>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            // Assigning twice adds two actions to the multicast delegate. Both run in order when
            // the options are applied, so the second value overwrites the first; for example,
            // setting an expression to A and then to B leaves B.
            set { this.AutoMapperPostConfigAction += i => i.CoalesceDestinationOnUpdateExpression = value; }
        }
        /// <summary>
        /// Gets or sets the on merge update input.
        /// </summary>
        /// <value>The on merge update input.</value>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.OnMergeUpdateInputExpression = value; }
        }
        /// <summary>
        /// Gets or sets the on merge insert input.
        /// </summary>
        /// <value>The on merge insert input.</value>
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.OnMergeInsertInputExpression = value; }
        }
        /// <summary>
        /// Gets or sets the on synchronize update input.
        /// </summary>
        /// <value>The on synchronize update input.</value>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.OnSynchronizeUpdateInputExpression = value; }
        }
        /// <summary>
        /// Gets or sets the on synchronize insert input.
        /// </summary>
        /// <value>The on synchronize insert input.</value>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.OnSynchronizeInsertInputExpression = value; }
        }
        /// <summary>
        /// Gets or sets the column staging table formula.
        /// </summary>
        /// <value>The column staging table formula.</value>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnStagingTableFormulaExpression = value; }
        }

        /// <summary>
        /// Gets or sets the column mappings.
        /// </summary>
        /// <value>The column mappings.</value>
        public List<ColumnMapping> ColumnMappings
        {
            // The list reference is captured, not its contents. Items added to or removed from the
            // same list after this assignment are what the bulk operation sees when the deferred
            // action runs.
            set { this.AutoMapperPostConfigAction += i => i.ColumnMappings = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use coalesce or not in a operation.
        /// </summary>
        /// <value><c>true</c> if on merge update user coalesce; otherwise, <c>false</c>.</value>
        public bool OnMergeUpdateUseCoalesce
        {
            set { this.AutoMapperPostConfigAction += i => i.OnMergeUpdateUseCoalesce = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to use coalesce or not in a operation.
        /// </summary>
        /// <value><c>true</c> if on merge update user coalesce destination; otherwise, <c>false</c>.</value>
        public bool OnMergeUpdateUseCoalesceDestination
        {
            set { this.AutoMapperPostConfigAction += i => i.OnMergeUpdateUseCoalesceDestination = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to use an internal transaction on the operation.
        /// </summary>
        /// <value><c>true</c> if use internal transaction; otherwise, <c>false</c>.</value>
        public bool UseInternalTransaction
        {
            // A boolean is captured by value at assignment time, so later changes to the caller's
            // variable have no effect.
            set { this.AutoMapperPostConfigAction += i => i.UseInternalTransaction = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use coalesce or not in a operation.
        /// </summary>
        /// <value><c>true</c> if on update user coalesce; otherwise, <c>false</c>.</value>
        public bool OnUpdateUseCoalesce
        {
            set { this.AutoMapperPostConfigAction += i => i.OnUpdateUseCoalesce = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to use coalesce or not in a operation.
        /// </summary>
        /// <value><c>true</c> if on update user coalesce destination; otherwise, <c>false</c>.</value>
        public bool OnUpdateUseCoalesceDestination
        {
            set { this.AutoMapperPostConfigAction += i => i.OnUpdateUseCoalesceDestination = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to use coalesce or not in a operation.
        /// </summary>
        /// <value><c>true</c> if on synchronize update user coalesce; otherwise, <c>false</c>.</value>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            set { this.AutoMapperPostConfigAction += i => i.OnSynchronizeUpdateUseCoalesce = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to use coalesce or not in a operation.
        /// </summary>
        /// <value><c>true</c> if on synchronize update user coalesce destination; otherwise, <c>false</c>.</value>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            set { this.AutoMapperPostConfigAction += i => i.OnSynchronizeUpdateUseCoalesceDestination = value; }
        }

        /// <summary>
        /// Gets or sets the type of the automatic map.
        /// </summary>
        /// <value>The type of the automatic map.</value>
        public AutoMapType AutoMap
        {
            // The enum value is captured by value at assignment time.
            set { this.AutoMapperPostConfigAction += i => i.AutoMap = value; }
        }
        /// <summary>
        /// Gets or sets the type of the default value resolution.
        /// </summary>
        /// <value>The type of the default value resolution.</value>
        public DefaultValueResolutionType DefaultValueResolution
        {
            set { this.AutoMapperPostConfigAction += i => i.DefaultValueResolution = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to match names with underscores.
        /// </summary>
        /// <value><c>true</c> if enable underscores; otherwise, <c>false</c>.</value>
        public bool MatchNamesWithUnderscores
        {
            set { this.AutoMapperPostConfigAction += i => i.MatchNamesWithUnderscores = value; }
        }
        /// <summary>
        /// Gets or sets the match name factory.
        /// </summary>
        /// <value>The match name factory.</value>
        public Func<string, string> MatchNameFactory
        {
            // The factory is invoked later by the bulk operation. An exception thrown inside it
            // surfaces during the operation, not at this assignment.
            set { this.AutoMapperPostConfigAction += i => i.MatchNameFactory = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to use smart match names.
        /// </summary>
        /// <value><c>true</c> if enable smart match names; otherwise, <c>false</c>.</value>
        public bool UseSmartMatchNames
        {
            set { this.AutoMapperPostConfigAction += i => i.UseSmartMatchNames = value; }
        }
        /// <summary>
        /// <para>☕ Expert Feature</para>
        /// <para>Gets or sets the name of the key to use for an external container.</para>
        /// <para>Supports BulkInsert, BulkUpdate, BulkDelete, BulkMerge, and BulkSynchronize.</para>
        /// </summary>
        /// <value>The name of the automatic map key.</value>
        public string AutoMapKeyName
        {
            // A string assigned here is forwarded unchanged. Any validation of the name happens
            // only on the bulk operation side, if at all.
            set { this.AutoMapperPostConfigAction += i => i.AutoMapKeyName = value; }
        }
        /// <summary>
        /// <para>☕ Expert Feature</para>
        /// <para>Gets or sets the define the names of identity properties that are mapped as input.</para>
        /// <para>Supports BulkUpdate, BulkMerge, and BulkSynchronize.</para>
        /// </summary>
        /// <remarks>
        /// This is a replace list. When this property is not null, the AutoMap will ignore this property.
        /// </remarks>
        /// <value>The enumeration of all column.</value>
        public List<string> ColumnInputNames
        {
            // Captured by reference like every list option, so mutating the list later still
            // affects the operation that applies it.
            set { this.AutoMapperPostConfigAction += i => i.ColumnInputNames = value; }
        }
        /// <summary>
        /// <para>☕ Expert Feature</para>
        /// <para>Gets or sets the define the names of identity properties that are mapped as input/output.</para>
        /// <para>Supports BulkUpdate, BulkMerge, and BulkSynchronize.</para>
        /// </summary>
        /// <remarks>
        /// This is a replace list. When this property is not null, the AutoMap will ignore this property.
        /// </remarks>
        public string AutoMapIdentityName
        {
            set { this.AutoMapperPostConfigAction += i => i.AutoMapIdentityName = value; }
        }
        /// <summary>
        /// <para>☕ Expert Feature</para>
        /// <para>Gets or sets the define the names of identity properties that are mapped as input/output.</para>
        /// <para>Supports BulkUpdate, BulkMerge, and BulkSynchronize.</para>
        /// </summary>
        /// <remarks>
        /// This is a replace list. When this property is not null, the AutoMap will ignore this property.
        /// </remarks>
        /// <value>The enumeration of all column.</value>
        public List<string> ColumnInputOutputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnInputOutputNames = value; }
        }
        /// <summary>
        /// <para>☕ Expert Feature</para>
        /// <para>Gets or sets the define the names of identity properties that are output only.</para>
        /// <para>Supports BulkMerge, BulkSynchronize, and BulkAddOrUpdate.</para>
        /// </summary>
        /// <remarks>
        /// This is a replace list. When this property is not null, the AutoMap will ignore this property.
        /// </remarks>
        public List<string> ColumnOutputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnOutputNames = value; }
        }
        /// <summary>
        /// Gets or sets the define the names of properties that are mapped as input with add or update.
        /// </summary>
        public List<string> ColumnAddOrUpdateInputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnAddOrUpdateInputNames = value; }
        }
        /// <summary>
        /// Gets or sets the define the names of properties that are mapped as input/output with add or update.
        /// </summary>
        public List<string> ColumnAddOrUpdateInputOutputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnAddOrUpdateInputOutputNames = value; }
        }

        /// <summary>
        /// Gets or sets the define the names of properties that are output only with add or update.
        /// </summary>
        public List<string> ColumnAddOrUpdateOutputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnAddOrUpdateOutputNames = value; }
        }

        /// <summary>
        /// Gets or sets the define the names of properties that are used for QueryFilter. Can be use to override default primary key name.
        /// </summary>
        public List<string> QueryFilterPrimaryKeyNames
        {
            set { this.AutoMapperPostConfigAction += i => i.QueryFilterPrimaryKeyNames = value; }
        }

        /// <summary>
        /// Gets or sets the define the names of properties that are mapped as primary key.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnPrimaryKeyNames = value; }
        }
        /// <summary>
        /// Gets or sets the define the names of properties that are mapped as delete key in synchronize.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnSynchronizeDeleteKeySubsetNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnMergeInsertNames = value; }
        }
        /// <summary>
        /// Gets or sets the expression to customize AtuoMap keys for merge only.
        /// </summary>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.AutoMapKeyExpression = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on merge update.
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnMergeUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on synchronize insert.
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnSynchronizeInsertNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on synchronize update.
        /// </summary>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnSynchronizeUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on insert.
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnInsertNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on update.
        /// </summary>
        public List<string> IgnoreOnUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on merge.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.MergeMatchedAndConditionNames = value; }

        }
        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on merge.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.MergeMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on update.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.UpdateMatchedAndConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on update.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.UpdateMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on delete.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.DeleteMatchedAndConditionNames = value; }
        }

        /// <summary>
        /// Gets or sets the identity expression.
        /// </summary>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            set { this.AutoMapperPostConfigAction += i => i.AutoMapIdentityExpression = value; }
        }

        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on delete.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.DeleteMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on synchronize.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.SynchronizeMatchedAndConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on synchronize.
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.SynchronizeMatchedAndOneNotConditionNames = value; }
        }
        
        /// <summary>
        /// Gets or sets all the column matched with a and condition on merge and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnMergeMatchedAndConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on merge and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnMergeMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on delete and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnDeleteMatchedAndConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on delete and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnDeleteMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on delete and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnUpdateMatchedAndConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on delete and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnUpdateMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column matched with a and condition on delete and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnSynchronizeMatchedAndConditionNames = value; }
        }

        /// <summary>
        /// Deferred like the documented options; the factory is stored on the bulk operation only
        /// when AutoMapperPostConfigAction runs.
        /// </summary>
        public Func<string, object, object> AutoMapValueFactory
        {
            set { this.AutoMapperPostConfigAction += i => i.AutoMapValueFactory = value; }
        }

        /// <summary>
        /// Gets or sets all the column matched with a and one not condition on delete and ignored on merge insert.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on merge update.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.CoalesceOnMergeUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on merge update.
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.CoalesceDestinationOnMergeUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on synchronize update.
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.CoalesceOnSynchronizeUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on synchronize update.
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.CoalesceDestinationOnSynchronizeUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on update.
        /// </summary>
        public List<string> CoalesceOnUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.CoalesceOnUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on update.
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames
        {
            set { this.AutoMapperPostConfigAction += i => i.CoalesceDestinationOnUpdateNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on merge update.
        /// </summary>
        public List<string> OnMergeUpdateInputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.OnMergeUpdateInputNames = value; }
        }
        /// <summary>
        /// Gets or sets all the property ignored on merge insert.
        /// </summary>
        public List<string> OnMergeInsertInputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.OnMergeInsertInputNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignored on synchronize update.
        /// </summary>
        public List<string> OnSynchronizeUpdateInputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.OnSynchronizeUpdateInputNames = value; }
        }


        /// <summary>
        /// The builder delegate is forwarded unchanged; it runs whenever the bulk operation decides
        /// to call it, with its own arguments.
        /// </summary>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            set { this.AutoMapperPostConfigAction += i => i.AutoMapColumnBuilder = value; }
        }

        /// <summary>
        /// Gets or sets the on synchronize insert.
        /// </summary>
        /// <value>The on synchronize insert input names.</value>
        public List<string> OnSynchronizeInsertInputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.OnSynchronizeInsertInputNames = value; }
        }
        /// <summary>
        /// Gets or sets all the column ignore on ColumnStagingTableFormulaNames.
        /// </summary>
        /// <value>The column staging tables name.</value>
        public List<string> ColumnStagingTableFormulaNames
        {
            set { this.AutoMapperPostConfigAction += i => i.ColumnStagingTableFormulaNames = value; }
        }

        /// <summary>
        /// Gets or sets all the column ignore on output.
        /// </summary>
        /// <value>The column ignore output.</value>
        public List<string> IgnoreColumnOutputNames
        {
            set { this.AutoMapperPostConfigAction += i => i.IgnoreColumnOutputNames = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to automatically generate a column for row index in insert and update bulk operation.
        /// </summary>
        /// <value><c>true</c> if automatic add row index; otherwise, <c>false</c>.</value>
        public bool CommandParameterAddRowIndex
        {
            set { this.AutoMapperPostConfigAction += i => i.CommandParameterAddRowIndex = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to automatically generate a column for row index in insert and update bulk operation.
        /// </summary>
        /// <value>The name of the row index.</value>
        public string CommandParameterPrefix
        {
            set { this.AutoMapperPostConfigAction += i => i.CommandParameterPrefix = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically generate a column for row index in insert and update bulk operation.
        /// </summary>
        /// <value>The name of the row index.</value>
        public string CommandParameterSuffix
        {
            set { this.AutoMapperPostConfigAction += i => i.CommandParameterSuffix = value; }
        }

        /// <summary>
        /// <para>Only available for SqlServer.</para>
        /// <para>Gets or sets a value indicating whether to compile the insert command. Setting to true might result in slightly better performance in some scenarios. Setting it to false will result in the insert command being strongly typed which result in better debug capabilities.</para>
        /// <para>If you're using this value to experiment with performance improvement, please feedback results so we can share them with everyone.</para>
        /// </summary>
        /// <value><c>true</c> if use compile; otherwise, <c>false</c>.</value>
        public bool UseCompile
        {
            set { this.AutoMapperPostConfigAction += i => i.UseCompile = value; }
        }

        /// <summary>
        /// <para>Gets or sets a value indicating whether to enable locking during the bulk operation. True will enable lock in SqlServer (HOLDLOCK, UPDLOCK).</para>
        /// </summary>
        /// <value><c>true</c> if enable concurrency for bulk operation; otherwise, <c>false</c>.</value>
        public bool EnableConcurrencyForBulkOperation
        {
            // Only the flag is forwarded; any locking happens on the bulk operation side.
            set { this.AutoMapperPostConfigAction += i => i.EnableConcurrencyForBulkOperation = value; }
        }

        /// <summary>
        /// Gets or sets the used connection to bulk insert the entities. If the value is null, the Context.Database.GetDbConnection() method is used.
        /// </summary>
        /// <value>The connection.</value>
        public DbConnection Connection
        {
            // Assigning null is also recorded and replayed. A later null overwrites an earlier
            // connection instead of being skipped.
            set { this.AutoMapperPostConfigAction += i => i.Connection = value; }
        }
        /// <summary>
        /// <para>Value used to get a connection from a connection name.</para>
        /// </summary>
        public string ConnectionName
        {
            // ConnectionName, ConnectionString, ConnectionFactory and DataSource are each
            // forwarded independently. Which one wins is decided by the bulk operation, not by the
            // order of assignment here.
            set { this.AutoMapperPostConfigAction += i => i.ConnectionName = value; }
        }

        /// <summary>
        /// <para>Value in priority over a connection name.</para>
        /// </summary>
        public string ConnectionString
        {
            set { this.AutoMapperPostConfigAction += i => i.ConnectionString = value; }
        }

        /// <summary>
        /// Value in priority over a connection name.
        /// </summary>
        public Func<DbConnection> ConnectionFactory
        {
            // The factory is not called here. Any connection it creates is produced later, on the
            // bulk operation side.
            set { this.AutoMapperPostConfigAction += i => i.ConnectionFactory = value; }
        }

        /// <summary>
        /// Value used to specify to use a specific provider when a connection is passed.<br />
        /// Will be ignored if the <see cref="Connection"/> property is undefined.
        /// </summary>
        public CustomProvider CustomProvider
        {
            // Forwarded even when Connection is never set. This class performs no check between
            // the two.
            set { this.AutoMapperPostConfigAction += i => i.CustomProvider = value; }
        }

        /// <summary>
        /// Value in priority over a connection name and connection string.
        /// </summary>
        public object DataSource
        {
            set { this.AutoMapperPostConfigAction += i => i.DataSource = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the BulkOperation log is included in a Log.txt file in the same directory as the application on the machine where the operation is executed.
        /// <para>Don't forget to call the ReadDebugLog() method to display the content of the Log.txt in the Console Window.</para>
        /// </summary>
        public bool Debug1
        {
            // Only the flag is forwarded; nothing in this setter touches the file system.
            set { this.AutoMapperPostConfigAction += i => i.Debug1 = value; }
        }

        /// <summary>
        /// Gets or sets the name of the destination table.
        /// If this value is null the entity name is used.
        /// </summary>
        public string DestinationTableName
        {
            set { this.AutoMapperPostConfigAction += i => i.DestinationTableName = value; }
        }

        /// <summary>
        /// Gets or sets the name of the destination schema.
        /// </summary>
        public string DestinationSchemaName
        {
            set { this.AutoMapperPostConfigAction += i => i.DestinationSchemaName = value; }
        }

        /// <summary>
        /// DisableDotCheckForEscape
        /// Some provider requore table schema to be escaped when a "." is used. Since they are a possibility to not have any input, the dot is used to check if escape is necessary. Setting this value to true will escape any dot found.
        /// </summary>
        public bool DisableDotCheckForEscapeTableName
        {
            set { this.AutoMapperPostConfigAction += i => i.DisableDotCheckForEscapeTableName = value; }
        }
        /// <summary>
        /// Gets or sets the batch delay interval.
        /// </summary>
        /// <value>The batch delay interval.</value>
        public int BatchDelayInterval
        {
            // The integer is forwarded as given. Zero or negative values are not rejected here.
            set { this.AutoMapperPostConfigAction += i => i.BatchDelayInterval = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use advanced performance insert for TPH and TPT.
        /// </summary>
        public bool EFCoreUsePerTableIdentity
        {
            set { this.AutoMapperPostConfigAction += i => i.EFCoreUsePerTableIdentity = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use Legacy Batch Operation. Not Recommend. Will not support new features.
        /// </summary>
        public bool UseLegacyBatchOperation
        {
            set { this.AutoMapperPostConfigAction += i => i.UseLegacyBatchOperation = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include the graph of entities from the include navigation properties.
        /// </summary>
        public bool IncludeGraph
        {
            set { this.AutoMapperPostConfigAction += i => i.IncludeGraph = value; }
        }

        /// <summary>
        /// Gets or sets the include graph operation builder.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            set { this.AutoMapperPostConfigAction += i => i.IncludeGraphOperationBuilder = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include the graph of entities from the include navigation properties using the legacy model.
        /// </summary>
        public bool LegacyIncludeGraph
        {
            set { this.AutoMapperPostConfigAction += i => i.LegacyIncludeGraph = value; }
        }

        /// <summary>
        /// Gets or sets the size of the batch.
        /// Values below 200 are automatically updated to 200.
        /// </summary>
        /// <value>The size of the batch.</value>
        public int BatchSize
        {
            // The raw value is forwarded. Any raising of small values to a minimum happens on the
            // bulk operation, not in this setter.
            set { this.AutoMapperPostConfigAction += i => i.BatchSize = value; }
        }

        /// <summary>
        /// Gets or sets a action invoked before an entities or an owned entity is added to a pending list for a TRee and TPH hierarchy.
        /// The integer value represent a counter for the current order the entity was added.
        /// </summary>
        public Action<IEntityType, int> MoveUp
        {
            // The action is stored on the bulk operation and invoked from there, with the entity
            // type and its running order counter.
            set { this.AutoMapperPostConfigAction += i => i.MoveUp = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the destination entity is the input entity.
        /// </summary>
        public bool AutoMapOutputDirection
        {
            set { this.AutoMapperPostConfigAction += i => i.AutoMapOutputDirection = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to map shadow foreign keys (with a navigation property) to entities.
        /// </summary>
        public bool DisableColumnPrimaryKeyAutoInput
        {
            set { this.AutoMapperPostConfigAction += i => i.DisableColumnPrimaryKeyAutoInput = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to get the shadow value from Tracking.
        /// </summary>
        public bool DisableGetShadowValueFromTracking
        {
            set { this.AutoMapperPostConfigAction += i => i.DisableGetShadowValueFromTracking = value; }
        }

        /// <summary>
        /// Gets or sets the number of command to combine to call max identity on SqlServer.
        /// </summary>
        public int CombineMaxCommand
        {
            set
            {
                // Same deferred pattern as the single-line setters. The block body changes nothing
                // about when or how the value is applied.
                this.AutoMapperPostConfigAction += i => i.CombineMaxCommand = value;
            }
        }

        /// <summary>
        /// Gets or sets a value to disable the inserting the primary key.
        /// </summary>
        public bool InternalDisableSetUsedValueForForeignKey
        {
            set { this.AutoMapperPostConfigAction += i => i.InternalDisableSetUsedValueForForeignKey = value; }
        }

        /// <summary>
        /// Gets or sets how to resolve default values when checking explicit keys.
        /// </summary>
        public Z.EntityFramework.Extensions.ExplicitValueResolutionMode ExplicitValueResolutionMode
        {
            set { this.AutoMapperPostConfigAction += i => i.ExplicitValueResolutionMode = value; }
        }
        /// <summary>
        /// Gets or sets the batch timeout.
        /// </summary>
        /// <value>The batch timeout.</value>
        public int BatchTimeout
        {
            // Forwarded unchanged; this setter does not interpret the units or range of the
            // timeout.
            set { this.AutoMapperPostConfigAction += i => i.BatchTimeout = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to disable the automatic value of CURRENT_DATE, CURRENT_TIME, CURRENT_TIMESTAMP and NOW values.<br />
        /// On batch delete, the autogenerate of value add a join with the current table complicating the delete operation.
        /// </summary>
        public bool DisableValueGenerated
        {
            set { this.AutoMapperPostConfigAction += i => i.DisableValueGenerated = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to accept all changes on DbContext if operation is successful.
        /// </summary>
        public bool AcceptAllChangesOnSuccess
        {
            // The flag is forwarded, and the bulk operation decides whether to act on it.
            set { this.AutoMapperPostConfigAction += i => i.AcceptAllChangesOnSuccess = value; }
        }

        /// <summary>
        /// Configure the batch delete options.
        /// </summary>
        public Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilder
        {
            // The builder is stored and invoked by the operation that performs the batch delete.
            set { this.AutoMapperPostConfigAction += i => i.BatchDeleteBuilder = value; }
        }

        /// <summary>
        /// Configure the batch update options.
        /// </summary>
        public Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilder
        {
            // The builder is stored and invoked by the operation that performs the batch update.
            set { this.AutoMapperPostConfigAction += i => i.BatchUpdateBuilder = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the context is in memory.
        /// </summary>
        public bool IsEFCoreInMemory
        {
            set { this.AutoMapperPostConfigAction += i => i.IsEFCoreInMemory = value; }
        }

        /// <summary>
        /// The context reference is captured. If it is disposed before the options are applied and
        /// used, the bulk operation receives a disposed context.
        /// </summary>
        public DbContext InMemoryContext
        {
            set { this.AutoMapperPostConfigAction += i => i.InMemoryContext = value; }
        }

        /// <summary>
        /// Captured by reference in the same way as InMemoryContext.
        /// </summary>
        public DbContext OriginalContext
        {
            set { this.AutoMapperPostConfigAction += i => i.OriginalContext = value; }
        }

        /// <summary>
        /// The factory is forwarded, not invoked. The contexts it returns are created on demand by
        /// the bulk operation.
        /// </summary>
        public Func<DbContext, DbContext> ContextFactory
        {
            set { this.AutoMapperPostConfigAction += i => i.ContextFactory = value; }
        }

        /// <summary>
        /// This is forwarded as a property of the bulk operation itself. It is separate from
        /// AutoMapperPostConfigAction, which is the delegate that carries all of these assignments.
        /// </summary>
        public Action<BulkOperation> PostConfiguration
        {
            set { this.AutoMapperPostConfigAction += i => i.PostConfiguration = value; }
        }

        /// <summary>
        /// Every compact setter below follows the same rule. Each assignment appends one more
        /// action, and the last assignment in call order decides the value on the bulk operation.
        /// </summary>
        public bool AllowConcurrency { set { this.AutoMapperPostConfigAction += i => i.AllowConcurrency = value; } }
        public int StreamSize { set { this.AutoMapperPostConfigAction += i => i.StreamSize = value; } }
        public bool UseStream { set { this.AutoMapperPostConfigAction += i => i.UseStream = value; } }
        public ErrorModeType ErrorMode { set { this.AutoMapperPostConfigAction += i => i.ErrorMode = value; } }
        /// <summary>
        /// The caller's list instance is handed on as is. If the bulk operation adds errors to it,
        /// they land in that same list, so the caller can keep a reference to read them afterwards.
        /// </summary>
        public List<BulkOperationError> Errors { set { this.AutoMapperPostConfigAction += i => i.Errors = value; } }
        public CaseSensitiveType CaseSensitive { set { this.AutoMapperPostConfigAction += i => i.CaseSensitive = value; } }
        /// <summary>
        /// Executing and executed hooks are forwarded as plain assignments. A second assignment
        /// replaces the first on the bulk operation rather than combining with it, because the
        /// deferred lambda uses = and not +=.
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuting { set { this.AutoMapperPostConfigAction += i => i.BulkOperationExecuting = value; } }
        public Action<BulkOperation> BulkOperationExecuted { set { this.AutoMapperPostConfigAction += i => i.BulkOperationExecuted = value; } }
        public Action<BulkOperation> DeleteFromQueryExecuted { set { this.AutoMapperPostConfigAction += i => i.DeleteFromQueryExecuted = value; } }

        /// <summary>
        ///  Force the validation of the rows affected when executing the event. Default value is false.
        ///  Affected rows with merge can be difficult on some providers like SqlServer.
        /// </summary>
        public bool ForceRowsAffectedValidation
        {
            set { this.AutoMapperPostConfigAction += i => i.ForceRowsAffectedValidation = value; }
        }

        /// <summary>
        /// Gets or sets a merge staging table filter formula. Example: "file_name = 'data.csv' and server = '..." 
        /// </summary>
        public string MergeStagingTableFilterFormula
        {
            // The formula string is forwarded verbatim, so the caller controls its text.
            set { this.AutoMapperPostConfigAction += i => i.MergeStagingTableFilterFormula = value; }
        }

        /// <summary>
        /// Gets or sets a insert staging table filter formula. Example: "file_name = 'data.csv' and server = '..." 
        /// </summary>
        public string InsertStagingTableFilterFormula
        {
            set { this.AutoMapperPostConfigAction += i => i.InsertStagingTableFilterFormula = value; }
        }

        /// <summary>
        /// Gets or sets a update staging table filter formula. Example: "file_name = 'data.csv' and server = '..." 
        /// </summary>
        public string UpdateStagingTableFilterFormula
        {
            set { this.AutoMapperPostConfigAction += i => i.UpdateStagingTableFilterFormula = value; }
        }

        /// <summary>
        /// Gets or sets a delete staging table filter formula. Example: "file_name = 'data.csv' and server = '..." 
        /// </summary>
        public string DeleteStagingTableFilterFormula
        {
            set { this.AutoMapperPostConfigAction += i => i.DeleteStagingTableFilterFormula = value; }
        }

        /// <summary>
        /// Gets or sets a synchronize destination table filter formula. Example: "file_name = 'data.csv' and server = '..." 
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula
        {
            // Forwarded verbatim like the staging filters; it targets the destination table
            // instead of the staging table.
            set { this.AutoMapperPostConfigAction += i => i.SynchronizeDeleteDestinationTableFilterFormula = value; }
        }
    }
}
