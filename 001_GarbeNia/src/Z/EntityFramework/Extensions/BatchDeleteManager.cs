/*
 * Holds two static settings shared across the process: a callback that takes a BatchDelete and a
 * factory that returns a DbContext.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions;

public class BatchDeleteManager
{
    /// <summary>
    /// Both fields start null, and the properties store and return values without checks, so
    /// readers must handle null.
    /// </summary>
    private static Action<BatchDelete>? batchDeleteBuilder;
    private static Func<DbContext>? inMemoryDbContextFactory;

    public static Action<BatchDelete> BatchDeleteBuilder
    {
        get
        {
            return batchDeleteBuilder;
        }
        set
        {
            batchDeleteBuilder = value;
        }
    }

    public static Func<DbContext> InMemoryDbContextFactory
    {
        get
        {
            return inMemoryDbContextFactory;
        }
        set
        {
            inMemoryDbContextFactory = value;
        }
    }
}
