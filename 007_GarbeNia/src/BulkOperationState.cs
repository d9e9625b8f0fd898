/*
 * Holds the mutable state of a bulk operation: per-column mapping details in ColumnMappingState,
 * and in BulkOperationState the destination table's names, schema, provider and configuration
 * flags, together with many lists that group column states by role. TargetName keeps the raw and
 * resolved table names in step. EnsureProviderLoaded loads or resolves the data provider for an
 * operation. ApplyPostConfiguration runs the operation's callback after configuration, swapping
 * the column mapping list it sees for some delegate types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Pairs a ColumnMapping with the destination schema details of its column and with flags named for
/// insert, update, merge and synchronize statements.
/// </summary>
internal class ColumnMappingState
{
    internal ColumnMapping Mapping;
    internal bool IsMapped;
    internal string ColumnName;
    internal string DataTypeName;
    internal string DefaultValue;
    internal GarbeNia.Internal.InformationSchema.Column SchemaColumn;
    internal string DbTypeName;
    internal string CollationName;
    internal ColumnMappingDirectionType Direction;
    internal bool IsNullable;
    internal bool IsPrimaryKey;
    internal bool IsIdentity;
    internal bool IsComputed;
    internal ColumnValue Reference;
    internal bool IsUnique;
    internal bool IgnoreOnInsert;
    internal bool IgnoreOnUpdate;
    internal bool IgnoreOnMergeInsert;
    internal bool IgnoreOnMergeUpdate;
    internal bool IgnoreOnSynchronizeInsert;
    internal bool IgnoreOnSynchronizeUpdate;
    internal bool IsFormula;
    internal bool IsDefaultSet;
    internal bool IsTimestamp;
    internal bool CoalesceOnMergeUpdate;
    internal bool CoalesceDestinationOnMergeUpdate;
    internal bool CoalesceOnUpdate;
    internal bool CoalesceDestinationOnUpdate;
    internal bool CoalesceOnSynchronizeUpdate;
    internal bool CoalesceDestinationOnSynchronizeUpdate;
    /// <summary>
    /// Starts at -1 rather than the default 0, and unlike the other fields it is public.
    /// </summary>
    public int OrdinalPosition = -1;
}

internal class BulkOperationState
{

    internal bool IsConfigured;
    /// <summary>
    /// Unlike the role lists below, Columns and DataColumns have no initializer and stay null until
    /// assigned.
    /// </summary>
    internal List<GarbeNia.Internal.InformationSchema.Column> Columns;
    internal int ColumnCount;
    internal BulkDataWriter Metadata;
    internal int BatchSize;
    internal int TimeoutSeconds;
    internal List<DataColumn> DataColumns;
    internal string ConnectionString;
    internal bool IsTempTable;
    internal bool IsEscaped;
    internal bool IsPrefixed;
    internal string RawName;
    internal string ResolvedName;
    internal string FullName;
    internal LoadOptions ProviderInfo;
    internal bool IsTransactional;
    internal GarbeNia.Internal.InformationSchema.Table SchemaTable;
    internal string OwnerName;
    internal bool IsIdentityInsert;
    internal int RetryCount;
    internal bool HasErrors;
    internal bool IsProviderResolved;
    internal bool IsNameQuoted;
    internal bool IsCompleted;

    /// <summary>The cache key of the destination table, built by the provider.</summary>
    internal string SubsetName;

    /// <summary>
    /// Each role list starts empty rather than null, so it can be added to or enumerated without a
    /// null check.
    /// </summary>
    internal List<ColumnMappingState> OutputColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> InputColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> FormulaColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> PrimaryKeys = new List<ColumnMappingState>();
    internal List<ColumnMappingState> CaseInsensitiveMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> CaseSensitiveMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> DestinationExpressionMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> DestinationNameMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> DestinationOrdinalMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ForeignKeyColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ReadOnlyColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SkippedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ExpressionColumns = new List<ColumnMappingState>();
    internal List<ColumnMapping> ColumnMappingList = new List<ColumnMapping>();
    internal List<ColumnMappingState> DefaultColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> MergeMatchedAndConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> MergeMatchedAndOneNotConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> UpdateMatchedAndConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> UpdateMatchedAndOneNotConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> DeleteMatchedAndConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> DeleteMatchedAndOneNotConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SynchronizeMatchedAndConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SynchronizeMatchedAndOneNotConditionColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ConvertedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> MatchedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> UnmatchedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SourceColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SourceExpressionMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SourceNameMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SourceOrdinalMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ConstantValueMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ValueFactoryMappings = new List<ColumnMappingState>();
    internal List<ColumnMappingState> AddedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ReorderedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> AliasedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> TypedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> SizedColumns = new List<ColumnMappingState>();
    internal List<ColumnMappingState> ConcurrencyColumns = new List<ColumnMappingState>();
    /// <summary>
    /// A ConcurrentDictionary lets several threads read and add cached names without external
    /// locking.
    /// </summary>
    internal ConcurrentDictionary<string, string> NameCache = new ConcurrentDictionary<string, string>();

    /// <summary>
    /// Reads ResolvedName when IsEscaped is set, otherwise RawName.
    /// </summary>
    internal string TargetName
    {
        get => IsEscaped ? ResolvedName : RawName;
        set
        {
            // With IsEscaped set, only ResolvedName changes and RawName keeps its old value.
            if (IsEscaped)
            {
                ResolvedName = value;
                return;
            }

            // Replace has to run before RawName is overwritten, because it swaps the old raw name
            // inside the new value for the resolved one. Example: RawName "Orders", ResolvedName
            // "X_Orders" and value "Orders_tmp" give ResolvedName "X_Orders_tmp" and RawName
            // "Orders_tmp". A null RawName makes Replace throw ArgumentNullException, and an empty
            // one throws ArgumentException. Without IsPrefixed, ResolvedName is left unchanged.
            if (IsPrefixed)
                ResolvedName = value.Replace(RawName, ResolvedName);

            RawName = value;
        }
    }

    /// <summary>True when the destination table has a sql_variant column.</summary>
    internal bool HasSqlVariant
    {
        // False when no schema table has been loaded, and the type name comparison ignores case.
        get { return SchemaTable != null && SchemaTable.Columns.Any(x => string.Equals(x.DataTypeName, "sql_variant", StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>True when the connection is a Microsoft.Data.SqlClient one rather than System.Data.SqlClient.</summary>
    internal bool UseMicrosoftDataSqlClient(BulkOperation operation)
    {
        // Decided only by a case-sensitive ordinal prefix check on the connection's runtime type
        // name, and false when there is no connection.
        return operation.Connection != null && operation.Connection.GetType().FullName.StartsWith("Microsoft.Data.SqlClient", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks the passed operation's Context, not this instance. A connection object takes
    /// precedence: its provider assembly, meaning the explicit ProviderAssembly or else the
    /// connection type's assembly, is loaded. Without a connection, a quoted name with a non-empty
    /// connection string leads to ResolveSqlServerProvider instead. Neither runs once
    /// IsProviderResolved is set. The result is HasErrors, so true signals failure.
    /// </summary>
    internal bool EnsureProviderLoaded(BulkOperation operation)
    {
        if (!operation.Context.IsProviderResolved && operation.Connection != null)
        {
            var assembly = operation.ProviderAssembly ?? CoreExtensions.GetAssemblyCore(operation.Connection.GetType());
            AssemblyResolver.LoadProviderAssembly(operation, assembly);
        }
        else if (!operation.Context.IsProviderResolved && operation.Context.IsNameQuoted && !string.IsNullOrEmpty(operation.Context.ConnectionString))
        {
            operation.ResolveSqlServerProvider();
        }

        return operation.Context.HasErrors;
    }

    internal static void ApplyPostConfiguration<T>(BulkOperation<T> operation) where T : class
    {
        List<ColumnMapping> savedColumnMappings = null;
        // A delegate whose runtime type is anything other than exactly Action<BulkOperation<T>>
        // counts as foreign. For it, ColumnMappings2 is replaced during the call by a list cast
        // from _internalColumnMapping and put back afterwards, so only the callback sees the
        // substitute.
        var isForeignAction = operation.PostConfiguration != null && operation.PostConfiguration.GetType() != typeof(Action<BulkOperation<T>>);

        if (isForeignAction)
        {
            // The saved reference may be null, and it is restored as is.
            savedColumnMappings = operation.ColumnMappings2;
            operation.ColumnMappings2 = operation._internalColumnMapping.Cast<ColumnMapping>().ToList();
        }

        if (operation.PostConfiguration != null)
        {
            operation.PostConfiguration.Invoke(operation);
        }

        if (isForeignAction)
        {
            operation.ColumnMappings2 = savedColumnMappings;
        }
    }
}
