using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
#if EF5
using System.Data.Entity.Core.Objects;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
#elif EF6
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
#else
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.Data.EntityClient;
#endif

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        public List<string> ColumnInputNames { get; set; }

        public List<string> ColumnInputOutputNames { get; set; }

        public List<string> ColumnOutputNames { get; set; }

        public List<string> ColumnPrimaryKeyNames { get; set; }

        public List<string> ColumnSynchronizeDeleteKeySubsetNames { get; set; }

        public List<string> IgnoreOnMergeInsertNames { get; set; }

        public List<string> IgnoreOnMergeUpdateNames { get; set; }

        public List<string> IgnoreOnSynchronizeInsertNames { get; set; }

        public List<string> IgnoreOnSynchronizeUpdateNames { get; set; }

        public List<string> IgnoreOnInsertNames { get; set; }

        public List<string> IgnoreOnUpdateNames { get; set; }

        public List<string> MergeMatchedAndConditionNames { get; set; }

        public List<string> MergeMatchedAndOneNotConditionNames { get; set; }

        public List<string> UpdateMatchedAndConditionNames { get; set; }

        public List<string> UpdateMatchedAndOneNotConditionNames { get; set; }

        public List<string> DeleteMatchedAndConditionNames { get; set; }

        public List<string> DeleteMatchedAndOneNotConditionNames { get; set; }

        public List<string> SynchronizeMatchedAndConditionNames { get; set; }

        public List<string> SynchronizeMatchedAndOneNotConditionNames { get; set; }

        public List<string> IgnoreOnMergeMatchedAndConditionNames { get; set; }

        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames { get; set; }

        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get; set; }

        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get; set; }

        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get; set; }

        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get; set; }

        public List<string> CoalesceOnMergeUpdateNames { get; set; }

        public List<string> CoalesceDestinationOnMergeUpdateNames { get; set; }

        public List<string> CoalesceOnUpdateNames { get; set; }

        public List<string> CoalesceDestinationOnUpdateNames { get; set; }

        internal bool MatchCase;

        internal bool IsFlagged;

        internal BulkOperationContext Context;

        private void MarkIgnoredSynchronizeInserts()
        {
            foreach (var columnNames in IgnoreOnSynchronizeInsertNames)
            {
                foreach (ColumnMapping2 column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    column.IgnoreOnSynchronizeInsert = true;
                }
            }
        }

        private void RemoveIgnoredSynchronizeMatchedEntries()
        {
            var ignoreOnSynchronizeMatchedConditionName = IgnoreOnSynchronizeMatchedAndConditionNames;
            Context.Hints.Clear();
            Context.Hints.AddRange(Context.Cells.Where(x => !x.IsOutput));
            foreach (var columnNames in ignoreOnSynchronizeMatchedConditionName)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Hints.Remove(column);
                }
            }
        }

        private void RemoveIgnoredSynchronizeMatchedOneNotEntries()
        {
            var ignoreOnSynchronizeMatchedOneNotConditionName = IgnoreOnSynchronizeMatchedAndOneNotConditionNames;
            Context.Locks.Clear();
            Context.Locks.AddRange(Context.Cells.Where(x => !x.IsOutput));
            foreach (var columnNames in ignoreOnSynchronizeMatchedOneNotConditionName)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Locks.Remove(column);
                }
            }
        }

        private void MarkIgnoredSynchronizeUpdates()
        {
            foreach (var columnNames in IgnoreOnSynchronizeUpdateNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    column.IgnoreOnSynchronizeUpdate = true;
                }
            }
        }

        private void MarkIgnoredUpdates()
        {
            foreach (var columnNames in IgnoreOnUpdateNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    column.IgnoreOnUpdate = true;
                }
            }
        }

        private void RemoveIgnoredUpdateMatchedEntries()
        {
            var ignoreOnSynchronizeMatchedConditionName = IgnoreOnUpdateMatchedAndConditionNames;
            Context.Sorts.Clear();
            Context.Sorts.AddRange(Context.Cells.Where(x => !x.IsOutput));
            foreach (var columnNames in ignoreOnSynchronizeMatchedConditionName)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Sorts.Remove(column);
                }
            }
        }

        private void RemoveIgnoredUpdateMatchedOneNotEntries()
        {
            var ignoreOnSynchronizeMatchedOneNotConditionName = IgnoreOnUpdateMatchedAndOneNotConditionNames;
            Context.Groups.Clear();
            Context.Groups.AddRange(Context.Cells.Where(x => !x.IsOutput));
            foreach (var columnNames in ignoreOnSynchronizeMatchedOneNotConditionName)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Groups.Remove(column);
                }
            }
        }

        private void CollectMergeMatchedEntries()
        {
            foreach (var columnNames in MergeMatchedAndConditionNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Joins.Add(column);
                }
            }
        }

        private void CollectMergeMatchedOneNotEntries()
        {
            foreach (var columnNames in MergeMatchedAndOneNotConditionNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Filters.Add(column);
                }
            }
        }

        private void ResolveColumnInputNames()
        {
            var isResolved = false;
            Exception exception = null;
            try
            {
                var columnNames = ColumnInputNames;
                isResolved = BuildColumnMappings(columnNames);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception(
                    "An error occured while resolving ColumnInput expression or name. " +
                    "See the inner exception for details.", exception);
            }
        }

        private void ResolveColumnInputOutputNames()
        {
            var isResolved = false;
            Exception exception = null;

            var columnNames = ColumnInputOutputNames;
            try
            {
                isResolved = MapInputNames(columnNames);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception(
                    "An error occured while resolving ColumnInputOutput expression or name. " +
                    "See the inner exception for details.", exception);
            }

            isResolved = false;
            exception = null;
            try
            {
                var columnNames1 = ColumnInputOutputNames;
                isResolved = MapOutputNameAliases(columnNames1);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception(
                    "An error occured while resolving ColumnInputOutput expression or name. " +
                    "See the inner exception for details.", exception);
            }
        }

        private void ResolveColumnOutputNames()
        {
            var isResolved = false;
            Exception exception = null;
            try
            {
                var columnNames = ColumnOutputNames;
                isResolved = MapOutputNames(columnNames);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception(
                    "An error occured while resolving ColumnOutput expression or name. " +
                    "See the inner exception for details.", exception);
            }
        }

        private void CollectSynchronizeMatchedEntries()
        {
            foreach (var columnNames in SynchronizeMatchedAndConditionNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Hints.Add(column);
                }
            }
        }

        private void CollectSynchronizeMatchedOneNotEntries()
        {
            foreach (var columnNames in SynchronizeMatchedAndOneNotConditionNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Locks.Add(column);
                }
            }
        }

        private void CollectUpdateMatchedEntries()
        {
            foreach (var columnNames in UpdateMatchedAndConditionNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Sorts.Add(column);
                }
            }
        }

        private void CollectUpdateMatchedOneNotEntries()
        {
            foreach (var columnNames in UpdateMatchedAndOneNotConditionNames)
            {
                foreach (var column in Context.Cells.Where(x => x.Column.Properties.Contains(columnNames)))
                {
                    Context.Groups.Add(column);
                }
            }
        }

        internal bool HasColumnPrimaryKeys()
        {
            return ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0;
        }

        private bool HasCoalesceDestinationOnMergeUpdate()
        {
            return CoalesceDestinationOnMergeUpdateNames != null && CoalesceDestinationOnMergeUpdateNames.Count > 0;
        }

        private bool HasCoalesceDestinationOnUpdate()
        {
            return CoalesceDestinationOnUpdateNames != null && CoalesceDestinationOnUpdateNames.Count > 0;
        }

        private bool HasCoalesceOnMergeUpdate()
        {
            return CoalesceOnMergeUpdateNames != null && CoalesceOnMergeUpdateNames.Count > 0;
        }

        private bool HasCoalesceOnUpdate()
        {
            return CoalesceOnUpdateNames != null && CoalesceOnUpdateNames.Count > 0;
        }

        private bool HasDeleteMatchedCondition()
        {
            return DeleteMatchedAndConditionNames != null && DeleteMatchedAndConditionNames.Count > 0;
        }

        private bool HasDeleteMatchedOneNotCondition()
        {
            return DeleteMatchedAndOneNotConditionNames != null && DeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasIgnoreOnInsert()
        {
            return IgnoreOnInsertNames != null && IgnoreOnInsertNames.Count > 0;
        }

        private bool HasIgnoreOnMergeInsert()
        {
            return IgnoreOnMergeInsertNames != null && IgnoreOnMergeInsertNames.Count > 0;
        }

        private bool HasIgnoreOnMergeMatchedCondition()
        {
            return IgnoreOnMergeMatchedAndConditionNames != null && IgnoreOnMergeMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnMergeMatchedOneNotCondition()
        {
            return IgnoreOnMergeMatchedAndOneNotConditionNames != null &&
                   IgnoreOnMergeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasIgnoreOnMergeUpdate()
        {
            return IgnoreOnMergeUpdateNames != null && IgnoreOnMergeUpdateNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeInsert()
        {
            return IgnoreOnSynchronizeInsertNames != null && IgnoreOnSynchronizeInsertNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeMatchedCondition()
        {
            return IgnoreOnSynchronizeMatchedAndConditionNames != null &&
                   IgnoreOnSynchronizeMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeMatchedOneNotCondition()
        {
            return IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null &&
                   IgnoreOnSynchronizeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeUpdate()
        {
            return IgnoreOnSynchronizeUpdateNames != null && IgnoreOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasIgnoreOnUpdate()
        {
            return IgnoreOnUpdateNames != null && IgnoreOnUpdateNames.Count > 0;
        }

        private bool HasIgnoreOnUpdateMatchedCondition()
        {
            return IgnoreOnUpdateMatchedAndConditionNames != null && IgnoreOnUpdateMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnUpdateMatchedOneNotCondition()
        {
            return IgnoreOnUpdateMatchedAndOneNotConditionNames != null &&
                   IgnoreOnUpdateMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasColumnInput()
        {
            return ColumnInputNames != null && ColumnInputNames.Count > 0;
        }

        private bool HasColumnInputOutput()
        {
            return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
        }

        private bool HasMergeMatchedCondition()
        {
            return MergeMatchedAndConditionNames != null && MergeMatchedAndConditionNames.Count > 0;
        }

        private bool HasMergeMatchedOneNotCondition()
        {
            return MergeMatchedAndOneNotConditionNames != null && MergeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasColumnOutput()
        {
            return ColumnOutputNames != null && ColumnOutputNames.Count > 0;
        }

        private bool HasSynchronizeMatchedCondition()
        {
            return SynchronizeMatchedAndConditionNames != null && SynchronizeMatchedAndConditionNames.Count > 0;
        }

        private bool HasSynchronizeMatchedOneNotCondition()
        {
            return SynchronizeMatchedAndOneNotConditionNames != null &&
                   SynchronizeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasUpdateMatchedCondition()
        {
            return UpdateMatchedAndConditionNames != null && UpdateMatchedAndConditionNames.Count > 0;
        }

        private bool HasUpdateMatchedOneNotCondition()
        {
            return UpdateMatchedAndOneNotConditionNames != null && UpdateMatchedAndOneNotConditionNames.Count > 0;
        }

        private void ResolvePrimaryKeyColumns()
        {
            var isResolved = false;
            Exception exception = null;
            try
            {
                foreach (string columnName in ColumnPrimaryKeyNames)
                {
                    var name = columnName;
                    if (NameMap != null)
                    {
                        if (NameMap.ContainsKey(name))
                        {
                            name = NameMap[name];
                        }
                    }

                    var propertyExpression =
                        Context.Provider.GetValueAccessor(columnName);
                    var columnInfo = GetColumn(name, Context.IsTransactional, MatchCase, false);
                    var exists = false;

                    foreach (ColumnMapping2 c in Context.Procedures)
                    {
                        if (c.Column == columnInfo)
                        {
                            if (c.Accessor.ToString() == propertyExpression.ToString())
                            {
                                exists = true;
                                if (!c.IsPrimaryKey)
                                {
                                    c.IsPrimaryKey = true;
                                    Context.Grants.Add(c);
                                }

                                break;
                            }
                        }
                    }

                    if (!exists)
                    {
                        ColumnMapping2 column = new ColumnMapping2
                        {
                            Accessor = propertyExpression,
                            Column = columnInfo,
                            Direction = ColumnMappingDirectionType.None
                        };
                        column.EscapedName = column.Column.EscapedName;
                        column.TypeName = column.Column.ProviderTypeName;
                        column.FormattedName = column.EscapedName;
                        column.ColumnName = column.Column.Name;

                        if(!IsFlagged)
                        {
                            Context.Procedures.Add(column);
                        }
                        Context.Grants.Add(column);
                    }
                }

                isResolved = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception(
                    "An error occured while resolving ColumnPrimaryKey expression or name. " +
                    "See the inner exception for details.", exception);
            }
        }

        private bool HasColumnSynchronizeDeleteKeySubset()
        {
            return ColumnSynchronizeDeleteKeySubsetNames != null && ColumnSynchronizeDeleteKeySubsetNames.Count > 0;
        }
    }
}
