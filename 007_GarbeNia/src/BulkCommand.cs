using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;

/// <summary>
/// One modification command of a save changes (insert, update or delete of an entity), read from
/// Entity Framework's update translator so that commands of the same shape can run as one bulk
/// operation.
/// </summary>
internal class BulkCommand
{
    /// <summary>The Entity Framework command object.</summary>
    internal object Command;

    /// <summary>0 = update, 1 = delete, 2 = insert, 3 = a command that runs as it is.</summary>
    internal int CommandType;

    /// <summary>The store table, with its schema.</summary>
    internal string TableName;

    /// <summary>The table, the command type, the set columns and the key columns: commands with the same key run together.</summary>
    internal string GroupKey;

    internal DbModificationCommandTree CommandTree;
    internal object Entity;

    /// <summary>The properties of the table's row type, and the same by name.</summary>
    internal List<EdmProperty> Properties;
    internal Dictionary<string, EdmProperty> PropertiesByName;

    /// <summary>The key columns of an update or a delete, with their values.</summary>
    internal List<KeyValuePair<string, object>> WhereClauses;

    /// <summary>The set clauses of an insert or an update, by their index in the command.</summary>
    internal List<KeyValuePair<int, DbSetClause>> SetClauses;
}
