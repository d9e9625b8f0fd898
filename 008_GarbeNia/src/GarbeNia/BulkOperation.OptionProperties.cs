using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    ///     An object used to configure how the action will be done.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        ///     Set a SqlBulkCopyOptions property by using a SqlServerBulkOptions.
        ///     Once set,  SqlBulkCopyOptions value cannot be changed.
        /// </summary>
        public InternalOptions InternalOptions
        {
            get => InternalOptionsValue;
            set => InternalOptionsValue = value;
        }

        /// <summary>
        ///     Indicates whether you want to use OVERRIDING SYSTEM VALUE while INSERT data to PostgreSQL
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue
        {
            get => ShowProgress;
            set => ShowProgress = value;
        }

        /// <summary>
        ///     Indicates whether you want to use OVERRIDING USER VALUE while INSERT data to PostgreSQL
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue
        {
            get => CheckConstraints;
            set => CheckConstraints = value;
        }

        /// <summary>
        ///     Timeout for binary import data to PostgreSQL.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            get => Timeout;
            set => Timeout = value;
        }

        /// <summary>
        ///     Indicates whether you want to use ON CONFLICT DO NOTHING while INSERT data to PostgreSQL
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            get => FireTriggers;
            set => FireTriggers = value;
        }

        /// <summary>
        ///     Indicates whether you want to use ON CONFLICT DO UPDATE while INSERT data to PostgreSQL
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
        {
            get => ReturnIdentity;
            set => ReturnIdentity = value;
        }

        /// <summary>
        ///     Indicates whether you want to use TIME ZONE while creating schema in PostgreSQL
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            get => CheckUniqueness;
            set => CheckUniqueness = value;
        }

        /// <summary>
        ///     Indicates whether you want to disable the specialized CAST for identity to avoid possible error
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            get => KeepNulls;
            set => KeepNulls = value;
        }

        /// <summary>
        ///     Indicates whether you want to use new implementation for GetInformationSchema in PostgreSQL
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            get => LockTable;
            set => LockTable = value;
        }

        public bool UsePostgreSqlUnprepare
        {
            get => SkipDefaults;
            set => SkipDefaults = value;
        }

        internal bool IsPostgreSqlEnabled
        {
            get => hasRun;
            set => hasRun = value;
        }

        /// <summary>
        ///     Gets or sets the type of automap.
        /// </summary>
        /// <value>
        ///     The type of automap.
        /// </value>
        public AutoMapType AutoMap
        {
            get => AutoMapMode;
            set => AutoMapMode = value;
        }

        /// <summary>
        ///     Gets or sets the name of the automap key.
        /// </summary>
        /// <value>
        ///     The name of the automap key.
        /// </value>
        public string AutoMapKeyName
        {
            get => IncludeColumnNames;
            set => IncludeColumnNames = value;
        }

        /// <summary>
        ///     Gets or sets the name of the automap identity.
        /// </summary>
        /// <value>
        ///     The name of the automap identity.
        /// </value>
        public string AutoMapIdentityName
        {
            get => ExcludeColumnNames;
            set => ExcludeColumnNames = value;
        }

        /// <summary>
        ///     Gets or sets the automap key expression.
        /// </summary>
        /// <value>
        ///     The automapKeyExpression.
        /// </value>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // Explicit cast on read: null comes back as null, and a stored selector that is not an
            // Expression<Func<object, object>> throws InvalidCastException. The setter stores the
            // value without a cast.
            get => (Expression<Func<object, object>>)IncludeColumnSelector;
            set => IncludeColumnSelector = value;
        }

        /// <summary>
        ///     Gets or sets the automap identity expression.
        /// </summary>
        /// <value>
        ///     The automapIdentityExpression.
        /// </value>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // Same read rule as AutoMapKeyExpression: null passes through, and any other stored
            // expression type throws InvalidCastException.
            get => (Expression<Func<object, object>>)ExcludeColumnSelector;
            set => ExcludeColumnSelector = value;
        }

        /// <summary>
        ///     Gets or sets the automap value factory.
        /// </summary>
        /// <value>
        ///     The automap value factory.
        /// </value>
        public Func<string, object, object> AutoMapValueFactory
        {
            get => ValueConverter;
            set => ValueConverter = value;
        }

        /// <summary>
        ///     Custom column builder for automap feature.
        ///     1) Column name
        ///     2) Column mapping Edit the automap column mapping
        /// </summary>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            get => ColumnMapper;
            set => ColumnMapper = value;
        }

        /// <summary>
        ///     Sets the delay (in milliseconds) between batches.
        /// </summary>
        /// <value>
        ///     The batch delay interval.
        /// </value>
        public int BatchDelayInterval
        {
            // Milliseconds per the summary, so 2000 is a two-second pause between batches. The
            // setter does no range check.
            get => BatchDelayValue;
            set => BatchDelayValue = value;
        }

        /// <summary>
        ///     Sets the count of rows (batch wise) to be updated.
        /// </summary>
        /// <value>
        ///     1) 0: All rows at once. <para />
        ///     2) &gt;= 1: Batch with row count.
        /// </value>
        public int BatchSize
        {
            // Stored as given, with no range check. Under the summary's rule, 0 sends every row at
            // once, and 1000 over 2500 rows gives batches of 1000, 1000 and 500.
            get => BatchSize2;
            set => BatchSize2 = value;
        }

        /// <summary>
        ///     Sets the maximum command allowed to be combined together.
        /// </summary>
        /// <value>
        ///     <para>0: No maximum allowed</para>
        ///     <para>Any other values: force the maximum number of command a</para>
        ///     time
        /// </value>
        public int CombineMaxCommand
        {
            // Per the summary, 0 means no limit and any other value caps how many commands run
            // together. The value is stored unchecked.
            get => DefaultBatchSizeValue;
            set => DefaultBatchSizeValue = value;
        }

        /// <summary>
        ///     The timeout in second for an operation.
        /// </summary>
        public int BatchTimeout
        {
            get => CommandTimeout;
            set
            {
                CommandTimeout = value;
                // Every assignment also overwrites EnableStreaming, so the timeout decides it: 0
                // turns it on, and any other value, such as 30, turns it off. CommandTimeout is
                // stored first so the comparison sees the new value.
                EnableStreaming = CommandTimeout == 0;
            }
        }

        /// <summary>
        ///     The CaseSensitive configuration option used to configure member's
        ///     name matching.
        /// </summary>
        public CaseSensitiveType CaseSensitive
        {
            get => CaseSensitivity;
            set => CaseSensitivity = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be considered as an input.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> ColumnInputNames
        {
            get => ColumnList01;
            set => ColumnList01 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be considered as an input output.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> ColumnInputOutputNames
        {
            get => ColumnList02;
            set => ColumnList02 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be considered as an output.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> ColumnOutputNames
        {
            get => ColumnList03;
            set => ColumnList03 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be considered as primary key.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> ColumnPrimaryKeyNames
        {
            get => ColumnList04;
            set => ColumnList04 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be considered as a subset of
        ///     primary key.
        ///     <para />
        ///     For example, let say a key contains both <c>CompanyId</c> and
        ///     <c>DepartmentId</c>.
        ///     If <c>CompanyId</c> is in the synchronize primary key,
        ///     the synchronize delete scope will be all row having <c>CompanyId</c>
        ///     without applying <c>DepartmentId</c> to the conditional expression.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get => ColumnList05;
            set => ColumnList05 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with insert and
        ///     update operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreOnMergeInsertNames
        {
            get => ColumnList06;
            set => ColumnList06 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with update during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreOnMergeUpdateNames
        {
            get => ColumnList07;
            set => ColumnList07 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with synchronize
        ///     insert operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            get => ColumnList08;
            set => ColumnList08 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with synchronize
        ///     with update operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            get => ColumnList09;
            set => ColumnList09 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with insert
        ///     operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreOnInsertNames
        {
            get => ColumnList10;
            set => ColumnList10 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with update during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreOnUpdateNames
        {
            get => ColumnList11;
            set => ColumnList11 = value;
        }

        /// <summary>
        ///     Gets or sets the and/or condition to be used during the
        ///     operation.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            get => ColumnList12;
            set => ColumnList12 = value;
        }

        /// <summary>
        ///     Gets or sets the one or not condition to be used during
        ///     the operation.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            get => ColumnList13;
            set => ColumnList13 = value;
        }

        /// <summary>
        ///     Gets or sets the and condition to be used during the operation.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            get => ColumnList14;
            set => ColumnList14 = value;
        }

        /// <summary>
        ///     Gets or sets the one or not condition to be used during the
        ///     operation.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            get => ColumnList15;
            set => ColumnList15 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a and condition to be used
        ///     during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> DeleteMatchedAndConditionNames
        {
            get => ColumnList16;
            set => ColumnList16 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a one or not condition to be
        ///     used during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get => ColumnList17;
            set => ColumnList17 = value;
        }

        /// <summary>
        ///     Gets or sets the and condition to be used during the operation.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            get => ColumnList18;
            set => ColumnList18 = value;
        }

        /// <summary>
        ///     Gets or sets the one or not condition to be used during the
        ///     operation.
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames
        {
            get => ColumnList19;
            set => ColumnList19 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a and condition to be
        ///     ignored during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            get => ColumnList20;
            set => ColumnList20 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a one or not condition to be
        ///     ignored during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            get => ColumnList21;
            set => ColumnList21 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a and condition to be
        ///     ignored during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            get => ColumnList22;
            set => ColumnList22 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a one or not condition to be
        ///     ignored during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            get => ColumnList23;
            set => ColumnList23 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a and condition to be ignored
        ///     during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames
        {
            get => ColumnList24;
            set => ColumnList24 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a one or not condition to be
        ///     ignored
        ///     during operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
        {
            get => ColumnList25;
            set => ColumnList25 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a and condition to be
        ///     ignored during
        ///     operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
        {
            get => ColumnList26;
            set => ColumnList26 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's in a one or not condition to be
        ///     ignored
        ///     during operation.
        /// </summary>
        /// <value>
        ///     The names.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
        {
            get => ColumnList27;
            set => ColumnList27 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's that can coalesce the inputted value before
        ///     to be merged
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public List<string> CoalesceOnMergeUpdateNames
        {
            get => ColumnList28;
            set => ColumnList28 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's that can coalesce the destination value
        ///     before to be merged
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            get => ColumnList29;
            set => ColumnList29 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's that can coalesce the inputted value before
        ///     to be synchronized
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            get => ColumnList30;
            set => ColumnList30 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's that can coalesce the destination value
        ///     before to be synchronized
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get => ColumnList31;
            set => ColumnList31 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's that can coalesce the inputted
        ///     value before
        ///     to be updated
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public List<string> CoalesceOnUpdateNames
        {
            get => ColumnList32;
            set => ColumnList32 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's that can coalesce the
        ///     destination value
        ///     before to be updated
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public List<string> CoalesceDestinationOnUpdateNames
        {
            get => ColumnList33;
            set => ColumnList33 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be used as an input for the
        ///     Memberwise.Clone() method. <para />
        ///     Generally this is a property into an entity that is disconnected
        ///     form a context.
        ///     Once set, the value is used during an update of merge instead of
        ///     the destination value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public List<string> OnMergeUpdateInputNames
        {
            get => ColumnList34;
            set => ColumnList34 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be used as an input for the
        ///     Memberwise.Clone() method. <para />
        ///     Generally this is a property into an entity that is disconnected
        ///     form a context.
        ///     Once set, the value is used during an insert of merge instead of
        ///     the source value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public List<string> OnMergeInsertInputNames
        {
            get => ColumnList35;
            set => ColumnList35 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be used as an input for the
        ///     Memberwise.Clone() method. <para />
        ///     Generally this is a property into an entity that is disconnected
        ///     form a context.
        ///     Once set, the value is used during an update of the merge
        ///     operation for a synchronize. The value is used instead of the destination value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public List<string> OnSynchronizeUpdateInputNames
        {
            get => ColumnList36;
            set => ColumnList36 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be used as an input for the
        ///     Memberwise.Clone() method. <para />
        ///     Generally this is a property into an entity that is disconnected
        ///     form a context.
        ///     Once set, the value is used during an insert of the merge
        ///     operation for a synchronize. The value is used instead of the source value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public List<string> OnSynchronizeInsertInputNames
        {
            get => ColumnList37;
            set => ColumnList37 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be replaced by formula on the staging table 
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public List<string> ColumnStagingTableFormulaNames
        {
            get => ColumnList38;
            set => ColumnList38 = value;
        }

        /// <summary>
        ///     Gets or sets the list of member's to be ignored with output
        ///     operation.
        /// </summary>
        /// <value>
        ///     The list of member's names.
        /// </value>
        public List<string> IgnoreColumnOutputNames
        {
            get => ColumnList39;
            set => ColumnList39 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to an anonymous object to be
        ///     used as input.
        /// </summary>
        /// <value>
        ///     The lambda input.
        /// </value>
        public LambdaExpression LambdaInputExpression
        {
            // Shares its storage with ColumnInputExpression, so the last assignment through either
            // property wins. A lambda of any other delegate type assigned here makes
            // ColumnInputExpression's getter throw InvalidCastException.
            get => ColumnInputExpression3;
            set => ColumnInputExpression3 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to an anonymous object to be
        ///     used as input and output.
        /// </summary>
        /// <value>
        ///     The lambda input output.
        /// </value>
        public LambdaExpression LambdaInputOutputExpression
        {
            // Shares its storage with ColumnInputOutputExpression. A lambda that is not
            // Func<object, object> stored here makes that property's getter throw.
            get => ColumnInputOutputExpression2;
            set => ColumnInputOutputExpression2 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to an anonymous object to be
        ///     used as output.
        /// </summary>
        /// <value>
        ///     The lambda output.
        /// </value>
        public LambdaExpression LambdaOutputExpression
        {
            // Shares its storage with ColumnOutputExpression, so assigning here replaces what that
            // property returns.
            get => ColumnOutputExpression2;
            set => ColumnOutputExpression2 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to an anonymous object to be
        ///     used as a primary key.
        /// </summary>
        /// <value>
        ///     The lambda primary key.
        /// </value>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            // Shares its storage with ColumnPrimaryKeyExpression, so setting either replaces the
            // key expression for both.
            get => ExpressionMap04;
            set => ExpressionMap04 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to an anonymous object to be
        ///     used a subset of the primary key.
        ///     <para />
        ///     For example, let say a key contains both <c>CompanyId</c> and
        ///     <c>DepartmentId</c>.
        ///     If <c>CompanyId</c> is in the synchronize primary key,
        ///     the synchronize delete scope will be all row having <c>CompanyId</c>
        ///     without applying <c>DepartmentId</c> to the conditional expression.
        /// </summary>
        /// <value>
        ///     The lambda synchronize delete key subset.
        /// </value>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            // Shares its storage with ColumnSynchronizeDeleteKeySubsetExpression, so the last
            // assignment through either decides the subset.
            get => ExpressionMap05;
            set => ExpressionMap05 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be to be ignored with
        ///     output operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            // Shares its storage with IgnoreColumnOutputExpression.
            get => ExpressionMap06;
            set => ExpressionMap06 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to be to be ignored with insert
        ///     operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            // Shares its storage with IgnoreOnInsertExpression, so assigning either replaces the
            // insert ignore list for both.
            get => DefaultColumnExpression;
            set => DefaultColumnExpression = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be to be ignored with update
        ///     operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            // Shares its storage with IgnoreOnUpdateExpression.
            get => ExpressionMap12;
            set => ExpressionMap12 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be to be ignored with insert
        ///     operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            // Shares its storage with IgnoreOnMergeInsertExpression.
            get => ExpressionMap07;
            set => ExpressionMap07 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be to be ignored with update
        ///     operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            // Shares its storage with IgnoreOnMergeUpdateExpression.
            get => ExpressionMap08;
            set => ExpressionMap08 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be to be ignored with
        ///     synchronize insert operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            // Shares its storage with IgnoreOnSynchronizeInsertExpression.
            get => ExpressionMap09;
            set => ExpressionMap09 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be to be ignored with
        ///     synchronize update operation.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            // Shares its storage with IgnoreOnSynchronizeUpdateExpression.
            get => ExpressionMap10;
            set => ExpressionMap10 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            // Shares its storage with MergeMatchedAndConditionExpression, so the last assignment
            // through either wins.
            get => ExpressionMap13;
            set => ExpressionMap13 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a one or not condition
        ///     to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            // Shares its storage with MergeMatchedAndOneNotConditionExpression.
            get => ExpressionMap14;
            set => ExpressionMap14 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            // Shares its storage with UpdateMatchedAndConditionExpression.
            get => ExpressionMap15;
            set => ExpressionMap15 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a one or not condition
        ///     to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            // Shares its storage with UpdateMatchedAndOneNotConditionExpression.
            get => ExpressionMap16;
            set => ExpressionMap16 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation.
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            // Shares its storage with DeleteMatchedAndConditionExpression.
            get => ExpressionMap17;
            set => ExpressionMap17 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a one or not condition
        ///     to be
        ///     used during operation.
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            // Shares its storage with DeleteMatchedAndOneNotConditionExpression.
            get => ExpressionMap18;
            set => ExpressionMap18 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The synchronize matched sql.
        /// </value>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            // Shares its storage with SynchronizeMatchedAndConditionExpression.
            get => ExpressionMap19;
            set => ExpressionMap19 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a one or not condition
        ///     to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The synchronize matched sql.
        /// </value>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            // Shares its storage with SynchronizeMatchedAndOneNotConditionExpression.
            get => ExpressionMap20;
            set => ExpressionMap20 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            // Shares its storage with IgnoreOnMergeMatchedAndConditionExpression.
            get => ExpressionMap21;
            set => ExpressionMap21 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a one or not condition
        ///     to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            // Shares its storage with IgnoreOnMergeMatchedAndOneNotConditionExpression.
            get => ExpressionMap22;
            set => ExpressionMap22 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation.
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            // Shares its storage with IgnoreOnDeleteMatchedAndConditionExpression.
            get => ExpressionMap23;
            set => ExpressionMap23 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation.
        /// </summary>
        /// <value>
        ///     The merge matched sql.
        /// </value>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            // Shares its storage with IgnoreOnDeleteMatchedAndOneNotConditionExpression.
            get => ExpressionMap24;
            set => ExpressionMap24 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a and condition to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The synchronize matched sql.
        /// </value>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            // Shares its storage with IgnoreOnSynchronizeMatchedAndConditionExpression.
            get => ExpressionMap27;
            set => ExpressionMap27 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be in a one or not condition
        ///     to be
        ///     used during operation .
        /// </summary>
        /// <value>
        ///     The synchronize matched sql.
        /// </value>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            // Shares its storage with IgnoreOnSynchronizeMatchedAndOneNotConditionExpression.
            get => ExpressionMap28;
            set => ExpressionMap28 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be coalescing the inputted
        ///     value before
        ///     to be merged
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            // Shares its storage with CoalesceOnMergeUpdateExpression.
            get => ExpressionMap29;
            set => ExpressionMap29 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be coalescing the
        ///     destination value
        ///     before to be merged
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            // Shares its storage with CoalesceDestinationOnMergeUpdateExpression.
            get => ExpressionMap30;
            set => ExpressionMap30 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be coalescing the inputted
        ///     value before
        ///     to be synchronized
        /// </summary>
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression
        {
            // Shares its storage with CoalesceOnSynchronizeUpdateExpression.
            get => ExpressionMap31;
            set => ExpressionMap31 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be coalescing the
        ///     destination value
        ///     before to be synchronized
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression
        {
            // Shares its storage with CoalesceDestinationOnSynchronizeUpdateExpression.
            get => ExpressionMap32;
            set => ExpressionMap32 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be coalescing the inputted
        ///     value before
        ///     to be updated
        /// </summary>
        public LambdaExpression LambdaCoalesceOnUpdateExpression
        {
            // Shares its storage with CoalesceOnUpdateExpression.
            get => ExpressionMap33;
            set => ExpressionMap33 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be coalescing the
        ///     destination value
        ///     before to be updated
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression
        {
            // Shares its storage with CoalesceDestinationOnUpdateExpression, so assigning either
            // replaces the other.
            get => ComputedColumnExpression;
            set => ComputedColumnExpression = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be used as an input for the
        ///     Memberwise.Clone()
        ///     method. <para /> Generally this is a property into an entity that
        ///     is disconnected
        ///     form a context. Once set, the value is used during an update of
        ///     merge instead of
        ///     the destination value
        /// </summary>
        public LambdaExpression LambdaOnMergeUpdateInputExpression
        {
            // Shares its storage with OnMergeUpdateInputExpression.
            get => ExpressionMap35;
            set => ExpressionMap35 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be used as an input for the
        ///     Memberwise.Clone()
        ///     method. <para /> Generally this is a property into an entity that
        ///     is disconnected
        ///     form a context. Once set, the value is used during an insert of
        ///     merge instead of
        ///     the source value
        /// </summary>
        public LambdaExpression LambdaOnMergeInsertInputExpression
        {
            // Shares its storage with OnMergeInsertInputExpression.
            get => ExpressionMap36;
            set => ExpressionMap36 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be used as an replacement 
        ///     method. <para /> Generally this is a function to another column
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            // Shares its storage with ColumnStagingTableFormulaExpression, so the last assignment
            // through either sets the formula.
            get => ColumnInputExpression2;
            set => ColumnInputExpression2 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be used as an input for the
        ///     Memberwise.Clone().
        ///     <para />
        ///     Generally this is a property into an entity that is disconnected
        ///     form a context.
        ///     Once set, the value is used during an update of the merge
        ///     operation for a synchronize. The value is used instead of the
        ///     destination value
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression
        {
            // Shares its storage with OnSynchronizeUpdateInputExpression.
            get => ExpressionMap37;
            set => ExpressionMap37 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to be used as an input for the
        ///     Memberwise.Clone().
        ///     <para />
        ///     Generally this is a property into an entity that is disconnected
        ///     form a context.
        ///     Once set, the value is used during an insert of the merge
        ///     operation for a synchronize. The value is used instead of the
        ///     source value
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression
        {
            // Shares its storage with OnSynchronizeInsertInputExpression.
            get => ExpressionMap38;
            set => ExpressionMap38 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used as an input parameter.
        /// </summary>
        /// <value>
        ///     The input.
        /// </value>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // Reads the expression that LambdaInputExpression also sets. Null passes through the
            // cast, but a stored Expression<Func<string, object>> or any other delegate type
            // throws InvalidCastException.
            get => (Expression<Func<object, object>>)ColumnInputExpression3;
            set => ColumnInputExpression3 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used as an
        ///     input /output parameter.
        /// </summary>
        /// <value>
        ///     The input output.
        /// </value>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // Same stored expression as LambdaInputOutputExpression. The explicit cast returns
            // null for null and throws InvalidCastException for any other delegate type.
            get => (Expression<Func<object, object>>)ColumnInputOutputExpression2;
            set => ColumnInputOutputExpression2 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used as an
        ///     output parameter.
        /// </summary>
        /// <value>
        ///     The output.
        /// </value>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Same stored expression as LambdaOutputExpression. A non-Func<object, object> lambda
            // set there throws InvalidCastException here.
            get => (Expression<Func<object, object>>)ColumnOutputExpression2;
            set => ColumnOutputExpression2 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used as the primary key parameter.
        /// </summary>
        /// <value>
        ///     The output.
        /// </value>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            // Reads the same key expression as LambdaPrimaryKeyExpression. The cast fails with
            // InvalidCastException when that property was given another delegate type.
            get => (Expression<Func<object, object>>)ExpressionMap04;
            set => ExpressionMap04 = value;
        }

        /// <summary>
        ///     Gets or sets a lambda expression to the anonymous object to be
        ///     used a subset of the primary key.
        ///     <para />
        ///     For example, let say a key contains both <c>CompanyId</c> and
        ///     <c>DepartmentId</c>.
        ///     If <c>CompanyId</c> is in the synchronize primary key,
        ///     the synchronize delete scope will be all row having <c>CompanyId</c>
        ///     without applying <c>DepartmentId</c> to the conditional expression.
        /// </summary>
        /// <value>
        ///     The column synchronize delete key subset.
        /// </value>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            // Same stored expression as LambdaSynchronizeDeleteKeySubsetExpression. Null reads as
            // null, and other delegate types throw on the cast.
            get => (Expression<Func<object, object>>)ExpressionMap05;
            set => ExpressionMap05 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the output operation.
        /// </summary>
        /// <value>
        ///     The ignore.
        /// </value>
        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            // Same stored expression as LambdaIgnoreColumnOutputExpression, with the same cast
            // rule: null passes, and any other delegate type throws.
            get => (Expression<Func<object, object>>)ExpressionMap06;
            set => ExpressionMap06 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the insert operation.
        /// </summary>
        /// <value>
        ///     The ignore.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            // Reads what LambdaIgnoreOnInsertExpression also sets. A stored lambda that is not
            // Func<object, object> throws InvalidCastException here.
            get => (Expression<Func<object, object>>)DefaultColumnExpression;
            set => DefaultColumnExpression = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the update operation.
        /// </summary>
        /// <value>
        ///     The ignore update.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            // Same stored expression as LambdaIgnoreOnUpdateExpression. The explicit cast throws
            // for any other delegate type.
            get => (Expression<Func<object, object>>)ExpressionMap12;
            set => ExpressionMap12 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the insert operation.
        /// </summary>
        /// <value>
        ///     The ignore.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            // Same stored expression as LambdaIgnoreOnMergeInsertExpression. Null passes the cast,
            // and other delegate types throw.
            get => (Expression<Func<object, object>>)ExpressionMap07;
            set => ExpressionMap07 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the update operation.
        /// </summary>
        /// <value>
        ///     The ignore update.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            // Same stored expression as LambdaIgnoreOnMergeUpdateExpression. Other delegate types
            // throw InvalidCastException on read.
            get => (Expression<Func<object, object>>)ExpressionMap08;
            set => ExpressionMap08 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the synchronize insert operation.
        /// </summary>
        /// <value>
        ///     The ignore.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            // Same stored expression as LambdaIgnoreOnSynchronizeInsertExpression, with the same
            // cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap09;
            set => ExpressionMap09 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     ignored with the synchronize update operation.
        /// </summary>
        /// <value>
        ///     The ignore update.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            // Same stored expression as LambdaIgnoreOnSynchronizeUpdateExpression. The cast throws
            // when that property holds another delegate type.
            get => (Expression<Func<object, object>>)ExpressionMap10;
            set => ExpressionMap10 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an operation in a and condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            // Same stored expression as LambdaMergeMatchedAndConditionExpression. Null passes
            // through, and other delegate types throw.
            get => (Expression<Func<object, object>>)ExpressionMap13;
            set => ExpressionMap13 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            // Same stored expression as LambdaMergeMatchedAndOneNotConditionExpression, with the
            // same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap14;
            set => ExpressionMap14 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an operation in a and condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
        {
            // Same stored expression as LambdaUpdateMatchedAndConditionExpression. A lambda that
            // is not Func<object, object> throws here.
            get => (Expression<Func<object, object>>)ExpressionMap15;
            set => ExpressionMap15 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
        {
            // Same stored expression as LambdaUpdateMatchedAndOneNotConditionExpression, with the
            // same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap16;
            set => ExpressionMap16 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an
        ///     operation in a and condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
        {
            // Same stored expression as LambdaDeleteMatchedAndConditionExpression. Other delegate
            // types throw InvalidCastException on read.
            get => (Expression<Func<object, object>>)ExpressionMap17;
            set => ExpressionMap17 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an
        ///     operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
        {
            // Same stored expression as LambdaDeleteMatchedAndOneNotConditionExpression, with the
            // same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap18;
            set => ExpressionMap18 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an operation in a and condition.
        /// </summary>
        /// <value>
        ///     The synchronize matched SQL.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
        {
            // Same stored expression as LambdaSynchronizeMatchedAndConditionExpression. Null
            // passes, and other delegate types throw.
            get => (Expression<Func<object, object>>)ExpressionMap19;
            set => ExpressionMap19 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The synchronize matched SQL.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            // Same stored expression as LambdaSynchronizeMatchedAndOneNotConditionExpression, with
            // the same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap20;
            set => ExpressionMap20 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a and condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            // Same stored expression as LambdaIgnoreOnMergeMatchedAndConditionExpression. The cast
            // throws for any other delegate type.
            get => (Expression<Func<object, object>>)ExpressionMap21;
            set => ExpressionMap21 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            // Same stored expression as LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression,
            // with the same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap22;
            set => ExpressionMap22 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a and condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            // Same stored expression as LambdaIgnoreOnDeleteMatchedAndConditionExpression. Other
            // delegate types throw on read.
            get => (Expression<Func<object, object>>)ExpressionMap23;
            set => ExpressionMap23 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            // Same stored expression as LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression,
            // with the same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap24;
            set => ExpressionMap24 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a and condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            // No lambda-typed twin reads this storage. The explicit cast returns null when nothing
            // is stored and throws InvalidCastException for any other stored expression type.
            get => (Expression<Func<object, object>>)ExpressionMap25;
            set => ExpressionMap25 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The merge matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            // No lambda-typed twin reads this storage. Null reads as null, and a stored value of
            // another expression type throws on the cast.
            get => (Expression<Func<object, object>>)ExpressionMap26;
            set => ExpressionMap26 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a and condition.
        /// </summary>
        /// <value>
        ///     The synchronize matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            // Same stored expression as LambdaIgnoreOnSynchronizeMatchedAndConditionExpression.
            // The cast throws for other delegate types.
            get => (Expression<Func<object, object>>)ExpressionMap27;
            set => ExpressionMap27 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during an ignored operation in a one or not condition.
        /// </summary>
        /// <value>
        ///     The synchronize matched SQL.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            // Same stored expression as
            // LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression, with the same cast
            // rule.
            get => (Expression<Func<object, object>>)ExpressionMap28;
            set => ExpressionMap28 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
        {
            // Same stored expression as LambdaCoalesceOnMergeUpdateExpression. Null passes, and
            // other delegate types throw.
            get => (Expression<Func<object, object>>)ExpressionMap29;
            set => ExpressionMap29 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            // Same stored expression as LambdaCoalesceDestinationOnMergeUpdateExpression, with the
            // same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap30;
            set => ExpressionMap30 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
        {
            // Same stored expression as LambdaCoalesceOnSynchronizeUpdateExpression. Other
            // delegate types throw on read.
            get => (Expression<Func<object, object>>)ExpressionMap31;
            set => ExpressionMap31 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            // Same stored expression as LambdaCoalesceDestinationOnSynchronizeUpdateExpression,
            // with the same cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap32;
            set => ExpressionMap32 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression
        {
            // Same stored expression as LambdaCoalesceOnUpdateExpression. The cast throws for any
            // other delegate type.
            get => (Expression<Func<object, object>>)ExpressionMap33;
            set => ExpressionMap33 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the anonymous object to be
        ///     used during
        /// </summary>
        /// <value>
        ///     The member's names
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            // Same stored expression as LambdaCoalesceDestinationOnUpdateExpression. Null passes,
            // and other delegate types throw InvalidCastException.
            get => (Expression<Func<object, object>>)ComputedColumnExpression;
            set => ComputedColumnExpression = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the mapping object to be
        ///     used during the
        ///     update of merge operation. The value is used instead of the
        ///     destination value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            // Same stored expression as LambdaOnMergeUpdateInputExpression, with the same cast
            // rule.
            get => (Expression<Func<object, object>>)ExpressionMap35;
            set => ExpressionMap35 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the mapping object to be
        ///     used during the
        ///     insert of merge operation. The value is used instead of the
        ///     source value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            // Same stored expression as LambdaOnMergeInsertInputExpression. Other delegate types
            // throw on read.
            get => (Expression<Func<object, object>>)ExpressionMap36;
            set => ExpressionMap36 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the mapping object to be
        ///     used during the
        ///     insert into the final step. The formula is executed and overrides 
        ///     the value inputted in the staging table.
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            // Same stored expression as LambdaColumnStagingTableFormulaExpression. Null passes the
            // cast, and other delegate types throw.
            get => (Expression<Func<object, object>>)ColumnInputExpression2;
            set => ColumnInputExpression2 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the mapping object to be
        ///     used during the
        ///     update of merge operation.
        ///     Once set, the value is used during an update of the merge
        ///     operation for a synchronize. The value is used instead of the
        ///     destination value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            // Same stored expression as LambdaOnSynchronizeUpdateInputExpression, with the same
            // cast rule.
            get => (Expression<Func<object, object>>)ExpressionMap37;
            set => ExpressionMap37 = value;
        }

        /// <summary>
        ///     Gets or sets the lambda expression to the mapping object to be
        ///     used during the
        ///     insert of merge operation for a synchronize.
        ///     Once set, the value is used during an update of the merge
        ///     operation for a synchronize. The value is used instead of the
        ///     destination value
        /// </summary>
        /// <value>
        ///     The list of member's names
        /// </value>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            // Same stored expression as LambdaOnSynchronizeInsertInputExpression. A lambda that is
            // not Func<object, object> throws InvalidCastException here.
            get => (Expression<Func<object, object>>)ExpressionMap38;
            set => ExpressionMap38 = value;
        }

        /// <summary>
        ///     Generic way to define custom column mapping
        /// </summary>
        public List<ColumnMapping> ColumnMappings
        {
            get => ColumnMappings2;
            set => ColumnMappings2 = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not to use the inputted
        ///     value with a coalesce before merging the value
        /// </summary>
        /// <value>
        ///     The value indicating wether or not to use the inputted value
        ///     with a coalesce before merging
        ///     the value
        /// </value>
        public bool OnMergeUpdateUseCoalesce
        {
            get => Option01;
            set => Option01 = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not to use the
        ///     destination value
        ///     with a coalesce before merging the value
        /// </summary>
        /// <value>
        ///     The value indicating wether or not to use the destination value
        ///     with a coalesce before merging
        ///     the value
        /// </value>
        public bool OnMergeUpdateUseCoalesceDestination
        {
            get => Option02;
            set => Option02 = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not to use the inputted
        ///     value with a coalesce before updating the value
        /// </summary>
        /// <value>
        ///     The value indicating wether or not to use the inputted value
        ///     with a coalesce before updating
        ///     the value
        /// </value>
        public bool OnUpdateUseCoalesce
        {
            get => Option03;
            set => Option03 = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not to use the
        ///     destination value
        ///     with a coalesce before updating the value
        /// </summary>
        /// <value>
        ///     The value indicating wether or not to use the destination value
        ///     with a coalesce before updating
        ///     the value
        /// </value>
        public bool OnUpdateUseCoalesceDestination
        {
            get => Option04;
            set => Option04 = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not to use the inputted
        ///     value with a coalesce before synchronizing the value
        /// </summary>
        /// <value>
        ///     The value indicating wether or not to use the inputted value
        ///     with a coalesce before synchronizing
        ///     the value
        /// </value>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            get => Option05;
            set => Option05 = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not to use the
        ///     destination value
        ///     with a coalesce before merging the value
        /// </summary>
        /// <value>
        ///     The value indicating wether or not to use the destination value
        ///     with a coalesce before synchronizing
        ///     the value
        /// </value>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            get => Option06;
            set => Option06 = value;
        }

        /// <summary>
        ///     DEPRECATED #238. <br />
        ///     Indicates the value resolution to use when a column has a default
        ///     value <br />
        ///     <c>Default</c> value is resolved by the sql engine <br />
        ///     <c>UseProperty</c> value is resolved by the property name <br />
        /// </summary>
        /// <value>
        ///     The value resolution.
        /// </value>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get => resolvedDefaultValueMode;
            set => resolvedDefaultValueMode = value;
        }

        /// <summary>
        ///     Indicates whether or not to match names with values containing underscores
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get => Option07;
            set => Option07 = value;
        }

        /// <summary>
        ///     BulkOperation object read values to the DataTable names based on the object mapping.
        ///     In order to have a custom mapping, you can use this property to customize the matching rule
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            get => NameTransform;
            set => NameTransform = value;
        }

        /// <summary>
        ///     Indicates whether or not to use smart match names <br />
        ///     For example:<br />
        ///     <code>Customer_Categories</code> will map to <code>CustomerCategories</code><br />
        ///     <code>CustomerCategories</code> will map to <code>Customer_Categories</code><br />
        ///     </br />
        /// </summary>
        public bool UseSmartMatchNames
        {
            get => SkipValidation;
            set => SkipValidation = value;
        }

        /// <summary>
        /// True as soon as any one rule is present. A non-null MatchNameFactory counts even if it
        /// returns every name unchanged, and both flags can be on together.
        /// </summary>
        internal bool HasMatchNameRule => MatchNamesWithUnderscores || UseSmartMatchNames || MatchNameFactory != null;

        /// <summary>
        ///     Gets or sets the value indicating whether or not to add an
        ///     increment row index to each command parameters.
        ///     <para>
        ///         This is useful when using the <see cref="UseCompile" /> method
        ///         and need to distinguish
        ///         each command parameters.
        ///     </para>
        /// </summary>
        /// <value>
        ///     <c>true</c> if to add an increment index to each command
        ///     parameters ; otherwise, <c>false</c> .
        /// </value>
        public bool CommandParameterAddRowIndex
        {
            get => SkipCache;
            set => SkipCache = value;
        }

        /// <summary>
        ///     Gets or sets the prefix text used to build command parameter
        ///     names. Eg. <c>{Prefix} {Column Name} {Row Index}</c>
        /// </summary>
        /// <value>
        ///     The parameter exclude prefix.
        /// </value>
        public string CommandParameterPrefix
        {
            get => ConnectionStringName;
            set => ConnectionStringName = value;
        }

        /// <summary>
        ///     Gets or sets the suffix text used to build command parameter
        ///     names. Eg. <c>{Prefix} {Column Name} {Row Index}</c>
        /// </summary>
        /// <value>
        ///     The parameter exclude suffix.
        /// </value>
        public string CommandParameterSuffix
        {
            get => ProviderName;
            set => ProviderName = value;
        }

        /// <summary>
        ///     Indicates whether to use model or not. This is useful when the
        ///     operation concerns hundreds/thousands
        ///     of rows.
        /// </summary>
        /// <value>
        ///     <c>true</c> if to use model ; otherwise, <c>false</c> .
        /// </value>
        public bool UseCompile
        {
            get => IsEnabled;
            set => IsEnabled = value;
        }

        /// <summary>
        ///     Get and set the SQL connection object for the operation.
        /// </summary>
        /// <value>
        ///     The database connection.
        /// </value>
        public virtual System.Data.Common.DbConnection Connection
        {
            get => Connection2;
            set => Connection2 = value;
        }

        /// <summary>
        ///     Gets or sets the connection name to be used.
        /// </summary>
        public string ConnectionName
        {
            get => ConfiguredConnectionName;
            set => ConfiguredConnectionName = value;
        }

        /// <summary>
        ///     Gets or sets the connection string to be used.
        /// </summary>
        public string ConnectionString
        {
            get => ConnectionStringValue;
            set => ConnectionStringValue = value;
        }

        /// <summary>
        ///     Gets or sets the connection factory to be used.
        /// </summary>
        public Func<DbConnection> ConnectionFactory
        {
            get => ConnectionFactory2;
            set => ConnectionFactory2 = value;
        }

        /// <summary>
        ///     The custom provider to be used with the operation.
        /// </summary>
        public CustomProvider CustomProvider
        {
            // With no per-operation provider stored, the shared
            // BulkOperationManager.CustomProvider is read again on every get, so later changes to
            // it show up here. Assigning null brings that fallback back.
            get => Provider2 ?? BulkOperationManager.CustomProvider;
            set => Provider2 = value;
        }

        /// <summary>
        ///     Gets or sets the data source used for the insert and merge
        ///     operation.
        /// </summary>
        /// <value>
        ///     The data source.
        /// </value>
        public object DataSource
        {
            get => DataSource2;
            set => DataSource2 = value;
        }

        /// <summary>
        ///     Print SQL statements while the bulk operation is executed.
        /// </summary>
        /// <value>
        ///     <c>true</c> if debug ; otherwise, <c>false</c> .
        /// </value>
        public bool Debug1
        {
            get => IsCopyEnabled;
            set => IsCopyEnabled = value;
        }

        /// <summary>
        ///     <para>By default "dbo.MyTable" will be scape as dbo.MyTable</para>
        ///     <para>
        ///         But when having a UseDatabaseNameForContextInfo, you will get
        ///         "My.Database.dbo"."dbo.MyTable" as an invalid schema name
        ///     </para>
        /// </summary>
        public bool DisableDotCheckForEscapeTableName
        {
            get => HasOutput;
            set => HasOutput = value;
        }

        /// <summary>
        ///     BulkOperation object read values to the DataTable names based on the object mapping.
        ///     If the destination table name doesn't match to the DataTable name,
        ///     Set the destination table name to the operation to have all data inserted to the operation table.
        /// </summary>
        public string DestinationTableName
        {
            get => ObjectPrefix;
            set => ObjectPrefix = value;
        }

        /// <summary>
        ///     BulkOperation object read values to the DataTable names based on the object mapping.
        ///     If the destination schema name doesn't match to the DataTable name,
        ///     Set the destination schema name to the operation to have all data inserted to the operation table.
        /// </summary>
        public string DestinationSchemaName
        {
            get => ObjectSuffix;
            set => ObjectSuffix = value;
        }

        /// <summary>
        ///     Gets or sets the value indicating wether or not the bulk
        ///     operation is
        ///     Entity Framework Plus
        /// </summary>
        /// <value>
        ///     <c>true</c> if the bulk operation is Entity Framework Plus;
        ///     otherwise,
        ///     <c>false</c> .
        /// </value>
        public bool InternalIsEntityFrameworkPlus
        {
            get => isLoaded;
            set => isLoaded = value;
        }


        /// <summary>
        ///     Indicates whether or not to include an entity graph hierarchy
        /// </summary>
        public bool IncludeGraph
        {
            get => IsTracked;
            set => IsTracked = value;
        }


        /// <summary>
        ///     Indicates what should happen before and after including a graph hierarchy
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get => BeforeAction;
            set => BeforeAction = value;
        }

        internal Dictionary<string, string> NameMap
        {
            get => columnAliases;
            set => columnAliases = value;
        }

        /// <summary>
        ///     Indicates whether or not Auto Map should check for database generated column and
        ///     determine if should add them to the output direction of input/output to output direction
        /// </summary>
        public bool AutoMapOutputDirection
        {
            get => AutoMapColumnsValue;
            set
            {
                AutoMapColumnsValue = value;
                // IsAliased becomes true on any assignment, including false, and nothing here
                // resets it. Only the value written to AutoMapColumnsValue depends on the
                // argument.
                IsAliased = true;
            }
        }

        /// <summary>
        ///     A callback to the delete batch operation use in BulkSynchronize for the Preserve Identity option.
        /// </summary>
        public Action<BatchDelete> BatchDeleteBuilder
        {
            get => OnBatchDelete;
            set => OnBatchDelete = value;
        }

        /// <summary>
        ///     A callback to the update batch operation use in BulkSynchronize for the Preserve Identity option.
        /// </summary>
        public Action<BatchUpdate> BatchUpdateBuilder
        {
            get => OnBatchUpdate;
            set => OnBatchUpdate = value;
        }


        /// <summary>
        ///     A context factory available for generated column.
        /// </summary>
        public Func<DbContext, DbContext> ContextFactory
        {
            get => ContextSelector;
            set => ContextSelector = value;
        }

        /// <summary>
        ///     A post configuration builder.
        /// </summary>
        public Action<BulkOperation> PostConfiguration
        {
            // The stored delegate is cast back explicitly: null reads as null, and a stored value
            // that is not an Action<BulkOperation> throws InvalidCastException.
            get => (Action<BulkOperation>)_postConfiguration;
            set => _postConfiguration = value;
        }


        /// <summary>
        ///     Indicates whether or not to operation should create column in misc table and analysis table to avoid concurrency issue.
        /// </summary>
        public bool AllowConcurrency
        {
            // Reading this can return false even after true was assigned: the getter is true only
            // when the stored value is true and IsReadOnly is false. For example, assigning true
            // while IsReadOnly is true reads back false.
            get => TempTableCleanupValue && !IsReadOnly;
            set => TempTableCleanupValue = value;
        }

        /// <summary>
        ///     Indicates whether the stored procedure should be use even if the operation should normally uses it.
        /// </summary>
        public bool DisableStoredProcedure
        {
            get => IsConfigured;
            set => IsConfigured = value;
        }
    }
}
