using System;

namespace Z.EntityFramework.Plus
{
    /// <summary>SQL Server table hints; several can be combined.</summary>
    [Flags]
    public enum SqlServerTableHintFlags
    {
        None = 0,
        FORCESCAN = 1 << 0,
        FORCESEEK = 1 << 1,
        HOLDLOCK = 1 << 2,
        NOLOCK = 1 << 3,
        NOWAIT = 1 << 4,
        PAGLOCK = 1 << 5,
        READCOMMITTED = 1 << 6,
        READCOMMITTEDLOCK = 1 << 7,
        READPAST = 1 << 8,
        READUNCOMMITTED = 1 << 9,
        REPEATABLEREAD = 1 << 10,
        ROWLOCK = 1 << 11,
        SERIALIZABLE = 1 << 12,
        SNAPSHOT = 1 << 13,
        TABLOCK = 1 << 14,
        TABLOCKX = 1 << 15,
        UPDLOCK = 1 << 16,
        XLOCK = 1 << 17,
    }
}
