using System.Collections.Generic;
using GarbeNia;
using Microsoft.EntityFrameworkCore.Metadata;
using Z.EntityFramework.Extensions;

/// <summary>
/// One group of entities of one type that a graph save (IncludeGraph, BulkSaveChanges) writes
/// with one action, with what it keeps for the groups saved after it: the keys each entity got,
/// so the foreign keys of the entities that reference it can be filled.
/// </summary>
internal class SavingSelector
{
    internal IEntityType EntityType;

    internal EntityTypeZInfo entityTypeZ;

    internal List<object> Entities = new List<object>();

    internal BulkOperationActionType ActionType;

    /// <summary>The group only reads values back; it writes nothing.</summary>
    internal bool IsOutput;

    internal bool IsIgnored;

    /// <summary>Foreign keys are taken from the saved principals, not from the entities.</summary>
    internal bool IncludeForeignKeys;

    internal SavingSelectorSettings Settings = new SavingSelectorSettings();

    /// <summary>The set of groups this group belongs to.</summary>
    internal SavingSelectorSet SelectorSet;

    /// <summary>The groups of the entities this group's foreign keys reference, by column name.</summary>
    internal Dictionary<string, List<SavingSelector>> ChildSelectors = new Dictionary<string, List<SavingSelector>>();

    /// <summary>The groups that saved the principals of each principal key property.</summary>
    internal Dictionary<PropertyZInfo, List<SavingSelector>> PrincipalSelectors = new Dictionary<PropertyZInfo, List<SavingSelector>>();

    /// <summary>For each foreign key property, the principal entity of each entity of the group.</summary>
    internal Dictionary<PropertyZInfo, Dictionary<object, object>> PrincipalEntities = new Dictionary<PropertyZInfo, Dictionary<object, object>>();

    /// <summary>The properties whose value is checked against the database before a row is changed.</summary>
    internal Dictionary<PropertyZInfo, bool> ConcurrencyProperties = new Dictionary<PropertyZInfo, bool>();

    /// <summary>The columns the group inserts.</summary>
    internal List<string> InsertableProperties = new List<string>();

    /// <summary>Properties the group leaves out of the merge it builds.</summary>
    internal List<PropertyZInfo> ExcludedProperties = new List<PropertyZInfo>();

    internal List<PropertyZInfo> includes = new List<PropertyZInfo>();

    internal List<PropertyZInfo> excludes = new List<PropertyZInfo>();

    internal HashSet<PropertyZInfo> markedProperties = new HashSet<PropertyZInfo>();
}
