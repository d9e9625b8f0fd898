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
            if (ActionType == BulkOperationActionType.Insert && (i.IgnoreOnInsert || i.ColumnMapping != null && i.ColumnMapping.IgnoreOnInsert) || ActionType == BulkOperationActionType.Merge && (i.IgnoreOnMergeInsert || i.ColumnMapping != null && i.ColumnMapping.IgnoreOnMergeInsert) || ActionType == BulkOperationActionType.Synchronize && (i.IgnoreOnSynchronizeInsert || i.ColumnMapping != null && i.ColumnMapping.IgnoreOnSynchronizeInsert))
            {
                return i.HasMaxLength || i.DestinationColumn != null && i.DestinationColumn.IsIdentity;
            }

            return true;
        }
    }
}
