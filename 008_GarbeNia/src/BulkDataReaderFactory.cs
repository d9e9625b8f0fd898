using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using GarbeNia.Internal;
using System.Threading;

#if NET35
using Z.Core.Extensions;
using GarbeNia.Internal;
#endif

using GarbeNia;

#if EF4
using ObjectContext = System.Data.Objects.ObjectContext;
#else
using ObjectContext = System.Data.Entity.Infrastructure.IObjectContextAdapter;
#endif

#if MS && NET4
    using Microsoft.SqlServer.Types;
#endif

#if !MINI
using System.Diagnostics.CodeAnalysis;
#endif

internal interface BulkDataReaderFactory : IDisposable {
    bool IsOpen {
        get;
    }
    bool IsClosed {
        get;
    }
    int Count {
        get;
    }
    int Position {
        get;
        set;
    }
    object Current {
        get;
    }
    bool HasNext();
    bool Advance();
    BulkDataReaderFactory Slice(int count);
    bool Seek(int position);
    System.Data.IDataReader CreateReader();
    System.Data.IDataReader CreateReader(System.Collections.Generic.IEnumerable<ValueAccessor> accessors, bool option, System.Threading.CancellationToken cancellationToken);
    object ValueAt(int ordinal);
    ValueAccessor GetAccessor(int ordinal);
    ValueAccessor GetAccessor(string name);
    System.Data.IDataReader CreateReader(System.Collections.Generic.IEnumerable<ValueAccessor> accessors, System.Threading.CancellationToken cancellationToken);
    ValueAccessor ResolveAccessor(MemberAccessor member);
    ValueAccessor ResolveAccessor(string name);
    ValueAccessor ResolveAccessor(params System.Reflection.MemberInfo[] members);
    object GetValue(ValueAccessor accessor);
    System.Type ResolveType(ValueAccessor accessor);
    void SetValue(ValueAccessor accessor, object value);
    void SetValue(int position, ValueAccessor accessor, object value);
}
