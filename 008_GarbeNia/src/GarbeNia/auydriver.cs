using GarbeNia;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;

using System.Data.Objects;
using GarbeNia.Internal;
using Z.Expressions;

#if EFCORE
using Microsoft.EntityFrameworkCore;
#endif

#if EF7
using Microsoft.Data.Entity;
#endif

using System.Data.SqlClient;

#if !MINI
using System.Diagnostics.CodeAnalysis;
#endif

using SqlDataReader = System.Data.SqlClient.SqlDataReader;

namespace GarbeNia {
    public enum CaseSensitiveType {
        Sensitive,
        Insensitive,
        SourceInsensitive,
        DestinationInsensitive
    }


    /// <summary>
    /// Specifies which properties are included in the audit.
    /// </summary>
    public enum AuditModeType {
        /// <summary>
        /// Specifies that to include all properties for audit, except the specified one
        /// </summary>
        IncludeAll,

        /// <summary>
        /// Specifies that to exclude all properties for audit, except the specified one
        /// </summary>
        ExcludeAll
    }


    /// <summary>
    /// Specifies the type of mapping to copy data from source to destination schema
    /// </summary>
    public enum AutoMapType {
        /// <summary>
        /// Map by name (default option).
        /// <para>Example; the source columns "ColumnName1" and "ColumnName2" will be respectively mapped to destination columns "ColumnName1" and "ColumnName2"</para>
        /// </summary>
        ByName,

        /// <summary>
        /// Map by ordinal (based on their index.
        /// <para>Example; the source columns "SourceColumn1" and "SourceColumn2" will be respectively mapped to destination columns "DestinationColumn1" and "DestinationColumn2"</para>
        /// </summary>
        ByOrdinal,

        /// <summary>
        /// Map by indexer name (based on their index and name.
        /// <para>Example; the index in source are reordered to match the destination.</para>
        /// <para>If Source has Column1, Column2, and Column3 and Destination has Column1, Column3 in another order, only Column1 and Column3 and mapped.</para>
        /// </summary>
        ByIndexerName
    }
}
