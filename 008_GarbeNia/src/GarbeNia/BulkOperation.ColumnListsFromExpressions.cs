/*
 * Builds the column lists kept on Context (Aggregates, Partitions, Sorts, Groups, Joins, Filters,
 * Hints, Locks) and sets per-column flags by matching the member chains that
 * LambdaMemberExtensions.ToMemberChains extracts from the ExpressionMap expressions. A column
 * matches a chain when its DbName or Name equals it exactly, and columns of type
 * ColumnMapping2.aej are never matched or listed. Reset methods empty a list and refill it with
 * every other column except the matched ones, AddTo methods append the matched columns, and Flag
 * methods set a bool on them. A Reset clears its list, so any AddTo results for that list must be
 * added after the Reset, not before.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Builds Aggregates as an exclusion list. For example, with cells A (Name "Id"), B (DbName
        /// "Code") and an aej cell, and chains ["Id"], the list ends as [B]; with no chains it
        /// holds every non-aej cell.
        /// </summary>
        private void ResetAlphaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap23);

            // The clear comes first so that earlier contents, including anything an AddTo method
            // appended, do not survive the rebuild.
            Context.Aggregates.Clear();

            Context.Aggregates.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            // Each chain is tested against both DbName and Name, so one chain can drop a column by
            // either its database name or its member name.
            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    // Removal happens on Aggregates while Cells is being enumerated, which is
                    // allowed because the enumerated collection and the modified one differ.
                    Context.Aggregates.Remove(property);
                }
            }
        }

        /// <summary>
        /// Same exclusion pattern as ResetAlphaFromSource: Partitions ends up as every non-aej cell
        /// not named by a chain from ExpressionMap24.
        /// </summary>
        private void ResetBetaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap24);

            Context.Partitions.Clear();

            Context.Partitions.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Partitions.Remove(property);
                }
            }
        }

        /// <summary>
        /// Same exclusion pattern, rebuilding Sorts from ExpressionMap25; the order of Sorts
        /// follows the order of Cells.
        /// </summary>
        private void ResetGammaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap25);

            Context.Sorts.Clear();

            Context.Sorts.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Sorts.Remove(property);
                }
            }
        }

        /// <summary>
        /// Same exclusion pattern, rebuilding Groups from ExpressionMap26.
        /// </summary>
        private void ResetDeltaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap26);

            Context.Groups.Clear();

            Context.Groups.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Groups.Remove(property);
                }
            }
        }

        /// <summary>
        /// Sets lfg on each non-aej cell named by a chain from ExpressionMap12. It only ever sets
        /// the flag to true, so flags left over from an earlier call stay set, and an empty chain
        /// list changes nothing.
        /// </summary>
        private void FlagGMatches()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap12))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                    (x.DbName == i || x.Name == i));
                foreach (var property in props)
                {
                    // A cell matched by several chains is simply set true again, so duplicate
                    // matches have no extra effect.
                    property.lfg = true;
                }
            }
        }

        /// <summary>
        /// Same flagging pattern as FlagGMatches, setting lfj from ExpressionMap09 chains.
        /// </summary>
        private void FlagJMatches()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap09))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                (x.DbName == i || x.Name == i));
                foreach (var property in props)
                {
                    property.lfj = true;
                }
            }
        }

        /// <summary>
        /// Same flagging pattern, setting lfk from ExpressionMap10 chains.
        /// </summary>
        private void FlagKMatches()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap10))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                (x.DbName == i || x.Name == i));
                foreach (var property in props)
                {
                    property.lfk = true;
                }
            }
        }

        /// <summary>
        /// Same flagging pattern, setting lfp from ExpressionMap30 chains.
        /// </summary>
        private void FlagPMatches()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap30))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                (x.DbName == i || x.Name == i));
                foreach (var property in props)
                {
                    property.lfp = true;
                }
            }
        }

        /// <summary>
        /// Same flagging pattern, setting lfo from ExpressionMap29 chains.
        /// </summary>
        private void FlagOMatches()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap29))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                (x.DbName == i || x.Name == i));
                foreach (var property in props)
                {
                    property.lfo = true;
                }
            }
        }

        /// <summary>
        /// Same exclusion pattern, rebuilding Joins from ExpressionMap21.
        /// </summary>
        private void ResetEpsilonFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap21);

            Context.Joins.Clear();

            Context.Joins.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Joins.Remove(property);
                }
            }
        }

        /// <summary>
        /// Same exclusion pattern, rebuilding Filters from ExpressionMap22; AddToZetaFromSource
        /// appends to the same list and must run after this to keep its entries.
        /// </summary>
        private void ResetZetaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap22);

            Context.Filters.Clear();

            Context.Filters.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Filters.Remove(property);
                }
            }
        }

        /// <summary>
        /// Same exclusion pattern, rebuilding Hints from ExpressionMap27.
        /// </summary>
        private void ResetEtaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap27);

            Context.Hints.Clear();

            Context.Hints.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Hints.Remove(property);
                }
            }
        }

        /// <summary>
        /// Inclusion counterpart of ResetAlphaFromSource: appends to Aggregates, in chain order,
        /// each non-aej cell named by a chain from ExpressionMap17, without clearing first. Nothing
        /// checks for duplicates, so a cell already in the list or matched by two chains (one on
        /// DbName, one on Name) is added again.
        /// </summary>
        private void AddToAlphaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap17))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) && (x.DbName == i || x.Name == i));
                // The Where result is lazy and is enumerated here, while the current chain i is
                // still in scope.
                Context.Aggregates.AddRange(props);
            }
        }

        /// <summary>
        /// Appends matched cells from ExpressionMap15 chains to Sorts, after any existing entries.
        /// </summary>
        private void AddToGammaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap15))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) && (x.DbName == i || x.Name == i));
                Context.Sorts.AddRange(props);
            }
        }

        /// <summary>
        /// Appends matched cells from ExpressionMap18 chains to Partitions without clearing it.
        /// </summary>
        private void AddToBetaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap18))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) && (x.DbName == i || x.Name == i));
                Context.Partitions.AddRange(props);
            }
        }

        /// <summary>
        /// Appends matched cells from ExpressionMap16 chains to Groups without clearing it.
        /// </summary>
        private void AddToDeltaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap16))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) && (x.DbName == i || x.Name == i));
                Context.Groups.AddRange(props);
            }
        }

        /// <summary>
        /// Appends matched cells from ExpressionMap19 chains to Hints without clearing it.
        /// </summary>
        private void AddToEtaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap19))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) && (x.DbName == i || x.Name == i));
                Context.Hints.AddRange(props);
            }
        }

        /// <summary>
        /// Same exclusion pattern, rebuilding Locks from ExpressionMap28; calling it after
        /// AddToThetaFromSource discards what that method appended.
        /// </summary>
        private void ResetThetaFromSource()
        {
            var dr = LambdaMemberExtensions.ToMemberChains(ExpressionMap28);

            Context.Locks.Clear();

            Context.Locks.AddRange(Context.Cells.Where(x => !(x is ColumnMapping2.aej)));

            foreach (var i in dr)
            {
                foreach (var property in Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                   (x.DbName == i || x.Name == i)))
                {
                    Context.Locks.Remove(property);
                }
            }
        }

        /// <summary>
        /// Appends matched cells from ExpressionMap20 chains to Locks without clearing it or
        /// checking for duplicates.
        /// </summary>
        private void AddToThetaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap20))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                 (x.DbName == i || x.Name == i));
                Context.Locks.AddRange(props);
            }
        }

        /// <summary>
        /// Appends matched cells from ExpressionMap14 chains to Filters without clearing it or
        /// checking for duplicates.
        /// </summary>
        private void AddToZetaFromSource()
        {
            foreach (var i in LambdaMemberExtensions.ToMemberChains(ExpressionMap14))
            {
                var props = Context.Cells.Where(x => !(x is ColumnMapping2.aej) &&
                 (x.DbName == i || x.Name == i));
                Context.Filters.AddRange(props);
            }
        }
    }
}
