using System;
using System.Data;
using GarbeNia;

namespace SelnoRen.Plus;

/// <summary>
/// The start of a chain whose Bulk* calls all apply the same bulk options (UseBulkOptions).
/// </summary>
public class DapperPlusActionSetRoot<TEntity> : DapperPlusActionSet<TEntity>
{
    public DapperPlusActionSetRoot(DapperPlusContext context, IDbConnection connection, Action<BulkOperation> bulkOptionsBuilder)
        : base(context, connection, null, bulkOptionsBuilder)
    {
    }

    public DapperPlusActionSetRoot(DapperPlusContext context, IDbTransaction transaction, Action<BulkOperation> bulkOptionsBuilder)
        : base(context, null, transaction, bulkOptionsBuilder)
    {
    }
}
