using System;

namespace SelnoRen.Plus;

/// <summary>
/// The mapping of one entity type under one mapper key. It is defined the first time the type is
/// used with that key, and it keeps the destination table the first operation resolved for it, so
/// later calls for the same type and key (TruncateTable, CreateTable) name the same table.
/// </summary>
public class DapperPlusEntityMapper
{
    internal DapperPlusEntityMapper(Type entityType, string mapperKey)
    {
        EntityType = entityType;
        MapperKey = mapperKey;
    }

    public Type EntityType { get; }

    public string MapperKey { get; }

    internal string TableName;

    /// <summary>The destination table of this mapping, or null while no operation has resolved it.</summary>
    public string GetTable()
    {
        return TableName;
    }
}
