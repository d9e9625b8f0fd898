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
            holder.hja = value;
            // The backing property and the holder share the same list reference. Adding to or
            // removing from the list after assignment is seen both by the getter and by the queued
            // action.
            this.InsertColumnNames = holder.hja;
            // Nothing is applied here; the action only runs when the bulk operation processes
            // PostOperationActions. A null value is stored and queued as given, with no check.
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjb));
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
            holder.hje = value;
            this.DeleteColumnNames = holder.hje;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjf));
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
            holder.hjg = value;
            this.MatchColumnNames = holder.hjg;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjh));
         }
      }

      public List<string> IgnoreOnUpdateNames
      {
         get => this.CompareColumnNames;
         set
         {
            IgnoreOnUpdateHolder holder = new IgnoreOnUpdateHolder();
            holder.hji = value;
            this.CompareColumnNames = holder.hji;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjj));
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
            holder.hjk = value;
            this.OutputColumnNames = holder.hjk;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjl));
         }
      }

      public List<string> MergeMatchedAndOneNotConditionNames
      {
         get => this.ResultColumnNames;
         set
         {
            MergeMatchedAndOneNotConditionHolder holder = new MergeMatchedAndOneNotConditionHolder();
            holder.hjm = value;
            this.ResultColumnNames = holder.hjm;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjn));
         }
      }

      public List<string> UpdateMatchedAndConditionNames
      {
         get => this.PartitionColumnNames;
         set
         {
            UpdateMatchedAndConditionHolder holder = new UpdateMatchedAndConditionHolder();
            holder.hjo = value;
            this.PartitionColumnNames = holder.hjo;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjp));
         }
      }

      public List<string> UpdateMatchedAndOneNotConditionNames
      {
         get => this.OrderColumnNames;
         set
         {
            UpdateMatchedAndOneNotConditionHolder holder = new UpdateMatchedAndOneNotConditionHolder();
            holder.hjq = value;
            this.OrderColumnNames = holder.hjq;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjr));
         }
      }

      public List<string> DeleteMatchedAndConditionNames
      {
         get => this.FilterColumnNames;
         set
         {
            DeleteMatchedAndConditionHolder holder = new DeleteMatchedAndConditionHolder();
            holder.hjs = value;
            this.FilterColumnNames = holder.hjs;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjt));
         }
      }

      public List<string> DeleteMatchedAndOneNotConditionNames
      {
         get => this.ProjectionColumnNames;
         set
         {
            DeleteMatchedAndOneNotConditionHolder holder = new DeleteMatchedAndOneNotConditionHolder();
            holder.hju = value;
            this.ProjectionColumnNames = holder.hju;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjv));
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
            holder.hjw = value;
            this.GroupColumnNames = holder.hjw;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hjx));
         }
      }

      public List<string> SynchronizeMatchedAndOneNotConditionNames
      {
         get => this.ConditionColumnNames;
         set
         {
            SynchronizeMatchedAndOneNotConditionHolder holder = new SynchronizeMatchedAndOneNotConditionHolder();
            holder.hka = value;
            this.ConditionColumnNames = holder.hka;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkb));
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
            holder.hkc = value;
            this.SourceColumnNames = holder.hkc;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkd));
         }
      }

      public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
      {
         get => this.TargetColumnNames;
         set
         {
            IgnoreOnMergeMatchedAndOneNotConditionHolder holder = new IgnoreOnMergeMatchedAndOneNotConditionHolder();
            holder.hke = value;
            this.TargetColumnNames = holder.hke;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkf));
         }
      }

      public List<string> IgnoreOnDeleteMatchedAndConditionNames
      {
         get => this.MappedColumnNames;
         set
         {
            IgnoreOnDeleteMatchedAndConditionHolder holder = new IgnoreOnDeleteMatchedAndConditionHolder();
            holder.hkg = value;
            this.MappedColumnNames = holder.hkg;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkh));
         }
      }

      public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
      {
         get => this.UnmappedColumnNames;
         set
         {
            IgnoreOnDeleteMatchedAndOneNotConditionHolder holder = new IgnoreOnDeleteMatchedAndOneNotConditionHolder();
            holder.hki = value;
            this.UnmappedColumnNames = holder.hki;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkj));
         }
      }

      public List<string> IgnoreOnUpdateMatchedAndConditionNames
      {
         get => this.ExcludedColumnNames;
         set
         {
            IgnoreOnUpdateMatchedAndConditionHolder holder = new IgnoreOnUpdateMatchedAndConditionHolder();
            holder.hkk = value;
            this.ExcludedColumnNames = holder.hkk;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkl));
         }
      }

      public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
      {
         get => this.IncludedColumnNames;
         set
         {
            IgnoreOnUpdateMatchedAndOneNotConditionHolder holder = new IgnoreOnUpdateMatchedAndOneNotConditionHolder();
            holder.hkm = value;
            this.IncludedColumnNames = holder.hkm;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkn));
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
            holder.hko = value;
            this.AliasColumnNames = holder.hko;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkp));
         }
      }

      public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
      {
         get => this.PrefixColumnNames;
         set
         {
            IgnoreOnSynchronizeMatchedAndOneNotConditionHolder holder = new IgnoreOnSynchronizeMatchedAndOneNotConditionHolder();
            holder.hkq = value;
            this.PrefixColumnNames = holder.hkq;
            this.PostOperationActions.Add(new Action<BulkOperation>(holder.hkr));
         }
      }
   }
}
