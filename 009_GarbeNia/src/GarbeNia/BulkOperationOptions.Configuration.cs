/*
 * Collects per-entity bulk-operation settings on an options object so they can be replayed onto an
 * operation later. Each typed property reads and writes an untyped member inherited from
 * BulkOperationOptions, and casts it to Expression<Func<TEntity, object>> or to a delegate type on
 * read. Each assignment also appends a closure to PostOperationActions. That closure casts its
 * argument to BulkOperation<TEntity> and assigns the same value to the property of the same name
 * there. The options object therefore holds both the current value, for reading back, and an
 * ordered queue of assignments for whatever runs PostOperationActions.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace GarbeNia
{

/// <summary>
/// Typed layer over BulkOperationOptions where TEntity must be a reference type. Every property
/// here works on members declared in the base class, except ColumnMappingList.
/// </summary>
public
class BulkOperationOptions<TEntity> : BulkOperationOptions where TEntity : class
{

/// <summary>
/// Holds the mappings read and replaced through ColumnMappings. It starts as an empty list, so the
/// getter returns a non-null list until null is assigned.
/// </summary>
internal List<ColumnMapping<TEntity>> ColumnMappingList = new List<ColumnMapping<TEntity>>();

public
List<ColumnMapping<TEntity>> ColumnMappings
{
// Returns the live list, not a copy. Adding items through it changes ColumnMappingList directly
// and queues no action for the operation; only assigning the property queues one.
get { return ColumnMappingList; }
set
{
// Stores the assigned list reference itself. The queued action hands that same reference to the
// operation, so later changes to the list are seen through both objects.
ColumnMappingList = value;

// The closure captures value, so assigning twice queues two actions, each carrying the list it was
// given. List<T>.Add keeps them in assignment order.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnMappings = value;
});
}
}public Expression<Func<TEntity, object>> ColumnInputExpression
{
// Casts from the base member's declared type. A null member gives null, and a member holding
// something that is not an Expression<Func<TEntity, object>> makes the cast throw
// InvalidCastException.
get
{
return (Expression<Func<TEntity, object>>)ColumnInputLambda;
}
set
{
// The base member is updated at once. The operation receives the value only when the queued action
// is run against it.
ColumnInputLambda = value;

// Example: setting this to x => x.Id and then to x => new { x.Id, x.Name } makes the getter return
// the second lambda. Two actions are queued: the first assigns x => x.Id to the operation and the
// second assigns the anonymous-type lambda.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnInputExpression = value;
});
}
}public Expression<Func<TEntity, object>> ColumnInputOutputExpression
{
get
{
return (Expression<Func<TEntity, object>>)ColumnInputOutputLambda;
}
set
{
// Follows the same pattern as ColumnInputExpression. The base member changes immediately, and the
// operation's matching property changes only when this queued action runs.
ColumnInputOutputLambda = value;

// The action casts its argument to BulkOperation<TEntity>, so running the queue against any other
// object throws InvalidCastException. The queue only fits an operation of the same entity type.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnInputOutputExpression = value;
});
}
}public Expression<Func<TEntity, object>> ColumnOutputExpression
{
get
{
return (Expression<Func<TEntity, object>>)ColumnOutputLambda;
}
set
{
ColumnOutputLambda = value;

// Null is accepted. It is stored, and it queues an action that assigns null to the operation,
// which overrides any earlier queued value for this property if the actions run in list order.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnOutputExpression = value;
});
}
}public Expression<Func<TEntity, object>> AutoMapKeyExpression
{
get
{
return (Expression<Func<TEntity, object>>)AutoMapKeyLambda;
}
set
{
AutoMapKeyLambda = value;

// There is no equality check. Assigning the value already held still appends another action.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).AutoMapKeyExpression = value;
});
}
}public Expression<Func<TEntity, object>> AutoMapIdentityExpression
{
get
{
return (Expression<Func<TEntity, object>>)AutoMapIdentityLambda;
}
set
{
AutoMapIdentityLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).AutoMapIdentityExpression = value;
});
}
}public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
{
get
{
return (Expression<Func<TEntity, object>>)ColumnPrimaryKeyLambda;
}
set
{
ColumnPrimaryKeyLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnPrimaryKeyExpression = value;
});
}
}public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
{
get
{
return (Expression<Func<TEntity, object>>)ColumnSynchronizeDeleteKeySubsetLambda;
}
set
{
ColumnSynchronizeDeleteKeySubsetLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnSynchronizeDeleteKeySubsetExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnInsertLambda;
}
set
{
IgnoreOnInsertLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnInsertExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreColumnOutputLambda;
}
set
{
IgnoreColumnOutputLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreColumnOutputExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
{
get
{
// This getter and setter use the base member IgnoreOnUpdateLambda. Any
// other code that writes IgnoreOnUpdateLambda also changes what this getter returns.
return (Expression<Func<TEntity, object>>)IgnoreOnUpdateLambda;
}
set
{
IgnoreOnUpdateLambda = value;

// Only this setter queues the action. Writing the base member by any other route updates the
// getter but sends nothing to the operation through PostOperationActions.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnMergeInsertLambda;
}
set
{
IgnoreOnMergeInsertLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnMergeInsertExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnMergeUpdateLambda;
}
set
{
IgnoreOnMergeUpdateLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnMergeUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
{
get
{
// Backed by IgnoreOnSynchronizeInsertLambda. A read through this property returns whatever was last stored in that
// member, whichever path stored it.
return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeInsertLambda;
}
set
{
IgnoreOnSynchronizeInsertLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnSynchronizeInsertExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeUpdateLambda;
}
set
{
IgnoreOnSynchronizeUpdateLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnSynchronizeUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)MergeMatchedAndConditionLambda;
}
set
{
// The And and AndOneNot condition properties write separate base members. Setting one leaves the
// other's stored value and queued actions unchanged.
MergeMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).MergeMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
{
get
{
// Backed by MergeMatchedAndOneNotConditionLambda. The queued action still targets
// MergeMatchedAndOneNotConditionExpression on the operation.
return (Expression<Func<TEntity, object>>)MergeMatchedAndOneNotConditionLambda;
}
set
{
MergeMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).MergeMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
{
get
{
// Backed by UpdateMatchedAndConditionLambda.
return (Expression<Func<TEntity, object>>)UpdateMatchedAndConditionLambda;
}
set
{
UpdateMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).UpdateMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
{
get
{
// Backed by UpdateMatchedAndOneNotConditionLambda.
return (Expression<Func<TEntity, object>>)UpdateMatchedAndOneNotConditionLambda;
}
set
{
UpdateMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).UpdateMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)DeleteMatchedAndConditionLambda;
}
set
{
// The closure captures only value, not this options object. Later assignments here do not alter
// actions that are already queued.
DeleteMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).DeleteMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
{
get
{
// Backed by DeleteMatchedAndOneNotConditionLambda.
return (Expression<Func<TEntity, object>>)DeleteMatchedAndOneNotConditionLambda;
}
set
{
DeleteMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).DeleteMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
{
get
{
// Backed by SynchronizeMatchedAndConditionLambda.
return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndConditionLambda;
}
set
{
SynchronizeMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).SynchronizeMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)SynchronizeMatchedAndOneNotConditionLambda;
}
set
{
SynchronizeMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).SynchronizeMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndConditionLambda;
}
set
{
IgnoreOnMergeMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnMergeMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndOneNotConditionLambda;
}
set
{
IgnoreOnMergeMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnMergeMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndConditionLambda;
}
set
{
IgnoreOnDeleteMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnDeleteMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndOneNotConditionLambda;
}
set
{
IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnDeleteMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
{
get
{
return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndConditionExpressionValue;
}
set
{
// The backing member here ends in ExpressionValue rather than Lambda, but the read, store and
// queue steps match the other properties.
IgnoreOnUpdateMatchedAndConditionExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnUpdateMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
{
get
{
// Backed by IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue.
return (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
}
set
{
IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnUpdateMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
{
get
{
// Backed by IgnoreOnSynchronizeMatchedAndConditionLambda.
return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndConditionLambda;
}
set
{
IgnoreOnSynchronizeMatchedAndConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnSynchronizeMatchedAndConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
{
get
{
// Backed by IgnoreOnSynchronizeMatchedAndOneNotConditionLambda.
return (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
}
set
{
IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value;
});
}
}public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)CoalesceOnMergeUpdateExpressionValue;
}
set
{
// This property and CoalesceDestinationOnMergeUpdateExpression write distinct base members and
// queue separate actions. Assigning both queues two actions in the order they were assigned.
CoalesceOnMergeUpdateExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).CoalesceOnMergeUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)CoalesceDestinationOnMergeUpdateExpressionValue;
}
set
{
CoalesceDestinationOnMergeUpdateExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).CoalesceDestinationOnMergeUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)CoalesceOnSynchronizeUpdateExpressionValue;
}
set
{
CoalesceOnSynchronizeUpdateExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).CoalesceOnSynchronizeUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)CoalesceDestinationOnSynchronizeUpdateExpressionValue;
}
set
{
CoalesceDestinationOnSynchronizeUpdateExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).CoalesceDestinationOnSynchronizeUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)CoalesceOnUpdateExpressionValue;
}
set
{
// The getter reflects the latest assignment at once. The operation's CoalesceOnUpdateExpression
// depends on which queued actions have run against it.
CoalesceOnUpdateExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).CoalesceOnUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
{
get
{
return (Expression<Func<TEntity, object>>)CoalesceDestinationOnUpdateExpressionValue;
}
set
{
CoalesceDestinationOnUpdateExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).CoalesceDestinationOnUpdateExpression = value;
});
}
}public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
{
get
{
// Backed by OnMergeUpdateInputLambda.
return (Expression<Func<TEntity, object>>)OnMergeUpdateInputLambda;
}
set
{
OnMergeUpdateInputLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).OnMergeUpdateInputExpression = value;
});
}
}public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
{
get
{
return (Expression<Func<TEntity, object>>)OnMergeInsertInputExpressionValue;
}
set
{
OnMergeInsertInputExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).OnMergeInsertInputExpression = value;
});
}
}public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
{
get
{
// Backed by OnSynchronizeUpdateInputLambda.
return (Expression<Func<TEntity, object>>)OnSynchronizeUpdateInputLambda;
}
set
{
OnSynchronizeUpdateInputLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).OnSynchronizeUpdateInputExpression = value;
});
}
}public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
{
get
{
// Backed by OnSynchronizeInsertInputLambda.
return (Expression<Func<TEntity, object>>)OnSynchronizeInsertInputLambda;
}
set
{
OnSynchronizeInsertInputLambda = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).OnSynchronizeInsertInputExpression = value;
});
}
}public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
{
get
{
return (Expression<Func<TEntity, object>>)ColumnStagingTableFormulaExpressionValue;
}
set
{
// Like every setter here, this one adds to PostOperationActions and never removes from it. The
// queue grows by one entry per assignment for the life of the options object.
ColumnStagingTableFormulaExpressionValue = value;

PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).ColumnStagingTableFormulaExpression = value;
});
}
}public Action<BulkOperation<TEntity>> PostConfiguration
{
// This holds a delegate, not an expression. The cast throws InvalidCastException if
// PostConfigurationSetting holds a delegate of any other type.
get
{
return (Action<BulkOperation<TEntity>>)PostConfigurationSetting;
}
set
{
// Holds the delegate in the base member, so reading it back returns the same delegate instance.
PostConfigurationSetting = value;

// The queued action assigns the delegate to the operation's PostConfiguration without calling it;
// nothing in this class invokes it.
PostOperationActions.Add(i =>
{
((BulkOperation<TEntity>)i).PostConfiguration = value;
});
}
}
}

}
