using System;
using System.Collections.Generic;

namespace GarbeNia
{
   public partial class BulkOperationOptions : IDisposable
   {
      /// <summary>
      /// The getter reads InsertColumnNames, so a value assigned to InsertColumnNames directly is
      /// what this property returns, even though no action was queued for it.
      /// </summary>
      public List<string> IgnoreOnSynchronizeInsertNames
      {
         get => this.InsertColumnNames;
         // Each assignment appends one more action and never removes earlier ones. Setting the
         // property twice queues two actions, and both run against the bulk operation in the order
         // they were added.
         set
         {
            // A new holder per assignment fixes the value for its own queued action. A later
            // assignment therefore does not change what an earlier action receives.
            IgnoreOnSynchronizeInsertHolder holder = new IgnoreOnSynchronizeInsertHolder();
            holder.IgnoreOnSynchronizeInsertNames = value;
            // The backing property and the holder share the same list reference. Adding to or
            // removing from the list after assignment is seen both by the getter and by the queued
            // action.
            this.InsertColumnNames = holder.IgnoreOnSynchronizeInsertNames;
            // Nothing is applied here; the action only runs when the bulk operation processes
            // PostOperationActions. A null value is stored and queued as given, with no check.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeInsertNames));
         }
      }

      /// <summary>
      /// Same pattern as above, with DeleteColumnNames as the backing store. Each setter in this
      /// class pairs with exactly one backing property, so reading one option never returns another
      /// option's list.
      /// </summary>
      public List<string> IgnoreOnSynchronizeUpdateNames
      {
         get => this.DeleteColumnNames;
         set
         {
            IgnoreOnSynchronizeUpdateHolder holder = new IgnoreOnSynchronizeUpdateHolder();
            holder.IgnoreOnSynchronizeUpdateNames = value;
            this.DeleteColumnNames = holder.IgnoreOnSynchronizeUpdateNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeUpdateNames));
         }
      }

      /// <summary>
      /// MatchColumnNames backs this option; any other code that sets MatchColumnNames changes what
      /// this getter returns without queuing an action.
      /// </summary>
      public List<string> IgnoreOnInsertNames
      {
         get => this.MatchColumnNames;
         set
         {
            IgnoreOnInsertHolder holder = new IgnoreOnInsertHolder();
            holder.IgnoreOnInsertNames = value;
            this.MatchColumnNames = holder.IgnoreOnInsertNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnInsertNames));
         }
      }

      public List<string> IgnoreOnUpdateNames
      {
         get => this.CompareColumnNames;
         set
         {
            IgnoreOnUpdateHolder holder = new IgnoreOnUpdateHolder();
            holder.IgnoreOnUpdateNames = value;
            this.CompareColumnNames = holder.IgnoreOnUpdateNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnUpdateNames));
         }
      }

      /// <summary>
      /// OutputColumnNames backs this option. The getter and setter must keep using the same
      /// backing property, or the value read back would differ from the one queued.
      /// </summary>
      public List<string> MergeMatchedAndConditionNames
      {
         get => this.OutputColumnNames;
         set
         {
            MergeMatchedAndConditionHolder holder = new MergeMatchedAndConditionHolder();
            holder.MergeMatchedAndConditionNames = value;
            this.OutputColumnNames = holder.MergeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyMergeMatchedAndConditionNames));
         }
      }

      public List<string> MergeMatchedAndOneNotConditionNames
      {
         get => this.ResultColumnNames;
         set
         {
            MergeMatchedAndOneNotConditionHolder holder = new MergeMatchedAndOneNotConditionHolder();
            holder.MergeMatchedAndOneNotConditionNames = value;
            this.ResultColumnNames = holder.MergeMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyMergeMatchedAndOneNotConditionNames));
         }
      }

      public List<string> UpdateMatchedAndConditionNames
      {
         get => this.PartitionColumnNames;
         set
         {
            UpdateMatchedAndConditionHolder holder = new UpdateMatchedAndConditionHolder();
            holder.UpdateMatchedAndConditionNames = value;
            this.PartitionColumnNames = holder.UpdateMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyUpdateMatchedAndConditionNames));
         }
      }

      public List<string> UpdateMatchedAndOneNotConditionNames
      {
         get => this.OrderColumnNames;
         set
         {
            UpdateMatchedAndOneNotConditionHolder holder = new UpdateMatchedAndOneNotConditionHolder();
            holder.UpdateMatchedAndOneNotConditionNames = value;
            this.OrderColumnNames = holder.UpdateMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyUpdateMatchedAndOneNotConditionNames));
         }
      }

      public List<string> DeleteMatchedAndConditionNames
      {
         get => this.FilterColumnNames;
         set
         {
            DeleteMatchedAndConditionHolder holder = new DeleteMatchedAndConditionHolder();
            holder.DeleteMatchedAndConditionNames = value;
            this.FilterColumnNames = holder.DeleteMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyDeleteMatchedAndConditionNames));
         }
      }

      public List<string> DeleteMatchedAndOneNotConditionNames
      {
         get => this.ProjectionColumnNames;
         set
         {
            DeleteMatchedAndOneNotConditionHolder holder = new DeleteMatchedAndOneNotConditionHolder();
            holder.DeleteMatchedAndOneNotConditionNames = value;
            this.ProjectionColumnNames = holder.DeleteMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyDeleteMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// GroupColumnNames backs this option; each assignment queues another action, as with the
      /// others.
      /// </summary>
      public List<string> SynchronizeMatchedAndConditionNames
      {
         get => this.GroupColumnNames;
         set
         {
            SynchronizeMatchedAndConditionHolder holder = new SynchronizeMatchedAndConditionHolder();
            holder.SynchronizeMatchedAndConditionNames = value;
            this.GroupColumnNames = holder.SynchronizeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplySynchronizeMatchedAndConditionNames));
         }
      }

      public List<string> SynchronizeMatchedAndOneNotConditionNames
      {
         get => this.ConditionColumnNames;
         set
         {
            SynchronizeMatchedAndOneNotConditionHolder holder = new SynchronizeMatchedAndOneNotConditionHolder();
            holder.SynchronizeMatchedAndOneNotConditionNames = value;
            this.ConditionColumnNames = holder.SynchronizeMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplySynchronizeMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// SourceColumnNames backs this option. The condition and one-not-condition variants use
      /// separate backing properties (SourceColumnNames here, TargetColumnNames below), so each
      /// keeps its own list.
      /// </summary>
      public List<string> IgnoreOnMergeMatchedAndConditionNames
      {
         get => this.SourceColumnNames;
         set
         {
            IgnoreOnMergeMatchedAndConditionHolder holder = new IgnoreOnMergeMatchedAndConditionHolder();
            holder.IgnoreOnMergeMatchedAndConditionNames = value;
            this.SourceColumnNames = holder.IgnoreOnMergeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnMergeMatchedAndConditionNames));
         }
      }

      public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
      {
         get => this.TargetColumnNames;
         set
         {
            IgnoreOnMergeMatchedAndOneNotConditionHolder holder = new IgnoreOnMergeMatchedAndOneNotConditionHolder();
            holder.IgnoreOnMergeMatchedAndOneNotConditionNames = value;
            this.TargetColumnNames = holder.IgnoreOnMergeMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnMergeMatchedAndOneNotConditionNames));
         }
      }

      public List<string> IgnoreOnDeleteMatchedAndConditionNames
      {
         get => this.MappedColumnNames;
         set
         {
            IgnoreOnDeleteMatchedAndConditionHolder holder = new IgnoreOnDeleteMatchedAndConditionHolder();
            holder.IgnoreOnDeleteMatchedAndConditionNames = value;
            this.MappedColumnNames = holder.IgnoreOnDeleteMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnDeleteMatchedAndConditionNames));
         }
      }

      public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
      {
         get => this.UnmappedColumnNames;
         set
         {
            IgnoreOnDeleteMatchedAndOneNotConditionHolder holder = new IgnoreOnDeleteMatchedAndOneNotConditionHolder();
            holder.IgnoreOnDeleteMatchedAndOneNotConditionNames = value;
            this.UnmappedColumnNames = holder.IgnoreOnDeleteMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnDeleteMatchedAndOneNotConditionNames));
         }
      }

      public List<string> IgnoreOnUpdateMatchedAndConditionNames
      {
         get => this.ExcludedColumnNames;
         set
         {
            IgnoreOnUpdateMatchedAndConditionHolder holder = new IgnoreOnUpdateMatchedAndConditionHolder();
            holder.IgnoreOnUpdateMatchedAndConditionNames = value;
            this.ExcludedColumnNames = holder.IgnoreOnUpdateMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnUpdateMatchedAndConditionNames));
         }
      }

      public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
      {
         get => this.IncludedColumnNames;
         set
         {
            IgnoreOnUpdateMatchedAndOneNotConditionHolder holder = new IgnoreOnUpdateMatchedAndOneNotConditionHolder();
            holder.IgnoreOnUpdateMatchedAndOneNotConditionNames = value;
            this.IncludedColumnNames = holder.IgnoreOnUpdateMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnUpdateMatchedAndOneNotConditionNames));
         }
      }

      /// <summary>
      /// AliasColumnNames backs this option, and PrefixColumnNames backs the one-not-condition
      /// variant that follows.
      /// </summary>
      public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
      {
         get => this.AliasColumnNames;
         set
         {
            IgnoreOnSynchronizeMatchedAndConditionHolder holder = new IgnoreOnSynchronizeMatchedAndConditionHolder();
            holder.IgnoreOnSynchronizeMatchedAndConditionNames = value;
            this.AliasColumnNames = holder.IgnoreOnSynchronizeMatchedAndConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeMatchedAndConditionNames));
         }
      }

      public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
      {
         get => this.PrefixColumnNames;
         set
         {
            IgnoreOnSynchronizeMatchedAndOneNotConditionHolder holder = new IgnoreOnSynchronizeMatchedAndOneNotConditionHolder();
            holder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value;
            this.PrefixColumnNames = holder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionNames));
         }
      }
   }
}
