using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        /// <summary>
        /// Gets or sets the automatic map : add new column mapping based on the matching between table and entity properties names.
        /// </summary>
        /// <value>
        /// The automatic map.
        /// </value>
        public AutoMapType AutoMap
        {
            // Kept in AutoMap2. Code that reads AutoMap2 directly sees the same setting.
            get { return AutoMap2; }
            set { AutoMap2 = value; }
        }

        /// <summary>
        /// Gets or sets the name of the automatic map key column.
        /// </summary>
        /// <value>
        /// The name of the automatic map key column.
        /// </value>
        public string AutoMapKeyName
        {
            // The key column name is kept as a single string in AutoMapKeyNameSetting.
            get { return AutoMapKeyNameSetting; }
            set { AutoMapKeyNameSetting = value; }
        }

        /// <summary>
        /// Gets or sets the name of the automatic map identity column.
        /// </summary>
        /// <value>
        /// The name of the automatic map identity column.
        /// </value>
        public string AutoMapIdentityName
        {
            // The identity column name is kept as a single string in AutoMapIdentityNameSetting.
            get { return AutoMapIdentityNameSetting; }
            set { AutoMapIdentityNameSetting = value; }
        }

        /// <summary>
        /// Gets or sets the automatic map key.
        /// </summary>
        /// <value>
        /// The automatic map key.
        /// </value>
        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // The explicit cast returns null for a null stored value. Any stored object that is
            // not an Expression<Func<object, object>> makes this getter throw
            // InvalidCastException.
            get { return (Expression<Func<object, object>>)AutoMapKeyLambda; }
            set { AutoMapKeyLambda = value; }
        }

        /// <summary>
        /// Gets or sets the automatic map identity expression.
        /// </summary>
        /// <value>
        /// The identity expression.
        /// </value>
        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // Same cast rule as AutoMapKeyExpression, applied to AutoMapIdentityLambda.
            get { return (Expression<Func<object, object>>)AutoMapIdentityLambda; }
            set { AutoMapIdentityLambda = value; }
        }

        /// <summary>
        /// Gets or sets the automatic map value factory.
        /// </summary>
        /// <value>
        /// The automatic map value factory.
        /// </value>
        public Func<string, object, object> AutoMapValueFactory
        {
            // Kept in AutoMapValueFactorySetting, so code that calls AutoMapValueFactorySetting runs the delegate assigned
            // here.
            get { return AutoMapValueFactorySetting; }
            set { AutoMapValueFactorySetting = value; }
        }

        /// <summary>
        /// Gets or sets the automatic map column builder.
        /// </summary>
        /// <value>
        /// The automatic map column builder.
        /// </value>
        public Action<string, ColumnMapping> AutoMapColumnBuilder
        {
            // Kept in AutoMapColumnBuilderSetting, so code that calls AutoMapColumnBuilderSetting runs the delegate assigned
            // here.
            get { return AutoMapColumnBuilderSetting; }
            set { AutoMapColumnBuilderSetting = value; }
        }

        /// <summary>
        /// Gets or sets the delay time in milliseconds between each batch of data.
        /// </summary>
        /// <value>
        /// The delay in milliseconds.
        /// </value>
        public int BatchDelayInterval
        {
            // The value is in milliseconds, so 250 means a quarter-second pause between batches.
            // It is stored as given, and zero or negative values are not changed here.
            get { return BatchDelayIntervalValue; }
            set { BatchDelayIntervalValue = value; }
        }

        /// <summary>
        /// Gets or sets the number of rows in each data between each batch.
        /// </summary>
        public int BatchSize
        {
            // Backed by BatchSize2, which is a different member from the CombineMaxCommandSetting used by
            // CombineMaxCommand. The two limits are set independently.
            get { return BatchSize2; }
            set { BatchSize2 = value; }
        }

        /// <summary>
        /// Gets or sets the maximum batch of command that will be combine and execute in only one time.
        /// </summary>
        /// <value>
        /// The maximum number of commands combined.
        /// </value>
        public int CombineMaxCommand
        {
            // Stored in CombineMaxCommandSetting, not BatchSize2, so changing BatchSize leaves this value
            // untouched and the reverse also holds.
            get { return CombineMaxCommandSetting; }
            set { CombineMaxCommandSetting = value; }
        }

        /// <summary>
        /// Gets or sets the command execution timeout.
        /// </summary>
        /// <value>The timeout in seconds. 0 meaning disabled.</value>
        public int BatchTimeout
        {
            // Returns only the timeout. The AllowDuplicates side effect of the setter is not
            // reflected here.
            get { return BatchTimeoutValue; }
            set
            {
                BatchTimeoutValue = value;
                // Every assignment overwrites AllowDuplicates: 0 sets it to true and any other
                // value, negative included, sets it to false. With 30 it ends false, with 0 it
                // ends true. If both are set, assign this property first or the AllowDuplicates
                // choice is lost.
                AllowDuplicates = BatchTimeoutValue == 0;
            }
        }

        /// <summary>
        /// Gets or sets the case sensitive type.
        /// </summary>
        /// <value>
        /// The case sensitive type.
        /// </value>
        public CaseSensitiveType CaseSensitive
        {
            // Kept in CaseSensitivity, so code that reads that member sees this choice.
            get { return CaseSensitivity; }
            set { CaseSensitivity = value; }
        }

        /// <summary>
        /// Gets or sets the name of the column input.
        /// </summary>
        /// <value>
        /// The name of the column input.
        /// </value>
        public List<string> ColumnInputNames
        {
            // Like every name list below, this keeps no storage of its own and reads and writes
            // the member named in its body. Code using that member directly sees the same list,
            // and a null assignment is stored as null.
            get { return ColumnInputNameList; }
            set { ColumnInputNameList = value; }
        }

        /// <summary>
        /// Gets or sets the name of the column input output.
        /// </summary>
        /// <value>
        /// The name of the column input output.
        /// </value>
        public List<string> ColumnInputOutputNames
        {
            // Backed by ColumnInputOutputNameList.
            get { return ColumnInputOutputNameList; }
            set { ColumnInputOutputNameList = value; }
        }

        /// <summary>
        /// Gets or sets the name of the column output.
        /// </summary>
        /// <value>
        /// The name of the column output.
        /// </value>
        public List<string> ColumnOutputNames
        {
            // Backed by ColumnOutputNameList.
            get { return ColumnOutputNameList; }
            set { ColumnOutputNameList = value; }
        }

        /// <summary>
        /// Gets or sets the name of the column primary key.
        /// </summary>
        /// <value>
        /// The name of the column primary key.
        /// </value>
        public List<string> ColumnPrimaryKeyNames
        {
            // Backed by ColumnPrimaryKeyNameList.
            get { return ColumnPrimaryKeyNameList; }
            set { ColumnPrimaryKeyNameList = value; }
        }

        /// <summary>
        /// Gets or sets the name of the column synchronize delete key subset.
        /// Delete keys values in destination table to identify if the rows belong to the keys subset.
        /// </summary>
        /// <value>
        /// The name of the column synchronize delete key subset names.
        /// </value>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            // Backed by ColumnSynchronizeDeleteKeySubsetNameList.
            get { return ColumnSynchronizeDeleteKeySubsetNameList; }
            set { ColumnSynchronizeDeleteKeySubsetNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore MERGE in the INSERT.
        /// </summary>
        /// <value>
        /// Values of the column ignore MERGE in the INSERT.
        /// </value>
        public List<string> IgnoreOnMergeInsertNames
        {
            // Backed by IgnoreOnMergeInsertNameList.
            get { return IgnoreOnMergeInsertNameList; }
            set { IgnoreOnMergeInsertNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore MERGE in the UPDATE.
        /// </summary>
        /// <value>
        /// Values of the column ignore MERGE in the UPDATE.
        /// </value>
        public List<string> IgnoreOnMergeUpdateNames
        {
            // Backed by IgnoreOnMergeUpdateNameList.
            get { return IgnoreOnMergeUpdateNameList; }
            set { IgnoreOnMergeUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore SYNCHRONIZE in the INSERT.
        /// </summary>
        /// <value>
        /// Values of the column ignore SYNCHRONIZE in the INSERT.
        /// </value>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            // Backed by IgnoreOnSynchronizeInsertNameList.
            get { return IgnoreOnSynchronizeInsertNameList; }
            set { IgnoreOnSynchronizeInsertNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore SYNCHRONIZE in the UPDATE.
        /// </summary>
        /// <value>
        /// Values of the column ignore SYNCHRONIZE in the UPDATE.
        /// </value>
        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            // Backed by IgnoreOnSynchronizeUpdateNameList.
            get { return IgnoreOnSynchronizeUpdateNameList; }
            set { IgnoreOnSynchronizeUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore on INSERT.
        /// </summary>
        /// <value>
        /// Values of the column ignore on INSERT.
        /// </value>
        public List<string> IgnoreOnInsertNames
        {
            // Backed by IgnoreOnInsertNameList.
            get { return IgnoreOnInsertNameList; }
            set { IgnoreOnInsertNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore on UPDATE.
        /// </summary>
        /// <value>
        /// Values of the column ignore on UPDATE.
        /// </value>
        public List<string> IgnoreOnUpdateNames
        {
            // Backed by IgnoreOnUpdateNameList.
            get { return IgnoreOnUpdateNameList; }
            set { IgnoreOnUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> MergeMatchedAndConditionNames
        {
            // Backed by MergeMatchedAndConditionNameList. Each matched-condition list below has its own backing
            // member, so a name in one list does not carry over to another operation.
            get { return MergeMatchedAndConditionNameList; }
            set { MergeMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            get { return MergeMatchedAndOneNotConditionNameList; }
            set { MergeMatchedAndOneNotConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> UpdateMatchedAndConditionNames
        {
            get { return UpdateMatchedAndConditionNameList; }
            set { UpdateMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            get { return UpdateMatchedAndOneNotConditionNameList; }
            set { UpdateMatchedAndOneNotConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> DeleteMatchedAndConditionNames
        {
            get { return DeleteMatchedAndConditionNameList; }
            set { DeleteMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get { return DeleteMatchedAndOneNotConditionNameList; }
            set { DeleteMatchedAndOneNotConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            get { return SynchronizeMatchedAndConditionNameList; }
            set { SynchronizeMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> SynchronizeMatchedAndOneNotConditionNames
        {
            get { return SynchronizeMatchedAndOneNotConditionNameList; }
            set { SynchronizeMatchedAndOneNotConditionNameList = value; }
        }


        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            get { return IgnoreOnMergeMatchedAndConditionNameList; }
            set { IgnoreOnMergeMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnMergeMatchedAndOneNotConditionNameList; }
            set { IgnoreOnMergeMatchedAndOneNotConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            get { return IgnoreOnDeleteMatchedAndConditionNameList; }
            set { IgnoreOnDeleteMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnDeleteMatchedAndOneNotConditionNameList; }
            set { IgnoreOnDeleteMatchedAndOneNotConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames
        {
            get { return IgnoreOnUpdateMatchedAndConditionNameList; }
            set { IgnoreOnUpdateMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnUpdateMatchedAndOneNotConditionNameList; }
            set { IgnoreOnUpdateMatchedAndOneNotConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
        {
            get { return IgnoreOnSynchronizeMatchedAndConditionNameList; }
            set { IgnoreOnSynchronizeMatchedAndConditionNameList = value; }
        }

        /// <summary>
        /// Gets or sets the names that will be used in WHEN MATCHED check on MERGE, UPDATE, DELETE and SYNCHRONIZE method
        /// </summary>
        /// <value>
        /// The match matched.
        /// </value>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
        {
            // Backed by IgnoreOnSynchronizeMatchedAndOneNotConditionNameList.
            get { return IgnoreOnSynchronizeMatchedAndOneNotConditionNameList; }
            set { IgnoreOnSynchronizeMatchedAndOneNotConditionNameList = value; }
        }



        /// <summary>
        /// Gets or sets values of the column coalesce On merge update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce On merge update.
        /// </value>
        public List<string> CoalesceOnMergeUpdateNames
        {
            // Backed by CoalesceOnMergeUpdateNameList.
            get { return CoalesceOnMergeUpdateNameList; }
            set { CoalesceOnMergeUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column coalesce destination On merge update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce destination On merge update.
        /// </value>
        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            // Backed by CoalesceDestinationOnMergeUpdateNameList.
            get { return CoalesceDestinationOnMergeUpdateNameList; }
            set { CoalesceDestinationOnMergeUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column coalesce On synchronize update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce On synchronize update.
        /// </value>
        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            // Backed by CoalesceOnSynchronizeUpdateNameList.
            get { return CoalesceOnSynchronizeUpdateNameList; }
            set { CoalesceOnSynchronizeUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column coalesce destination On synchronize update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce destination On synchronize update.
        /// </value>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get { return CoalesceDestinationOnSynchronizeUpdateNameList; }
            set { CoalesceDestinationOnSynchronizeUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column coalesce on update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce on update.
        /// </value>
        public List<string> CoalesceOnUpdateNames
        {
            // Backed by CoalesceOnUpdateNameList.
            get { return CoalesceOnUpdateNameList; }
            set { CoalesceOnUpdateNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column coalesce destination on update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce destination on update.
        /// </value>
        public List<string> CoalesceDestinationOnUpdateNames
        {
            get { return CoalesceDestinationOnUpdateNameList; }
            set { CoalesceDestinationOnUpdateNameList = value; }
        }


        /// <summary>
        /// Gets or sets values of the column on merge update input.
        /// </summary>
        /// <value>Values of the column on merge update input.</value>
        public List<string> OnMergeUpdateInputNames
        {
            // Backed by OnMergeUpdateInputNameList.
            get { return OnMergeUpdateInputNameList; }
            set { OnMergeUpdateInputNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column on merge insert input.
        /// </summary>
        /// <value>Values of the column on merge insert input.</value>
        public List<string> OnMergeInsertInputNames
        {
            get { return OnMergeInsertInputNameList; }
            set { OnMergeInsertInputNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column on synchronize update input.
        /// </summary>
        /// <value>Values of the column on synchronize update input.</value>
        public List<string> OnSynchronizeUpdateInputNames
        {
            get { return OnSynchronizeUpdateInputNameList; }
            set { OnSynchronizeUpdateInputNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column on synchronize insert input.
        /// </summary>
        /// <value>Values of the column on synchronize insert input.</value>
        public List<string> OnSynchronizeInsertInputNames
        {
            get { return OnSynchronizeInsertInputNameList; }
            set { OnSynchronizeInsertInputNameList = value; }
        }

        /// <summary>
        /// Gets or sets values of the column staging table formula.
        /// </summary>
        /// <value>
        /// Values of the column staging table formula.
        /// </value>
        public List<string> ColumnStagingTableFormulaNames
        {
            get { return ColumnStagingTableFormulaNameList; }
            set { ColumnStagingTableFormulaNameList = value; }
        }


        /// <summary>
        /// Gets or sets the name of the column output.
        /// </summary>
        /// <value>
        /// The name of the column output.
        /// </value>
        public List<string> IgnoreColumnOutputNames
        {
            // Backed by IgnoreColumnOutputNameList.
            get { return IgnoreColumnOutputNameList; }
            set { IgnoreColumnOutputNameList = value; }
        }

        /// <summary>
        /// The lambda column input expression
        /// </summary>
        public LambdaExpression LambdaInputExpression
        {
            // Shares ColumnInputLambda with ColumnInputExpression, which reads this value
            // through a cast. A lambda of any other delegate type stored here makes
            // ColumnInputExpression throw when read, although this property still returns it.
            get { return ColumnInputLambda; }
            set { ColumnInputLambda = value; }
        }

        /// <summary>
        /// The lambda column input output expression
        /// </summary>
        public LambdaExpression LambdaInputOutputExpression
        {
            // Shares ColumnInputOutputLambda with ColumnInputOutputExpression, with the same
            // cast rule as LambdaInputExpression.
            get { return ColumnInputOutputLambda; }
            set { ColumnInputOutputLambda = value; }
        }

        /// <summary>
        /// The lambda column output expression
        /// </summary>
        public LambdaExpression LambdaOutputExpression
        {
            // Shares ColumnOutputLambda with ColumnOutputExpression, with the same cast rule
            // as LambdaInputExpression.
            get { return ColumnOutputLambda; }
            set { ColumnOutputLambda = value; }
        }

        /// <summary>
        /// The lambda column primary key expression
        /// </summary>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            // Shares ColumnPrimaryKeyLambda with ColumnPrimaryKeyExpression.
            get { return ColumnPrimaryKeyLambda; }
            set { ColumnPrimaryKeyLambda = value; }
        }

        /// <summary>
        /// The lambda synchronize delete key subset expression
        /// </summary>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            // Shares ColumnSynchronizeDeleteKeySubsetLambda with ColumnSynchronizeDeleteKeySubsetExpression.
            get { return ColumnSynchronizeDeleteKeySubsetLambda; }
            set { ColumnSynchronizeDeleteKeySubsetLambda = value; }
        }

        /// <summary>
        /// The lambda ignore column output expression
        /// </summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            get { return IgnoreColumnOutputLambda; }
            set { IgnoreColumnOutputLambda = value; }
        }

        /// <summary>
        /// The lambda ignore on insert expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            get { return IgnoreOnInsertLambda; }
            set { IgnoreOnInsertLambda = value; }
        }

        /// <summary>
        /// The lambda ignore on update expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            get { return IgnoreOnUpdateLambda; }
            set { IgnoreOnUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda ignore on merge insert expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            get { return IgnoreOnMergeInsertLambda; }
            set { IgnoreOnMergeInsertLambda = value; }
        }

        /// <summary>
        /// The lambda ignore on merge update expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            get { return IgnoreOnMergeUpdateLambda; }
            set { IgnoreOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda ignore on synchronize insert expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            get { return IgnoreOnSynchronizeInsertLambda; }
            set { IgnoreOnSynchronizeInsertLambda = value; }
        }

        /// <summary>
        /// The lambda ignore on synchronize update expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get { return IgnoreOnSynchronizeUpdateLambda; }
            set { IgnoreOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            get { return MergeMatchedAndConditionLambda; }
            set { MergeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            get { return MergeMatchedAndOneNotConditionLambda; }
            set { MergeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            get { return UpdateMatchedAndConditionLambda; }
            set { UpdateMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get { return UpdateMatchedAndOneNotConditionLambda; }
            set { UpdateMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            get { return DeleteMatchedAndConditionLambda; }
            set { DeleteMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get { return DeleteMatchedAndOneNotConditionLambda; }
            set { DeleteMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            get { return SynchronizeMatchedAndConditionLambda; }
            set { SynchronizeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return SynchronizeMatchedAndOneNotConditionLambda; }
            set { SynchronizeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            get { return IgnoreOnMergeMatchedAndConditionLambda; }
            set { IgnoreOnMergeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return IgnoreOnMergeMatchedAndOneNotConditionLambda; }
            set { IgnoreOnMergeMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return IgnoreOnDeleteMatchedAndConditionLambda; }
            set { IgnoreOnDeleteMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set { IgnoreOnDeleteMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return IgnoreOnSynchronizeMatchedAndConditionLambda; }
            set { IgnoreOnSynchronizeMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// The lambda match matched expression
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
            set { IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value; }
        }


        /// <summary>
        /// The lambda coalesce On merge update expression
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            get { return CoalesceOnMergeUpdateLambda; }
            set { CoalesceOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda coalesce destination On merge update expression
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            get { return CoalesceDestinationOnMergeUpdateLambda; }
            set { CoalesceDestinationOnMergeUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda coalesce On synchronize update expression
        /// </summary>
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression
        {
            get { return CoalesceOnSynchronizeUpdateLambda; }
            set { CoalesceOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda coalesce destination On synchronize update expression
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return CoalesceDestinationOnSynchronizeUpdateLambda; }
            set { CoalesceDestinationOnSynchronizeUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda coalesce On update expression
        /// </summary>
        public LambdaExpression LambdaCoalesceOnUpdateExpression
        {
            get { return CoalesceOnUpdateLambda; }
            set { CoalesceOnUpdateLambda = value; }
        }

        /// <summary>
        /// The lambda coalesce destination On update expression
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression
        {
            get { return CoalesceDestinationOnUpdateLambda; }
            set { CoalesceDestinationOnUpdateLambda = value; }
        }


        /// <summary>
        /// The lambda on merge update input expression
        /// </summary>
        public LambdaExpression LambdaOnMergeUpdateInputExpression
        {
            get { return OnMergeUpdateInputLambda; }
            set { OnMergeUpdateInputLambda = value; }
        }

        /// <summary>
        /// The lambda on merge insert input expression
        /// </summary>
        public LambdaExpression LambdaOnMergeInsertInputExpression
        {
            get { return OnMergeInsertInputLambda; }
            set { OnMergeInsertInputLambda = value; }
        }

        /// <summary>
        /// The lambda column staging table formula expression
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            // Kept in ColumnStagingTableFormulaLambda, a different member from the ColumnInputLambda
            // used by LambdaInputExpression, so the two lambdas are independent.
            get { return ColumnStagingTableFormulaLambda; }
            set { ColumnStagingTableFormulaLambda = value; }
        }


        /// <summary>
        /// The lambda on synchronize update input expression
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression
        {
            get { return OnSynchronizeUpdateInputLambda; }
            set { OnSynchronizeUpdateInputLambda = value; }
        }

        /// <summary>
        /// The lambda on synchronize insert input expression
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression
        {
            get { return OnSynchronizeInsertInputLambda; }
            set { OnSynchronizeInsertInputLambda = value; }
        }


        /// <summary>
        /// Gets or sets values of the column input expression.
        /// </summary>
        /// <value>
        /// Values of the column input expression.
        /// </value>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // This is a typed view of LambdaInputExpression. If that property holds, for example,
            // an Expression<Func<MyEntity, object>>, the cast fails and this getter throws
            // InvalidCastException. A null stored value reads back as null.
            get { return (Expression<Func<object, object>>)LambdaInputExpression; }
            // Writing here replaces LambdaInputExpression as well, since both names use the same
            // storage.
            set { LambdaInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column input output expression.
        /// </summary>
        /// <value>
        /// Values of the column input output expression.
        /// </value>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // Typed view of LambdaInputOutputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaInputOutputExpression; }
            set { LambdaInputOutputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column output expression.
        /// </summary>
        /// <value>
        /// Values of the column output expression.
        /// </value>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Typed view of LambdaOutputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaOutputExpression; }
            set { LambdaOutputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column primary key expression.
        /// </summary>
        /// <value>
        /// Values of the column primary key expression.
        /// </value>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            // Typed view of LambdaPrimaryKeyExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaPrimaryKeyExpression; }
            set { LambdaPrimaryKeyExpression = value; }
        }

        /// <summary>
        /// Gets or sets the lambda column synchronize delete key subset expression.
        /// </summary>
        /// <value>
        /// The lambda column synchronize delete key subset expression.
        /// </value>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            // Typed view of LambdaSynchronizeDeleteKeySubsetExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaSynchronizeDeleteKeySubsetExpression; }
            set { LambdaSynchronizeDeleteKeySubsetExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column ignore column output expression.
        /// </summary>
        /// <value>
        /// Values of the column ignore column output expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            // Typed view of LambdaIgnoreColumnOutputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreColumnOutputExpression; }
            set { LambdaIgnoreColumnOutputExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column ignore on INSERT.
        /// </summary>
        /// <value>
        /// Values of the column ignore on INSERT.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            // Typed view of LambdaIgnoreOnInsertExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnInsertExpression; }
            set { LambdaIgnoreOnInsertExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column ignore on UPDATE.
        /// </summary>
        /// <value>
        /// Values of the column ignore on UPDATE.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            // Typed view of LambdaIgnoreOnUpdateExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnUpdateExpression; }
            set { LambdaIgnoreOnUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column ignore MERGE in the INSERT.
        /// </summary>
        /// <value>
        /// Values of the column ignore MERGE in the INSERT.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            // Typed view of LambdaIgnoreOnMergeInsertExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeInsertExpression; }
            set { LambdaIgnoreOnMergeInsertExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column ignore MERGE in the UPDATE.
        /// </summary>
        /// <value>
        /// Values of the column ignore MERGE in the UPDATE.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            // Typed view of LambdaIgnoreOnMergeUpdateExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeUpdateExpression; }
            set { LambdaIgnoreOnMergeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column ignore SYNCHRONIZE in the INSERT.
        /// </summary>
        /// <value>
        /// Values of the column ignore SYNCHRONIZE in the INSERT.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            // Typed view of LambdaIgnoreOnSynchronizeInsertExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeInsertExpression; }
            set { LambdaIgnoreOnSynchronizeInsertExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column ignore SYNCHRONIZE in the UPDATE.
        /// </summary>
        /// <value>
        /// Values of the column ignore SYNCHRONIZE in the UPDATE.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            // Typed view of LambdaIgnoreOnSynchronizeUpdateExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeUpdateExpression; }
            set { LambdaIgnoreOnSynchronizeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            // Typed view of LambdaMergeMatchedAndConditionExpression. Each matched-condition
            // expression below is a view over its own Lambda property, with the same cast rule.
            get { return (Expression<Func<object, object>>)LambdaMergeMatchedAndConditionExpression; }
            set { LambdaMergeMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaMergeMatchedAndOneNotConditionExpression; }
            set { LambdaMergeMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaUpdateMatchedAndConditionExpression; }
            set { LambdaUpdateMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaUpdateMatchedAndOneNotConditionExpression; }
            set { LambdaUpdateMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaDeleteMatchedAndConditionExpression; }
            set { LambdaDeleteMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaDeleteMatchedAndOneNotConditionExpression; }
            set { LambdaDeleteMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaSynchronizeMatchedAndConditionExpression; }
            set { LambdaSynchronizeMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaSynchronizeMatchedAndOneNotConditionExpression; }
            set { LambdaSynchronizeMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeMatchedAndConditionExpression; }
            set { LambdaIgnoreOnMergeMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnDeleteMatchedAndConditionExpression; }
            set { LambdaIgnoreOnDeleteMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndConditionLambda; }
            set { IgnoreOnUpdateMatchedAndConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
            set { IgnoreOnUpdateMatchedAndOneNotConditionLambda = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeMatchedAndConditionExpression; }
            set { LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column match matched.
        /// </summary>
        /// <value>
        /// Values of the column match matched.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value; }
        }


        /// <summary>
        /// Gets or sets the expression of values of the column coalesce On merge update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce On merge update.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
        {
            // Typed view of LambdaCoalesceOnMergeUpdateExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaCoalesceOnMergeUpdateExpression; }
            set { LambdaCoalesceOnMergeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column coalesce destination On merge update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce destination On merge update.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            // Typed view of LambdaCoalesceDestinationOnMergeUpdateExpression, with the same cast
            // rule as ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnMergeUpdateExpression; }
            set { LambdaCoalesceDestinationOnMergeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column coalesce On synchronize update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce On synchronize update.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
        {
            // Typed view of LambdaCoalesceOnSynchronizeUpdateExpression, with the same cast rule
            // as ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaCoalesceOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceOnSynchronizeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression of values of the column coalesce destination On synchronize update.
        /// </summary>
        /// <value>
        /// Values of the column coalesce destination On synchronize update.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            // Typed view of LambdaCoalesceDestinationOnSynchronizeUpdateExpression, with the same
            // cast rule as ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression coalesce on update.
        /// </summary>
        /// <value>
        /// ValuesExpression of the column coalesce on update.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression
        {
            // Typed view of LambdaCoalesceOnUpdateExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaCoalesceOnUpdateExpression; }
            set { LambdaCoalesceOnUpdateExpression = value; }
        }

        /// <summary>
        /// Gets or sets the expression values of the column coalesce destination on update.
        /// </summary>
        /// <value>
        /// ValuesExpression of the column coalesce destination on update.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            // Typed view of LambdaCoalesceDestinationOnUpdateExpression, with the same cast rule
            // as ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaCoalesceDestinationOnUpdateExpression; }
            set { LambdaCoalesceDestinationOnUpdateExpression = value; }
        }


        /// <summary>
        /// Gets or sets values of the column on merge update input expression.
        /// </summary>
        /// <value>Values of the column on merge update input expression.</value>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            // Typed view of LambdaOnMergeUpdateInputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaOnMergeUpdateInputExpression; }
            set { LambdaOnMergeUpdateInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column on merge insert input expression.
        /// </summary>
        /// <value>Values of the column on merge insert input expression.</value>
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            // Typed view of LambdaOnMergeInsertInputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaOnMergeInsertInputExpression; }
            set { LambdaOnMergeInsertInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column on synchronize update input expression.
        /// </summary>
        /// <value>Values of the column on synchronize update input expression.</value>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            // Typed view of LambdaOnSynchronizeUpdateInputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaOnSynchronizeUpdateInputExpression; }
            set { LambdaOnSynchronizeUpdateInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column on synchronize insert input expression.
        /// </summary>
        /// <value>Values of the column on synchronize insert input expression.</value>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            // Typed view of LambdaOnSynchronizeInsertInputExpression, with the same cast rule as
            // ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaOnSynchronizeInsertInputExpression; }
            set { LambdaOnSynchronizeInsertInputExpression = value; }
        }

        /// <summary>
        /// Gets or sets values of the column staging table formula expression.
        /// </summary>
        /// <value>
        /// Values of the column staging table formula expression.
        /// </value>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            // Typed view of LambdaColumnStagingTableFormulaExpression, stored in
            // ColumnStagingTableFormulaLambda, with the same cast rule as ColumnInputExpression.
            get { return (Expression<Func<object, object>>)LambdaColumnStagingTableFormulaExpression; }
            set { LambdaColumnStagingTableFormulaExpression = value; }
        }

        /// <summary>
        /// Gets or sets all columns mapping.
        /// </summary>
        /// <value>
        /// All columns mapping.
        /// </value>
        public List<ColumnMapping> ColumnMappings
        {
            // Kept in ColumnMappingsSetting. A null assignment is stored as null rather than replaced
            // with an empty list.
            get { return ColumnMappingsSetting; }
            set { ColumnMappingsSetting = value; }
        }

        /// <summary>
        /// Gets or sets the use coalesce for MERGE UPDATE.
        /// </summary>
        /// <value>
        /// The use coalesce for MERGE UPDATE.
        /// </value>
        public bool OnMergeUpdateUseCoalesce
        {
            // Kept in OnMergeUpdateUseCoalesceSetting.
            get { return OnMergeUpdateUseCoalesceSetting; }
            set { OnMergeUpdateUseCoalesceSetting = value; }
        }

        /// <summary>
        /// Gets or sets the use coalesce destination for MERGE UPDATE when column is missing in INSERT.
        /// </summary>
        /// <value>
        /// The use coalesce destination for MERGE UPDATE when column is missing in INSERT.
        /// </value>
        public bool OnMergeUpdateUseCoalesceDestination
        {
            // Kept in OnMergeUpdateUseCoalesceDestinationSetting.
            get { return OnMergeUpdateUseCoalesceDestinationSetting; }
            set { OnMergeUpdateUseCoalesceDestinationSetting = value; }
        }

        /// <summary>
        /// Gets or sets the use coalesce for UPDATE.
        /// </summary>
        /// <value>
        /// The use coalesce for UPDATE.
        /// </value>
        public bool OnUpdateUseCoalesce
        {
            // Kept in OnUpdateUseCoalesceSetting.
            get { return OnUpdateUseCoalesceSetting; }
            set { OnUpdateUseCoalesceSetting = value; }
        }

        /// <summary>
        /// Gets or sets the use coalesce destination for UPDATE when column is missing in BulkInsert.
        /// </summary>
        /// <value>
        /// The use coalesce destination for UPDATE when column is missing in BulkInsert.
        /// </value>
        public bool OnUpdateUseCoalesceDestination
        {
            // Kept in OnUpdateUseCoalesceDestinationSetting.
            get { return OnUpdateUseCoalesceDestinationSetting; }
            set { OnUpdateUseCoalesceDestinationSetting = value; }
        }

        /// <summary>
        /// Gets or sets the use coalesce for SYNCHRONIZE UPDATE.
        /// </summary>
        /// <value>
        /// The use coalesce for SYNCHRONIZE UPDATE.
        /// </value>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            // Kept in OnSynchronizeUpdateUseCoalesceSetting.
            get { return OnSynchronizeUpdateUseCoalesceSetting; }
            set { OnSynchronizeUpdateUseCoalesceSetting = value; }
        }

        /// <summary>
        /// Gets or sets the use coalesce destination for SYNCHRONIZE UPDATE when column is missing in INSERT.
        /// </summary>
        /// <value>
        /// The use coalesce destination for SYNCHRONIZE UPDATE when column is missing in INSERT.
        /// </value>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            // Kept in OnSynchronizeUpdateUseCoalesceDestinationSetting.
            get { return OnSynchronizeUpdateUseCoalesceDestinationSetting; }
            set { OnSynchronizeUpdateUseCoalesceDestinationSetting = value; }
        }

        /// <summary>
        /// Gets or sets the default value resolution type.
        /// </summary>
        /// <value>The default value resolution type.</value>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get { return defaultResolution; }
            set { defaultResolution = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to match names with underscores.
        /// </summary>
        /// <value>
        /// The column input matched with underscore.
        /// </value>
        public bool MatchNamesWithUnderscores
        {
            // Kept in MatchNamesWithUnderscoresSetting. Turning this on also makes HasMatchNameRule true.
            get { return MatchNamesWithUnderscoresSetting; }
            set { MatchNamesWithUnderscoresSetting = value; }
        }

        /// <summary>
        /// Gets or sets the match name factory.
        /// </summary>
        /// <value>
        /// The match name factory.
        /// </value>
        public Func<string, string> MatchNameFactory
        {
            // Kept in MatchNameFactorySetting. Any non-null factory makes HasMatchNameRule true, even if the
            // other two flags are off.
            get { return MatchNameFactorySetting; }
            set { MatchNameFactorySetting = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use the smart match names.
        /// When true, if their is no match, match names without underscore.
        /// When false, if their is no match, match names with underscore.
        /// 
        /// No Impact is Column matching is forced through code.
        /// </summary>
        /// <value>
        /// The use smart name matching.
        /// </value>
        public bool UseSmartMatchNames
        {
            // Kept in UseSmartMatchNamesSetting. Turning this on also makes HasMatchNameRule true.
            get { return UseSmartMatchNamesSetting; }
            set { UseSmartMatchNamesSetting = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has match name set by user.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has match name set by user; otherwise, <c>false</c>.
        /// </value>
        internal bool HasMatchNameRule
        {
            // This is true as soon as any one of the three rules is present. Setting only
            // MatchNameFactory gives true, and it is false only when both flags are off and the
            // factory is null.
            get { return MatchNamesWithUnderscores || UseSmartMatchNames || MatchNameFactory != null; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the row index is added to the command parameter name.
        /// </summary>
        /// <value>
        /// <c>true</c> if the row index is added to the command parameter name; otherwise, <c>false</c>.
        /// </value>
        public bool CommandParameterAddRowIndex
        {
            // Kept in CommandParameterAddRowIndexSetting.
            get { return CommandParameterAddRowIndexSetting; }
            set { CommandParameterAddRowIndexSetting = value; }
        }

        /// <summary>
        /// Gets or sets the command parameter prefix.
        /// </summary>
        /// <value>
        /// The command parameter prefix.
        /// </value>
        public string CommandParameterPrefix
        {
            // Kept in CommandParameterPrefixSetting, which is separate from the ConnectionNameSetting member that holds
            // ConnectionName.
            get { return CommandParameterPrefixSetting; }
            set { CommandParameterPrefixSetting = value; }
        }

        /// <summary>
        /// Gets or sets the command parameter suffix.
        /// </summary>
        /// <value>
        /// The command parameter suffix.
        /// </value>
        public string CommandParameterSuffix
        {
            // Kept in CommandParameterSuffixSetting.
            get { return CommandParameterSuffixSetting; }
            set { CommandParameterSuffixSetting = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is compiled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is compiled; otherwise, <c>false</c>.
        /// </value>
        public bool UseCompile
        {
            // Kept in UseCompileSetting.
            get { return UseCompileSetting; }
            set { UseCompileSetting = value; }
        }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        public virtual DbConnection Connection
        {
            // The property is virtual, so a derived class can replace both accessors. This base
            // version only reads and writes Connection2.
            get { return Connection2; }
            set { Connection2 = value; }
        }

        /// <summary>
        /// The connection name
        /// </summary>
        public string ConnectionName
        {
            // The connection name is kept in ConnectionNameSetting.
            get { return ConnectionNameSetting; }
            set { ConnectionNameSetting = value; }
        }

        /// <summary>
        /// The connection string
        /// </summary>
        public string ConnectionString
        {
            // The connection string is kept in ConnectionStringSetting.
            get { return ConnectionStringSetting; }
            set { ConnectionStringSetting = value; }
        }

        /// <summary>
        /// The connection factory
        /// </summary>
        public Func<DbConnection> ConnectionFactory
        {
            get { return ConnectionFactory2; }
            set { ConnectionFactory2 = value; }
        }

        /// <summary>
        /// Gets or sets the custom provider.
        /// </summary>
        /// <value>
        /// The custom provider.
        /// </value>
        public CustomProvider CustomProvider
        {
            // When CustomProviderInstance is null, the getter falls back to the shared
            // BulkOperationManager.CustomProvider. Assigning null therefore restores that default
            // instead of clearing it, and the getter returns null only when both are null.
            get { return CustomProviderInstance ?? BulkOperationManager.CustomProvider; }
            set { CustomProviderInstance = value; }
        }

        /// <summary>
        /// Gets or sets the data source.
        /// </summary>
        public object DataSource
        {
            // Typed as object, so nothing here checks what kind of source is assigned.
            get { return RawDataSource; }
            set { RawDataSource = value; }
        }

        /// <summary>
        /// A value indicating what needs to be debugged.
        /// </summary>
        public bool Debug1
        {
            // Kept in Debug1Setting.
            get { return Debug1Setting; }
            set { Debug1Setting = value; }
        }

        /// <summary>
        /// Gets or sets the name of the destination table.
        /// </summary>
        /// <value>
        /// The name of the destination table.
        /// </value>
        public string DestinationTableName
        {
            get
            {
                // The table name is kept in DestinationTableNameSetting.
                return DestinationTableNameSetting;
            }
            set
            {
                DestinationTableNameSetting = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the destination schema.
        /// </summary>
        /// <value>
        /// The name of the destination schema.
        /// </value>
        public string DestinationSchemaName
        {
            get
            {
                // The schema name is kept in DestinationSchemaNameSetting.
                return DestinationSchemaNameSetting;
            }
            set
            {
                DestinationSchemaNameSetting = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether disable the dot detection when using DestinationTableName.
        /// </summary>
        /// <value>
        /// <c>true</c> if disable the dot detection when using DestinationTableName; otherwise, <c>false</c>.
        /// </value>
        public bool DisableDotCheckForEscapeTableName
        {
            // Kept in DisableDotCheckForEscapeTableNameSetting.
            get { return DisableDotCheckForEscapeTableNameSetting; }
            set { DisableDotCheckForEscapeTableNameSetting = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance was run by Entity Framework Plus.
        /// </summary>
        public bool InternalIsEntityFrameworkPlus
        {
            // Kept in InternalIsEntityFrameworkPlusSetting.
            get { return InternalIsEntityFrameworkPlusSetting; }
            set { InternalIsEntityFrameworkPlusSetting = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether include graph to insert, delete, and update all the object graph.
        /// </summary>
        public bool IncludeGraph
        {
            // Kept in IncludeGraphSetting.
            get { return IncludeGraphSetting; }
            set { IncludeGraphSetting = value; }
        }

        /// <summary>
        /// Gets or sets the include graph action.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            // Kept in IncludeGraphOperationBuilderSetting, so code that calls IncludeGraphOperationBuilderSetting runs the delegate assigned
            // here.
            get { return IncludeGraphOperationBuilderSetting; }
            set { IncludeGraphOperationBuilderSetting = value; }
        }

        /// <summary>
        /// Gets or sets a dictionary containing the original default value for identity and auto generated column.
        /// </summary>
        internal Dictionary<string, string> ColumnNameOverrides
        {
            // Kept in nameMap. A null assignment is stored as null.
            get { return nameMap; }
            set { nameMap = value; }
        }

        /// <summary>
        /// Gets or sets the automatic map direction.
        /// </summary>
        /// <value>
        /// The automatic map direction.
        /// </value>
        public bool AutoMapOutputDirection
        {
            // Reads only AutoMapOutputDirectionSetting. The IsFinalized side effect of the setter is not
            // visible here.
            get { return AutoMapOutputDirectionSetting; }
            // Every assignment, including false, sets IsFinalized to true, and nothing here sets
            // it back. Assigning false is therefore not the same as never assigning.
            set { AutoMapOutputDirectionSetting = value;  IsFinalized = true; }
        }

        /// <summary>
        /// Gets or sets the delete builder action.
        /// </summary>
        /// <value>
        /// The delete builder action.
        /// </value>
        public Action<BatchDelete> BatchDeleteBuilder
        {
            // Kept in BatchDeleteConfigurator.
            get { return BatchDeleteConfigurator; }
            set { BatchDeleteConfigurator = value; }
        }

        /// <summary>
        /// Gets or sets the update builder action.
        /// </summary>
        /// <value>
        /// The update builder action.
        /// </value>
        public Action<BatchUpdate> BatchUpdateBuilder
        {
            // Kept in BatchUpdateConfigurator.
            get { return BatchUpdateConfigurator; }
            set { BatchUpdateConfigurator = value; }
        }

        /// <summary>
        /// Gets or sets the context factory.
        /// </summary>
        /// <value>
        /// The context factory.
        /// </value>
        public Func<DbContext, DbContext> ContextFactory
        {
            get { return _ContextFactory; }
            set { _ContextFactory = value; }
        }

        /// <summary>
        /// Gets or sets the post configuration action.
        /// </summary>
        /// <value>
        /// The post configuration action.
        /// </value>
        public Action<BulkOperation> PostConfiguration
        {
            // Explicit cast: any stored value in _postConfiguration that is not an
            // Action<BulkOperation> makes this getter throw InvalidCastException, and null reads
            // back as null.
            get { return (Action<BulkOperation>)_postConfiguration; }
            set { _postConfiguration = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether update should include concurrency check.
        /// </summary>
        /// <value>
        ///   <c>true</c> indicating whether update should include concurrency check; otherwise, <c>false</c>.
        /// </value>
        public bool AllowConcurrency { get { return AllowConcurrencySetting && !IsReadOnly; } set { AllowConcurrencySetting = value; } }

        /// <summary>
        /// (Preview feature) Gets or sets a value indicating whether disable database stored procedure.
        /// </summary>
        /// <value>
        ///   <c>true</c> if disable database stored procedure; otherwise, <c>false</c>.
        /// </value>
        public bool DisableStoredProcedure
        {
            // Kept in DisableStoredProcedureSetting.
            get { return DisableStoredProcedureSetting; }
            set { DisableStoredProcedureSetting = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [INCLUDE junction table].
        /// </summary>
        /// <value>
        /// <c>true</c> if [INCLUDE junction table]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeJunctionTable
        {
            // Kept in IncludeJunctionTableSetting.
            get { return IncludeJunctionTableSetting; }
            set { IncludeJunctionTableSetting = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether force update a value even if value is not different.
        /// </summary>
        /// <value>
        /// <c>true</c> if force update a value even if value is not different; otherwise, <c>false</c>.
        /// </value>
        public bool? ForceUpdateUnmodifiedValues
        {
            // Nullable with three states. Null is stored and returned as null and stays distinct
            // from false.
            get { return ForceUpdateUnmodifiedValuesSetting; }
            set { ForceUpdateUnmodifiedValuesSetting = value; }
        }

        /// <summary>
        /// Gets or sets the type of the entity.
        /// </summary>
        /// <value>
        /// The type of the entity.
        /// </value>
        public Type EntityType
        {
            // Kept in targetType. A null assignment is stored as null.
            get { return targetType; }
            set { targetType = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [skip propagation and accept changes].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [skip propagation and accept changes]; otherwise, <c>false</c>.
        /// </value>
        public bool SkipPropagationAndAcceptChanges
        {
            // Kept in SkipPropagationAndAcceptChangesSetting.
            get { return SkipPropagationAndAcceptChangesSetting; }
            set { SkipPropagationAndAcceptChangesSetting = value; }
        }
    }
}
