/*
 * Lets callers set many lists of names for bulk operation options. Each list is stored so it can
 * be read back, and it also becomes a deferred step that receives a BulkOperation. Every setter
 * follows the same three steps: it builds a fresh holder object for that option, passes the list
 * through the holder and copies what the holder then exposes into the option's backing property,
 * and adds a delegate bound to the holder's apply method to PostOperationActions. Getters only
 * read backing properties. PostOperationActions is shared state that grows by one entry per
 * assignment of any option.
 */
using System;
using System.Collections.Generic;

namespace GarbeNia
{
   public partial class BulkOperationOptions : IDisposable
   {
      /// <summary>
      /// The getter reads IgnoreOnSynchronizeInsertNamesValue, so a value assigned to IgnoreOnSynchronizeInsertNamesValue directly is
      /// what this property returns, even though no action was queued for it.
      /// </summary>
      public List<string> IgnoreOnSynchronizeInsertNames
      {
         // Reads only the backing property and touches no holder, so calling the getter any number
         // of times leaves PostOperationActions unchanged.
         get => this.IgnoreOnSynchronizeInsertNamesValue;
         set
         {
            // A new holder per assignment means each queued action is bound to its own instance,
            // so a later assignment adds a second action rather than replacing the first.
            // Assigning {"A"} and then {"A","B"} leaves two entries from this property in
            // PostOperationActions, while the getter returns only what the second holder exposed.
            IgnoreOnSynchronizeInsertHolder holder = new IgnoreOnSynchronizeInsertHolder();
            holder.IgnoreOnSynchronizeInsertNames = value;
            // The backing property is filled from the holder's getter after the holder's setter
            // has run, so the value read back is whatever the holder exposes, not necessarily the
            // argument exactly as passed.
            this.IgnoreOnSynchronizeInsertNamesValue = holder.IgnoreOnSynchronizeInsertNames;
            // This runs last. If the holder's setter throws, execution never reaches the
            // backing-property write or this Add, so a failed assignment changes neither.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeInsertNames));
         }
      }

