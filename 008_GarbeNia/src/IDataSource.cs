using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using GarbeNia;
using GarbeNia.Internal;
using System.Linq.Expressions;

#if !MINI
using System.Diagnostics.CodeAnalysis;
#endif

#if EF7
    using Microsoft.Data.Entity;
    using Microsoft.Data.Entity.ChangeTracking;
#elif EFCORE
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
#endif

internal interface IDataSource {
    object ReadValue(int ordinal);
    void LoadColumns(List<ColumnMapping2> columns);
    void SetValue(int position, ValueAccessor accessor, object value);
    object GetValue(ValueAccessor accessor);
}
