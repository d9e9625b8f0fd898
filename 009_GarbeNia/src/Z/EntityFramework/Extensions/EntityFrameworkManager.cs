using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Objects;
using System.Data.Spatial;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Caching;
using GarbeNia;
using Z.EntityFramework.Extensions.Shared.BatchSaveChanges;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Static facade over BulkOperationSettings. Every public property reads and writes a static
    /// member there, so each value is process-wide, shared by all contexts and threads, and the
    /// last write wins. Read a property's getter to see which setting it actually controls.
    /// </summary>
    public class EntityFrameworkManager
    {
        internal const int DefaultBulkBatchSize = 25;

        /// <summary>
        /// Null means the SQL type assembly load has not been attempted yet. SqlTypeAssemblyReady
        /// sets it to true after the first load returns.
        /// </summary>
        internal static bool? SqlTypeLoaded;

        /// <summary>
        /// Assembly.GetType returns null when the named type is not in the assembly that holds
        /// DbGeography. The lookup runs once, on the first access to Value, and the result (null
        /// included) is cached.
        /// </summary>
        internal static Lazy<Type> HierarchyIdType = new Lazy<Type>(delegate
        {
            return typeof(System.Data.Spatial.DbGeography).Assembly.GetType("System.Data.Entity.Hierarchy.HierarchyId");
        });

        /// <summary>
        /// Stays null when HierarchyIdType is null or no matching Parse method is found, so callers
        /// must check for null before invoking it.
        /// </summary>
        internal static Lazy<Func<object, object>> HierarchyIdParser = new Lazy<Func<object, object>>(delegate
        {
            Func<object, object> result = null;

            if ((HierarchyIdType.Value != null))
            {
                MethodInfo methodInfo = HierarchyIdType.Value.GetMethod(("Parse"), (BindingFlags.Static | BindingFlags.Public), null, new[] {
                typeof(string)}, null);
                if ((methodInfo != null))
                {
                    var parameter = Expression.Parameter(typeof(object));
                    // The lambda is compiled only once, because the Lazy caches the delegate for
                    // every later caller.
                    result = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Call(methodInfo, Expression.Convert(parameter, typeof(string))), typeof(object)), parameter).Compile();
                }
            }

            return result;
        });

        internal static Func<DbGeography, object> GeographyConverter;

        internal static Func<DbGeometry, object> GeometryConverter;

        internal static Func<object, object> ObjectConverter;

        public static string ModelName
        {
            get
            {
                return BulkOperationSettings.LicenseKey;
            }

            set
            {
                BulkOperationSettings.LicenseKey = value;
            }
        }

        public static Func<DbContext, string> ModelNameFactory
        {
            get
            {
                return BulkOperationSettings.ContextNameSelector;
            }

            set
            {
                BulkOperationSettings.ContextNameSelector = value;
            }
        }

        public static bool IsCommunity
        {
            get
            {
                return BulkOperationSettings.IsCommunity;
            }

            set
            {
                BulkOperationSettings.IsCommunity = value;
            }
        }

        /// <summary>Determines if it is EntityFramework Plus.</summary>
        /// <value>true if is EntityFramework Plus, false if not.</value>
        public static bool IsEntityFrameworkPlus
        {
            get
            {
                return BulkOperationSettings.IsDebugMode;
            }

            set
            {
                BulkOperationSettings.IsDebugMode = value;
            }
        }

        /// <summary>
        /// Action called to update the bulk operation when the BulkOperation is initialized.
        /// </summary>
        /// <value>The bulk operation builder.</value>
        public static Action<BulkOperation> BulkOperationBuilder
        {
            get
            {
                return BulkOperationSettings.BulkOperationConfigurator;
            }

            set
            {
                BulkOperationSettings.BulkOperationConfigurator = value;
            }
        }

        /// <summary>Options for controlling the batch save changes.</summary>
        /// <value>Options that control the batch save changes.</value>
        public static Action<BatchSaveChangesOptions> BatchSaveChangesOptionsFactory
        {
            get
            {
                return BulkOperationSettings.BatchSaveConfigurator;
            }

            set
            {
                BulkOperationSettings.BatchSaveConfigurator = value;
            }
        }

        /// <summary>
        /// To use the old code to perform a SaveChanges. Obsolete as it's only there for maintenance purpose.
        /// </summary>
        /// <value>true if use old bulk save changes, false if not.</value>
        public static bool UseOldBulkSaveChanges
        {
            get
            {
                return BulkOperationSettings.IsBatchSaveEnabled;
            }

            set
            {
                BulkOperationSettings.IsBatchSaveEnabled = value;
            }
        }

        /// <summary>The cache.</summary>
        /// <value>The cache.</value>
        public static ObjectCache Cache
        {
            get
            {
                return BulkOperationSettings.ResultCache;
            }

            set
            {
                BulkOperationSettings.ResultCache = value;
            }
        }

        /// <summary>
        /// Gets or sets the temporary is transient error. This is a workaround, we used
        /// this instead of <see cref="BulkOperation.TimeoutErrorException"/>.
        /// </summary>
        /// <value>The temporary is transient error.</value>
        public static Func<DbException, int, bool> TmpIsTransientError
        {
            get
            {
                return BulkOperationSettings.TransientErrorDetector;
            }

            set
            {
                BulkOperationSettings.TransientErrorDetector = value;
            }
        }

        /// <summary>Gets or sets a custom provider.</summary>
        /// <value>The custom provider.</value>
        public static CustomProvider CustomProvider
        {
            get
            {
                return BulkOperationSettings.CustomBulkProvider;
            }

            set
            {
                BulkOperationSettings.CustomBulkProvider = value;
            }
        }

        /// <summary>Forces the database first mode.</summary>
        /// <value>true if force database first, false if not.</value>
        public static bool ForceDatabaseFirst
        {
            get
            {
                return BulkOperationSettings.IsTransactionScoped;
            }

            set
            {
                BulkOperationSettings.IsTransactionScoped = value;
            }
        }

        /// <summary>
        /// Use memory optimization for ToList which use multi-threading. (Note: You must use ToListOptimized instead of ToList).
        /// </summary>
        /// <value>true if use to list memory optimized, false if not.</value>
        public static bool UseToListMemoryOptimized
        {
            get
            {
                return BulkOperationSettings.UseTableLock;
            }

            set
            {
                BulkOperationSettings.UseTableLock = value;
            }
        }

        /// <summary>Force generating output for select with empty one.</summary>
        /// <value>true if force select output, false if not.</value>
        public static bool ForceSelectOutput
        {
            get
            {
                return BulkOperationSettings.ForceSelectOutput;
            }

            set
            {
                BulkOperationSettings.ForceSelectOutput = value;
            }
        }

        /// <summary>Action to add a data source row on merge.</summary>
        /// <value>The set data source added action.</value>
        public static Func<DataTable, object> SetDataSourceAddedAction
        {
            get
            {
                return BulkOperationSettings.PrimaryDataTableMapper;
            }

            set
            {
                BulkOperationSettings.PrimaryDataTableMapper = value;
            }
        }

        /// <summary>Action to modify a data source row on merge.</summary>
        /// <value>The set data source modified action.</value>
        public static Func<DataTable, object> SetDataSourceModifiedAction
        {
            get
            {
                return BulkOperationSettings.SecondaryDataTableMapper;
            }

            set
            {
                BulkOperationSettings.SecondaryDataTableMapper = value;
            }
        }

        /// <summary>Action to delete a data source row on merge.</summary>
        /// <value>The set data source deleted action.</value>
        public static Func<DataTable, object> SetDataSourceDeletedAction
        {
            get
            {
                return BulkOperationSettings.TertiaryDataTableMapper;
            }

            set
            {
                BulkOperationSettings.TertiaryDataTableMapper = value;
            }
        }

        /// <summary>Gets or sets the temporary force database first single model.</summary>
        /// <value>The temporary force database first single model.</value>
        public static bool TmpForceDatabaseFirstSingleModel
        {
            get
            {
                return BulkOperationSettings.UseNativeSpatial;
            }

            set
            {
                BulkOperationSettings.UseNativeSpatial = value;
            }
        }

        /// <summary>
        /// Property <c>PreserveTopologicalSortOrder</c> gets or sets the value to preserve the topological sort order when performing a SaveChanges.
        /// </summary>
        public static bool PreserveTopologicalSortOrder
        {
            get
            {
                return BulkOperationSettings.EnableSqlBulkCopy;
            }

            set
            {
                BulkOperationSettings.EnableSqlBulkCopy = value;
            }
        }

        /// <summary>
        /// Preserve command order while cpming.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [preserve command order]; otherwise, <c>false</c>.
        /// </value>
        public static bool PreserveCommandOrder
        {
            get
            {
                return BulkOperationSettings.EnableBatchMode;
            }

            set
            {
                BulkOperationSettings.EnableBatchMode = value;
            }
        }

        /// <summary>Property <c>DisableBulkCommandBatch</c> gets or sets if the batching should be disabled when performing BulkSaveChanges.</summary>
        /// <value>true if disable bulk command batch, false if not.</value>
        public static bool DisableBulkCommandBatch
        {
            get
            {
                return BulkOperationSettings.EnableMergeStatement;
            }

            set
            {
                BulkOperationSettings.EnableMergeStatement = value;
            }
        }

        /// <summary>Models as edmx.</summary>
        /// <value>true if the model should be return as edmx, false if not.</value>
        public static bool TmpStoredModelEdmx
        {
            get
            {
                return BulkOperationSettings.EnableIdentityInsert;
            }

            set
            {
                BulkOperationSettings.EnableIdentityInsert = value;
            }
        }

        /// <summary>Models edmx.</summary>
        /// <value>The model edmx.</value>
        public static string TmpModelEdmx
        {
            get
            {
                return BulkOperationSettings.DefaultSchema;
            }

            set
            {
                BulkOperationSettings.DefaultSchema = value;
            }
        }

        /// <summary>Action for getting a model edmx from context.</summary>
        /// <value>The model edmx.</value>
        public static Func<DbContext, System.Xml.Linq.XDocument> ModelEdmxFactory
        {
            get
            {
                return BulkOperationSettings.XmlModelExporter;
            }

            set
            {
                BulkOperationSettings.XmlModelExporter = value;
            }
        }

        /// <summary>
        /// Action for getting a new context instead of using the default constructor.
        /// </summary>
        /// <value>The context factory.</value>
        public static Func<DbContext, DbContext> ContextFactory
        {
            get
            {
                return BulkOperationSettings.ContextFactory;
            }

            set
            {
                BulkOperationSettings.ContextFactory = value;
            }
        }

        /// <summary>
        /// Resolution order: the per-operation factory, then the global ContextFactory, then a
        /// parameterless constructor. A factory that returns null does not stop the search; the
        /// next option is tried.
        /// </summary>
        internal static DbContext CreateContext(DbContext context, BulkOperation operation)
        {
            if ((operation.ContextFactory != null))
            {
                DbContext result = operation.ContextFactory(context);
                if ((result != null))
                {
                    return result;
                }
            }

            if ((ContextFactory != null))
            {
                DbContext result = ContextFactory(context);
                if ((result != null))
                {
                    return result;
                }
            }

            // Uses the runtime type of the given context, so a derived context class is recreated
            // rather than a plain DbContext. GetConstructor(Type[]) only finds public instance
            // constructors.
            var constructorInfo = context.GetType().GetConstructor(Type.EmptyTypes);
            if ((constructorInfo != null))
            {
                return (DbContext)constructorInfo.Invoke(new object[0]);
            }

            // InsertEntitiesWithFallback matches this message by prefix to rethrow it unchanged,
            // so keep the thrown message starting with it.
            throw new Exception(ErrorMessages.ContextFactoryRequiredMessage);
        }

        /// <summary>
        /// Adds every entity to a fresh context and returns that context. When the first attempt
        /// throws and useFallback is true, it retries on a second fresh context while the source
        /// context's ObjectStateManager is flagged as disposed. usedFallback reports which path
        /// produced the result.
        /// </summary>
        internal static DbContext InsertEntitiesWithFallback<T0>(DbContext context, BulkOperation operation, IEnumerable<T0> entities, bool useFallback, out bool usedFallback) where T0 : class
        {
            DbContext dbContext = null;
            DbContext dbContext2 = null;
            DbContext result = default(DbContext);
            usedFallback = false;
            try
            {
                // Any exception from creating the context or from an Add lands in the catch below.
                dbContext = CreateContext(context, operation);
                var list = ObjectExtensions.ToOptimizedList<T0>(entities, 0);
                var set = dbContext.Set<T0>();
                list.ForEach(delegate(T0 entity)
                {
                    set.Add(entity);
                });
                result = dbContext;
            }
            catch (Exception ex)
            {
                if (useFallback)
                {
                    // Set before the retry, so it is already true if the retry itself throws out
                    // of this catch.
                    usedFallback = true;
                    dbContext2 = CreateContext(context, operation);
                    var objectStateManager = DbContextExtensions.GetObjectContext(context).ObjectStateManager;
                    // Relies on the private _isDisposed field of ObjectStateManager. If that field
                    // is absent, fieldInfo is null and the next line throws a
                    // NullReferenceException.
                    var fieldInfo = objectStateManager.GetType().GetField(("_isDisposed"), (BindingFlags.Instance | (BindingFlags.Public | BindingFlags.NonPublic)));
                    var value = fieldInfo.GetValue(objectStateManager);
                    // The old value is saved first. While the flag is true, the source context's
                    // state manager reports itself as disposed during the adds to dbContext2.
                    fieldInfo.SetValue(objectStateManager, true);
                    try
                    {
                        var list = ObjectExtensions.ToOptimizedList<T0>(entities, 0);
                        var set = dbContext2.Set<T0>();
                        list.ForEach(delegate(T0 entity)
                        {
                            set.Add(entity);
                        });
                    }
                    finally
                    {
                        // Restores the saved flag, also when an Add throws, so the source
                        // context's state manager no longer reports as disposed.
                        fieldInfo.SetValue(objectStateManager, value);
                    }
                    result = dbContext2;
                    return result;
                }

                // Without the fallback, two errors are rethrown as-is so the caller sees the
                // original exception: a missing context factory, and an entity type that is not in
                // the model. The second is matched by EF's message text, so it depends on that
                // wording.
                if (ex.Message.StartsWith(ErrorMessages.ContextFactoryRequiredMessage))
                {
                    throw;
                }
                else if (ex.Message.Contains(("is not part of the model for the current context")))
                {
                    throw;
                }

                // Every other failure is wrapped, with the original kept as InnerException.
                throw new Exception(ErrorMessages.IncludeGraphProxyUnsafeModeMessage, ex);
            }

            return result;
        }

        /// <summary>
        /// Moves every dynamic-proxy entity tracked by context into newContext: first it detaches
        /// those entities, then it attaches them under the entity set they had in context. Entities
        /// whose type is not a proxy are left alone.
        /// </summary>
        internal static void ReattachEntities(DbContext context, DbContext newContext)
        {
            ObjectContext objectContext;
            List<DbEntityEntry> list;
            ObjectStateManager objectStateManager = DbContextExtensions.GetObjectContext(context).ObjectStateManager;

            objectContext = DbContextExtensions.GetObjectContext(newContext);
            // The entries are snapshotted before any Detach so both passes walk the same entities
            // even though detaching changes tracking state.
            list = ObjectExtensions.ToOptimizedList<DbEntityEntry>(context.ChangeTracker.Entries(), 0);
            var entitySetNames = new string[list.Count];
            var index = 0;

            var enumerator = list.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    var dbEntityEntry = enumerator.Current;
                    if (dbEntityEntry.Entity != null && dbEntityEntry.State != EntityState.Detached)
                    {
                        // EF generates its runtime proxy types in this namespace. Only those types
                        // are moved.
                        if (dbEntityEntry.Entity.GetType().FullName.StartsWith(("System.Data.Entity.DynamicProxies.")))
                        {
                            var objectStateEntry = objectStateManager.GetObjectStateEntry(dbEntityEntry.Entity);
                            entitySetNames[index] = (objectStateEntry.EntitySet.EntityContainer.Name + (".") + objectStateEntry.EntitySet.Name);
                            DbContextExtensions.GetObjectContext(context).Detach(dbEntityEntry.Entity);
                        }
                    }

                    index++;
                }
            }
            finally
            {
                enumerator.Dispose();
            }

            index = 0;
            enumerator = list.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    var dbEntityEntry2 = enumerator.Current;
                    if (dbEntityEntry2.Entity != null && dbEntityEntry2.Entity.GetType().FullName.StartsWith(("System.Data.Entity.DynamicProxies.")))
                    {
                        // The entity set name was read from the source context before the entity
                        // was detached there.
                        // AttachTo needs a container-qualified set name. For example, container
                        // "BloggingContext" with set "Blogs" gives "BloggingContext.Blogs".
                        objectContext.AttachTo(entitySetNames[index], dbEntityEntry2.Entity);
                    }

                    index++;
                }
            }
            finally
            {
                enumerator.Dispose();
            }
        }

        /// <summary>
        /// Action to set the data source when performing a bulk insert.
        /// </summary>
        /// <value>The set data source bulk insert action.</value>
        public static Func<object, object> SetDataSourceBulkInsertAction
        {
            get
            {
                return BulkOperationSettings.ObjectConverter;
            }

            set
            {
                BulkOperationSettings.ObjectConverter = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre batch save changes.</value>
        public static Action<DbContext> PreBatchSaveChanges
        {
            get
            {
                return BulkOperationSettings.BeforeSaveHook;
            }

            set
            {
                BulkOperationSettings.BeforeSaveHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre bulk save changes.</value>
        public static Action<DbContext> PreBulkSaveChanges
        {
            get
            {
                return BulkOperationSettings.AfterSaveHook;
            }

            set
            {
                BulkOperationSettings.AfterSaveHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre bulk insert.</value>
        public static Action<DbContext, object> PreBulkInsert
        {
            get
            {
                return BulkOperationSettings.BeforeBulkInsertHook;
            }

            set
            {
                BulkOperationSettings.BeforeBulkInsertHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre bulk update.</value>
        public static Action<DbContext, object> PreBulkUpdate
        {
            get
            {
                return BulkOperationSettings.AfterBulkInsertHook;
            }

            set
            {
                BulkOperationSettings.AfterBulkInsertHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre bulk merge.</value>
        public static Action<DbContext, object> PreBulkMerge
        {
            get
            {
                return BulkOperationSettings.BeforeBulkUpdateHook;
            }

            set
            {
                BulkOperationSettings.BeforeBulkUpdateHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre bulk deletes.</value>
        public static Action<DbContext, object> PreBulkDelete
        {
            get
            {
                return BulkOperationSettings.AfterBulkUpdateHook;
            }

            set
            {
                BulkOperationSettings.AfterBulkUpdateHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The pre bulk synchronize.</value>
        public static Action<DbContext, object> PreBulkSynchronize
        {
            get
            {
                return BulkOperationSettings.BeforeBulkDeleteHook;
            }

            set
            {
                BulkOperationSettings.BeforeBulkDeleteHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post batch save changes.</value>
        public static Action<DbContext> PostBatchSaveChanges
        {
            get
            {
                return BulkOperationSettings.BeforeMergeHook;
            }

            set
            {
                BulkOperationSettings.BeforeMergeHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post bulk save changes.</value>
        public static Action<DbContext> PostBulkSaveChanges
        {
            get
            {
                return BulkOperationSettings.AfterMergeHook;
            }

            set
            {
                BulkOperationSettings.AfterMergeHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post bulk insert.</value>
        public static Action<DbContext, object> PostBulkInsert
        {
            get
            {
                return BulkOperationSettings.BeforeSyncHook;
            }

            set
            {
                BulkOperationSettings.BeforeSyncHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post bulk update.</value>
        public static Action<DbContext, object> PostBulkUpdate
        {
            get
            {
                return BulkOperationSettings.AfterSyncHook;
            }

            set
            {
                BulkOperationSettings.AfterSyncHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post bulk merge.</value>
        public static Action<DbContext, object> PostBulkMerge
        {
            get
            {
                return BulkOperationSettings.OnBulkErrorHook;
            }

            set
            {
                BulkOperationSettings.OnBulkErrorHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post bulk deletes.</value>
        public static Action<DbContext, object> PostBulkDelete
        {
            get
            {
                return BulkOperationSettings.OnBulkRetryHook;
            }

            set
            {
                BulkOperationSettings.OnBulkRetryHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>The post bulk synchronize.</value>
        public static Action<DbContext, object> PostBulkSynchronize
        {
            get
            {
                return BulkOperationSettings.OnBulkCompleteHook;
            }

            set
            {
                BulkOperationSettings.OnBulkCompleteHook = value;
            }
        }

        /// <summary>Unsupported.</summary>
        /// <value>Action to log an Unique Index Issue.</value>
        public static Action<string> LogUniqueIndexIssue
        {
            get
            {
                return BulkOperationSettings.LogWriter;
            }

            set
            {
                BulkOperationSettings.LogWriter = value;
            }
        }

        /// <summary>
        /// Force to use SQL Server trigger (with OUTPUT clause) resolution instead of the default extended resolution (with temp table).
        /// </summary>
        /// <value>true if force trigger resolution, false if not.</value>
        public static bool ForceTriggerResolution
        {
            get
            {
                return BulkOperationSettings.ForceTriggerResolution;
            }

            set
            {
                BulkOperationSettings.ForceTriggerResolution = value;
            }
        }

        /// <summary>
        /// Advanced Options - Action for completing the variable with all string to type possibilities.
        /// </summary>
        /// <value>The temporary string to type action.</value>
        public static Action<Dictionary<string, Type>> TemporaryStringToTypeAction
        {
            get
            {
                return BulkOperationSettings.TypeMapRegistrar;
            }

            set
            {
                BulkOperationSettings.TypeMapRegistrar = value;
            }
        }

        /// <summary>
        /// /!\ Temporary Fix - This was added to fixed small issue in Entity Framework Code First. This will be remove in future version and should be used only by advanced user.
        /// </summary>
        /// <value>Name of the temporary fix_ model.</value>
        public static string TemporaryFix_ModelName
        {
            get
            {
                return BulkOperationSettings.LicensePath;
            }

            set
            {
                BulkOperationSettings.LicensePath = value;
            }
        }

        /// <summary>
        /// Indicate if by default NO_PROPAGATION is the default value on EntityCacheAttribute.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [default entity framework propagation value]; otherwise, <c>false</c>.
        /// </value>
        public static bool DefaultEntityFrameworkPropagationValue
        {
            get
            {
                return BulkOperationSettings.ValidateOnStartup;
            }

            set
            {
                BulkOperationSettings.ValidateOnStartup = value;
            }
        }

        /// <summary>
        /// Loads the SQL type assembly on first access and caches the outcome. It returns false
        /// only if SqlTypeLoaded was set to false directly.
        /// </summary>
        internal static bool SqlTypeAssemblyReady
        {
            get
            {
                // If LoadSqlTypeAssembly throws, SqlTypeLoaded stays null, so the next access
                // tries the load again instead of caching the failure.
                if ((SqlTypeLoaded == null))
                {
                    LoadSqlTypeAssembly();
                    SqlTypeLoaded = true;
                }

                return (bool)SqlTypeLoaded;
            }
        }

        /// <summary>
        /// Indicate if EntityFramework release is 6.1.2.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use my SQL entity framework propagation]; otherwise, <c>false</c>.
        /// </value>
        public static bool UseMySqlEntityFrameworkPropagation
        {
            get
            {
                return BulkOperationSettings.UseLegacyMode;
            }

            set
            {
                BulkOperationSettings.UseLegacyMode = value;
            }
        }

        /// <summary>
        /// Load SqlType Assembly using a SqlConnection from assembly Microsoft.SqlServer.Types. 
        /// <para>Should only be used under unsupported Runtime Host such as Azure Web Role 
        /// that do not include Sql Server Type Assembly.</para>
        /// <para>Should be called before System.Data.Entity.SqlServer.SqlSpatialServices becomes visible.</para>
        /// </summary>
        public static void LoadSqlTypeAssembly()
        {
            BulkOperationSettings.LoadSqlTypesAssembly();
        }
    }
}
