using System;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    /// The predicates and selectors the column resolution passes to LINQ, made once and shared.
    /// </summary>
    internal static class ColumnMatchCache
    {
        internal static class AttributePredicates
        {
            /// <summary>A mapping whose value comes back from the database (output or input-output).</summary>
            internal static readonly Func<ColumnMappingState, bool> IsPendingMapping = x => x.Direction == ColumnMappingDirectionType.Output || x.Direction == ColumnMappingDirectionType.InputOutput;

            internal static readonly Func<MemberAccessor, string> GetUpdateColumnName = x => x.ToString();
            internal static readonly Func<MemberAccessor, string> GetKeyColumnName = x => x.ToString();

            internal static readonly Func<ColumnMappingState, bool> IsCoalesceOnSynchronizeUpdateColumn = x => x.CoalesceOnSynchronizeUpdate;
            internal static readonly Func<ColumnMappingState, bool> IsCoalesceDestinationOnMergeUpdateColumn = x => x.CoalesceDestinationOnMergeUpdate;
            internal static readonly Func<ColumnMappingState, bool> IsCoalesceOnUpdateColumn = x => x.CoalesceOnUpdate;
            internal static readonly Func<ColumnMappingState, bool> IsCoalesceDestinationOnSynchronizeUpdateColumn = x => x.CoalesceDestinationOnSynchronizeUpdate;
            internal static readonly Func<ColumnMappingState, bool> IsCoalesceOnMergeUpdateColumn = x => x.CoalesceOnMergeUpdate;
            internal static readonly Func<ColumnMappingState, bool> IsCoalesceDestinationOnUpdateColumn = x => x.CoalesceDestinationOnUpdate;
            internal static readonly Func<ColumnMappingState, bool> IsTimestampColumn = x => x.IsTimestamp;
            internal static readonly Func<ColumnMappingState, bool> IsNonKeyColumn = x => !x.IsPrimaryKey;

            /// <summary>A Column attribute naming the column a type or an enum field maps to.</summary>
            internal static readonly Func<object, bool> IsTypeMappingAttribute = x => x.GetType().Name == "ColumnAttribute";
            internal static readonly Func<object, bool> IsFieldMappingAttribute = x => x.GetType().Name == "ColumnAttribute";
        }
    }
}
