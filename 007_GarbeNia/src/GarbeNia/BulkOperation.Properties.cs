using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// PostgreSQL user name identifier to attempt INSERT OVERRIDING VALUE SYSTEM from the stagging table.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue { get; set; }

        /// <summary>
        /// PostgreSQL user name identifier to attempt INSERT OVERRIDING VALUE USER from the stagging table.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue { get; set; }

        /// <summary>
        /// PostgreSQL BinaryImport CopyIn timeout.
        /// Default is ZERO and restore the previous provider value.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout { get; set; }

        /// <summary>
        /// PostgreSQL uses ON CONFLICT DO NOTHING instead of ON CONFLICT DO UPDATE SET.
        /// Parallel Options are not supported.
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing { get; set; }

         /// <summary>
        /// PostgreSQL uses ON CONFLICT DO UPDATE SET instead of WITH temp ..., updated cte AS ... INERT INTO...
        /// This is preferred when destination table is NOT partitioned.
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate { get; set; }

        /// <summary>
        /// PostgreSQL mapping with TIMEZONE related datatype
        /// </summary>
        public bool UsePostgreSqlTimeZone { get; set; }
        
        /// <summary>
        /// PostgreSQL disalbe specialized specialized cast into staging table when identity used. Was enabled by default before v10.9.4.6.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity { get; set; }

        /// <summary>
        /// PostgreSQL uses GetInformationSchema2 to get the schema. Could decrease perfomance on large table
        /// but required when the table do NOT has any rows. Could also falback to UsePostgreSqlUnprepare if
        /// the number of parameter is too big (larger than 65535)
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2 { get; set; }

        /// <summary>
        /// PostgreSQL uses Unprepare to basically recompile each time
        /// </summary>
        public bool UsePostgreSqlUnprepare { get; set; }

        internal bool IsBatchInternalFlag { get; set; }

        /// <summary>
        /// When set to true, automap is enabled and destination table PK and Identity are automatically mapped to their class property.
        /// This will also inpact the default behavior of some bulk method. For example SaveChanges identity are return to the class
        /// </summary>
        public AutoMapType AutoMap
        {
            // Shares storage with AutoMapMode, so either name reads and writes the same value.
            get
            {
                return AutoMapMode;
            }
            set
            {
                AutoMapMode = value;
            }
        }

        /// <summary>
        /// AutoMap primary key name to use instead of checking if name contains "Id".
        /// All possible name must be separated with a , and could use wilcard (ex: Id, *Id, Id*, *Id*)
        /// Default: *Id, Id*
        /// </summary>
        public string AutoMapKeyName
        {
            // Shares storage with AutoMapKeyNameValue. The pattern list is kept exactly as given and is
            // not split or checked here, so a malformed list is stored without error.
            get
            {
                return AutoMapKeyNameValue;
            }
            set
            {
                AutoMapKeyNameValue = value;
            }
        }

        /// <summary>
        /// AutoMap identity name to use instead of checking if name contains "Id".
        /// All possible name must be separated with a , and could use wilcard (ex: Id, *Id, Id*, *Id*)
        /// Default: *Id, Id*
        /// </summary>
        public string AutoMapIdentityName
        {
            // Shares storage with AutoMapIdentityNameValue. The pattern list is kept exactly as given and
            // is not split or checked here.
            get
            {
                return AutoMapIdentityNameValue;
            }
            set
            {
                AutoMapIdentityNameValue = value;
            }
        }

        /// <summary>
        /// AutoMap primary key expression to use instead of checking if name contains "Id" or name string.
        /// Ex: x => x.Property
        /// Ex: x => true (Will use all properties as primary key)
        /// </summary>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            get
            {
                // AutoMapKeyExpressionValue is cast on every read. A null passes through, but any value
                // that is not exactly Expression<Func<object, object>> makes this getter throw
                // InvalidCastException.
                return (Expression<Func<object, object>>)AutoMapKeyExpressionValue;
            }
            set
            {
                AutoMapKeyExpressionValue = value;
            }
        }

        /// <summary>
        /// AutoMap identity expression to use instead of checking if name contains "Id" or name string.
        /// Ex: x => x.Property
        /// </summary>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            get
            {
                // AutoMapIdentityExpressionValue is cast on every read. A null passes through, and any other
                // expression type makes this getter throw InvalidCastException.
                return (Expression<Func<object, object>>)AutoMapIdentityExpressionValue;
            }
            set
            {
                AutoMapIdentityExpressionValue = value;
            }
        }

        /// <summary>
        /// Value use to set instead of the default generated value. Default is SqlPropertyName + Guid.NewGuid() or SqlPropertyName + ref index (ref reset at each transaction)
        /// Support setting NormalColumnMapping used by that transaction insert
        /// </summary>
        public Func</* SqlPropertyName */ string, /* ColumnMapping or */ object, object> AutoMapValueFactory
        {
            get
            {
                // Shares storage with ColumnValueGetter. The second argument is typed object, so a
                // factory must check whether it received a ColumnMapping before using it as one.
                return ColumnValueGetter;
            }
            set
            {
                ColumnValueGetter = value;
            }
        }

        /// <summary>
        /// Configure columnMapping when auto mapping is used.
        /// </summary>
        public Action<string, ColumnMapping> AutoMapColumnBuilder { get; set; }
        
        /// <summary>
        /// Batch interval delay between each call when using BatchSize
        /// </summary>
        public int BatchDelayInterval
        {
            get
            {
                // Shares storage with DelayIntervalValue. No range check is made, so zero and
                // negative values are stored unchanged.
                return DelayIntervalValue;
            }
            set
            {
                DelayIntervalValue = value;
            }
        }

        /// <summary>
        /// Batch size used to split one large bulk operation into multiple smaller ones.
        /// All batchs are linked to the same transaction and are rollbacked on fail.
        /// </summary>
        public int BatchSize
        {
            get
            {
                // Shares storage with BatchSize2. No validation is made, so zero and negative
                // values are stored unchanged.
                return BatchSize2;
            }
            set
            {
                BatchSize2 = value;
            }
        }

        /// <summary>
        /// Bulk implementation use the following command in order to insert or update data.
        /// CombineMaxCommand allow to combine multiple command together to reduce the number of command.
        /// All batchs are linked to the same transaction and are rollbacked on fail.
        /// </summary>
        public int CombineMaxCommand { get; set; }

        /// <summary>
        /// Command timeout in seconds. Default is 0 and restore the previous default connection timeout.
        /// When the value is greater than 0, this value is automatically restored on dispose.
        /// </summary>
        public int BatchTimeout
        {
            get
            {
                return BatchTimeoutValue;
            }
            set
            {
                // No range check. A negative value is stored as is and, being non-zero, clears
                // ResetTimeout just as a positive one does.
                BatchTimeoutValue = value;
                // ResetTimeout is recomputed on every write, so it reflects only the last value
                // assigned. BatchTimeout = 30 leaves it false, and a later BatchTimeout = 0 makes
                // it true again. Assigning BatchTimeoutValue directly skips this step and leaves
                // the flag as it was.
                ResetTimeout = BatchTimeoutValue == 0;
            }
        }

        /// <summary>
        /// An enumerated value that specifies the case-sensitivity option to use when creating a table.
        /// </summary>
        public CaseSensitiveType CaseSensitive
        {
            get
            {
                // Shares storage with CaseSensitivity.
                return CaseSensitivity;
            }
            set
            {
                CaseSensitivity = value;
            }
        }

        /// <summary>
        /// The target column names that will be inserted.
        /// These column names are converted to ColumnMapping list when bulk operation is executed.
        /// </summary>
        public List<string> ColumnInputNames { get; set; }

        /// <summary>
        /// The target column names that will be inserted and observed from the SQL.
        /// These column names are converted to ColumnMapping list when bulk operation is executed.
        /// </summary>
        public List<string> ColumnInputOutputNames { get; set; }

        /// <summary>
        /// The target column names that will be observed from the SQL.
        /// These column names are converted to ColumnMapping list when bulk operation is executed.
        /// </summary>
        public List<string> ColumnOutputNames { get; set; }

        /// <summary>
        /// The target column names that represent the primary key of the table.
        /// If not specified, target table primary key are automatically added and use.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames { get; set; }

        /// <summary>
        /// The target column names that represent the primary key of the table to use in the synchronize sub query.
        /// If not specified, target table primary key are automatically added and use.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames { get; set; }

        /// <summary>
        /// The source column names to exclude from INSERT WHEN NOT MATCHED BY TARGET.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames { get; set; }

        /// <summary>
        /// The source column names to exclude from UPDATE WHEN MATCHED THEN.
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames { get; set; }

        /// <summary>
        /// The source column names to exclude from INSERT WHEN NOT MATCHED BY TARGET for full synchronize.
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames { get; set; }

        /// <summary>
        /// The source column names to exclude from UPDATE WHEN MATCHED THEN for full synchronize.
        /// </summary>
        public List<string> IgnoreOnSynchronizeUpdateNames { get; set; }

        /// <summary>
        /// Ignore the column provided during INSERT.
        /// </summary>
        public List<string> IgnoreOnInsertNames { get; set; }

        /// <summary>
        /// Ignore the column provided during UPDATE.
        /// </summary>
        public List<string> IgnoreOnUpdateNames { get; set; }
        /// <summary>
        /// The source and destination columns to check for when DML command matched.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when DML command matched and AND NOT CONDITION is found.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when UPDATE command matched.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when UPDATE command matched and AND NOT CONDITION is found.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when DELETE command matched.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when DELETE command matched and AND NOT CONDITION is found.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when UPDATE command matched for full synchronize.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source and destination columns to check for when UPDATE command matched and AND NOT CONDITION is found for full synchronize.
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames { get; set; }
        /// <summary>
        /// The source columns to ignore when DML command matched.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when DML command matched and AND NOT CONDITION is found.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when DELETE command matched.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when DELETE command matched and AND NOT CONDITION is found.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when UPDATE command matched.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when UPDATE command matched and AND NOT CONDITION is found.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when UPDATE command matched for full synchronize.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The source columns to ignore when UPDATE command matched and AND NOT CONDITION is found for full synchronize.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get; set; }
        /// <summary>
        /// The columns to use with coalesce funciton to updat target only when the destination value is null.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames { get; set; }

        /// <summary>
        /// The columns to use with coalesce funciton to updat target only when the destination value is null.
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames { get; set; }

        /// <summary>
        /// The columns to use with coalesce funciton to update the real value instead of using ref_.
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames { get; set; }

        /// <summary>
        /// The columns to use with coalesce funciton to update the real value instead of using ref_.
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get; set; }

        /// <summary>
        /// The columns to use with coalesce funciton to updat target only when the destination value is null.
        /// </summary>
        public List<string> CoalesceOnUpdateNames { get; set; }

        /// <summary>
        /// The columns to use with coalesce funciton to updat target only when the destination value is null.
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames { get; set; }

        /// <summary>
        /// The properties, used to create the ON UPDATE part of MERGE command.
        /// If ONLY source columns are provided, it would transform the string into a src. format and return the name -> [TestId] = src.[TestID]
        /// If ONLY destination columns are provided, no change are made -> [TestId] = TestID
        /// Both could be mixed ex: UpdateOn = return new string[] { "Column1", "src.Column1", "dest.Column1" };
        /// </summary>
        public List<string> OnMergeUpdateInputNames { get; set; }

        /// <summary>
        /// The properties, used to create the ON CONDITION part of MERGE command.
        /// If ONLY source columns are provided, it would transform the string into a src. format and return the name -> [TestId] = src.[TestID]
        /// If ONLY destination columns are provided, no change are made -> [TestId] = TestID
        /// Both could be mixed ex: InsertOnCondition = return new string[] { "Column1", "src.Column1", "dest.Column1" };
        /// </summary>
        public List<string> OnMergeInsertInputNames { get; set; }

        /// <summary>
        /// The properties, used to create the ON UPDATE part of MERGE command.
        /// If ONLY source columns are provided, it would transform the string into a src. format and return the name -> [TestId] = src.[TestID]
        /// If ONLY destination columns are provided, no change are made -> [TestId] = TestID
        /// Both could be mixed ex: UpdateOn = return new string[] { "Column1", "src.Column1", "dest.Column1" };
        /// </summary>
        public List<string> OnSynchronizeUpdateInputNames { get; set; }

        /// <summary>
        /// The properties, used to create the ON CONDITION part of MERGE command.
        /// If ONLY source columns are provided, it would transform the string into a src. format and return the name -> [TestId] = src.[TestID]
        /// If ONLY destination columns are provided, no change are made -> [TestId] = TestID
        /// Both could be mixed ex: InsertOnCondition = return new string[] { "Column1", "src.Column1", "dest.Column1" };
        /// </summary>
        public List<string> OnSynchronizeInsertInputNames { get; set; }
        /// <summary>
        /// Not used anymore. See LambdaColumnStagingTableFormulaExpression
        /// </summary>
        public List<string> ColumnStagingTableFormulaNames { get; set; }
        /// <summary>
        /// The columns to sported from other column because the output value must be different.
        /// </summary>
        public List<string> IgnoreColumnOutputNames { get; set; }

        /// <summary>
        /// The Lambda expression of ColumnInputNames used when using anonymous object or typed-object. Ex: x => new { x.Column1, x.Column2 }. x => new { x.Column1 = x.Table.Property1 }
        /// </summary>
        public LambdaExpression LambdaInputExpression
        {
            // Shares storage with InputExpressionValue. The setter accepts any
            // LambdaExpression, including typed ones that the ColumnInputExpression alias cannot
            // cast.
            get
            {
                return InputExpressionValue;
            }
            set
            {
                InputExpressionValue = value;
            }
        }

        /// <summary>
        /// The Lambda expression of ColumnInputOuputNames used when using anonymous object or typed-object. Ex: x => new { x.Column1, x.Column2 }. x => new { x.Column1 = x.Table.Property1 }
        /// </summary>
        public LambdaExpression LambdaInputOutputExpression
        {
            // Shares storage with InputOutputExpressionValue, so writing either changes the
            // ColumnInputOutputExpression alias too.
            get
            {
                return InputOutputExpressionValue;
            }
            set
            {
                InputOutputExpressionValue = value;
            }
        }

        /// <summary>
        /// The Lambda expression of ColumnOutputNames used when using anonymous object or typed-object. Ex:() => new { x.Column1, x.Column2 }. () => new { x.Column1 = x.Table.Property1 }
        /// </summary>
        public LambdaExpression LambdaOutputExpression
        {
            // Shares storage with ColumnOutputExpressionValue, so writing either changes the
            // ColumnOutputExpression alias too.
            get
            {
                return ColumnOutputExpressionValue;
            }
            set
            {
                ColumnOutputExpressionValue = value;
            }
        }

        /// <summary>
        /// The Lambda expression of ColumnPrimaryKeys used when using anonymous object or typed-object. Ex:() => new { x.Column1, x.Column2 }. () => new { x.Column1 = x.Table.Property1 }
        /// </summary>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            // Shares storage with ColumnPrimaryKeyExpressionValue, so writing either changes the
            // ColumnPrimaryKeyExpression alias too.
            get
            {
                return ColumnPrimaryKeyExpressionValue;
            }
            set
            {
                ColumnPrimaryKeyExpressionValue = value;
            }
        }

        /// <summary>
        /// The Lambda expression of ColumnSynchronizeDeleteKeySubsetNames used when using anonymous object or typed-object. Ex:() => new { x.Column1, x.Column2 }. () => new { x.Column1 = x.Table.Property1 }
        /// </summary>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            // Shares storage with ColumnSynchronizeDeleteKeySubsetExpressionValue, so writing either changes the
            // ColumnSynchronizeDeleteKeySubsetExpression alias too.
            get
            {
                return ColumnSynchronizeDeleteKeySubsetExpressionValue;
            }
            set
            {
                ColumnSynchronizeDeleteKeySubsetExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreColumnOutputExpressionValue. Writing either member changes IgnoreColumnOutputExpression
        /// too.
        /// </summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            get
            {
                return IgnoreColumnOutputExpressionValue;
            }
            set
            {
                IgnoreColumnOutputExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnInsertExpressionValue. Writing either member changes
        /// IgnoreOnInsertExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            get
            {
                return IgnoreOnInsertExpressionValue;
            }
            set
            {
                IgnoreOnInsertExpressionValue = value;
            }
        }
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            get
            {
                return IgnoreOnUpdateExpressionValue;
            }
            set
            {
                IgnoreOnUpdateExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnMergeInsertExpressionValue. Writing either member changes
        /// IgnoreOnMergeInsertExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            get
            {
                return IgnoreOnMergeInsertExpressionValue;
            }
            set
            {
                IgnoreOnMergeInsertExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnMergeUpdateExpressionValue. Writing either member changes
        /// IgnoreOnMergeUpdateExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            get
            {
                return IgnoreOnMergeUpdateExpressionValue;
            }
            set
            {
                IgnoreOnMergeUpdateExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnSynchronizeInsertExpressionValue. Writing either member changes
        /// IgnoreOnSynchronizeInsertExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            get
            {
                return IgnoreOnSynchronizeInsertExpressionValue;
            }
            set
            {
                IgnoreOnSynchronizeInsertExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnSynchronizeUpdateExpressionValue. Writing either member changes
        /// IgnoreOnSynchronizeUpdateExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get
            {
                return IgnoreOnSynchronizeUpdateExpressionValue;
            }
            set
            {
                IgnoreOnSynchronizeUpdateExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in MergeMatchedAndConditionExpressionValue. Writing either member changes
        /// MergeMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            get
            {
                return MergeMatchedAndConditionExpressionValue;
            }
            set
            {
                MergeMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in MergeMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// MergeMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            get
            {
                return MergeMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                MergeMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in UpdateMatchedAndConditionExpressionValue. Writing either member changes
        /// UpdateMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            get
            {
                return UpdateMatchedAndConditionExpressionValue;
            }
            set
            {
                UpdateMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in UpdateMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// UpdateMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get
            {
                return UpdateMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                UpdateMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in DeleteMatchedAndConditionExpressionValue. Writing either member changes
        /// DeleteMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            get
            {
                return DeleteMatchedAndConditionExpressionValue;
            }
            set
            {
                DeleteMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in DeleteMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// DeleteMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                return DeleteMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                DeleteMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in SynchronizeMatchedAndConditionExpressionValue. Writing either member changes
        /// SynchronizeMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            get
            {
                return SynchronizeMatchedAndConditionExpressionValue;
            }
            set
            {
                SynchronizeMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in SynchronizeMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// SynchronizeMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                return SynchronizeMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                SynchronizeMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnMergeMatchedAndConditionExpressionValue. Writing either member changes
        /// IgnoreOnMergeMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            get
            {
                return IgnoreOnMergeMatchedAndConditionExpressionValue;
            }
            set
            {
                IgnoreOnMergeMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnMergeMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// IgnoreOnMergeMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get
            {
                return IgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnDeleteMatchedAndConditionExpressionValue. Writing either member changes
        /// IgnoreOnDeleteMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            get
            {
                return IgnoreOnDeleteMatchedAndConditionExpressionValue;
            }
            set
            {
                IgnoreOnDeleteMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// IgnoreOnDeleteMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                return IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnSynchronizeMatchedAndConditionExpressionValue. Writing either member changes
        /// IgnoreOnSynchronizeMatchedAndConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get
            {
                return IgnoreOnSynchronizeMatchedAndConditionExpressionValue;
            }
            set
            {
                IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue. Writing either member changes
        /// IgnoreOnSynchronizeMatchedAndOneNotConditionExpression too.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                return IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in CoalesceOnMergeUpdateExpressionValue. Writing either member changes
        /// CoalesceOnMergeUpdateExpression too.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            get
            {
                return CoalesceOnMergeUpdateExpressionValue;
            }
            set
            {
                CoalesceOnMergeUpdateExpressionValue = value;
            }
        }
        /// <summary>
        /// Stored in CoalesceDestinationOnMergeUpdateExpressionValue. Writing either member changes
        /// CoalesceDestinationOnMergeUpdateExpression too.
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            get
            {
                return CoalesceDestinationOnMergeUpdateExpressionValue;
            }
            set
            {
                CoalesceDestinationOnMergeUpdateExpressionValue = value;
            }
        }
        /// <summary>
        /// These auto-properties are the only storage behind the matching Coalesce and OnMerge
        /// aliases below. They accept any LambdaExpression, but the aliases cast on read and throw
        /// for anything other than Func&lt;object, object&gt;.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceOnUpdateExpression { get; set; }
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression { get; set; }
        public LambdaExpression LambdaOnMergeUpdateInputExpression { get; set; }
        public LambdaExpression LambdaOnMergeInsertInputExpression { get; set; }
        /// <summary>
        /// Stored in ColumnStagingTableFormulaExpressionValue. ColumnStagingTableFormulaNames points callers here
        /// instead.
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            get
            {
                return ColumnStagingTableFormulaExpressionValue;
            }
            set
            {
                ColumnStagingTableFormulaExpressionValue = value;
            }
        }
        /// <summary>
        /// These are the only storage behind the OnSynchronizeUpdateInputExpression and
        /// OnSynchronizeInsertInputExpression aliases, which cast on read.
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression { get; set; }
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression { get; set; }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            get
            {
                // The explicit cast passes null through. It throws InvalidCastException when
                // LambdaInputExpression holds a lambda of any other delegate type, for example one
                // typed Func<Customer, object>. Such values can only be read through
                // LambdaInputExpression.
                return (Expression<Func<object, object>>)LambdaInputExpression;
            }
            set
            {
                LambdaInputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless LambdaInputOutputExpression is
                // exactly Func<object, object> or null.
                return (Expression<Func<object, object>>)LambdaInputOutputExpression;
            }
            set
            {
                LambdaInputOutputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless LambdaOutputExpression is exactly
                // Func<object, object> or null.
                return (Expression<Func<object, object>>)LambdaOutputExpression;
            }
            set
            {
                LambdaOutputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            get
            {
                // The cast throws InvalidCastException unless LambdaPrimaryKeyExpression is
                // exactly Func<object, object> or null.
                return (Expression<Func<object, object>>)LambdaPrimaryKeyExpression;
            }
            set
            {
                LambdaPrimaryKeyExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get
            {
                // The cast throws InvalidCastException unless
                // LambdaSynchronizeDeleteKeySubsetExpression is exactly Func<object, object> or
                // null.
                return (Expression<Func<object, object>>)LambdaSynchronizeDeleteKeySubsetExpression;
            }
            set
            {
                LambdaSynchronizeDeleteKeySubsetExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreColumnOutputExpression;
            }
            set
            {
                LambdaIgnoreColumnOutputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnInsertExpression;
            }
            set
            {
                LambdaIgnoreOnInsertExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnUpdateExpression;
            }
            set
            {
                LambdaIgnoreOnUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnMergeInsertExpression;
            }
            set
            {
                LambdaIgnoreOnMergeInsertExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnMergeUpdateExpression;
            }
            set
            {
                LambdaIgnoreOnMergeUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeInsertExpression;
            }
            set
            {
                LambdaIgnoreOnSynchronizeInsertExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeUpdateExpression;
            }
            set
            {
                LambdaIgnoreOnSynchronizeUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaMergeMatchedAndConditionExpression;
            }
            set
            {
                LambdaMergeMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaMergeMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaMergeMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaUpdateMatchedAndConditionExpression;
            }
            set
            {
                LambdaUpdateMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaUpdateMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaUpdateMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaDeleteMatchedAndConditionExpression;
            }
            set
            {
                LambdaDeleteMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaDeleteMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaDeleteMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaSynchronizeMatchedAndConditionExpression;
            }
            set
            {
                LambdaSynchronizeMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaSynchronizeMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaSynchronizeMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnMergeMatchedAndConditionExpression;
            }
            set
            {
                LambdaIgnoreOnMergeMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnDeleteMatchedAndConditionExpression;
            }
            set
            {
                LambdaIgnoreOnDeleteMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get
            {
                // This alias reads IgnoreOnUpdateMatchedAndConditionExpressionValue directly rather than going through a Lambda
                // property. Any code that writes IgnoreOnUpdateMatchedAndConditionExpressionValue changes what is returned here,
                // and the cast throws unless that value is Func<object, object> or null.
                return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndConditionExpressionValue;
            }
            set
            {
                IgnoreOnUpdateMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get
            {
                // This alias reads IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue directly. Any writer of that member
                // changes this value, and the cast throws unless it is Func<object, object> or
                // null.
                return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeMatchedAndConditionExpression;
            }
            set
            {
                LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression;
            }
            set
            {
                LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaCoalesceOnMergeUpdateExpression;
            }
            set
            {
                LambdaCoalesceOnMergeUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnMergeUpdateExpression;
            }
            set
            {
                LambdaCoalesceDestinationOnMergeUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaCoalesceOnSynchronizeUpdateExpression;
            }
            set
            {
                LambdaCoalesceOnSynchronizeUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnSynchronizeUpdateExpression;
            }
            set
            {
                LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaCoalesceOnUpdateExpression;
            }
            set
            {
                LambdaCoalesceOnUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnUpdateExpression;
            }
            set
            {
                LambdaCoalesceDestinationOnUpdateExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaOnMergeUpdateInputExpression;
            }
            set
            {
                LambdaOnMergeUpdateInputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaOnMergeInsertInputExpression;
            }
            set
            {
                LambdaOnMergeInsertInputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaOnSynchronizeUpdateInputExpression;
            }
            set
            {
                LambdaOnSynchronizeUpdateInputExpression = value;
            }
        }

        /// <summary>
        /// The the Expression alias of Lambda implementation. Ex: x => new { x.Column1 }
        /// </summary>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            get
            {
                // The cast throws InvalidCastException unless the stored lambda is Func<object,
                // object> or null.
                return (Expression<Func<object, object>>)LambdaOnSynchronizeInsertInputExpression;
            }
            set
            {
                LambdaOnSynchronizeInsertInputExpression = value;
            }
        }
        /// <summary>
        /// Typed alias of LambdaColumnStagingTableFormulaExpression. Reading it throws
        /// InvalidCastException unless the stored lambda is Func&lt;object, object&gt; or null.
        /// </summary>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            get
            {
                return (Expression<Func<object, object>>)LambdaColumnStagingTableFormulaExpression;
            }
            set
            {
                LambdaColumnStagingTableFormulaExpression = value;
            }
        }

        /// <summary>
        /// The custom mapping used by the class.
        /// This could be setup using a Dictionary or an IEnumerable list.
        /// </summary>
        public List<ColumnMapping> ColumnMappings
        {
            get
            {
                // Shares storage with ColumnMappings2. The list reference is stored, not copied,
                // so items the caller later adds to or removes from the same list are seen by this
                // operation.
                return ColumnMappings2;
            }
            set
            {
                ColumnMappings2 = value;
            }
        }

        /// <summary>
        /// Change the OnMergeUpdateNames use to be compatible with Coalesce. Relpace pattern src.Column1 = targetName.Column1 with targetName.Column1 = Cast(coalesce(targetName.Column1, src.Column1, targetName.Column1) as targetType)
        /// </summary>
        public bool OnMergeUpdateUseCoalesce { get; set; }

        /// <summary>
        /// When OnMergeUpdateUseCoalesce is enabled, it swap the insert source sind destination target.
        /// </summary>
        public bool OnMergeUpdateUseCoalesceDestination { get; set; }

        /// <summary>
        /// Change the OnMergeUpdateNames use to be compatible with Coalesce. Relpace pattern src.Column1 = targetName.Column1 with targetName.Column1 = Cast(coalesce(targetName.Column1, src.Column1, targetName.Column1) as targetType)
        /// </summary>
        public bool OnUpdateUseCoalesce { get; set; }

        /// <summary>
        /// When OnMergeUpdateUseCoalesce is enabled, it swap the insert source sind destination target.
        /// </summary>
        public bool OnUpdateUseCoalesceDestination { get; set; }

        /// <summary>
        /// Change the insert value used by onSynchornize. Insert are use instead of ref_ table.
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesce { get; set; }

        /// <summary>
        /// When OnSynchronizeUpdateUseCoalesce is enabled, it swap the insert source sind destination target.
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesceDestination { get; set; }

        /// <summary>
        /// Configure the behavior of the DefaultValue missing resolution behavior. Default nit set InternalCacheResolveTableDefaultValue
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get
            {
                // Shares storage with defaultValueMode.
                return defaultValueMode;
            }
            set
            {
                defaultValueMode = value;
            }
        }

        /// <summary>
        /// Match SqlProperty name with Property name after removing all underscores.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            // Setting this to true is enough on its own to make HasCustomNameMatching true.
            get;
            set;
        }

        /// <summary>
        /// Match SqlProperty name with Property name using a function.
        /// Each SqlProperty name MUST be unique even after running the function.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            // A non-null value here is enough on its own to make HasCustomNameMatching true.
            get;
            set;
        }

        /// <summary>
        /// Smart way to match the name.
        /// </summary>
        public bool UseSmartMatchNames
        {
            // Setting this to true is enough on its own to make HasCustomNameMatching true.
            get;
            set;
        }

        internal bool HasCustomNameMatching
        {
            get
            {
                // Any one of the three switches turns custom matching on. A MatchNameFactory
                // counts as soon as it is non-null, even if it returns names unchanged, so turning
                // custom matching off means clearing all three.
                return MatchNamesWithUnderscores || UseSmartMatchNames || MatchNameFactory != null;
            }
        }

        /// <summary>
        /// Add a parameter to know the item index in the number list.
        /// Index start at zero.
        /// </summary>
        public bool CommandParameterAddRowIndex
        {
            get; set;
        }

        /// <summary>
        /// Prefix is added at the beginning of a command parameter.
        /// </summary>
        public string CommandParameterPrefix
        {
            get; set;
        }

        /// <summary>
        /// Suffix is added at the end of a command parameter.
        /// </summary>
        public string CommandParameterSuffix
        {
            get; set;
        }

        /// <summary>
        /// Compile is enabled by default for internal lambda usage.
        /// Use this properties to disable compile and enable interpretation.
        /// Work on PCL but increase bulk operation time. Recommended only on user input.
        /// </summary>
        public bool UseCompile
        {
            get; set;
        }

        /// <summary>
        /// The Connection used by the ADO.NET.
        /// </summary>
        public virtual DbConnection Connection
        {
            get
            {
                // This property is virtual, so a subclass can override it. Code that reads or
                // writes Connection2 directly skips such an override.
                return Connection2;
            }
            set
            {
                Connection2 = value;
            }
        }

        /// <summary>
        /// The connection name instead of the connection string used by the ADO.NET.
        /// </summary>
        public string ConnectionName
        {
            get
            {
                // Shares storage with ConnectionName2.
                return ConnectionName2;
            }
            set
            {
                ConnectionName2 = value;
            }
        }

        /// <summary>
        /// The connection string used by the ADO.NET.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // The connection string is kept in ConnectionStringValue. Code that reads or writes
                // ConnectionStringValue sees and changes this same value.
                return ConnectionStringValue;
            }
            set
            {
                ConnectionStringValue = value;
            }
        }

        /// <summary>
        /// The connection provider used by the ADO.NET.
        /// </summary>
        public Func<System.Data.Common.DbConnection> ConnectionFactory
        {
            get
            {
                // Shares storage with ConnectionFactory2. The factory is stored, not invoked, when
                // it is set.
                return ConnectionFactory2;
            }
            set
            {
                ConnectionFactory2 = value;
            }
        }

        /// <summary>
        /// Null means "use the shared provider", not "no provider".
        /// </summary>
        private CustomProvider _customProvider;

        /// <summary>
        /// The provider to use as a custom provider when BulkOperationManager.CustomProvider is not null.
        /// </summary>
        public CustomProvider CustomProvider
        {
            get
            {
                // The per-instance provider wins. When none was assigned, or null was assigned,
                // the getter falls back to the shared BulkOperationManager.CustomProvider, so the
                // result follows that static value without this object changing.
                return _customProvider ?? BulkOperationManager.CustomProvider;
            }
            set
            {
                // Assigning null does not turn a custom provider off. It only removes the instance
                // override and lets the shared provider show through.
                _customProvider = value;
            }
        }

        /// <summary>
        /// The data reader used as a source for the bulk operation.
        /// </summary>
        public object DataSource
        {
            // Shares storage with SourceData. The value is typed object, so nothing at compile
            // time ensures that a data reader is assigned.
            get { return SourceData; }
            set
            {
                SourceData = value;
            }
        }

        private bool _debug1;

        /// <summary>
        /// Enable writing debug information.
        /// </summary>
        public bool Debug1
        {
            get { return _debug1; }
            set
            {
                _debug1 = value;
            }
        }

        /// <summary>
        /// The destination table name in the database.
        /// </summary>
        public string DestinationTableName
        {
            // Shares storage with TableName, so either name reads and writes the same string.
            get { return TableName; }
            set
            {
                TableName = value;
            }
        }

        /// <summary>
        /// The destination schema name in the database.
        /// </summary>
        public string DestinationSchemaName
        {
            get;
            set;
        }

        /// <summary>
        /// If the table contains "." it would be escaped by on MsSql. Recommended to not use "."
        /// </summary>
        public bool DisableDotCheckForEscapeTableName { get; set; }

        private bool _isEntityFrameworkPlus;

        /// <summary>
        /// Internally used to check if it was EntityFramework package or if it was EntityFramework.Plus package.
        /// </summary>
        public bool InternalIsEntityFrameworkPlus
        {
            get { return _isEntityFrameworkPlus; }
            set
            {
                _isEntityFrameworkPlus = value;
            }
        }

        /// <summary>
        /// Insert, Update, Merge and InserOrUpdate uses the same implementation. SaveChanges uses a new third implementation when false.
        /// Note: When engine is optimzied for batch version (true), the entity must not have relation with a database keys.
        /// </summary>
        public bool UseLegacyBatchOperation
        {
            get; set;
        }

        /// <summary>
        /// When true, check graph to insert or update graph of association.
        /// </summary>
        public bool IncludeGraph
        {
            get;
            set;
        }

        /// <summary>
        /// Configure other operation before or after during the graph operation.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get;
            set;
        }

        internal Dictionary<string, string> ColumnNameOverrides
        {
            get;
            set;
        }

        /// <summary>
        /// When true, columns used in graph tables are configured to be only output.
        /// For example ParentId: set to true would mean that Id return by MSSQL SCOPE_IDENTITY() will be used to update the Parent Id foreign key.
        /// Defaults to true: generated values (identity, computed) are read back into the entities.
        /// </summary>
        private bool _autoMapOutputDirection = true;
        /// <summary>
        /// Records whether AutoMapOutputDirection was ever assigned, so an explicit false can be
        /// told apart from the default false of the bool field.
        /// </summary>
        private bool _autoMapOutputDirectionHasValue;
        /// <summary>
        /// Reading returns only the bool. Whether a caller chose it is held separately in
        /// _autoMapOutputDirectionHasValue.
        /// </summary>
        public bool AutoMapOutputDirection
        {
            get { return _autoMapOutputDirection; }
            set
            {
                _autoMapOutputDirection = value;
                // Raised on every write, including a write of false. This setter never lowers it,
                // so once assigned the property counts as an explicit choice for this instance.
                _autoMapOutputDirectionHasValue = true;
            }
        }

        /// <summary>
        /// Configure <see cref="BatchDelete" /> related to the current bulk operation.
        /// </summary>
        public Action<BatchDelete> BatchDeleteBuilder
        {
            get;
            set;
        }

        /// <summary>
        /// Configure <see cref="BatchUpdate" /> related to the current bulk operation.
        /// </summary>
        public Action<BatchUpdate> BatchUpdateBuilder
        {
            get;
            set;
        }

        /// <summary>
        /// Support cuestom logic to hacked the current context. For example an audit process.
        /// If the context is modified, it should return the modified context.
        /// The created context is already disposed when returning the context.
        /// </summary>
        public Func<DbContext, DbContext> ContextFactory
        {
            get; set;
        }

        /// <summary>
        /// Configure the post configuration logic
        /// </summary>
        public Action<BulkOperation> PostConfiguration
        {
            get
            {
                // Reading casts _postConfiguration. A null passes through, and a delegate of any
                // other type stored in that field makes this getter throw InvalidCastException.
                return (Action<BulkOperation>)_postConfiguration;
            }
            set
            {
                // Through this property only an Action<BulkOperation> can be stored, so values
                // written here always read back without a cast failure.
                _postConfiguration = value;
            }
        }

        private bool _allowConcurrency;

        /// <summary>
        /// Enable or disable concurrency control. Default: true
        /// </summary>
        public bool AllowConcurrency
        {
            get
            {
                // A read-only operation always reports false here, whatever was assigned. The
                // assigned value stays in the field and shows again once IsReadOnly is false, so
                // reading the property right after setting it to true can return false.
                return _allowConcurrency && IsReadOnly == false;
            }
            set
            {
                // Stores the raw choice without looking at IsReadOnly. The two are combined only
                // when the property is read.
                _allowConcurrency = value;
            }
        }

        /// <summary>
        /// Not yet supported. Default: false
        /// </summary>
        public bool DisableStoredProcedure
        {
            get;
            set;
        }

        /// <summary>
        /// Not yet supported. When true, include the junction table of many to many on insert operation.
        /// </summary>
        public bool IncludeJunctionTable
        {
            get;
            set;
        }
    }
}
