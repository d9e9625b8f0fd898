using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Shared.BatchSaveChanges;
using System.Data.Common;
using System.Xml.Linq;
using System.Data.SqlClient;
using Z.EntityFramework.Extensions.Shared;

/// <summary>
/// Provides configuration for all features on the context.
/// </summary>
internal static class BulkOperationSettings
{
    public static string LicenseKey { get; set; }

    public static Func<DbContext, string> ContextNameSelector { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is in community mode.
    /// </summary>
    /// <value><c>true</c> if this instance is community; otherwise, <c>false</c>.</value>
    public static bool IsCommunity
    {
        // Stored in BulkOperationManager, so this and the other forwarding properties are shared
        // process-wide state rather than copies.
        get { return BulkOperationManager.IsCommunity; }
        set { BulkOperationManager.IsCommunity = value; }
    }

    public static bool IsDebugMode                    { get; set; }

    public static Action<BulkOperation> BulkOperationConfigurator
    {
        get { return BulkOperationManager.BulkOperationBuilder; }
        set { BulkOperationManager.BulkOperationBuilder = value; }
    }

    /// <summary>
    /// Adds a new license to use for identification and access to full mode.
    /// </summary>
    /// <param name="entry_point_name">The name of the feature associated to the license.</param>
    /// <param name="key">The license key or serial number.</param>
    public static void RegisterLicense(string entry_point_name, string key)
    {
        Z.EntityFramework.Extensions.LicenseManager.AddLicense(entry_point_name, key);
    }

    /// <summary>
    /// Determine if the license is valid to use the full mode of the provider.
    /// </summary>
    /// <param name="provider">The targeted type of the provider.</param>
    /// <returns>Returns the validity of the license.</returns>
    public static bool HasValidLicense(ProviderType provider = ProviderType.SqlServer)
    {
        return Z.EntityFramework.Extensions.LicenseManager.ValidateLicense(provider);
    }

    /// <summary>
    /// Determine if the license is valid to use the full mode of the provider.
    /// </summary>
    /// <param name="errorMessage">Returns an error message if the license is not valid.</param>
    /// <param name="provider">The targeted type of the provider.</param>
    /// <returns>Returns the validity of the license.</returns>
    public static bool TryValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
    {
        return Z.EntityFramework.Extensions.LicenseManager.ValidateLicense(out errorMessage, provider);
    }

    /// <summary>
    /// Configuration for the SaveChanges batch method.
    /// </summary>
    /// <value>Options to use for the SaveChanges batch method.</value>
    public static Action<BatchSaveChangesOptions> BatchSaveConfigurator { get; set; }

    public static bool IsBatchSaveEnabled { get; set; }

    public static System.Runtime.Caching.ObjectCache ResultCache
    {
        get { return BulkOperationManager.Cache; }
        set { BulkOperationManager.Cache = value; }
    }

    /// <summary>
    /// Configuration that allows the developer to specify its own transient error detection.
    /// </summary>
    public static Func<DbException, int, bool> TransientErrorDetector
    {
        // The DbException and an int go in; returning true marks the error as transient.
        get { return BulkOperationManager.TmpIsTransientError; }
        set { BulkOperationManager.TmpIsTransientError = value; }
    }

    /// <summary>
    /// Configuration to enforce the use of a custom provider.
    /// </summary>
    public static CustomProvider CustomBulkProvider
    {
        get { return BulkOperationManager.CustomProvider; }
        set { BulkOperationManager.CustomProvider = value; }
    }

    public static bool IsTransactionScoped               { get; set; }

    public static bool UseTableLock                      { get; set; }

    public static bool ForceSelectOutput
    {
        get { return BulkOperationManager.ForceSelectOutput; }
        set { BulkOperationManager.ForceSelectOutput = value; }
    }

    /// <summary>
    /// These three mappers and the hooks below are plain static properties; null means not set, and
    /// a new assignment replaces the earlier one.
    /// </summary>
    public static Func<DataTable, object> PrimaryDataTableMapper { get; set; }
    public static Func<DataTable, object> SecondaryDataTableMapper { get; set; }
    public static Func<DataTable, object> TertiaryDataTableMapper { get; set; }

    public static bool UseNativeSpatial                  { get; set; }
    public static bool EnableSqlBulkCopy                 { get; set; }
    public static bool EnableBatchMode                   { get; set; }

    public static bool EnableMergeStatement              { get; set; }

    public static bool EnableIdentityInsert              { get; set; }

    public static string DefaultSchema                   { get; set; }

    public static Func<DbContext, XDocument> XmlModelExporter { get; set; }

    public static Func<DbContext, DbContext> ContextFactory { get; set; }

    public static Func<Object, Object> ObjectConverter { get; set; }

    public static Action<DbContext> BeforeSaveHook { get; set; }

    public static Action<DbContext> AfterSaveHook { get; set; }

    public static Action<DbContext, Object> BeforeBulkInsertHook { get; set; }

    public static Action<DbContext, Object> AfterBulkInsertHook { get; set; }

    public static Action<DbContext, Object> BeforeBulkUpdateHook { get; set; }

    public static Action<DbContext, Object> AfterBulkUpdateHook { get; set; }

    public static Action<DbContext, Object> BeforeBulkDeleteHook { get; set; }

    public static Action<DbContext> BeforeMergeHook { get; set; }

    public static Action<DbContext> AfterMergeHook { get; set; }

    public static Action<DbContext, Object> BeforeSyncHook { get; set; }

    public static Action<DbContext, Object> AfterSyncHook { get; set; }

    public static Action<DbContext, Object> OnBulkErrorHook { get; set; }

    public static Action<DbContext, Object> OnBulkRetryHook { get; set; }

    public static Action<DbContext, Object> OnBulkCompleteHook { get; set; }

    public static Action<string> LogWriter { get; set; }

    /// <summary>
    /// Configuration to enforce trigger resultion, and never use output insert or update of entities.
    /// </summary>
    public static bool ForceTriggerResolution
    {
        get { return BulkOperationManager.ForceTriggerResolution; }
        set { BulkOperationManager.ForceTriggerResolution = value; }
    }

    public static Action<Dictionary<string, Type>> TypeMapRegistrar      { get; set; }

    public static string LicensePath                     { get; set; }

    /// <summary>
    /// Defaults to true through the field initializer below.
    /// </summary>
    public static bool ValidateOnStartup
    {
        get { return validateOnStartup; }
        set { validateOnStartup = value; }
    }

    /// <summary>
    /// Loads the spatial type assembly through Entity Framework's internal loader by reflection, so
    /// that the first bulk operation does not pay that cost.
    /// </summary>
    public static void LoadSqlTypesAssembly()
    {
        // The trailing comma matches only the assembly named exactly EntityFramework, not ones
        // such as EntityFramework.SqlServer.
        Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().ToList().Find(x => x.FullName.StartsWith("EntityFramework,", StringComparison.InvariantCulture));

        // Returns without doing anything when Entity Framework is not yet loaded in the
        // application domain.
        if (assembly == null)
            return;

        // Throws when the loader type or its DefaultInstance property does not exist in the loaded
        // Entity Framework version.
        object instance = assembly.GetType("System.Data.Entity.SqlServer.SqlTypesAssemblyLoader").GetProperty("DefaultInstance").GetValue(null, null);
        object asemblyResult = instance.GetType().GetMethod("GetSqlTypesAssembly", new Type[] { }).Invoke(instance, new object[] { });

        // Only resolves the converter methods and discards the result; no geometry value is
        // converted here.
        var resolveSpatialConverters = new Action(() =>
        {
#pragma warning disable 618
            asemblyResult.GetType().GetMethod("ConvertToSqlTypesGeometry", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(System.Data.Spatial.DbGeometry) }, null);
#pragma warning restore 618
            asemblyResult.GetType().GetMethod("ConvertToSqlTypesGeography", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(System.Data.Spatial.DbGeography) }, null);
        });
        resolveSpatialConverters();
    }

    /// <summary>
    /// Kept as a field with an initializer because an auto-property cannot have a default value in
    /// this C# version.
    /// </summary>
    static bool validateOnStartup                        = true;

    public static bool UseLegacyMode { get; set; }
}
