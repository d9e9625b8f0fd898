using System.Data.Common;
using GarbeNia;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;

#if EF7
using Microsoft.Data.Entity;
#endif

#if EFCORE
using Microsoft.EntityFrameworkCore;
#endif

using GarbeNia.Internal;

#if !MINI
using System.Diagnostics.CodeAnalysis;
#endif

namespace GarbeNia {
    internal enum BulkOperationActionType {
        Insert,
        Delete,
        Update,
        Merge,
        DeleteFromQuery,
        UpdateFromQuery,
        SaveChanges,
        Synchronize
    }
}
