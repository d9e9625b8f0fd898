/*
 * Holds the mutable state of one bulk mapping operation: flags, source and destination names,
 * schema details, and a set of per-role column lists that each start empty. MappedName reads and
 * writes whichever name UseDestinationName selects, optionally rewriting the destination name from
 * the source. PrepareOperation registers a provider assembly for an operation that has a
 * connection, or asks it to resolve its provider from the schema when it has none, then reports
 * whether the operation's context is complete. InvokePostConfiguration runs an operation's
 * post-configuration callback, for some callbacks against a temporary column mapping list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>The mapping state of a bulk operation.</summary>
internal class BulkMappingState
{
    /// <summary>Initializes a new instance of the BulkMappingState class.</summary>
    public BulkMappingState() { }

    internal bool IsLoaded;
    internal List<GarbeNia.Internal.InformationSchema.Column> Columns;
    internal int ColumnOrdinal;

    internal DataSource2 Options;
    internal int BatchSize;
    internal int Timeout;
    internal List<DataColumn> DataColumns;
    internal string SchemaName;
    internal bool UseIdentity;
    /// <summary>
    /// Selects which of DestinationName and SourceName MappedName reads and writes.
    /// </summary>
    internal bool UseDestinationName;
    /// <summary>
    /// When set, and UseDestinationName is not, assigning MappedName also rewrites DestinationName
    /// from the new value.
    /// </summary>
    internal bool ReplaceInNames;
    internal string SourceName;
    internal string DestinationName;
    internal string TableAlias;
    internal NumericConstants Converter;
    internal bool IsTableResolved;
    internal GarbeNia.Internal.InformationSchema.Table TargetTable;
    internal string SchemaOverride;
    internal bool ForceReload;
    internal int RetryCount;
    internal bool IsComplete;
    internal bool IsReadOnly;
    internal bool ResolveProviderFromSchema;
    internal bool IsEnabled;

    #region <ContextType>

    internal string MappedName
    {
        get
        {
            // Either name is null until something assigns it.
            return UseDestinationName ? DestinationName : SourceName;
        }
        // With UseDestinationName set, only DestinationName changes. Otherwise, when
        // ReplaceInNames is set, DestinationName is first rebuilt from value by swapping each
        // occurrence of the old SourceName for the current DestinationName. This is why it runs
        // before SourceName is overwritten. For SourceName "Orders", DestinationName "OrdersCopy"
        // and value "dbo.Orders", the result is DestinationName "dbo.OrdersCopy" and SourceName
        // "dbo.Orders". In that branch a null value, or a null or empty SourceName, makes the call
        // throw.
        set
        {
            if (UseDestinationName)
            {
                DestinationName = value;
            } else
            {
                if (ReplaceInNames)
                {
                    DestinationName = value.Replace(SourceName, DestinationName);
                }

                SourceName = value;
            }
        }
    }

    #endregion

    #region <Lists>

    /// <summary>
    /// Every list below is created with the instance, so callers can add to any of them without a
    /// null check.
    /// </summary>
    internal List<BulkColumnInfo> PrimaryKeys = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Identities = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> ComputedColumns = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> ForeignKeys = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> UniqueKeys = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> CheckConstraints = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Indexes = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Triggers = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> DefaultValues = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Dependencies = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> ParentTables = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> ChildTables = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> SortKeys = new List<BulkColumnInfo>();
    internal List<GarbeNia.ColumnMapping> ColumnMappings = new List<GarbeNia.ColumnMapping>();
    internal List<BulkColumnInfo> Filters = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Projections = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Joins = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Groupings = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Orderings = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Parameters = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Commands = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Results = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Errors = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Warnings = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Notices = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Aliases = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Rewrites = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Conversions = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Transforms = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Validations = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Exclusions = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Inclusions = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Overrides = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Fallbacks = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Sequences = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Batches = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Chunks = new List<BulkColumnInfo>();
    internal List<BulkColumnInfo> Partitions = new List<BulkColumnInfo>();
    #endregion

    // cache
    internal ConcurrentDictionary<string, string> NameCache = new ConcurrentDictionary<string, string>();

    /// <summary>Prepares the provider of the bulk operation.</summary>
    /// <param name="operation">The bulk operation.</param>
    /// <returns>True if the operation context is complete.</returns>
    internal bool PrepareOperation(BulkOperation operation)
    {
        // The flags checked belong to operation.Context, not to this instance. A read-only context
        // skips both branches and goes straight to the return, and a present connection takes
        // precedence over schema-based resolution.
        if (!operation.Context.IsReadOnly && operation.Connection != null)
        {
            // An explicitly set ProviderAssembly wins; otherwise CoreExtensions.GetAssemblyCore is
            // asked for the assembly matching the connection's runtime type. Whichever is chosen
            // is then registered for this operation.
            Assembly assembly = operation.ProviderAssembly;
            if (assembly == null)
            {
                assembly = CoreExtensions.GetAssemblyCore(operation.Connection.GetType());
            }

            ProviderAssemblies.RegisterBulkAssembly(operation, assembly);
        }
        else if (!operation.Context.IsReadOnly && operation.Context.ResolveProviderFromSchema && !string.IsNullOrEmpty(operation.Context.SchemaName))
        {
            // Reached only when there is no connection, schema resolution is requested and
            // SchemaName is non-empty.
            operation.ResolveProvider2();
        }

        // Read from the operation's context after whichever branch ran, so a context that neither
        // branch touched still reports its own flag.
        return operation.Context.IsComplete;
    }

    /// <summary>Invoke post configuration.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="bulkOperation">The bulk operation.</param>
    internal static void InvokePostConfiguration<T>(BulkOperation<T> bulkOperation)
        where T : class
    {
        List<ColumnMapping> columnMappingTemp = null;
        // The swap applies only when PostConfiguration's runtime type is something other than
        // exactly Action<BulkOperation<T>>. A plain action of that type sees and can change the
        // real ColumnMappingsSetting.
        bool skipColumnMapping = bulkOperation.PostConfiguration != null && bulkOperation.PostConfiguration.GetType() != typeof(Action<BulkOperation<T>>);
        if (skipColumnMapping)
        {
            // The real list is kept aside, and the callback receives a new list built from
            // _internalColumnMapping with each element cast to ColumnMapping.
            columnMappingTemp = bulkOperation.ColumnMappingsSetting;
            bulkOperation.ColumnMappingsSetting = bulkOperation._internalColumnMapping.Cast<ColumnMapping>().ToList();
        }

        if (bulkOperation.PostConfiguration != null)
        {
            bulkOperation.PostConfiguration(bulkOperation);
        }

        if (skipColumnMapping)
        {
            // Putting the saved list back replaces any list the callback assigned to
            // ColumnMappingsSetting. The restore is not in a finally block, so if the callback
            // throws, the temporary list stays assigned.
            bulkOperation.ColumnMappingsSetting = columnMappingTemp;
        }
    }
}
