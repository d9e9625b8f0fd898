/*
 * Groups the pieces of one modification command in public fields, such as its command tree, set
 * clauses, column properties and filter conditions, which start null or zero until callers fill
 * them.
 */
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;

internal class CommandContext
{
    public object Key = null;
    public List<KeyValuePair<int, DbSetClause>> SetClauses = null;
    public List<EdmProperty> ColumnProperties = null;
    public Dictionary<string, EdmProperty> PropertyMap = null;
    public byte Mode = 0;
    public List<KeyValuePair<string, object>> Conditions = null;
    public string TableName = null;
    public DbModificationCommandTree CommandTree = null;
    public string Alias = null;
    public object Parameter = null;
}
