/*
 * Exposes process-wide bulk-operation settings as static members. Some are auto-properties kept
 * here; others forward straight to GarbeNia.BulkOperationManager, so writing them changes that
 * manager's shared state for every later operation. License calls delegate to
 * Z.EntityFramework.Extensions.LicenseManager. RegisterSqlTypesAssembly uses reflection to reach
 * Entity Framework's SQL types assembly loader when the EntityFramework assembly is already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Spatial;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Xml.Linq;
using Z.EntityFramework.Extensions.Shared.BatchSaveChanges;

internal static class BulkOperationSettings
{
  public static string LicenseKey { get; set; }

  public static Func<DbContext, string> ContextNameResolver { get; set; }

  /// <summary>
  /// Forwards to BulkOperationManager.IsCommunity; this class stores no value of its own.
  /// </summary>
  public static bool CommunityEdition
  {
    get => GarbeNia.BulkOperationManager.IsCommunity;
    set => GarbeNia.BulkOperationManager.IsCommunity = value;
  }

  public static bool SkipValidation { get; set; }

  public static Action<GarbeNia.BulkOperation> OperationBuilder
  {
    get => GarbeNia.BulkOperationManager.BulkOperationBuilder;
    set => GarbeNia.BulkOperationManager.BulkOperationBuilder = value;
  }

  public static void AddLicense(string licenseKey, string email)
  {
    Z.EntityFramework.Extensions.LicenseManager.AddLicense(licenseKey, email);
  }

  /// <summary>
  /// Defaults to SqlServer when no provider kind is passed; the result comes back from
  /// LicenseManager unchanged.
  /// </summary>
  public static bool ValidateLicense(GarbeNia.ProviderType providerKind = GarbeNia.ProviderType.SqlServer)
  {
    return Z.EntityFramework.Extensions.LicenseManager.ValidateLicense(providerKind);
  }

  /// <summary>
  /// Runs the same check as ValidateLicense but also hands back the failure text through error.
  /// </summary>
  public static bool TryValidateLicense(out string error, GarbeNia.ProviderType providerKind = GarbeNia.ProviderType.SqlServer)
  {
    return Z.EntityFramework.Extensions.LicenseManager.ValidateLicense(out error, providerKind);
  }

  public static Action<BatchSaveChangesOptions> BatchSaveOptionsConfigurer { get; set; }

  public static bool EnableBatchSave { get; set; }

  /// <summary>
  /// Forwards to BulkOperationManager.Cache, so assigning it swaps the cache the manager uses.
  /// </summary>
  public static ObjectCache QueryCache
  {
    get => GarbeNia.BulkOperationManager.Cache;
    set => GarbeNia.BulkOperationManager.Cache = value;
  }

  /// <summary>
  /// Forwards to BulkOperationManager.TmpIsTransientError; the delegate takes a DbException and an
  /// int and returns whether the error counts as transient.
  /// </summary>
  public static Func<DbException, int, bool> TransientErrorDetector
  {
    get => GarbeNia.BulkOperationManager.TmpIsTransientError;
    set => GarbeNia.BulkOperationManager.TmpIsTransientError = value;
  }

  public static GarbeNia.CustomProvider CustomBulkProvider
  {
    get => GarbeNia.BulkOperationManager.CustomProvider;
    set => GarbeNia.BulkOperationManager.CustomProvider = value;
  }

  public static bool UseTempTables { get; set; }

  public static bool PreserveIdentity { get; set; }

  public static bool ForceSelectOutput
  {
    get => GarbeNia.BulkOperationManager.ForceSelectOutput;
    set => GarbeNia.BulkOperationManager.ForceSelectOutput = value;
  }

  /// <summary>
  /// DataTableConverter, DataTableSerializer and DataTableProjector share the shape
  /// Func&lt;DataTable, object&gt; and are only stored here.
  /// </summary>
  public static Func<DataTable, object> DataTableConverter { get; set; }

  public static Func<DataTable, object> DataTableSerializer { get; set; }

  public static Func<DataTable, object> DataTableProjector { get; set; }

  public static bool UseIdentityInsert { get; set; }

  public static bool KeepNulls { get; set; }

  public static bool CheckConstraints { get; set; }

  public static bool FireTriggers { get; set; }

  public static bool LockTable { get; set; }

  public static string SchemaName { get; set; }

  public static Func<DbContext, XDocument> ModelXmlProvider { get; set; }

  public static Func<DbContext, DbContext> ContextFactory { get; set; }

  public static Func<object, object> EntityMapper { get; set; }

  /// <summary>
  /// The callback and hook delegates from here on are plain stored properties; nothing in this
  /// class invokes them.
  /// </summary>
  public static Action<DbContext> BeforeBulkCallback { get; set; }

  public static Action<DbContext> AfterBulkCallback { get; set; }

  public static Action<DbContext, object> BeforeInsertHook { get; set; }

  public static Action<DbContext, object> AfterInsertHook { get; set; }

  public static Action<DbContext, object> BeforeUpdateHook { get; set; }

  public static Action<DbContext, object> AfterUpdateHook { get; set; }

  public static Action<DbContext, object> BeforeDeleteHook { get; set; }

  public static Action<DbContext> BeforeSaveChanges { get; set; }

  public static Action<DbContext> AfterSaveChanges { get; set; }

  public static Action<DbContext, object> BeforeMergeHook { get; set; }

  public static Action<DbContext, object> AfterMergeHook { get; set; }

  public static Action<DbContext, object> BeforeSyncHook { get; set; }

  public static Action<DbContext, object> AfterSyncHook { get; set; }

  public static Action<DbContext, object> OnErrorHook { get; set; }

  public static Action<string> LogWriter { get; set; }

  public static bool ForceTriggerResolution
  {
    get => GarbeNia.BulkOperationManager.ForceTriggerResolution;
    set => GarbeNia.BulkOperationManager.ForceTriggerResolution = value;
  }

  public static Action<Dictionary<string, Type>> TypeMapRegistrar { get; set; }

  /// <summary>
  /// DefaultSchema starts null, UseBulkCopy starts true, and the other bool auto-properties start
  /// false.
  /// </summary>
  public static string DefaultSchema { get; set; } = null;

  public static bool UseBulkCopy { get; set; } = true;

  public static bool UseMergeStatement { get; set; }

  /// <summary>
  /// Finds the EntityFramework assembly among those loaded in the current AppDomain, reads the
  /// static DefaultInstance of SqlTypesAssemblyLoader, calls its parameterless GetSqlTypesAssembly,
  /// then looks up two non-public conversion methods on the returned object.
  /// </summary>
  public static void RegisterSqlTypesAssembly()
  {
    // The trailing comma matches only an assembly whose simple name is exactly EntityFramework,
    // since FullName continues with ", Version=..."; EntityFramework.SqlServer does not match.
    const string efProviderAssemblyName = "EntityFramework,";
    List<Assembly> list = AppDomain.CurrentDomain.GetAssemblies().ToList<Assembly>();
    Assembly assembly = list.Find(x => x.FullName.StartsWith(efProviderAssemblyName, StringComparison.InvariantCulture));
    if (assembly == null)
    {
      // Nothing further is searched or called while EntityFramework is not yet loaded in the
      // AppDomain.
      return;
    }

    var type = assembly.GetType("System.Data.Entity.SqlServer.SqlTypesAssemblyLoader");

    var instance = type.GetProperty("DefaultInstance")
                       .GetValue(null, null);

    object assemblyLoader = instance.GetType()
                                    .GetMethod("GetSqlTypesAssembly", new Type[0])
                                    .Invoke(instance, new object[0]);

    // Selects the non-public instance overload taking exactly one DbGeometry; the geography lookup
    // below does the same for DbGeography.
    assemblyLoader.GetType()
                  .GetMethod("ConvertToSqlTypesGeometry", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DbGeometry) }, null);

    assemblyLoader.GetType()
                  .GetMethod("ConvertToSqlTypesGeography", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DbGeography) }, null);
  }
}
