/*
 * Keeps bulk-operation settings (timeout, combine limit, case sensitivity and a set of lambda
 * expressions for columns and matched-row conditions) in internal fields that the public
 * properties read and write. Every setter works in the same two steps: first it adds to
 * PendingCallbacks an action that assigns the same value to the Options of the object it is given,
 * then it stores the value in the backing field. Getters only return the field and add nothing.
 * Each assignment adds one entry, so setting a property twice leaves two queued actions.
 */
using System;
using System.Linq.Expressions;
using GarbeNia;

namespace GarbeNia
{
    /// <summary>Representing the BulkOperation option.</summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Backing field for BatchTimeout. It is internal, so code in the same assembly can write
        /// it directly, which adds no callback and does not update BatchTimeoutIsDefault.
        /// </summary>
        internal int BatchTimeoutValue;
        /// <summary>
        /// Here only the BatchTimeout setter writes this flag, and it is true exactly when the last
        /// value set was 0.
        /// </summary>
        internal bool BatchTimeoutIsDefault;
        /// <summary>
        /// Backing field for CombineMaxCommand, used under this name.
        /// </summary>
        internal int BatchSize3;
        internal CaseSensitiveType CaseSensitiveValue;
        /// <summary>
        /// Each lambda field below backs one public property. No setter checks its input, so null
        /// is stored and queued like any other value.
        /// </summary>
        internal LambdaExpression ColumnInputLambda;
        internal LambdaExpression ColumnInputOutputLambda;
        internal LambdaExpression ColumnOutputLambda;
        internal LambdaExpression ColumnPrimaryKeyLambda;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetLambda;
        internal LambdaExpression IgnoreColumnOutputLambda;
        internal LambdaExpression IgnoreOnInsertLambda;
        internal LambdaExpression IgnoreOnUpdateLambda;
        internal LambdaExpression IgnoreOnMergeInsertLambda;
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
        /// <summary>
        /// These four fields, and the two delete fields after them, come in pairs: an AND condition
        /// and an AND-one-NOT condition. Each one is set and queued on its own, so setting one
        /// leaves its partner unchanged.
        /// </summary>
        internal LambdaExpression LambdaMergeMatchedAndConditionExpressionValue;
        internal LambdaExpression LambdaMergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression LambdaUpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;

        /// <summary>Gets or sets a value for the maximum command that is sent to the database when using CombineCommands option.</summary>
        public int CombineMaxCommand 
        {
            // Reading adds no callback and has no other effect.
            get
            {
                return BatchSize3;
            }
            set
            {
                // The lambda captures this value, so the queued action assigns exactly this number
                // even if the property changes later. If Add throws, the field keeps its old
                // value, because the store comes after it.
                PendingCallbacks.Add(bo => bo.Options.CombineMaxCommand = value);
                BatchSize3 = value;
            }
        }

        /// <summary>Gets or sets the timeout.</summary>
        public int BatchTimeout
        {
            get
            {
                return BatchTimeoutValue;
            }
            set
            {
                // Example: setting 30 queues an action that sets 30 on bo.Options, stores 30 and
                // leaves the flag false. Setting 0 afterwards adds a second action and makes the
                // flag true.
                PendingCallbacks.Add(bo => bo.Options.BatchTimeout = value);
                BatchTimeoutValue = value;
                // The flag is computed from the value just stored. Only 0 counts as default, so a
                // negative timeout gives false.
                BatchTimeoutIsDefault = BatchTimeoutValue == 0;
            }
        }

