using System.Collections.Generic;
using System.Reflection;
using Z.EntityFramework.Extensions;

/// <summary>
/// The settings of one level of an IncludeGraph operation: its parent level, its self-hierarchy
/// keys and the columns it maps in its own way.
/// </summary>
internal class BulkOperationInfo
{
    internal BulkOperationInfo ParentInfo;

    /// <summary>The level in the graph; the root is 1.</summary>
    internal int Depth = 1;

    internal GarbeNia.BulkOperationActionType ActionType;

    internal bool HasSelfHierarchy;

    internal bool HasSelfHierarchyMapping;

    internal bool AutoMapCustomColumns;

    internal bool HasMergeCustomColumns;

    internal HashSet<PropertyZInfo> CustomColumns = new HashSet<PropertyZInfo>();

    internal HashSet<PropertyZInfo> CustomColumnsForAutoMap = new HashSet<PropertyZInfo>();

    internal HashSet<PropertyZInfo> RawColumnPrimaryKeyNames = new HashSet<PropertyZInfo>();

    internal HashSet<PropertyZInfo> ColumnsIgnoreOnMergeInsertOnlyToCompute = new HashSet<PropertyZInfo>();

    internal List<PropertyZInfo> MergeWhenThenList = new List<PropertyZInfo>();

    /// <summary>The columns a merge matches on; null matches on the keys.</summary>
    internal HashSet<PropertyZInfo> MatchedColumns;

    internal HashSet<PropertyZInfo> CustomKeyForeignKeys;

    internal HashSet<PropertyZInfo> SelfHierarchyForeignKeys = new HashSet<PropertyZInfo>();

    /// <summary>Members this level leaves out of update and insert.</summary>
    internal HashSet<PropertyInfo> IgnoredForUpdateInsert = new HashSet<PropertyInfo>();

    internal bool IsIgnoredForUpdateInsert(PropertyInfo property)
    {
        return IgnoredForUpdateInsert.Contains(property);
    }
}
