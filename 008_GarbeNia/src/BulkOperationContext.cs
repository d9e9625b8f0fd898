/*
 * Holds the working state of a bulk operation: flags, names, counters, the target table and many
 * mapping lists that other code reads and fills. The name fields back the Label property, and
 * IsQuoted decides which of them Label uses. Provider resolution depends on the flags of the
 * operation's own context. Post-configuration may replace the operation's ColumnMappings2 while
 * the user callback runs and then puts the earlier list back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class BulkOperationContext
{
    internal bool IsActive;
    internal List<Column> Columns;
    internal int RowCount;
    internal BulkDataReaderFactory Provider;
    internal int Timeout;
    internal int Retries;
    internal List<DataColumn> DataColumns;
    internal string SchemaName;
    internal bool IsTransactional;
    /// <summary>
    /// When true, Label reads and writes DisplayName and leaves RawName alone.
    /// </summary>
    internal bool IsQuoted;
    /// <summary>
    /// Read only by the Label setter, and only when IsQuoted is false, to keep DisplayName in step
    /// with a new RawName.
    /// </summary>
    internal bool IsEscaped;
    internal string RawName;
    internal string DisplayName;
    internal string Alias;
    internal SchemaOptions Options;
    internal bool KeepIdentity;
    internal Table Table;
    internal string TargetName;
    internal bool IsLoaded;
    internal int ErrorCount;
    /// <summary>
    /// ResolveAssemblyAndSchema returns this flag but does not set it, so it holds whatever the
    /// resolution step it called recorded.
    /// </summary>
    internal bool IsProviderResolved;
    internal bool SkipProvider;
    internal bool AllowSchemaLookup;
    internal bool IsReady;

    internal string Label
    {
        get
        {
            if (!this.IsQuoted)
            {
                return this.RawName;
            }

            return this.DisplayName;
        }
        // The Replace has to run before RawName is overwritten, because it looks in the new value
        // for the old RawName and puts the current DisplayName in its place. For example, RawName
        // "Orders", DisplayName "[Orders]" and value "dbo.Orders" give DisplayName "dbo.[Orders]"
        // and RawName "dbo.Orders".
        set
        {
            if (this.IsQuoted)
            {
                this.DisplayName = value;
                return;
            }

            if (this.IsEscaped)
            {
                this.DisplayName = value.Replace(this.RawName, this.DisplayName);
            }

            this.RawName = value;
        }
    }

    /// <summary>
    /// Reads its flags and its result from bulkOperation.Context, which need not be this instance.
    /// With a connection, an explicitly set ProviderAssembly is used, and otherwise the assembly of
    /// the connection's runtime type. Without a connection, a SQL Server provider is resolved only
    /// when schema lookup is allowed and SchemaName is non-empty.
    /// </summary>
    internal bool ResolveAssemblyAndSchema(BulkOperation bulkOperation)
    {
        if (!bulkOperation.Context.SkipProvider && bulkOperation.Connection != null)
        {
            Assembly providerAssembly = bulkOperation.ProviderAssembly ?? CoreExtensions.GetAssemblyCore(bulkOperation.Connection.GetType());
            AssemblyLoader.mjl(bulkOperation, providerAssembly);
        }
        else if (!bulkOperation.Context.SkipProvider && bulkOperation.Context.AllowSchemaLookup && !string.IsNullOrEmpty(bulkOperation.Context.SchemaName))
        {
            bulkOperation.ResolveSqlServerProvider();
        }

        return bulkOperation.Context.IsProviderResolved;
    }

    /// <summary>
    /// When the callback's runtime delegate type is anything other than exactly
    /// Action&lt;BulkOperation&lt;T&gt;&gt;, the callback sees ColumnMappings2 as a new list built
    /// from _internalColumnMapping. The earlier list is then restored, so additions or removals
    /// made on the temporary list are not carried back.
    /// </summary>
    internal static void ApplyPostConfiguration<T>(BulkOperation<T> bulkOperation) where T : class
    {
        List<ColumnMapping> savedMappings = null;
        bool isCustomConfiguration = bulkOperation.PostConfiguration != null && bulkOperation.PostConfiguration.GetType() != typeof(Action<BulkOperation<T>>);

        if (isCustomConfiguration)
        {
            savedMappings = bulkOperation.ColumnMappings2;
            // Cast throws InvalidCastException if any element is not a ColumnMapping.
            bulkOperation.ColumnMappings2 = bulkOperation._internalColumnMapping.Cast<ColumnMapping>().ToList();
        }

        if (bulkOperation.PostConfiguration != null)
        {
            bulkOperation.PostConfiguration(bulkOperation);
        }

        if (isCustomConfiguration)
        {
            bulkOperation.ColumnMappings2 = savedMappings;
        }
    }

    /// <summary>
    /// Every list starts empty rather than null, so callers can add to it or enumerate it without
    /// checks.
    /// </summary>
    internal List<ColumnMapping2> PrimaryKeys = new List<ColumnMapping2>();
    internal List<ColumnMapping2> ForeignKeys = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Indexes = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Triggers = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Constraints = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Checks = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Defaults = new List<ColumnMapping2>();
    internal List<ColumnMapping2> UniqueKeys = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Sequences = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Views = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Procedures = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Functions = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Synonyms = new List<ColumnMapping2>();
    internal List<ColumnMapping> ColumnMappings = new List<ColumnMapping>();
    internal List<ColumnMapping2> Parameters = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Joins = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Filters = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Sorts = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Groups = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Aggregates = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Partitions = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Hints = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Locks = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Grants = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Roles = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Users = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Logins = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Schemas = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Catalogs = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Databases = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Servers = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Ports = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Hosts = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Tables = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Entries = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Rows = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Cells = new List<ColumnMapping2>();
    internal List<ColumnMapping2> Fields = new List<ColumnMapping2>();
    /// <summary>
    /// A ConcurrentDictionary lets several threads look up and add entries without extra locking.
    /// </summary>
    internal ConcurrentDictionary<string, string> NameCache = new ConcurrentDictionary<string, string>();
}
