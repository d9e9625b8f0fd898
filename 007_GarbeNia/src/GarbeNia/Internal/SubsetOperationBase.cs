using System.Data.Common;
using System.Collections.Generic;
#if EF4
using System.Data.EntityModel;
using System.Data.Objects;
using EntityConnection = System.Data.EntityClient.EntityConnection;
using System.Data.EntityClient;
#else
using System.Transactions;
using System.Data.Entity.Core.EntityClient;
#endif
using System.Data.SqlClient;
using System.Linq.Expressions;
using GarbeNia.Internal.InformationSchema;
using GarbeNia;

namespace GarbeNia.Internal
{
    internal abstract class SubsetOperationBase
    {
        internal BulkOperation CurrentOperation;

        internal static string SubsetPrefix = "ZZZSUBSET_";

        internal abstract BulkExecutor TargetContext { get; }

        internal abstract Table GetSubsetTable();

        internal abstract string GetSubsetName();

        internal abstract List<BulkContext> GetSubsetColumns();

        internal abstract void SetSubsetColumns(List<BulkContext> columns);

        internal abstract string FormatSubsetValue(string value);

        internal abstract string UnwrapSubsetName(string name);

        internal abstract void Run();

        internal abstract string ComposeSubsetName(string prefix, string name);
    }
}
