using System;
using System.Collections.Concurrent;

namespace SelnoRen.Plus;

/// <summary>
/// Holds the entity mappings that action sets run with, one per entity type and mapper key.
/// </summary>
public class DapperPlusContext
{
    private readonly ConcurrentDictionary<Tuple<Type, string>, DapperPlusEntityMapper> mappers = new ConcurrentDictionary<Tuple<Type, string>, DapperPlusEntityMapper>();

    /// <summary>Returns the mapping of the type under the key, defining it on first use. A null key is the type's default mapping.</summary>
    public DapperPlusEntityMapper Entity(Type type, string mapperKey = null)
    {
        return mappers.GetOrAdd(Tuple.Create(type, mapperKey ?? ""), key => new DapperPlusEntityMapper());
    }

    public DapperPlusEntityMapper Entity<T>(string mapperKey = null)
    {
        return Entity(typeof(T), mapperKey);
    }
}
