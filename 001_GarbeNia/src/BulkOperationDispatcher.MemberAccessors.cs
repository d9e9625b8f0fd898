/*
 * Builds compiled expression-tree delegates that read or write non-public members of EF Core's
 * internal save pipeline types and stores them in the static fields of this partial class. The
 * static constructor runs once, before any member of the class is first used. It looks up each
 * member by name with reflection and compiles a lambda, so later calls avoid reflection on every
 * call. EFCoreConfig.IsUpdateEntryList and EFCoreConfig.HasUpdateAdapter decide which
 * entries-to-save delegate is built, whether DatabaseDependencies is built, and how
 * CreateModificationCommands is called. If any lookup returns null or a type does not match, an
 * Expression factory throws and the type initializer fails, leaving the whole class unusable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationDispatcher
{
    // The EF Core members the bulk save reaches, compiled once by the static constructor below.
    internal static Func<DatabaseFacade, object> CommandLoggerAccessor;

    /// <summary>
    /// Built only when EFCoreConfig.IsUpdateEntryList is set; its result can be passed as the
    /// entries argument of CreateCommandsDelegate in that configuration.
    /// </summary>
    internal static Func<StateManager, IList<IUpdateEntry>> EntriesToSaveIList;

    /// <summary>
    /// Built only when the flag is off and GetEntriesToSave is declared to return exactly
    /// List&lt;InternalEntityEntry&gt;.
    /// </summary>
    internal static Func<StateManager, List<InternalEntityEntry>> EntriesToSaveList;

    /// <summary>
    /// The fallback delegate, built when neither of the two cases above applies.
    /// </summary>
    internal static Func<StateManager, IReadOnlyList<IUpdateEntry>> EntriesToSaveReadOnly;

    /// <summary>
    /// Reads the private _concurrencyDetector field directly, so no getter logic runs.
    /// </summary>
    internal static Func<StateManager, IConcurrencyDetector> ConcurrencyDetectorAccessor;

    /// <summary>
    /// Returns whatever the _changeTracker field holds at call time; no property getter runs, so
    /// nothing is created on demand here.
    /// </summary>
    internal static Func<DbContext, ChangeTracker> ChangeTrackerAccessor;

    internal static Func<StateManager, IDatabase> StateManagerDatabase;

    internal static Func<RelationalDatabase, RelationalDatabaseDependencies> GetDatabaseDependencies;

    /// <summary>
    /// Typed as object because the dependencies type is not named here; callers must cast the
    /// result.
    /// </summary>
    internal static Func<Database, object> DatabaseDependencies;

    internal static Func<CommandBatchPreparer, IParameterNameGeneratorFactory> ParameterNameGeneratorFactoryAccessor;

    internal static Func<CommandBatchPreparer, IComparer<IReadOnlyModificationCommand>> CommandComparerAccessor;

    internal static Func<CommandBatchPreparer, IModificationCommandBatchFactory> ModificationCommandBatchFactoryAccessor;

    /// <summary>
    /// Entries and update adapter are passed as object so that one signature covers every
    /// configuration; the entries must be an IList&lt;IUpdateEntry&gt; when IsUpdateEntryList is
    /// set, otherwise an IReadOnlyList&lt;IUpdateEntry&gt;, or the built-in Convert throws
    /// InvalidCastException.
    /// </summary>
    internal static Func<CommandBatchPreparer, object, object, Func<string>, IEnumerable<IReadOnlyModificationCommand>> CreateCommandsDelegate;

    internal static Func<CommandBatchPreparer, IEnumerable<ModificationCommand>, IReadOnlyList<List<IReadOnlyModificationCommand>>> TopologicalSortDelegate;

    internal static Func<ReaderModificationCommandBatch, RawSqlCommand> RawSqlCommandFactory;

    /// <summary>
    /// Writes the _sqlBuilderPosition field, whatever the delegate's name suggests.
    /// </summary>
    internal static Action<ReaderModificationCommandBatch, int> SetCommandTextLength;

    internal static Action<ReaderModificationCommandBatch, int> SetCommandResultSetCount;

    internal static Action<ReaderModificationCommandBatch, int> SetPendingParameters;

    internal static Func<ReaderModificationCommandBatch, StringBuilder> CommandTextBuilderFactory;

    internal static Func<ReaderModificationCommandBatch, List<IReadOnlyModificationCommand>> CommandsAccessor;

    internal static Func<ReaderModificationCommandBatch, IList<ResultSetMapping>> ResultSetMappingsAccessor;

    /// <summary>
    /// Bound to GetPrincipal, or to FindPrincipal when GetPrincipal does not exist; both are called
    /// with the dependent entry and the foreign key.
    /// </summary>
    internal static Func<IStateManager, InternalEntityEntry, IForeignKey, InternalEntityEntry> PrincipalFinder;

    static BulkOperationDispatcher()
    {
        // Both public and non-public instance members match, so each lookup finds its member
        // whatever its accessibility; static members are not matched.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // DataBaseFacade

        ParameterExpression facadeParameter = Expression.Parameter(typeof(DatabaseFacade));
        MemberExpression facadeDependencies = Expression.Property(facadeParameter, typeof(DatabaseFacade).GetProperty("Dependencies", flags));
        PropertyInfo commandLoggerProperty = typeof(IDatabaseFacadeDependencies).GetProperty("CommandLogger", flags);
        // Compiles facade.Dependencies.CommandLogger; if Dependencies is null at call time, the
        // delegate throws NullReferenceException. The logger is returned as object, so callers
        // cast it.
        CommandLoggerAccessor = Expression.Lambda<Func<DatabaseFacade, object>>(Expression.Property(facadeDependencies, commandLoggerProperty), facadeParameter).Compile();

        // StateManager

        ParameterExpression entriesStateManager = Expression.Parameter(typeof(StateManager));
        MethodInfo getEntriesToSaveMethod = typeof(StateManager).GetMethod("GetEntriesToSave", flags);
        // The only argument bound to GetEntriesToSave is the constant true, so callers cannot
        // choose another value; a method with a different parameter count makes Expression.Call
        // throw.
        MethodCallExpression getEntriesToSaveCall = Expression.Call(entriesStateManager, getEntriesToSaveMethod, Expression.Constant(true));

        // Exactly one of EntriesToSaveIList, EntriesToSaveList or EntriesToSaveReadOnly is
        // assigned, and the other two stay null. Callers must pick the one that matches the same
        // EFCoreConfig.IsUpdateEntryList test and return-type check.
        if (EFCoreConfig.IsUpdateEntryList)
        {
            // Expression.Lambda demands that the call's return type be reference-assignable to
            // IList<IUpdateEntry>; otherwise it throws ArgumentException during type
            // initialization.
            EntriesToSaveIList = Expression.Lambda<Func<StateManager, IList<IUpdateEntry>>>(getEntriesToSaveCall, entriesStateManager).Compile();
        }
        else if (getEntriesToSaveMethod.ReturnType == typeof(List<InternalEntityEntry>))
        {
            EntriesToSaveList = Expression.Lambda<Func<StateManager, List<InternalEntityEntry>>>(getEntriesToSaveCall, entriesStateManager).Compile();
        }
        else
        {
            // Reached when the flag is off and the return type is anything other than
            // List<InternalEntityEntry>; that type must still be assignable to
            // IReadOnlyList<IUpdateEntry>.
            EntriesToSaveReadOnly = Expression.Lambda<Func<StateManager, IReadOnlyList<IUpdateEntry>>>(getEntriesToSaveCall, entriesStateManager).Compile();
        }

        ParameterExpression detectorStateManager = Expression.Parameter(typeof(StateManager));
        FieldInfo concurrencyDetectorField = typeof(StateManager).GetField("_concurrencyDetector", flags);
        ConcurrencyDetectorAccessor = Expression.Lambda<Func<StateManager, IConcurrencyDetector>>(Expression.Field(detectorStateManager, concurrencyDetectorField), detectorStateManager).Compile();

        // DbContext

        ParameterExpression contextParameter = Expression.Parameter(typeof(DbContext));
        FieldInfo changeTrackerField = typeof(DbContext).GetField("_changeTracker", flags);
        ChangeTrackerAccessor = Expression.Lambda<Func<DbContext, ChangeTracker>>(Expression.Field(contextParameter, changeTrackerField), contextParameter).Compile();

        ParameterExpression databaseStateManager = Expression.Parameter(typeof(StateManager));
        FieldInfo databaseField = typeof(StateManager).GetField("_database", flags);
        // Reads the private _database field as IDatabase; callers that need RelationalDatabase or
        // Database must cast before using GetDatabaseDependencies or DatabaseDependencies.
        StateManagerDatabase = Expression.Lambda<Func<StateManager, IDatabase>>(Expression.Field(databaseStateManager, databaseField), databaseStateManager).Compile();

        // Database

        ParameterExpression relationalDatabaseParameter = Expression.Parameter(typeof(RelationalDatabase));
        PropertyInfo relationalDependenciesProperty = typeof(RelationalDatabase).GetProperty("RelationalDependencies", flags);
        // The delegate takes a RelationalDatabase, so an IDatabase from StateManagerDatabase must
        // be cast before it is passed.
        GetDatabaseDependencies = Expression.Lambda<Func<RelationalDatabase, RelationalDatabaseDependencies>>(Expression.Property(relationalDatabaseParameter, relationalDependenciesProperty), relationalDatabaseParameter).Compile();

        // DatabaseDependencies stays null when EFCoreConfig.HasUpdateAdapter is false, so callers
        // must guard before invoking it.
        if (EFCoreConfig.HasUpdateAdapter)
        {
            ParameterExpression databaseParameter = Expression.Parameter(typeof(Database));
            PropertyInfo databaseDependenciesProperty = typeof(Database).GetProperty("Dependencies", flags);
            DatabaseDependencies = Expression.Lambda<Func<Database, object>>(Expression.Property(databaseParameter, databaseDependenciesProperty), databaseParameter).Compile();
        }

        // CommandBatchPreparer

        ParameterExpression generatorPreparer = Expression.Parameter(typeof(CommandBatchPreparer));
        PropertyInfo generatorDependenciesProperty = typeof(CommandBatchPreparer).GetProperty("Dependencies", flags);
        PropertyInfo parameterNameGeneratorFactoryProperty = typeof(CommandBatchPreparerDependencies).GetProperty("ParameterNameGeneratorFactory", flags);
        // Compiles preparer.Dependencies.ParameterNameGeneratorFactory as a two-step property
        // chain; the same pattern is repeated below for the comparer and the batch factory.
        ParameterNameGeneratorFactoryAccessor = Expression.Lambda<Func<CommandBatchPreparer, IParameterNameGeneratorFactory>>(Expression.Property(Expression.Property(generatorPreparer, generatorDependenciesProperty), parameterNameGeneratorFactoryProperty), generatorPreparer).Compile();

        ParameterExpression comparerPreparer = Expression.Parameter(typeof(CommandBatchPreparer));
        // This repeats the lookup of the Dependencies property with its own parameter expression,
        // so each delegate is built independently of the others.
        PropertyInfo comparerDependenciesProperty = typeof(CommandBatchPreparer).GetProperty("Dependencies", flags);
        PropertyInfo modificationCommandComparerProperty = typeof(CommandBatchPreparerDependencies).GetProperty("ModificationCommandComparer", flags);
        CommandComparerAccessor = Expression.Lambda<Func<CommandBatchPreparer, IComparer<IReadOnlyModificationCommand>>>(Expression.Property(Expression.Property(comparerPreparer, comparerDependenciesProperty), modificationCommandComparerProperty), comparerPreparer).Compile();

        ParameterExpression batchFactoryPreparer = Expression.Parameter(typeof(CommandBatchPreparer));
        PropertyInfo batchFactoryDependenciesProperty = typeof(CommandBatchPreparer).GetProperty("Dependencies", flags);
        PropertyInfo modificationCommandBatchFactoryProperty = typeof(CommandBatchPreparerDependencies).GetProperty("ModificationCommandBatchFactory", flags);
        ModificationCommandBatchFactoryAccessor = Expression.Lambda<Func<CommandBatchPreparer, IModificationCommandBatchFactory>>(Expression.Property(Expression.Property(batchFactoryPreparer, batchFactoryDependenciesProperty), modificationCommandBatchFactoryProperty), batchFactoryPreparer).Compile();

        ParameterExpression createPreparer = Expression.Parameter(typeof(CommandBatchPreparer));
        ParameterExpression entriesParameter = Expression.Parameter(typeof(object));
        ParameterExpression updateAdapterParameter = Expression.Parameter(typeof(object));
        ParameterExpression generateParameterName = Expression.Parameter(typeof(Func<string>));

        // The cast is fixed when the delegate is built. For example, with IsUpdateEntryList set, a
        // list from EntriesToSaveIList passed as object is converted back to IList<IUpdateEntry>
        // inside the delegate.
        UnaryExpression entriesExpression = EFCoreConfig.IsUpdateEntryList
            ? Expression.Convert(entriesParameter, typeof(IList<IUpdateEntry>))
            : Expression.Convert(entriesParameter, typeof(IReadOnlyList<IUpdateEntry>));

        Expression updateAdapterExpression;
        if (EFCoreConfig.HasUpdateAdapter)
        {
            // The IUpdateAdapter type is looked up by name in the assembly that defines DbContext;
            // if GetType returns null, Expression.Convert throws during type initialization.
            updateAdapterExpression = Expression.Convert(updateAdapterParameter, typeof(DbContext).Assembly.GetType("Microsoft.EntityFrameworkCore.Update.IUpdateAdapter"));
        }
        else
        {
            // Without EFCoreConfig.HasUpdateAdapter, the update adapter argument is accepted, to keep
            // one delegate signature, but never passed to the method.
            updateAdapterExpression = updateAdapterParameter;
        }

        // GetMethod looks up the method by name only, so if more than one overload matches these
        // flags, it throws AmbiguousMatchException.
        MethodInfo createModificationCommandsMethod = typeof(CommandBatchPreparer).GetMethod("CreateModificationCommands", flags);
        // Arguments are bound in declared order: (entries, adapter, generator) or (entries,
        // generator). A method whose parameter count differs from the chosen form makes
        // Expression.Call throw.
        MethodCallExpression createModificationCommandsCall = EFCoreConfig.HasUpdateAdapter
            ? Expression.Call(createPreparer, createModificationCommandsMethod, entriesExpression, updateAdapterExpression, generateParameterName)
            : Expression.Call(createPreparer, createModificationCommandsMethod, entriesExpression, generateParameterName);
        // All four lambda parameters are declared in both configurations, so callers always pass
        // an adapter argument, even when it is ignored.
        CreateCommandsDelegate = Expression.Lambda<Func<CommandBatchPreparer, object, object, Func<string>, IEnumerable<IReadOnlyModificationCommand>>>(createModificationCommandsCall, createPreparer, entriesParameter, updateAdapterParameter, generateParameterName).Compile();

        ParameterExpression sortPreparer = Expression.Parameter(typeof(CommandBatchPreparer));
        ParameterExpression commandsParameter = Expression.Parameter(typeof(IEnumerable<ModificationCommand>));
        MethodInfo topologicalSortMethod = typeof(CommandBatchPreparer).GetMethod("TopologicalSort", flags);
        // The input is typed IEnumerable<ModificationCommand>, so IReadOnlyModificationCommand
        // values from CreateCommandsDelegate must be of that concrete type or be cast by the
        // caller; the result is a list of command groups.
        TopologicalSortDelegate = Expression.Lambda<Func<CommandBatchPreparer, IEnumerable<ModificationCommand>, IReadOnlyList<List<IReadOnlyModificationCommand>>>>(Expression.Call(sortPreparer, topologicalSortMethod, commandsParameter), sortPreparer, commandsParameter).Compile();

        // ReaderModificationCommandBatch

        ParameterExpression storeCommandBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        PropertyInfo storeCommandProperty = typeof(ReaderModificationCommandBatch).GetProperty("StoreCommand", flags);
        // Each call runs the StoreCommand getter on the batch; nothing is cached by the delegate.
        RawSqlCommandFactory = Expression.Lambda<Func<ReaderModificationCommandBatch, RawSqlCommand>>(Expression.Property(storeCommandBatch, storeCommandProperty), storeCommandBatch).Compile();

        ParameterExpression positionBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        ParameterExpression positionValue = Expression.Parameter(typeof(int));
        FieldInfo sqlBuilderPositionField = typeof(ReaderModificationCommandBatch).GetField("_sqlBuilderPosition", flags);
        // The compiled Assign writes the int straight into the private field, skipping any checks
        // the batch would run on its own; the next two setters work the same way.
        SetCommandTextLength = Expression.Lambda<Action<ReaderModificationCommandBatch, int>>(Expression.Assign(Expression.Field(positionBatch, sqlBuilderPositionField), positionValue), positionBatch, positionValue).Compile();

        ParameterExpression resultSetCountBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        ParameterExpression resultSetCountValue = Expression.Parameter(typeof(int));
        FieldInfo commandResultSetCountField = typeof(ReaderModificationCommandBatch).GetField("_commandResultSetCount", flags);
        SetCommandResultSetCount = Expression.Lambda<Action<ReaderModificationCommandBatch, int>>(Expression.Assign(Expression.Field(resultSetCountBatch, commandResultSetCountField), resultSetCountValue), resultSetCountBatch, resultSetCountValue).Compile();

        ParameterExpression pendingParametersBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        ParameterExpression pendingParametersValue = Expression.Parameter(typeof(int));
        FieldInfo pendingParametersField = typeof(ReaderModificationCommandBatch).GetField("_pendingParameters", flags);
        SetPendingParameters = Expression.Lambda<Action<ReaderModificationCommandBatch, int>>(Expression.Assign(Expression.Field(pendingParametersBatch, pendingParametersField), pendingParametersValue), pendingParametersBatch, pendingParametersValue).Compile();

        ParameterExpression sqlBuilderBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        PropertyInfo sqlBuilderProperty = typeof(ReaderModificationCommandBatch).GetProperty("SqlBuilder", flags);
        // Returns the batch's own StringBuilder instance, so text appended through it becomes part
        // of the batch's command text.
        CommandTextBuilderFactory = Expression.Lambda<Func<ReaderModificationCommandBatch, StringBuilder>>(Expression.Property(sqlBuilderBatch, sqlBuilderProperty), sqlBuilderBatch).Compile();

        ParameterExpression commandsBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        FieldInfo modificationCommandsField = typeof(ReaderModificationCommandBatch).GetField("_modificationCommands", flags);
        // Returns the list object held in the field, not a copy, so adding or removing items
        // changes the batch's commands.
        CommandsAccessor = Expression.Lambda<Func<ReaderModificationCommandBatch, List<IReadOnlyModificationCommand>>>(Expression.Field(commandsBatch, modificationCommandsField), commandsBatch).Compile();

        ParameterExpression mappingsBatch = Expression.Parameter(typeof(ReaderModificationCommandBatch));
        PropertyInfo resultSetMappingsProperty = typeof(ReaderModificationCommandBatch).GetProperty("ResultSetMappings", flags);
        // Returns the batch's ResultSetMappings collection as it is exposed by the getter.
        ResultSetMappingsAccessor = Expression.Lambda<Func<ReaderModificationCommandBatch, IList<ResultSetMapping>>>(Expression.Property(mappingsBatch, resultSetMappingsProperty), mappingsBatch).Compile();

        // IForeignKey

        ParameterExpression principalStateManager = Expression.Parameter(typeof(IStateManager));
        ParameterExpression dependentEntry = Expression.Parameter(typeof(InternalEntityEntry));
        ParameterExpression foreignKeyParameter = Expression.Parameter(typeof(IForeignKey));
        // Interface methods are looked up with the default public binding; GetPrincipal is tried
        // first.
        MethodInfo principalMethod = typeof(IStateManager).GetMethod("GetPrincipal");
        if (principalMethod == null)
        {
            // If FindPrincipal is also missing, principalMethod stays null and Expression.Call
            // below throws, failing the type initializer.
            principalMethod = typeof(IStateManager).GetMethod("FindPrincipal");
        }
        // Calling through the interface method dispatches to whichever IStateManager
        // implementation is passed in at call time.
        PrincipalFinder = Expression.Lambda<Func<IStateManager, InternalEntityEntry, IForeignKey, InternalEntityEntry>>(Expression.Call(principalStateManager, principalMethod, dependentEntry, foreignKeyParameter), principalStateManager, dependentEntry, foreignKeyParameter).Compile();
    }
}
