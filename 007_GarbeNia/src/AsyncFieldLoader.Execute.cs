/*
 * Saves a DbContext's pending changes through bulk operations instead of the regular update path.
 * Execute reads the state manager and update translator, checks that there are pending edits, and
 * identifies the provider from the connection's text and type name. It then runs the sorted
 * command batches: either one list at a time or, for SQL Server connections, gathered into a
 * single bulk run per group. Afterwards it copies server-generated values back, accepts changes,
 * and commits or rolls back the scope transaction. The constructors compile the shared update
 * pipeline once under static locks. The nested caches keep the delegates used by the LINQ calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
  /// <summary>
  /// Stays DetectChangesBeforeSave unless the (context, options) constructor replaces it.
  /// </summary>
  private SaveOptions saveOptions = SaveOptions.DetectChangesBeforeSave;

  /// <summary>
  /// The shared fields are filled in this order: stateManager, bulkTarget, internalContext,
  /// bulkOperation, configureOperation. The methods called below depend on them, so they must be
  /// set before any batch runs.
  /// </summary>
  public void Execute()
  {
    // Every provider flag starts false and is set only by the detection block. A custom provider
    // can set only the three isOracle flags, so any other custom ProviderType ends at "Unsupported
    // provider."
    var isOracleDevArts = default(bool);

    var isOracleOfficial = default(bool);

    var isOracleManaged = default(bool);

    var isMySql = default(bool);

    var isSqlServer = default(bool);

    var isSqlServerProfiled = default(bool);

    var isGlimpse = default(bool);

    var isHibernatingRhinosProfiler = default(bool);

    var isProfiledOracleDevArts = default(bool);

    var isProfiledOracleOfficial = default(bool);

    var isProfiledOracleManaged = default(bool);

    var isCe = default(bool);

    var isSQLite = default(bool);

    var isPostgreSQL = default(bool);

    var connectionTypeName = default(string);
    // Copied from bulkOperation.SkipPropagationAndAcceptChanges. When true, the back-propagation
    // step and both accept-changes calls are skipped, but the transaction still commits.
    var skipPropagation = default(bool);

    // The executor's ConnectionOpened and ScopeTransaction decide the commit, rollback, dispose
    // and close steps at the end.
    var executor = new BulkOperationExecutor();
    executor.Owner = this;
    stateManager = getStateManager(objectContext);
    if ((stateManager != null))
    {
      var entityAdapter = getEntityAdapter(objectContext);
      connectEntityConnection(
          entityAdapter,
          Z.EntityFramework.Extensions.DatabaseExtensions.GetEntityConnection(dbContext.Database));
      // Accept-changes during update is turned off so that entries are accepted only by the
      // explicit calls after every batch has succeeded.
      setAcceptChangesDuringUpdate(entityAdapter, false);
      // bulkTarget is the translator later given to backPropagateServerGen and acceptChanges.
      bulkTarget = createUpdateTranslator(entityAdapter);
    }

    if ((stateManager == null))
    {
      return;
    }

    // The loop walks up to DbContext because the private _internalContext field is declared there.
    // GetField with NonPublic does not return private fields declared on a base type.
    var contextType = dbContext.GetType();
    while (contextType.FullName != "System.Data.Entity.DbContext")
    {
      contextType = contextType.BaseType;
    }

    var internalContextField = contextType.GetField(
        "_internalContext",
        BindingFlags.Instance | BindingFlags.NonPublic);
    // Kept for the concurrency handler, which calls WrapUpdateException on it through reflection.
    internalContext = internalContextField.GetValue(dbContext);

    // With automatic detection on, changes are detected here once so the state query below sees
    // every pending edit.
    if ((dbContext.Configuration.AutoDetectChangesEnabled))
    {
      changeDetector(stateManager);
    }

    // Only Added, Deleted and Modified entries count. When there are none, the method returns
    // before it builds an operation or touches the connection.
    if (!stateManager.GetObjectStateEntries(
            EntityState.Added | EntityState.Deleted | EntityState.Modified)
        .Any())
    {
      return;
    }

    // These are reset before the try, so the finally block never acts on a transaction or open
    // connection left over from an earlier call.
    executor.ConnectionOpened = false;
    executor.ScopeTransaction = null;
    // Every operation created later passes through this delegate, which lets the executor supply
    // the connection and transaction.
    configureOperation = new Action<BulkOperation>(executor.ConfigureOperation);

    try
    {
      bulkOperation = new BulkOperation();
      // The global builder runs first and the per-instance callback second, so the callback's
      // settings win where both set the same option.
      if ((EntityFrameworkManager.BulkOperationBuilder != null))
      {
        EntityFrameworkManager.BulkOperationBuilder(bulkOperation);
      }

      if (bulkOperationCallback != null)
      {
        bulkOperationCallback(bulkOperation);
      }

      // Detection matches substrings in the lowercased ToString text. connectionTypeName is kept
      // with its casing for the profiler prefix tests.
      var type = dbContext.Database.Connection.ToString()
          .ToLower(CultureInfo.InvariantCulture);
      connectionTypeName = dbContext.Database.Connection.GetType().FullName;
      skipPropagation = bulkOperation.SkipPropagationAndAcceptChanges;
      if ((EntityFrameworkManager.CustomProvider != null))
      {
        isOracleOfficial = EntityFrameworkManager.CustomProvider.ProviderType
            == ProviderType.Oracle;
        isOracleManaged = EntityFrameworkManager.CustomProvider.ProviderType
            == ProviderType.OracleManaged;
        isOracleDevArts = EntityFrameworkManager.CustomProvider.ProviderType
            == ProviderType.OracleDevArt;
      }
      else
      {
        // A wrapped connection counts as SQL Server only when the unwrapped inner connection's
        // type name is SqlConnection. The ?. makes a null inner connection yield false.
        if (type.Contains("stackexchange.profiling.data.profileddbconnection"))
        {
          isSqlServerProfiled = ConnectionUnwrapper2.UnwrapConnection(
                  dbContext.Database.Connection)
              ?.GetType().Name
              == "SqlConnection";
        }

        if (type.Contains("glimpsedbconnection"))
        {
          isGlimpse = ConnectionUnwrapper2.UnwrapConnection(
                  dbContext.Database.Connection)
              is SqlConnection;
        }

        // This profiler prefix is checked four times. Here it marks SQL Server when the inner
        // connection is a SqlConnection, and below it marks each Oracle variant from the inner
        // connection's text.
        if (connectionTypeName.StartsWith(
            "HibernatingRhinos.Profiler.Appender",
            StringComparison.InvariantCulture))
        {
          isHibernatingRhinosProfiler =
              ConnectionUnwrapper2.UnwrapConnection(
                  dbContext.Database.Connection)
                  is SqlConnection;
        }

        // Several flags can be true at once. The SQL Server family is tested first below, so it
        // takes precedence.
        isSqlServer = type.Contains("system.data.sqlclient.sqlconnection")
            || type.Contains("microsoft.data.sqlclient.sqlconnection");
        isSQLite = type.Contains("sqliteconnection");
        isPostgreSQL = type.Contains("npgsql");
        isMySql = type.Contains("mysql.data")
            || type.Contains("devart.data.mysql");
        isOracleDevArts = type.Contains("devart.data.oracle.oracleconnection");
        isOracleOfficial = type.Contains(
            "oracle.dataaccess.client.oracleconnection");
        isOracleManaged = type.Contains(
            "oracle.manageddataaccess.client.oracleconnection");

        if (connectionTypeName.StartsWith(
            "HibernatingRhinos.Profiler.Appender",
            StringComparison.InvariantCulture))
        {
          isProfiledOracleDevArts = ConnectionUnwrapper2
              .UnwrapConnection(dbContext.Database.Connection)
              .ToString()
              .ToLower(CultureInfo.InvariantCulture)
              .Contains("devart.data.oracle.oracleconnection");
        }

        if (connectionTypeName.StartsWith(
            "HibernatingRhinos.Profiler.Appender",
            StringComparison.InvariantCulture))
        {
          isProfiledOracleOfficial = ConnectionUnwrapper2
              .UnwrapConnection(dbContext.Database.Connection)
              .ToString()
              .ToLower(CultureInfo.InvariantCulture)
              .Contains("oracle.dataaccess");
        }

        if (connectionTypeName.StartsWith(
            "HibernatingRhinos.Profiler.Appender",
            StringComparison.InvariantCulture))
        {
          isProfiledOracleManaged = ConnectionUnwrapper2
              .UnwrapConnection(dbContext.Database.Connection)
              .ToString()
              .ToLower(CultureInfo.InvariantCulture)
              .Contains("oracle.manageddataaccess");
        }

        isCe = type.Contains("effort.provider.effortconnection");
      }

      // Passed to the update and delete helpers.
      var isSql = isSqlServer || isGlimpse || isHibernatingRhinosProfiler
          || isSqlServerProfiled;
      // For any Oracle variant, ForceUpdateUnmodifiedValues becomes false only when the caller
      // left it null. An explicit true or false is kept.
      if (isOracleOfficial || isOracleDevArts || isOracleManaged
          || isProfiledOracleDevArts || isProfiledOracleOfficial
          || isProfiledOracleManaged)
      {
        if ((bulkOperation.ForceUpdateUnmodifiedValues == null))
        {
          bulkOperation.ForceUpdateUnmodifiedValues = false;
        }
      }

      // Each group holds command lists, and a list's first command type selects the action: 0
      // update, 1 delete, 2 insert, 3 function commands. identityKeys is shared across all lists,
      // so ApplyParameterValues can feed keys generated by earlier inserts into later commands.
      // list gathers generated values for back-propagation.
      var operations = SortBatches();
      var identityKeys = new Dictionary<int, object>();
      var list = createGeneratedValueList();
      if (isSqlServer || isGlimpse || isHibernatingRhinosProfiler
          || isSqlServerProfiled)
      {
        // Bulk work runs on the real SqlConnection: the context connection itself, or the
        // connection unwrapped from a profiler or diagnostics wrapper.
        DbConnection newConnection = null;
        if (isSqlServer)
        {
          newConnection = dbContext.Database.Connection;
        }
        else if (isGlimpse)
        {
          newConnection = ConnectionUnwrapper2.UnwrapConnection(
              dbContext.Database.Connection);
        }
        else if (isSqlServerProfiled)
        {
          newConnection = ConnectionUnwrapper2.UnwrapConnection(
              dbContext.Database.Connection);
        }
        else if (isHibernatingRhinosProfiler)
        {
          newConnection = ConnectionUnwrapper2.UnwrapConnection(
              dbContext.Database.Connection);
        }

        // Distinct table names across all groups, leaving out type-3 commands. For example,
        // updates to Orders plus inserts into Orders and Lines give {Orders, Lines}.
        var tableNames = operations
            .SelectMany(
                LambdaCache.groupNameSelector
                ?? (LambdaCache.groupNameSelector =
                    LambdaCache.Instance.GetTableNames))
            .Distinct()
            .ToArray();
        bool forceSelectOutput;
        bool forceTrigger;
        // A short-lived operation loads table metadata once, and its ForceSelectOutput and
        // ForceTriggerResolution settings are read before it is disposed.
        using (var op = new EntityBulkOperation(newConnection))
        {
          configureOperation(op);
          var provider = new SqlBulkProvider { CurrentOperation = op };
          provider.LoadTables(true, tableNames);

          forceSelectOutput = op.ForceSelectOutput;
          forceTrigger = op.ForceTriggerResolution;
          if (!forceTrigger)
          {
            foreach (var n in tableNames)
            {
              // A table that is not found in TableCache under its server-qualified name is treated
              // as having no triggers. The first table with any trigger ends the scan.
              Table t;
              if (InformationSchemaManager.TableCache.TryGetValue(
                  provider.BuildServerQualifiedName(n),
                  out t))
              {
                if ((t.HasInsertTrigger) || (t.HasUpdateTrigger)
                    || (t.HasDeleteTrigger))
                {
                  forceTrigger = true;
                  break;
                }
              }
            }
          }
        }

        var forceCommandOrder = EntityFrameworkManager.PreserveCommandOrder
            || EntityFrameworkManager.DisableBulkCommandBatch
            || EntityFrameworkManager.ForceSelectOutput;

        // In this path each command list runs immediately and in order, so its generated keys
        // exist before the next list applies its parameters.
        if (forceCommandOrder || forceSelectOutput || forceTrigger)
        {
          foreach (var @group in operations)
          {
            foreach (var g in group)
            {
              ApplyParameterValues(g, identityKeys);
              var current = g[0];
              if ((current.CommandType == 0))
              {
                ExecuteBulkUpdate(g, list, identityKeys, isSql);
              }
              else if (current.CommandType == 1)
              {
                ExecuteBulkDelete(g, isSql);
              }
              else if (current.CommandType == 2)
              {
                InsertEntities(g, list, identityKeys);
              }
            }
          }
        }
        else
        {
          // Each top-level group gathers BulkContexts from its lists plus deferred actions. All
          // the contexts run in one bulk operation, and the deferred actions run after it. index
          // is the list's position within the group.
          foreach (var group in operations)
          {
            var list1 = new List<BulkContext>();
            var list2 = new List<Action>();
            var index = 0;
            foreach (var g in group)
            {
              ApplyParameterValues(g, identityKeys);

              if ((g[0].CommandType == 0))
              {
                var listOperation = ExecuteBulkUpdate(
                    g,
                    index,
                    list,
                    identityKeys,
                    isSql);
                list1.AddRange(listOperation.Item1);
                list2.Add(listOperation.Item2);
              }
              else if (g[0].CommandType == 1)
              {
                list1.AddRange(ExecuteBulkDelete(g, index, isSql));
              }
              else if (g[0].CommandType == 2)
              {
                var listOperation = ExecuteBulkInsert(
                    g,
                    index,
                    list,
                    identityKeys);
                list1.AddRange(listOperation.Item1);
                list2.Add(listOperation.Item2);
              }
              else if (g[0].CommandType == 3)
              {
                // Function commands run immediately rather than being gathered. list is passed as
                // their target.
                ExecuteCommands(g, list, identityKeys);
              }

              index++;
            }

            // A group whose lists produced no contexts, such as one holding only type-3 commands,
            // opens no operation.
            if (list1.Count > 0)
            {
              using (var op = new EntityBulkOperation(newConnection))
              {
                configureOperation(op);
                var bulk = new BulkCopyProvider();

                // Both branches keep the same order: save actions, then execute, then run the
                // commands. BulkExecutor.IsEnabled chooses the batched calls or their sequential
                // counterparts.
                if (BulkExecutor.IsEnabled)
                {
                  bulk.SaveActions(op.Connection, op.Transaction, list1);
                  bulk.ExecuteAll(op.Connection, op.Transaction, list1);
                  bulk.ExecuteBatchCommands(
                      op.Connection,
                      op.Transaction,
                      list1);
                }
                else
                {
                  bulk.SaveActionsSequential(
                      op.Connection,
                      op.Transaction,
                      list1);
                  bulk.ExecuteSequential(
                      op.Connection,
                      op.Transaction,
                      list1);
                  bulk.ExecuteCommandsNoBatch(
                      op.Connection,
                      op.Transaction,
                      list1);
                }
              }
            }

            // Deferred actions run in the order their lists were visited. Updates and inserts each
            // add one, and deletes add none.
            list2.ForEach(x => x());
          }
        }
      }
      else if (isSQLite
          || isPostgreSQL || isOracleDevArts || isOracleOfficial
          || isOracleManaged || isProfiledOracleDevArts
          || isProfiledOracleOfficial || isProfiledOracleManaged || isMySql
          || isCe)
      {
        // These providers always run each list immediately and in order, like the forced path
        // above.
        foreach (var @group in operations)
        {
          foreach (var g in group)
          {
            ApplyParameterValues(g, identityKeys);
            var o = g[0];
            // A leading "dbo." in any casing is stripped from the first command's TableName, so
            // "dbo.Orders" becomes "Orders". The flags for PostgreSQL and isCe keep the prefix.
            if (isMySql || isSQLite || isOracleDevArts || isOracleOfficial
                || isOracleManaged || isProfiledOracleDevArts
                || isProfiledOracleOfficial || isProfiledOracleManaged)
            {
              if ((o.TableName.ToLower().StartsWith(
                  "dbo.",
                  StringComparison.InvariantCulture)))
              {
                o.TableName = o.TableName.Substring(4);
              }
            }

            if ((o.CommandType == 0))
            {
              ExecuteBulkUpdate(g, list, identityKeys, isSql);
            }
            else if (o.CommandType == 1)
            {
              ExecuteBulkDelete(g, isSql);
            }
            else if (o.CommandType == 2)
            {
              InsertEntities(g, list, identityKeys);
            }
          }
        }
      }
      else
      {
        // This is thrown inside the try, so the general catch rolls back and wraps it in the
        // general error message.
        throw new Exception("Unsupported provider.");
      }

      // Server-generated values are copied into the entities and the translator accepts its
      // changes before the commit. The context-wide AcceptAllChanges runs only after the commit
      // succeeds.
      if ((!skipPropagation))
      {
        backPropagateServerGen(bulkTarget, list);
        acceptChanges(bulkTarget);
      }

      // When ScopeTransaction is null, no commit, rollback or dispose happens here.
      if (executor.ScopeTransaction != null)
      {
        executor.ScopeTransaction.Commit();
      }

      if ((!skipPropagation))
      {
        objectContext.AcceptAllChanges();
      }
    }
    catch (DbBulkOperationConcurrencyException e)
    {
      // The context's internal WrapUpdateException turns the conflicting entries into the
      // exception that is rethrown. A failing rollback is swallowed, so this exception is the one
      // the caller sees.
      var ex = (Exception)internalContext.GetType()
          .GetMethod("WrapUpdateException")
          .Invoke(internalContext, new object[] { e.Entries });

      if (executor.ScopeTransaction != null)
      {
        try
        {
          executor.ScopeTransaction.Rollback();
        }
        catch
        {
        }
      }

      throw ex;
    }
    catch (Exception e)
    {
      // The rollback runs first, and its own failure is ignored so that the original error is the
      // one reported.
      if (executor.ScopeTransaction != null)
      {
        try
        {
          executor.ScopeTransaction.Rollback();
        }
        catch
        {
        }
      }

      // Two SqlException numbers get guidance messages, each nested under the general error
      // message. The text "BulkOperationManager" in the second message is replaced with
      // "EntityFrameworkManager".
      var sqlException = e as SqlException;
      if (sqlException != null)
      {
        if (sqlException.Number == 8672)
        {
          throw new Exception(
              ErrorMessages.GeneralErrorMessage,
              new Exception(
                  "An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.",
                  e));
        }

        if (sqlException.Number == 4186)
        {
          throw new Exception(
              ErrorMessages.GeneralErrorMessage,
              new Exception(
                  "An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;".Replace(
                      "BulkOperationManager",
                      "EntityFrameworkManager"),
                  e));
        }
      }

      Exception ex2;
      // An exception whose message already contains the report-the-issue text is rethrown as is.
      // Any other exception is wrapped once in the general error message.
      if (e.Message != null
          && e.Message.Contains(
              ExceptionMessage.PleaseReportTheIssue14()))
      {
        ex2 = e;
      }
      else
      {
        ex2 = new Exception(ErrorMessages.GeneralErrorMessage, e);
      }

      throw ex2;
    }
    finally
    {
      // The scope transaction is disposed after its commit or rollback. The connection is closed
      // only when the executor opened it, so a connection the caller opened stays open.
      if (executor.ScopeTransaction != null)
      {
        executor.ScopeTransaction.Dispose();
      }

      if ((executor.ConnectionOpened))
      {
        DbContextExtensions.CloseOpenedConnection(
            dbContext.Database.Connection,
            dbContext);
      }
    }
  }

  /// <summary>
  /// Opens one operation on the context connection, configures it like the others, and runs each
  /// function command in list order with the shared identityKeys and target.
  /// </summary>
  public void ExecuteCommands(
      List<BulkCommand> commands,
      object target,
      Dictionary<int, object> identityKeys)
  {
    using (var operation = new BulkOperation(dbContext.Database.Connection))
    {
      configureOperation(operation);
      foreach (var command in commands)
      {
        executeFunctionCommand(command.Command, identityKeys, target);
      }
    }
  }

  /// <summary>
  /// Chains to the single-argument constructor so compilation and delegate binding finish before
  /// the options are stored.
  /// </summary>
  public AsyncFieldLoader(DbContext context, SaveOptions options)
      : this(context)
  {
    saveOptions = options;
  }

  /// <summary>
  /// ObjectContext is obtained through IObjectContextAdapter. Each step uses double-checked
  /// locking: the outer check skips the lock once the flag is set, and the inner check stops a
  /// second thread from compiling again.
  /// </summary>
  public AsyncFieldLoader(DbContext context)
  {
    dbContext = context;
    objectContext = ((IObjectContextAdapter)context).ObjectContext;
    if ((!initialized))
    {
      var lockObject = metadataLock;
      var lockTaken = false;
      try
      {
        // Enter with ref lockTaken makes sure Exit runs only when the lock was actually acquired.
        Monitor.Enter(lockObject, ref lockTaken);
        if ((!initialized))
        {
          CompileUpdatePipeline();
          initialized = true;
        }
      }
      finally
      {
        if (lockTaken)
        {
          Monitor.Exit(lockObject);
        }
      }
    }

    if ((!delegatesBound))
    {
      var lockObject = providerLock;
      var lockTaken = false;
      try
      {
        Monitor.Enter(lockObject, ref lockTaken);
        if ((!delegatesBound))
        {
          CompileUpdateAccessors();
          delegatesBound = true;
        }
      }
      finally
      {
        if (lockTaken)
        {
          Monitor.Exit(lockObject);
        }
      }
    }
  }

  /// <summary>
  /// These are static, so every instance shares them. Pipeline compilation and accessor compilation
  /// each have their own lock.
  /// </summary>
  static object metadataLock = new object();
  static object providerLock = new object();

  /// <summary>
  /// Stores the callback, which Execute invokes after the global builder. It then runs the guarded
  /// pipeline compilation.
  /// </summary>
  public AsyncFieldLoader(DbContext context, Action<BulkOperation> callback)
  {
    dbContext = context;
    objectContext = ((IObjectContextAdapter)context).ObjectContext;
    bulkOperationCallback = callback;
    if ((!initialized))
    {
      var s2 = metadataLock;
      var flag = false;
      try
      {
        Monitor.Enter(s2, ref flag);
        if ((!initialized))
        {
          CompileUpdatePipeline();
          initialized = true;
        }
      }
      finally
      {
        if (flag)
        {
          Monitor.Exit(s2);
        }
      }
    }
  }

  /// <summary>
  /// A singleton that holds delegates created lazily by ??= at their call sites, so repeated LINQ
  /// calls reuse one delegate instance. A race can only create an equivalent duplicate.
  /// </summary>
  [Serializable]
  sealed class LambdaCache
  {
    public static readonly LambdaCache Instance = new LambdaCache();
    public static Func<ObjectStateEntry, bool> notRelationshipFilter;

    public static Func<ObjectStateEntry, BitArray> stateBitArraySelector;

    public static Func<DbModificationClause, string> modificationClauseSelector;
    
    public static Func<KeyValuePair<string, object>, string> keyValueKeySelector;

    public static Func<EdmProperty, string> edmPropertyNameSelector;

    public static Func<BulkCommand, bool> commandFilter;

    public static Func<BulkCommand, string> commandNameSelector;

    public static Func<List<BulkCommand>, IEnumerable<string>>
        commandListNameSelector;

    public static Func<List<List<BulkCommand>>, IEnumerable<string>>
        groupNameSelector;

    public static Action<Action> actionInvoker;

    internal bool IsNotRelationship(ObjectStateEntry i)
    {
      return !i.IsRelationship;
    }

    /// <summary>
    /// Casts the result of getModifiedFields to BitArray.
    /// </summary>
    internal BitArray GetStateBitArray(ObjectStateEntry i)
    {
      return (BitArray)getModifiedFields(i);
    }

    /// <summary>
    /// The casts assume a DbSetClause whose Property is a DbPropertyExpression; any other clause
    /// throws InvalidCastException.
    /// </summary>
    internal string GetClausePropertyName(DbModificationClause i)
    {
      return ((DbPropertyExpression)((DbSetClause)i).Property).Property.Name;
    }

    internal string GetKeyName(KeyValuePair<string, object> i)
    {
      return i.Key;
    }

    internal string GetPropertyName(EdmProperty i)
    {
      return i.Name;
    }

    /// <summary>
    /// Flattens a group's lists into table names and filters out type-3 commands.
    /// </summary>
    internal IEnumerable<string> GetTableNames(List<List<BulkCommand>> i)
    {
      return i.SelectMany(
          commandListNameSelector
          ?? (commandListNameSelector = Instance.GetCommandNames));
    }

    internal IEnumerable<string> GetCommandNames(List<BulkCommand> i)
    {
      return i.Where(commandFilter ?? (commandFilter = Instance.IsNotSkippedCommand))
          .Select(
              commandNameSelector
              ?? (commandNameSelector = Instance.GetTableName));
    }

    /// <summary>
    /// Type 3 marks function commands, which name no table to load.
    /// </summary>
    internal bool IsNotSkippedCommand(BulkCommand i)
    {
      return i.CommandType != 3;
    }

    internal string GetTableName(BulkCommand i)
    {
      return i.TableName;
    }

    internal void InvokeAction(Action i)
    {
      i();
    }
  }

  [Serializable]
  sealed partial class CommandSelector<TVertex>
  {
    /// <summary>
    /// Uses the same lazy delegate-cache pattern. Commands are grouped by TableName, and each
    /// grouping is turned into a list with ToListOptimized.
    /// </summary>
    public static readonly CommandSelector<TVertex> Instance =
        new CommandSelector<TVertex>();
    public static Func<BulkCommand, object> commandValueSelector;

    public static Func<BulkCommand, string> tableNameSelector;

    public static Func<IGrouping<string, BulkCommand>, List<BulkCommand>>
        groupToListSelector;

    public static Func<BulkCommand, object> commandSelector;

    internal object GetCommand(BulkCommand i)
    {
      return i.Command;
    }

    internal string GetGroupKey(BulkCommand i)
    {
      return i.TableName;
    }

    internal List<BulkCommand> ToCommandList(IGrouping<string, BulkCommand> i)
    {
      return ObjectExtensions.ToListOptimized<BulkCommand>(i, 0);
    }
  }
}
