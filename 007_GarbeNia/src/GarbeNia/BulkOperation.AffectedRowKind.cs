/*
 * Nested helpers of BulkOperation that hold captured state, either for predicates over
 * ColumnMappingState or for deferred BulkDelete calls. The predicate classes keep a target (a
 * column, accessor or reference mapping) in a field and test candidates against it. The delete
 * classes store an owner plus an entity or DataTable and forward them to the matching BulkDelete
 * overload when Run is called.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Transactions;
using System.Xml.XPath;

namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
    /// <summary>
    /// Explicit values fix each kind's integer, so numeric comparisons stay stable if members are
    /// reordered.
    /// </summary>
    internal enum AffectedRowKind
    {
        Affected = 0,
        Inserted = 1,
        Updated = 2,
        Deleted = 3,
        SoftDeleted = 4,
    }

    private sealed class ColumnContext
    {
        public GarbeNia.Internal.InformationSchema.Column Column;

        /// <summary>
        /// Returns true for every mapping whose SchemaColumn differs from Column under the !=
        /// operator, so it screens out that one column.
        /// </summary>
        internal bool IsNotExcludedColumn(ColumnMappingState i)
        {
            return i.SchemaColumn != Column;
        }
    }

    private sealed class ColumnSourceState
    {
        public MemberAccessor Target;
        public Func<ColumnMappingState, bool> Predicate;

        /// <summary>
        /// Matches on ToString text rather than on identity, so distinct accessors with equal text
        /// count as the same target.
        /// </summary>
        internal bool MatchesTargetName(ColumnMappingState i)
        {
            return i.Reference.ToString() == Target.ToString();
        }

        /// <summary>
        /// Performs the same text comparison as MatchesTargetName.
        /// </summary>
        internal bool MatchesTargetNameAgain(ColumnMappingState i)
        {
            return i.Reference.ToString() == Target.ToString();
        }
    }

    private sealed class NewColumnMappingState
    {
        /// <summary>
        /// Matches needs equal reference text, an equal schema column name and an auto-mapped
        /// Mapping; all of them must hold.
        /// </summary>
        public ColumnMappingState Reference;

        internal bool Matches(ColumnMappingState i)
        {
            // The null check must stay before reading Mapping.IsAutoMapped, so an entry without Mapping
            // fails the match instead of throwing.
            return i.Reference.ToString() == Reference.Reference.ToString()
                && i.SchemaColumn.Name == Reference.SchemaColumn.Name
                && i.Mapping != null
                && i.Mapping.IsAutoMapped;
        }
    }

    private sealed class NestedMappingState
    {
        public ColumnMappingState Reference;

        /// <summary>
        /// Applies the same four conditions, with the Mapping null check before IsAutoMapped.
        /// </summary>
        internal bool Matches(ColumnMappingState i)
        {
            return i.Reference.ToString() == Reference.Reference.ToString()
                && i.SchemaColumn.Name == Reference.SchemaColumn.Name
                && i.Mapping != null
                && i.Mapping.IsAutoMapped;
        }
    }

    private sealed class BulkDeleteObjectState
    {
        public BulkOperation Owner;
        public object Entity;

        /// <summary>
        /// Run fits an Action, so Owner and Entity are read only when it is invoked.
        /// </summary>
        internal void Run()
        {
            Owner.BulkDelete(Entity);
        }
    }

    private sealed class BulkDeleteTableState
    {
        public BulkOperation Owner;
        public DataTable Table;
        public DataRowState RowState;

        internal void Run()
        {
            Owner.BulkDelete(Table, RowState);
        }
    }
}
