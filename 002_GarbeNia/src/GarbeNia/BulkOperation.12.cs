using System;
#if !Z_IS_NET_ACCESS
using System.Collections.Concurrent;
#endif
#if !Z_IS_NET_ACCESS
using System.Data.Common;
#endif
#if Z_IS_NET_ACCESS
using System.Data.OleDb;
#endif
using System.Data.SqlClient;
#if !Z_IS_NET_ACCESS
using System.Runtime.CompilerServices;
#endif
#if !Z_IS_NET_ACCESS
using GarbeNia.Internal;
#endif
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        private bool IsColumnIncluded(ColumnMapping2 i)
        {
            if (ActionType == BulkOperationActionType.Insert && (i.HasIgnoreOnInsert || i.Meta != null && i.Meta.IgnoreOnInsert) || ActionType == BulkOperationActionType.Merge && (i.HasIgnoreOnMergeInsert || i.Meta != null && i.Meta.IgnoreOnMergeInsert) || ActionType == BulkOperationActionType.Synchronize && (i.HasIgnoreOnSynchronizeInsert || i.Meta != null && i.Meta.IgnoreOnSynchronizeInsert))
            {
                return i.HasMaxLength || i.Column != null && i.Column.IsIdentity;
            }

            return true;
        }
    }
}
