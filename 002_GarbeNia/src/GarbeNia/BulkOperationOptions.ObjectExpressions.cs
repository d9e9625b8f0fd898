using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>A bulk operation options.</summary>
    public partial class BulkOperationOptions:IDisposable
    {
        internal bool OnMergeUpdateUseCoalesceDestinationFlag;
        internal bool OnMergeUpdateUseCoalesceFlag;
        internal bool OnSynchronizeUpdateUseCoalesceDestinationFlag;
        internal bool OnSynchronizeUpdateUseCoalesceFlag;
        internal bool OnUpdateUseCoalesceDestinationFlag;
        internal bool OnUpdateUseCoalesceFlag;

        /// <summary>Gets or sets the ignore on update matched and condition expression.</summary>
        /// <value>The ignore on update matched and condition expression.</value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression { get => (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndConditionLambda; set { IgnoreOnUpdateMatchedAndConditionLambda = value; BulkOperationActions.Add(x => x.IgnoreOnUpdateMatchedAndConditionLambda = value); } }

        /// <summary>Gets or sets the on merge update use coalesce expression.</summary>
        /// <value>The on merge update use coalesce expression.</value>
        public bool OnMergeUpdateUseCoalesce { get => OnMergeUpdateUseCoalesceFlag; set { OnMergeUpdateUseCoalesceFlag = value; BulkOperationActions.Add(x => x.OnMergeUpdateUseCoalesce = value); } }

        /// <summary>Gets or sets the ignore on update matched and one not condition expression.</summary>
        /// <value>The ignore on update matched and one not condition expression.</value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression { get => (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndOneNotConditionLambda; set { IgnoreOnUpdateMatchedAndOneNotConditionLambda = value; BulkOperationActions.Add(x => x.IgnoreOnUpdateMatchedAndOneNotConditionLambda = value); } }

        /// <summary>Gets or sets the ignore on synchronize matched and condition expression.</summary>
        /// <value>The ignore on synchronize matched and condition expression.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression { get => (Expression<Func<object, object>>)IgnoreOnSynchronizeMatchedAndCondition; set { IgnoreOnSynchronizeMatchedAndCondition = value; BulkOperationActions.Add(x => x.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value); } }

        /// <summary>Gets or sets the on merge update use coalesce destination expression.</summary>
        /// <value>The on merge update use coalesce destination expression.</value>
        public bool OnMergeUpdateUseCoalesceDestination { get => OnMergeUpdateUseCoalesceDestinationFlag; set { OnMergeUpdateUseCoalesceDestinationFlag = value; BulkOperationActions.Add(x => x.OnMergeUpdateUseCoalesceDestination = value); } }

        /// <summary>Gets or sets the ignore on synchronize matched and one not condition expression.
        ///  </summary>
        /// <value>The ignore on synchronize matched and one not condition expression.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get => (Expression<Func<object, object>>)IgnoreOnSynchronizeMatchedAndOneNotCondition; set { IgnoreOnSynchronizeMatchedAndOneNotCondition = value; BulkOperationActions.Add(x => x.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        /// Gets or sets the coalesce on merge update expression.
        /// Expression to generate the value used for coalesce, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  CoalesceOnMergeUpdateExpression = x => "toto".                                  </para>
        /// <para>ex:  CoalesceOnMergeUpdateExpression = x => getAccountCode().                        </para>
        /// <para>ex:  CoalesceOnMergeUpdateExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The coalesce on merge update expression.</value>
        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression { get => (Expression<Func<object, object>>)CoalesceOnMergeUpdate; set { CoalesceOnMergeUpdate = value; BulkOperationActions.Add(x => x.LambdaCoalesceOnMergeUpdateExpression = value); } }

        /// <summary>Gets or sets the on update use coalesce expression.</summary>
        /// <value>The on update use coalesce expression.</value>
        public bool OnUpdateUseCoalesce { get => OnUpdateUseCoalesceFlag; set { OnUpdateUseCoalesceFlag = value; BulkOperationActions.Add(x => x.OnUpdateUseCoalesce = value); } }

        /// <summary>
        /// Gets or sets the coalesce destination on merge update expression.
        /// Expression to generate the value used for coalesce destination, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  CoalesceDestinationOnMergeUpdateExpression = x => "toto".                                  </para>
        /// <para>ex:  CoalesceDestinationOnMergeUpdateExpression = x => getAccountCode().                        </para>
        /// <para>ex:  CoalesceDestinationOnMergeUpdateExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The coalesce destination on merge update expression.</value>
        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression { get => (Expression<Func<object, object>>)CoalesceDestinationOnMergeUpdate; set { CoalesceDestinationOnMergeUpdate = value; BulkOperationActions.Add(x => x.LambdaCoalesceDestinationOnMergeUpdateExpression = value); } }

        /// <summary>Gets or sets the on update use coalesce destination expression.</summary>
        /// <value>The on update use coalesce destination expression.</value>
        public bool OnUpdateUseCoalesceDestination { get => OnUpdateUseCoalesceDestinationFlag; set { OnUpdateUseCoalesceDestinationFlag = value; BulkOperationActions.Add(x => x.OnUpdateUseCoalesceDestination = value); } }

        /// <summary>
        /// Gets or sets the coalesce on synchronize update expression.
        /// Expression to generate the value used for coalesce, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  CoalesceOnSynchronizeUpdateExpression = x => "toto".                                  </para>
        /// <para>ex:  CoalesceOnSynchronizeUpdateExpression = x => getAccountCode().                        </para>
        /// <para>ex:  CoalesceOnSynchronizeUpdateExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The coalesce on synchronize update expression.</value>
        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression { get => (Expression<Func<object, object>>)CoalesceOnSynchronizeUpdate; set { CoalesceOnSynchronizeUpdate = value; BulkOperationActions.Add(x => x.LambdaCoalesceOnSynchronizeUpdateExpression = value); } }

        /// <summary>Gets or sets the on synchronize update use coalesce expression.</summary>
        /// <value>The on synchronize update use coalesce expression.</value>
        public bool OnSynchronizeUpdateUseCoalesce { get => OnSynchronizeUpdateUseCoalesceFlag; set { OnSynchronizeUpdateUseCoalesceFlag = value; BulkOperationActions.Add(x => x.OnSynchronizeUpdateUseCoalesce = value); } }

        /// <summary>
        /// Gets or sets the coalesce destination on synchronize update expression.
        /// Expression to generate the value used for coalesce destination, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  CoalesceDestinationOnSynchronizeUpdateExpression = x => "toto".                                  </para>
        /// <para>ex:  CoalesceDestinationOnSynchronizeUpdateExpression = x => getAccountCode().                        </para>
        /// <para>ex:  CoalesceDestinationOnSynchronizeUpdateExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The coalesce destination on synchronize update expression.</value>
        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression { get => (Expression<Func<object, object>>)CoalesceDestinationOnSynchronizeUpdate; set { CoalesceDestinationOnSynchronizeUpdate = value; BulkOperationActions.Add(x => x.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value); } }

        /// <summary>Gets or sets the on synchronize update use coalesce destination expression
        ///  .</summary>
        /// <value>The on synchronize update use coalesce destination expression.</value>
        public bool OnSynchronizeUpdateUseCoalesceDestination { get => OnSynchronizeUpdateUseCoalesceDestinationFlag; set { OnSynchronizeUpdateUseCoalesceDestinationFlag = value; BulkOperationActions.Add(x => x.OnSynchronizeUpdateUseCoalesceDestination = value); } }

        /// <summary>
        /// Gets or sets the coalesce on update expression.
        /// Expression to generate the value used for coalesce, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  CoalesceOnUpdateExpression = x => "toto".                                  </para>
        /// <para>ex:  CoalesceOnUpdateExpression = x => getAccountCode().                        </para>
        /// <para>ex:  CoalesceOnUpdateExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The coalesce on update expression.</value>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression { get => (Expression<Func<object, object>>)CoalesceOnUpdate; set { CoalesceOnUpdate = value; BulkOperationActions.Add(x => x.LambdaCoalesceOnUpdateExpression = value); } }

        /// <summary>
        /// Gets or sets the coalesce destination on update expression.
        /// Expression to generate the value used for coalesce destination, could be a constant, a method or a parameterized lambda expresion. 
        /// <para>ex:  CoalesceDestinationOnUpdateExpression = x => "toto".                                  </para>
        /// <para>ex:  CoalesceDestinationOnUpdateExpression = x => getAccountCode().                        </para>
        /// <para>ex:  CoalesceDestinationOnUpdateExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The coalesce destination on update expression.</value>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression { get => (Expression<Func<object, object>>)CoalesceDestinationOnUpdate; set { CoalesceDestinationOnUpdate = value; BulkOperationActions.Add(x => x.LambdaCoalesceDestinationOnUpdateExpression = value); } }

        /// <summary>
        /// Gets or sets the on merge update input expression.
        /// Expression to generate the value used for the "input" from the merge, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  OnMergeUpdateInputExpression = x => "toto".                                  </para>
        /// <para>ex:  OnMergeUpdateInputExpression = x => getAccountCode().                        </para>
        /// <para>ex:  OnMergeUpdateInputExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The on merge update input expression.</value>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression { get => (Expression<Func<object, object>>)OnMergeUpdateInput; set { OnMergeUpdateInput = value; BulkOperationActions.Add(x => x.LambdaOnMergeUpdateInputExpression = value); } }

        /// <summary>
        /// Gets or sets the on merge insert input expression.
        /// Expression to generate the value used for the "input" from the merge, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  OnMergeInsertInputExpression = x => "toto".                                  </para>
        /// <para>ex:  OnMergeInsertInputExpression = x => getAccountCode().                        </para>
        /// <para>ex:  OnMergeInsertInputExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The on merge insert input expression.</value>
        public Expression<Func<object, object>> OnMergeInsertInputExpression { get => (Expression<Func<object, object>>)OnMergeInsertInput; set { OnMergeInsertInput = value; BulkOperationActions.Add(x => x.LambdaOnMergeInsertInputExpression = value); } }

        /// <summary>
        /// Gets or sets the on synchronize update input expression.
        /// Expression to generate the value used for the "input" for synchronize, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  OnSynchronizeUpdateInputExpression = x => "toto".                                  </para>
        /// <para>ex:  OnSynchronizeUpdateInputExpression = x => getAccountCode().                        </para>
        /// <para>ex:  OnSynchronizeUpdateInputExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The on synchronize update input expression.</value>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression { get => (Expression<Func<object, object>>)OnSynchronizeUpdateInput; set { OnSynchronizeUpdateInput = value; BulkOperationActions.Add(x => x.LambdaOnSynchronizeUpdateInputExpression = value); } }

        /// <summary>
        /// Gets or sets the on synchronize insert input expression.
        /// Expression to generate the value used for the "input" for synchronize, could be a constant, a method or a parameterized lambda expression. 
        /// <para>ex:  OnSynchronizeInsertInputExpression = x => "toto".                                  </para>
        /// <para>ex:  OnSynchronizeInsertInputExpression = x => getAccountCode().                        </para>
        /// <para>ex:  OnSynchronizeInsertInputExpression = x => x.CustomerId == constValue ? value1 : value2. </para>
        /// </summary>
        /// <value>The on synchronize insert input expression.</value>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression { get => (Expression<Func<object, object>>)OnSynchronizeInsertInput; set { OnSynchronizeInsertInput = value; BulkOperationActions.Add(x => x.LambdaOnSynchronizeInsertInputExpression = value); } }

        /// <summary>
        /// <para>Gets or sets the column staging table formula expression.               </para>
        /// ex: ColumnStagingTableFormulaExpression = x => x.GetName()
        /// </summary>
        /// <value>The column staging table formula expression.</value>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression { get => (Expression<Func<object, object>>)ColumnStagingTableFormula; set { ColumnStagingTableFormula = value; BulkOperationActions.Add(x => x.LambdaColumnStagingTableFormulaExpression = value); } }

        /// <summary>Gets or sets the column mappings.</summary>
        /// <value>The column mappings.</value>
        public ColumnMappingCollection ColumnMappings { get => ColumnMappingList; set { ColumnMappingList = value; BulkOperationActions.Add(x => x.ColumnMappings = value); } }
    }
}
