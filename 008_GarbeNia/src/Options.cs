using System;
using System.Linq.Expressions;
using System.Data.Common;
using Z.Expressions;

#if EFCORE
using Microsoft.EntityFrameworkCore.ChangeTracking;
#endif

#if EF7
using Microsoft.Data.Entity.ChangeTracking;
#endif

using GarbeNia.Internal;

[Flags]
internal enum Options {
    None = 0,
    Ordered = 1,
    Nullable = 2,
    Unique = 4,
    Indexed = 8,
    Computed = 16,
    Hidden = 32,
    ReadOnly = 64,
}