        /// <summary>Gets or sets a value for type of the case sensitive used for DataTable dataset comparasion.</summary>
        public CaseSensitiveType CaseSensitive 
        {
            get
            {
                return CaseSensitiveValue;
            }
            set
            {
                // The queued action applies the value through the CaseSensitive setter of
                // bo.Options, not by writing a field.
                PendingCallbacks.Add(bo => bo.Options.CaseSensitive = value);
                CaseSensitiveValue = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaInputExpression.</summary>
        public LambdaExpression LambdaInputExpression 
        {
            get
            {
                return ColumnInputLambda;
            }
            set
            {
                // Setting the same expression twice adds two identical actions, and applying both
                // gives the same result as applying one.
                PendingCallbacks.Add(bo => bo.Options.LambdaInputExpression = value);
                ColumnInputLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaInputOutputExpression.</summary>
        public LambdaExpression LambdaInputOutputExpression 
        {
            get
            {
                return ColumnInputOutputLambda;
            }
            set
            {
                // Same two steps as the other setters: queue the assignment, then store the value.
                PendingCallbacks.Add(bo => bo.Options.LambdaInputOutputExpression = value);
                ColumnInputOutputLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaOutputExpression.</summary>
        public LambdaExpression LambdaOutputExpression 
        {
            get
            {
                return ColumnOutputLambda;
            }
            set
            {
                // Passing null both clears this field and queues an action that assigns null on
                // the target.
                PendingCallbacks.Add(bo => bo.Options.LambdaOutputExpression = value);
                ColumnOutputLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaPrimaryKeyExpression.</summary>
        public LambdaExpression LambdaPrimaryKeyExpression 
        {
            get
            {
                return ColumnPrimaryKeyLambda;
            }
            set
            {
                // The primary-key expression is stored as given; nothing here compiles or checks
                // it against any entity type.
                PendingCallbacks.Add(bo => bo.Options.LambdaPrimaryKeyExpression = value);
                ColumnPrimaryKeyLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaSynchronizeDeleteKeySubsetExpression.</summary>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression 
        {
            get
            {
                return ColumnSynchronizeDeleteKeySubsetLambda;
            }
            set
            {
                // As with the other setters, the queued action goes to the same-named property on
                // bo.Options, so both ends keep the same value.
                PendingCallbacks.Add(bo => bo.Options.LambdaSynchronizeDeleteKeySubsetExpression = value);
                ColumnSynchronizeDeleteKeySubsetLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaIgnoreColumnOutputExpression.</summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression 
        {
            get
            {
                return IgnoreColumnOutputLambda;
            }
            set
            {
                // The stored expression is the same reference that the queued action later
                // assigns.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreColumnOutputExpression = value);
                IgnoreColumnOutputLambda = value;
            }
        }
                
        /// <summary>Gets or sets a value indicating the LambdaIgnoreOnInsertExpression.</summary>
        public LambdaExpression LambdaIgnoreOnInsertExpression 
        {
            get
            {
                return IgnoreOnInsertLambda;
            }
            set
            {
                // Insert and update exclusions are kept in separate fields, so this setter does
                // not affect LambdaIgnoreOnUpdateExpression.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreOnInsertExpression = value);
                IgnoreOnInsertLambda = value;
            }
        }
        
        /// <summary>Gets or sets a value indicating the LambdaIgnoreOnUpdateExpression.</summary>
        public LambdaExpression LambdaIgnoreOnUpdateExpression 
        {
            get
            {
                return IgnoreOnUpdateLambda;
            }
            set
            {
                // Queued before the store, like every setter in this class.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreOnUpdateExpression = value);
                IgnoreOnUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaIgnoreOnMergeInsertExpression.</summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression 
        {
            get
            {
                return IgnoreOnMergeInsertLambda;
            }
            set
            {
                // The merge-insert exclusion is stored apart from the plain insert exclusion.
                // Setting one does not copy it into the other.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreOnMergeInsertExpression = value);
                IgnoreOnMergeInsertLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the LambdaIgnoreOnMergeUpdateExpression.</summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression 
        {
            get
            {
                return IgnoreOnMergeUpdateLambda;
            }
            set
            {
                // Mirrors the merge-insert setter but for the update side of a merge.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreOnMergeUpdateExpression = value);
                IgnoreOnMergeUpdateLambda = value;
            }
        }
        
        /// <summary>Gets or sets a value indicating the LambdaIgnoreOnSynchronizeInsertExpression.</summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression 
        {
            get
            {
                return IgnoreOnSynchronizeInsertLambda;
            }
            set
            {
                // The synchronize-insert exclusion is its own field and its own queued action.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreOnSynchronizeInsertExpression = value);
                IgnoreOnSynchronizeInsertLambda = value;
            }
        }
        
        /// <summary>Gets or sets a value indicating the LambdaIgnoreOnSynchronizeUpdateExpression.</summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression 
        {
            get
            {
                return IgnoreOnSynchronizeUpdateLambda;
            }
            set
            {
                // Finishes the group of exclusion setters. Each one touches only its own field.
                PendingCallbacks.Add(bo => bo.Options.LambdaIgnoreOnSynchronizeUpdateExpression = value);
                IgnoreOnSynchronizeUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the AndCondition for Matched merge.</summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression 
        {
            get
            {
                return LambdaMergeMatchedAndConditionExpressionValue;
            }
            set
            {
                // Stores the AND condition for a matched merge. Its AND-one-NOT partner is set
                // separately below.
                PendingCallbacks.Add(bo => bo.Options.LambdaMergeMatchedAndConditionExpression = value);
                LambdaMergeMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>Gets or sets a value indicating the AndOneNotCondition for Matched merge.</summary>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression 
        {
            get
            {
                return LambdaMergeMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                // Independent of LambdaMergeMatchedAndConditionExpression. The two can both be
                // set, and each queues its own action.
                PendingCallbacks.Add(bo => bo.Options.LambdaMergeMatchedAndOneNotConditionExpression = value);
                LambdaMergeMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        /// <summary>Gets or sets a value indicating the UpdateAndCondition for Matched merge.</summary>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression 
        {
            get
            {
                return LambdaUpdateMatchedAndConditionExpressionValue;
            }
            set
            {
                // The update condition has its own field, separate from the merge condition.
                PendingCallbacks.Add(bo => bo.Options.LambdaUpdateMatchedAndConditionExpression = value);
                LambdaUpdateMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>Gets or sets a value indicating the UpdateOneNotCondition for Matched merge.</summary>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression 
        {
            get
            {
                return LambdaUpdateMatchedAndOneNotConditionExpressionValue;
            }
            set
            {
                // The partner of the update AND condition. It is queued and stored on its own.
                PendingCallbacks.Add(bo => bo.Options.LambdaUpdateMatchedAndOneNotConditionExpression = value);
                LambdaUpdateMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        /// <summary>Gets or sets a value indicating the DeleteAndCondition for Matched merge.</summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression 
        {
            get
            {
                return DeleteMatchedAndConditionLambda;
            }
            set
            {
                // The delete condition follows the same queue-then-store order as every other
                // setter.
                PendingCallbacks.Add(bo => bo.Options.LambdaDeleteMatchedAndConditionExpression = value);
                DeleteMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or sets a value indicating the DeleteOneNotCondition for Matched merge.</summary>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression 
        {
            get
            {
                return DeleteMatchedAndOneNotConditionLambda;
            }
            set
            {
                // Last of the paired conditions. Like the others, setting it queues an assignment
                // on bo.Options and then stores the value locally.
                PendingCallbacks.Add(bo => bo.Options.LambdaDeleteMatchedAndOneNotConditionExpression = value);
                DeleteMatchedAndOneNotConditionLambda = value;
            }
        }        
    }
}