      /// <summary>
      /// Same pattern as above, with IgnoreOnSynchronizeUpdateNamesValue as the backing store. Each setter in this
      /// class pairs with exactly one backing property, so reading one option never returns another
      /// option's list.
      /// </summary>
      public List<string> IgnoreOnSynchronizeUpdateNames
      {
         get => this.IgnoreOnSynchronizeUpdateNamesValue;
         set
         {
            // Same order as the insert variant: holder first, backing property second, queued
            // action last. Keeping the Add at the end means a failure while filling the holder
            // leaves no action registered for a value that was never stored.
            IgnoreOnSynchronizeUpdateHolder holder = new IgnoreOnSynchronizeUpdateHolder();
            holder.IgnoreOnSynchronizeUpdateNames = value;
            this.IgnoreOnSynchronizeUpdateNamesValue = holder.IgnoreOnSynchronizeUpdateNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeUpdateNames));
         }
      }

      /// <summary>
      /// IgnoreOnInsertNamesValue backs this option; any other code that sets IgnoreOnInsertNamesValue changes what
      /// this getter returns without queuing an action.
      /// </summary>
      public List<string> IgnoreOnInsertNames
      {
         // Before any assignment this returns whatever IgnoreOnInsertNamesValue already held.
         // After assignments it returns what the most recent holder exposed.
         get => this.IgnoreOnInsertNamesValue;
         set
         {
            IgnoreOnInsertHolder holder = new IgnoreOnInsertHolder();
            holder.IgnoreOnInsertNames = value;
            this.IgnoreOnInsertNamesValue = holder.IgnoreOnInsertNames;
            // The delegate's target is this holder instance, so the holder stays reachable through
            // PostOperationActions after the setter returns and is what the apply method runs
            // against later.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnInsertNames));
         }
      }

      /// <summary>
      /// Backed by IgnoreOnUpdateNamesValue and paired with IgnoreOnUpdateHolder. The setter writes
      /// only that property and queues only ApplyIgnoreOnUpdateNames, so the insert-side option
      /// above keeps its own list and actions.
      /// </summary>
      public List<string> IgnoreOnUpdateNames
      {
         get => this.IgnoreOnUpdateNamesValue;
         set
         {
            IgnoreOnUpdateHolder holder = new IgnoreOnUpdateHolder();
            holder.IgnoreOnUpdateNames = value;
            this.IgnoreOnUpdateNamesValue = holder.IgnoreOnUpdateNames;
            // Wrapping in Action<BulkOperation> requires each apply method to take exactly one
            // BulkOperation, and whoever invokes the queued actions must supply that argument.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnUpdateNames));
         }
      }

      /// <summary>
      /// MergeMatchedAndConditionNamesValue backs this option. The getter and setter must keep using the same
      /// backing property, or the value read back would differ from the one queued.
      /// </summary>
      public List<string> MergeMatchedAndConditionNames
      {
         // The getter has no side effects, unlike the setter, which both stores and queues.
         get => this.MergeMatchedAndConditionNamesValue;
         set
         {
            MergeMatchedAndConditionHolder holder = new MergeMatchedAndConditionHolder();
            holder.MergeMatchedAndConditionNames = value;
            this.MergeMatchedAndConditionNamesValue = holder.MergeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyMergeMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// Backed by MergeMatchedAndOneNotConditionNamesValue. The setter uses only that property and
      /// MergeMatchedAndOneNotConditionHolder, so it does not alter the
      /// MergeMatchedAndConditionNames list above.
      /// </summary>
      public List<string> MergeMatchedAndOneNotConditionNames
      {
         get => this.MergeMatchedAndOneNotConditionNamesValue;
         set
         {
            MergeMatchedAndOneNotConditionHolder holder = new MergeMatchedAndOneNotConditionHolder();
            holder.MergeMatchedAndOneNotConditionNames = value;
            this.MergeMatchedAndOneNotConditionNamesValue = holder.MergeMatchedAndOneNotConditionNames;
            // The setter never removes earlier entries, so the number of actions this property
            // contributes equals the number of times it has been assigned, including assignments
            // of the same list.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyMergeMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// Backed by UpdateMatchedAndConditionNamesValue and paired with
      /// UpdateMatchedAndConditionHolder, following the same store-then-queue order as the other
      /// options.
      /// </summary>
      public List<string> UpdateMatchedAndConditionNames
      {
         get => this.UpdateMatchedAndConditionNamesValue;
         set
         {
            UpdateMatchedAndConditionHolder holder = new UpdateMatchedAndConditionHolder();
            holder.UpdateMatchedAndConditionNames = value;
            this.UpdateMatchedAndConditionNamesValue = holder.UpdateMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyUpdateMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// The one-not-condition counterpart of the option above, with its own holder type and its
      /// own backing property.
      /// </summary>
      public List<string> UpdateMatchedAndOneNotConditionNames
      {
         get => this.UpdateMatchedAndOneNotConditionNamesValue;
         set
         {
            UpdateMatchedAndOneNotConditionHolder holder = new UpdateMatchedAndOneNotConditionHolder();
            holder.UpdateMatchedAndOneNotConditionNames = value;
            this.UpdateMatchedAndOneNotConditionNamesValue = holder.UpdateMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyUpdateMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// Backed by DeleteMatchedAndConditionNamesValue. Assigning it adds one
      /// ApplyDeleteMatchedAndConditionNames action bound to a new DeleteMatchedAndConditionHolder.
      /// </summary>
      public List<string> DeleteMatchedAndConditionNames
      {
         get => this.DeleteMatchedAndConditionNamesValue;
         set
         {
            DeleteMatchedAndConditionHolder holder = new DeleteMatchedAndConditionHolder();
            holder.DeleteMatchedAndConditionNames = value;
            this.DeleteMatchedAndConditionNamesValue = holder.DeleteMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyDeleteMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// Backed by DeleteMatchedAndOneNotConditionNamesValue. As with every option here, reading it
      /// reports only the latest stored list, even when several actions for it are queued.
      /// </summary>
      public List<string> DeleteMatchedAndOneNotConditionNames
      {
         get => this.DeleteMatchedAndOneNotConditionNamesValue;
         set
         {
            DeleteMatchedAndOneNotConditionHolder holder = new DeleteMatchedAndOneNotConditionHolder();
            holder.DeleteMatchedAndOneNotConditionNames = value;
            this.DeleteMatchedAndOneNotConditionNamesValue = holder.DeleteMatchedAndOneNotConditionNames;
            // Added after the backing write, so the list stored at that point matches what this
            // holder exposed when it was queued.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyDeleteMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// SynchronizeMatchedAndConditionNamesValue backs this option; each assignment queues another action, as with the
      /// others.
      /// </summary>
      public List<string> SynchronizeMatchedAndConditionNames
      {
         // Reading back the value does not tell how many actions this option has queued; that can
         // only be seen in PostOperationActions.
         get => this.SynchronizeMatchedAndConditionNamesValue;
         set
         {
            SynchronizeMatchedAndConditionHolder holder = new SynchronizeMatchedAndConditionHolder();
            holder.SynchronizeMatchedAndConditionNames = value;
            this.SynchronizeMatchedAndConditionNamesValue = holder.SynchronizeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplySynchronizeMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// Backed by SynchronizeMatchedAndOneNotConditionNamesValue and paired with
      /// SynchronizeMatchedAndOneNotConditionHolder.
      /// </summary>
      public List<string> SynchronizeMatchedAndOneNotConditionNames
      {
         get => this.SynchronizeMatchedAndOneNotConditionNamesValue;
         set
         {
            SynchronizeMatchedAndOneNotConditionHolder holder = new SynchronizeMatchedAndOneNotConditionHolder();
            holder.SynchronizeMatchedAndOneNotConditionNames = value;
            this.SynchronizeMatchedAndOneNotConditionNamesValue = holder.SynchronizeMatchedAndOneNotConditionNames;
            // Each assignment adds one more ApplySynchronizeMatchedAndOneNotConditionNames action
            // bound to that call's holder.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplySynchronizeMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// IgnoreOnMergeMatchedAndConditionNamesValue backs this option. The condition and one-not-condition variants use
      /// separate backing properties (IgnoreOnMergeMatchedAndConditionNamesValue here, IgnoreOnMergeMatchedAndOneNotConditionNamesValue below), so each
      /// keeps its own list.
      /// </summary>
      public List<string> IgnoreOnMergeMatchedAndConditionNames
      {
         get => this.IgnoreOnMergeMatchedAndConditionNamesValue;
         set
         {
            IgnoreOnMergeMatchedAndConditionHolder holder = new IgnoreOnMergeMatchedAndConditionHolder();
            holder.IgnoreOnMergeMatchedAndConditionNames = value;
            this.IgnoreOnMergeMatchedAndConditionNamesValue = holder.IgnoreOnMergeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnMergeMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// The one-not-condition variant of the merge ignore option. Its setter writes only
      /// IgnoreOnMergeMatchedAndOneNotConditionNamesValue.
      /// </summary>
      public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
      {
         get => this.IgnoreOnMergeMatchedAndOneNotConditionNamesValue;
         set
         {
            IgnoreOnMergeMatchedAndOneNotConditionHolder holder = new IgnoreOnMergeMatchedAndOneNotConditionHolder();
            holder.IgnoreOnMergeMatchedAndOneNotConditionNames = value;
            this.IgnoreOnMergeMatchedAndOneNotConditionNamesValue = holder.IgnoreOnMergeMatchedAndOneNotConditionNames;
            // Queues ApplyIgnoreOnMergeMatchedAndOneNotConditionNames on this call's holder.
            // Earlier holders from previous assignments remain bound to their own queued actions.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnMergeMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// Backed by IgnoreOnDeleteMatchedAndConditionNamesValue and paired with
      /// IgnoreOnDeleteMatchedAndConditionHolder.
      /// </summary>
      public List<string> IgnoreOnDeleteMatchedAndConditionNames
      {
         get => this.IgnoreOnDeleteMatchedAndConditionNamesValue;
         set
         {
            IgnoreOnDeleteMatchedAndConditionHolder holder = new IgnoreOnDeleteMatchedAndConditionHolder();
            holder.IgnoreOnDeleteMatchedAndConditionNames = value;
            this.IgnoreOnDeleteMatchedAndConditionNamesValue = holder.IgnoreOnDeleteMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnDeleteMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// Backed by IgnoreOnDeleteMatchedAndOneNotConditionNamesValue. Setting it leaves the
      /// condition variant above untouched.
      /// </summary>
      public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
      {
         get => this.IgnoreOnDeleteMatchedAndOneNotConditionNamesValue;
         set
         {
            IgnoreOnDeleteMatchedAndOneNotConditionHolder holder = new IgnoreOnDeleteMatchedAndOneNotConditionHolder();
            holder.IgnoreOnDeleteMatchedAndOneNotConditionNames = value;
            this.IgnoreOnDeleteMatchedAndOneNotConditionNamesValue = holder.IgnoreOnDeleteMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnDeleteMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// Backed by IgnoreOnUpdateMatchedAndConditionNamesValue and paired with
      /// IgnoreOnUpdateMatchedAndConditionHolder.
      /// </summary>
      public List<string> IgnoreOnUpdateMatchedAndConditionNames
      {
         get => this.IgnoreOnUpdateMatchedAndConditionNamesValue;
         set
         {
            IgnoreOnUpdateMatchedAndConditionHolder holder = new IgnoreOnUpdateMatchedAndConditionHolder();
            holder.IgnoreOnUpdateMatchedAndConditionNames = value;
            this.IgnoreOnUpdateMatchedAndConditionNamesValue = holder.IgnoreOnUpdateMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnUpdateMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// Backed by IgnoreOnUpdateMatchedAndOneNotConditionNamesValue, with the same holder, store
      /// and queue steps as its condition counterpart.
      /// </summary>
      public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
      {
         get => this.IgnoreOnUpdateMatchedAndOneNotConditionNamesValue;
         set
         {
            IgnoreOnUpdateMatchedAndOneNotConditionHolder holder = new IgnoreOnUpdateMatchedAndOneNotConditionHolder();
            holder.IgnoreOnUpdateMatchedAndOneNotConditionNames = value;
            this.IgnoreOnUpdateMatchedAndOneNotConditionNamesValue = holder.IgnoreOnUpdateMatchedAndOneNotConditionNames;
            // Adds the action only after the holder and the backing property are set, so a throw
            // in either earlier step queues nothing.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnUpdateMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// IgnoreOnSynchronizeMatchedAndConditionNamesValue backs this option, and IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue backs the one-not-condition
      /// variant that follows.
      /// </summary>
      public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
      {
         get => this.IgnoreOnSynchronizeMatchedAndConditionNamesValue;
         set
         {
            IgnoreOnSynchronizeMatchedAndConditionHolder holder = new IgnoreOnSynchronizeMatchedAndConditionHolder();
            holder.IgnoreOnSynchronizeMatchedAndConditionNames = value;
            // Storing what the holder exposes, rather than the raw argument, keeps the getter
            // consistent with the holder bound to the queued action.
            this.IgnoreOnSynchronizeMatchedAndConditionNamesValue = holder.IgnoreOnSynchronizeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeMatchedAndConditionNames));
         }
      }

      /// <summary>
      /// Backed by IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue and paired with
      /// IgnoreOnSynchronizeMatchedAndOneNotConditionHolder.
      /// </summary>
      public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
      {
         get => this.IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue;
         set
         {
            IgnoreOnSynchronizeMatchedAndOneNotConditionHolder holder = new IgnoreOnSynchronizeMatchedAndOneNotConditionHolder();
            holder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value;
            this.IgnoreOnSynchronizeMatchedAndOneNotConditionNamesValue = holder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames;
            // Last option of the class. Like the others, each assignment adds exactly one action
            // to PostOperationActions.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionNames));
         }
      }
   }
}
