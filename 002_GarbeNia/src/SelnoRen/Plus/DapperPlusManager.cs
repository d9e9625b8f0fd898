using System;

namespace SelnoRen.Plus;

/// <summary>The default context that every call without an explicit context uses.</summary>
public static class DapperPlusManager
{
    public static DapperPlusContext DefaultContext = new DapperPlusContext();

    public static DapperPlusEntityMapper Entity(Type type, string mapperKey = null)
    {
        return DefaultContext.Entity(type, mapperKey);
    }

    public static DapperPlusEntityMapper Entity<T>(string mapperKey = null)
    {
        return DefaultContext.Entity<T>(mapperKey);
    }
}
