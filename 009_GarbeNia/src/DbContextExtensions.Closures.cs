/*
 * Holds the small state-carrying classes that the bulk extension methods on DbContext hand to
 * delegates, filters and background tasks. Most of them capture a context or query, plus an
 * optional configuration callback, in public fields. Their Execute method then forwards those
 * fields to one DbContextExtensions method such as BulkSaveChanges, BulkInsert or UpdateFromQuery,
 * and returns that method's int result where it has one. BulkConnectionContext prepares a
 * BulkOperation's connection and transaction by layering the global builder, the per-call callback
 * and the context's own connection, in that order. The reader and table contexts supply predicates
 * and row builders keyed by an entity type or name. The two async state machines run a bulk delete
 * or insert on the thread pool and complete a Task when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Objects;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
  private sealed partial class BulkConnectionContext
  {
    /// <summary>
    /// Per-call callback that runs after EntityFrameworkManager.BulkOperationBuilder, so its
    /// settings win over the global ones; it may be null.
    /// </summary>
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    public System.Data.Entity.DbContext Context;
    /// <summary>
    /// Set to true when ApplyConnection had to open the context's connection itself; nothing here
    /// resets it, so once set it stays true for this instance.
    /// </summary>
    public bool ConnectionOpenedHere;
    /// <summary>
    /// Transaction this instance began on its own, kept so that later operations prepared by the
    /// same instance reuse it instead of starting another.
    /// </summary>
    public System.Data.Common.DbTransaction OwnedTransaction;

    /// <summary>
    /// Resolves the connection and transaction for one operation. Configurers run first and may
    /// supply their own connection; only if none did are the context's connection and ambient
    /// transaction used.
    /// </summary>
    internal void ApplyConnection(GarbeNia.BulkOperation operation)
    {
      // Clearing first means a connection left on the operation by earlier use cannot skip the
      // fallback below; only a connection set by the two configurers counts.
      operation.Connection = null;
      if (Z.EntityFramework.Extensions.EntityFrameworkManager.BulkOperationBuilder != null)
      {
        Z.EntityFramework.Extensions.EntityFrameworkManager.BulkOperationBuilder(operation);
      }
      // Runs after the global builder, so an IsolationLevel set here overrides one set globally,
      // and it is the level later passed to BeginTransaction.
      if (ConfigureOperation != null)
      {
        ConfigureOperation(operation);
      }
      // A configurer-supplied connection is used as is: it is not opened, and no transaction is
      // started for it here.
      if (operation.Connection == null)
      {
        operation.Connection = Context.Database.Connection;
        // Joins the transaction already active on the context's Database, if there is one.
        operation.Transaction = DatabaseExtensions.GetDbTransaction(Context.Database);
        // Only a Closed connection is opened; any other state, Broken included, falls through
        // unchanged.
        if (operation.Connection.State == ConnectionState.Closed)
        {
          ConnectionOpenedHere = true;
          OpenConnection(operation.Connection, Context);
        }
        if (operation.Transaction == null)
        {
          // With no ambient transaction, the first call starts one at the operation's isolation
          // level and records it, and later calls reuse the recorded one. For example, two
          // operations through one instance cause a single BeginTransaction call.
          if (OwnedTransaction == null)
          {
            operation.Transaction = TransactionFactory.BeginTransaction(operation.Connection, operation.IsolationLevel);
            OwnedTransaction = operation.Transaction;
          }
          else
          {
            operation.Transaction = OwnedTransaction;
          }
        }
      }
    }
  }
  /// <summary>
  /// Captures only the context; Execute calls the BulkSaveChanges overload that takes no options.
  /// </summary>
  private sealed class SaveChangesClosure
  {
    public System.Data.Entity.DbContext Context;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context);
    }
  }
  private sealed class BulkSaveClosure
  {
    public System.Data.Entity.DbContext Context;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, ConfigureOperation);
    }
  }
  /// <summary>
  /// The flag is passed straight through; BulkSaveChanges decides what it means.
  /// </summary>
  private sealed class BulkSaveTransactionalClosure
  {
    public System.Data.Entity.DbContext Context;
    public bool UseTransaction;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, UseTransaction);
    }
  }
  /// <summary>
  /// Execute calls BulkSaveChanges with the flag and callback, the same call that
  /// BulkSaveTransactionalOptionsClosure makes.
  /// </summary>
  private sealed class BulkDeleteClosure
  {
    public System.Data.Entity.DbContext Context;
    public bool UseTransaction;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, UseTransaction, ConfigureOperation);
    }
  }
  /// <summary>
  /// Execute calls BulkSaveChanges(context, callback), not a merge method.
  /// </summary>
  private sealed class BulkMergeClosure
  {
    public System.Data.Entity.DbContext Context;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, ConfigureOperation);
    }
  }
  private sealed class BulkSaveConfigureOptionsClosure
  {
    public System.Data.Entity.DbContext Context;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, ConfigureOperation);
    }
  }
  private sealed class BulkSaveTransactionalOptionsClosure
  {
    public System.Data.Entity.DbContext Context;
    public bool UseTransaction;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, UseTransaction, ConfigureOperation);
    }
  }
  /// <summary>
  /// Execute calls BulkSaveChanges with the flag and callback.
  /// </summary>
  private sealed class BulkReadClosure
  {
    public System.Data.Entity.DbContext Context;
    public bool UseTransaction;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, UseTransaction, ConfigureOperation);
    }
  }
  /// <summary>
  /// Options is turned into a delegate only when Execute runs, so changes made to Options before
  /// then still apply; a null Options throws NullReferenceException at that point.
  /// </summary>
  private sealed class BulkOperationClosure
  {
    public System.Data.Entity.DbContext Context;
    public GarbeNia.BulkOperationOptions Options;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, Options.GetOperationDelegate());
    }
  }
  private sealed class BulkSaveConfigureBuilderClosure
  {
    public System.Data.Entity.DbContext Context;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, ConfigureOperation);
    }
  }
  /// <summary>
  /// Like BulkOperationClosure but also passes the transaction flag, and it also defers
  /// GetOperationDelegate until Execute.
  /// </summary>
  private sealed class BulkFlagClosure
  {
    public System.Data.Entity.DbContext Context;
    public bool UseTransaction;
    public GarbeNia.BulkOperationOptions Options;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, UseTransaction, Options.GetOperationDelegate());
    }
  }
  private sealed class BulkFlagTokenClosure
  {
    public System.Data.Entity.DbContext Context;
    public bool UseTransaction;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSaveChanges(Context, UseTransaction, ConfigureOperation);
    }
  }
  /// <summary>
  /// Shared state for building data-reader rows from an entity list matched by CLR type; the caller
  /// sets every field before any method runs.
  /// </summary>
  private sealed class ReaderBuildContext<T0>
  {
    public System.Type EntityType;
    public System.Data.Entity.DbContext Context;
    public List<T0> Entities;
    public SchemaEntityType EntityModel;
    public List<object> KeyValues;
    public bool IncludeNulls;
    public List<string> PropertyNames;
    public bool IncludeAll;
    public EntityDataReader PropertyMap;
    /// <summary>
    /// Matches on the simple type name only, so a model named Order matches both Sales.Order and
    /// Archive.Order.
    /// </summary>
    internal bool MatchesEntityName(SchemaEntityType entityModel)
    {
      return entityModel.Name == EntityType.Name;
    }
    /// <summary>
    /// Used as an exclusion filter; a null entity throws NullReferenceException from GetType.
    /// </summary>
    internal bool IsNotOfEntityType(T0 entity)
    {
      // Compares the entity's runtime type, unwrapping proxies, with the stored type.
      return ObjectContext.GetObjectType(entity.GetType()) != EntityType;
    }
    /// <summary>
    /// Builds a row from the reader's current position and passes every captured setting unchanged
    /// to ScalarMappingBuilder.BuildEntityRow.
    /// </summary>
    internal ReaderRow CreateBatch(EntityDataReader reader)
    {
      return ScalarMappingBuilder.BuildEntityRow<T0>(Context, Entities, reader, EntityModel, reader.position, KeyValues, IncludeNulls, PropertyNames, IncludeAll);
    }
    /// <summary>
    /// Looks up the accessor by name on each call and writes to the entity at index; an index
    /// outside Entities throws ArgumentOutOfRangeException.
    /// </summary>
    internal void SetPropertyValue(int index, string propertyName, object value)
    {
      T0 entity = Entities[index];
      PropertyMap.GetAccessor(propertyName).SetValue(entity, value);
    }
    /// <summary>
    /// Returns the entity as object for callers that work without T0.
    /// </summary>
    internal object GetEntity(int index)
    {
      return Entities[index];
    }
  }
  /// <summary>
  /// Same role as ReaderBuildContext, but it matches the model by a stored name string instead of a
  /// CLR type and has no type filter.
  /// </summary>
  private sealed class NamedReaderBuildContext<T0>
  {
    public string EntityName;
    public System.Data.Entity.DbContext Context;
    public List<T0> Entities;
    public SchemaEntityType EntityModel;
    public List<object> KeyValues;
    public bool IncludeNulls;
    public List<string> PropertyNames;
    public bool IncludeAll;
    public EntityDataReader PropertyMap;
    internal bool MatchesEntityName(SchemaEntityType entityModel)
    {
      return entityModel.Name == EntityName;
    }
    internal ReaderRow CreateBatch(EntityDataReader reader)
    {
      return ScalarMappingBuilder.BuildEntityRow<T0>(Context, Entities, reader, EntityModel, reader.position, KeyValues, IncludeNulls, PropertyNames, IncludeAll);
    }
    internal void SetPropertyValue(int index, string propertyName, object value)
    {
      T0 entity = Entities[index];
      PropertyMap.GetAccessor(propertyName).SetValue(entity, value);
    }
    internal object GetEntity(int index)
    {
      return Entities[index];
    }
  }
  /// <summary>
  /// Carries only the type, for matching a model entry by simple name.
  /// </summary>
  private sealed class DataSetBuildContext<T0>
  {
    public System.Type EntityType;
    internal bool MatchesEntityName(SchemaEntityType entityModel)
    {
      return entityModel.Name == EntityType.Name;
    }
  }
  /// <summary>
  /// True only when the proxy-unwrapped runtime type equals ExpectedType exactly, so an entity of a
  /// derived type does not match.
  /// </summary>
  private sealed class ExpectedTypeClosure<T0>
  {
    public System.Type ExpectedType;
    internal bool IsExpectedType(T0 entity)
    {
      return ObjectContext.GetObjectType(entity.GetType()) == ExpectedType;
    }
  }
  private sealed class TableBuildContext<T0>
  {
    public System.Type EntityType;
    internal bool MatchesEntityName(SchemaEntityType entityModel)
    {
      return entityModel.Name == EntityType.Name;
    }
    /// <summary>
    /// Exact-type test, so derived entity types count as not of this type; a null entity throws.
    /// </summary>
    internal bool IsNotOfEntityType(T0 entity)
    {
      return ObjectContext.GetObjectType(entity.GetType()) != EntityType;
    }
  }
  /// <summary>
  /// Name-only counterpart of the type-based MatchesEntityName predicates.
  /// </summary>
  private sealed class EntityNameClosure<T0>
  {
    public string EntityName;
    internal bool MatchesEntityName(SchemaEntityType entityModel)
    {
      return entityModel.Name == EntityName;
    }
  }
  private sealed class ContextConfigureClosure<T0> where T0 : System.Data.Entity.DbContext
  {
    public Action<T0> ConfigureContext;
    /// <summary>
    /// The cast throws InvalidCastException when the context is not a T0, and a null
    /// ConfigureContext throws NullReferenceException.
    /// </summary>
    internal void InvokeConfigureContext(System.Data.Entity.DbContext context)
    {
      ConfigureContext((T0)context);
    }
  }
  private sealed class BulkInsertClosure<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkInsert<T0>(Context, Entities, ConfigureOperation);
    }
  }
  /// <summary>
  /// Bridges a typed EntityBulkOperation to the untyped BulkOperation callback used by the
  /// pipeline.
  /// </summary>
  private sealed class BulkMergeState<T0> where T0 : class
  {
    public Z.EntityFramework.Extensions.EntityBulkOperation<T0> Operation;
    public Action<GarbeNia.BulkOperation> IncludeGraphBuilder;
    /// <summary>
    /// ForwardOperation runs first, then IsBatchMode and IncludeGraphOperationBuilder are assigned,
    /// so anything ForwardOperation set on those two properties is overwritten.
    /// </summary>
    internal void Configure(GarbeNia.BulkOperation operation)
    {
      Operation.ForwardOperation(operation);
      operation.IsBatchMode = true;
      operation.IncludeGraphOperationBuilder = IncludeGraphBuilder;
    }
  }
  /// <summary>
  /// Execute calls BulkMerge with the captured entities and callback.
  /// </summary>
  private sealed class BulkInsertClosure2<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkMerge<T0>(Context, Entities, ConfigureOperation);
    }
  }
  /// <summary>
  /// Execute calls BulkSynchronize with the captured entities and callback.
  /// </summary>
  private sealed class BulkSynchronizeClosure<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkSynchronize<T0>(Context, Entities, ConfigureOperation);
    }
  }
  private sealed class BulkUpdateContext<T0> where T0 : class
  {
    public Z.EntityFramework.Extensions.EntityBulkOperation<T0> Operation;
    public Action<GarbeNia.BulkOperation> IncludeGraphBuilder;
    /// <summary>
    /// Same sequence as BulkMergeState.Configure, but it forces IsStreaming on instead of
    /// IsBatchMode.
    /// </summary>
    internal void Configure(GarbeNia.BulkOperation operation)
    {
      Operation.ForwardOperation(operation);
      operation.IsStreaming = true;
      operation.IncludeGraphOperationBuilder = IncludeGraphBuilder;
    }
  }
  /// <summary>
  /// Execute calls BulkUpdate with the captured entities and callback.
  /// </summary>
  private sealed class BulkUpdateClosure<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkUpdate<T0>(Context, Entities, ConfigureOperation);
    }
  }
  /// <summary>
  /// Returns DeleteFromQuery's int result unchanged.
  /// </summary>
  private sealed class DeleteQueryClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    internal int Execute()
    {
      return DbContextExtensions.DeleteFromQuery<T0>(Query);
    }
  }
  private sealed class DeleteQueryAsyncClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public CancellationToken CancellationToken;
    /// <summary>
    /// Runs synchronously on whatever thread calls it, passing a null callback and the captured
    /// token.
    /// </summary>
    internal int Execute()
    {
      return DbContextExtensions.ExecuteDeleteFromQuery<T0>(Query, null, CancellationToken);
    }
  }
  private sealed class DeleteQueryConfigureClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.DeleteFromQuery<T0>(Query, ConfigureOperation);
    }
  }
  /// <summary>
  /// Like DeleteQueryAsyncClosure but forwards the captured callback instead of null.
  /// </summary>
  private sealed class BulkRunContext<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    public CancellationToken CancellationToken;
    internal int Execute()
    {
      return DbContextExtensions.ExecuteDeleteFromQuery<T0>(Query, ConfigureOperation, CancellationToken);
    }
  }
  /// <summary>
  /// Calls the expression overload of UpdateFromQuery; QueryCountContext makes exactly the same
  /// call.
  /// </summary>
  private sealed class QueryProjectionContext<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, T0>> UpdateExpression;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateExpression);
    }
  }
  private sealed class QueryCountContext<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, T0>> UpdateExpression;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateExpression);
    }
  }
  private sealed class UpdateQueryConfigureClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, T0>> UpdateExpression;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateExpression, ConfigureOperation);
    }
  }
  private sealed class UpdateQueryConfigureAsyncClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, T0>> UpdateExpression;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateExpression, ConfigureOperation);
    }
  }
  /// <summary>
  /// The expando's members are handed whole to UpdateFromQuery.
  /// </summary>
  private sealed class UpdateQueryValuesClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public ExpandoObject Values;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values);
    }
  }
  /// <summary>
  /// Makes the same call as UpdateQueryValuesClosure.
  /// </summary>
  private sealed class UpdateQueryValuesAsyncClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public ExpandoObject Values;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values);
    }
  }
  private sealed class UpdateQueryValuesConfigureClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public ExpandoObject Values;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values, ConfigureOperation);
    }
  }
  private sealed class UpdateQueryValuesConfigureAsyncClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public ExpandoObject Values;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values, ConfigureOperation);
    }
  }
  /// <summary>
  /// Dictionary overload: each key names a property and each value is what the caller supplied for
  /// it.
  /// </summary>
  private sealed class UpdateQueryDictionaryClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public IDictionary<string, object> Values;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values);
    }
  }
  private sealed class UpdateQueryDictionaryAsyncClosure<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public IDictionary<string, object> Values;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values);
    }
  }
  /// <summary>
  /// Execute calls UpdateFromQuery with the dictionary and callback; BulkInsertCancellableWorker
  /// makes the same call.
  /// </summary>
  private sealed class BulkInsertWorker<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public IDictionary<string, object> Values;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values, ConfigureOperation);
    }
  }
  private sealed class BulkInsertCancellableWorker<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public IDictionary<string, object> Values;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, Values, ConfigureOperation);
    }
  }
  /// <summary>
  /// Calls the UpdateFromQuery overload that takes a per-entity selector of type Func&lt;T0,
  /// object&gt;.
  /// </summary>
  private sealed class ExpressionWorker<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, object>> UpdateColumns;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateColumns);
    }
  }
  private sealed class ExpressionCancellableWorker<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, object>> UpdateColumns;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateColumns);
    }
  }
  private sealed class ExpressionOperationWorker<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, object>> UpdateColumns;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateColumns, ConfigureOperation);
    }
  }
  /// <summary>
  /// Closure that BulkDeleteAsyncState runs on the thread pool.
  /// </summary>
  private sealed class BulkDeleteClosure2<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.BulkDelete<T0>(Context, Entities, ConfigureOperation);
    }
  }
  private sealed class ExpressionOperationCancellableWorker<T0> where T0 : class
  {
    public IQueryable<T0> Query;
    public Expression<Func<T0, object>> UpdateColumns;
    public Action<GarbeNia.BulkOperation> ConfigureOperation;
    internal int Execute()
    {
      return DbContextExtensions.UpdateFromQuery<T0>(Query, UpdateColumns, ConfigureOperation);
    }
  }
  private sealed class BulkOperationFactoryClosure<T0> where T0 : class
  {
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> Configure;
    /// <summary>
    /// Configure is read into a local once, so the null check and the call use the same delegate.
    /// </summary>
    internal void Invoke2(Z.EntityFramework.Extensions.EntityBulkOperation<T0> operation)
    {
      Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> configure = Configure;
      if (configure != null)
      {
        configure(operation);
      }
      // Assigned after the user callback, so IsSqlServer ends up true whatever the callback set.
      operation.IsSqlServer = true;
    }
  }
  /// <summary>
  /// Execute calls SingleDelete for the one captured entity.
  /// </summary>
  private sealed class EntityBulkSaveContext<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public T0 Entity;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.SingleDelete<T0>(Context, Entity, ConfigureOperation);
    }
  }
  /// <summary>
  /// Execute calls SingleInsert for the one captured entity.
  /// </summary>
  private sealed class EntityBulkUpdateContext<T0> where T0 : class
  {
    public System.Data.Entity.DbContext Context;
    public T0 Entity;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    internal void Execute()
    {
      DbContextExtensions.SingleInsert<T0>(Context, Entity, ConfigureOperation);
    }
  }
  /// <summary>
  /// Runs BulkDelete on the thread pool and completes Builder's task. State is 0 while the worker
  /// task is awaited and -2 once finished, and any other value starts the work.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct BulkDeleteAsyncState<T0> : IAsyncStateMachine where T0 : class
  {
    public int State;
    public AsyncTaskMethodBuilder Builder;
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    public CancellationToken CancellationToken;
    private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;
    void IAsyncStateMachine.MoveNext()
    {
      // Read once so the branch below sees the value as it was on entry.
      int state = State;
      try
      {
        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
        if (state != 0)
        {
          // The fields are copied into a heap closure because the delegate given to Task.Run must
          // outlive this struct's current copy.
          BulkDeleteClosure2<T0> closure = new BulkDeleteClosure2<T0> { Context = Context, Entities = Entities, ConfigureOperation = ConfigureOperation };
          // The caller's callback is replaced by a version combined with the token before the
          // worker starts.
          closure.ConfigureOperation = BulkOperationExtensions.WithCancellation2<T0>(closure.ConfigureOperation, CancellationToken);
          // Task.Run also receives the token, so if it is already cancelled the worker never
          // starts and GetResult throws OperationCanceledException. ConfigureAwait(false) lets the
          // continuation run on any thread.
          awaiter = Task.Run(new Action(closure.Execute), CancellationToken).ConfigureAwait(false).GetAwaiter();
          if (!awaiter.IsCompleted)
          {
            // State and awaiter must be stored before AwaitUnsafeOnCompleted, which boxes this
            // struct on first suspension; the resumed copy reads both from the box.
            State = 0;
            Awaiter = awaiter;
            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
            return;
          }
        }
        else
        {
          // On resume, the saved awaiter is taken and the field is reset so the finished task is
          // not kept referenced; -1 marks the machine as running.
          awaiter = Awaiter;
          Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
          State = -1;
        }
        // Rethrows any exception from the worker, cancellation included, into the catch below.
        awaiter.GetResult();
      }
      catch (Exception exception)
      {
        // -2 marks completion; SetException faults the task, or marks it cancelled when the
        // exception is an OperationCanceledException.
        State = -2;
        Builder.SetException(exception);
        return;
      }
      State = -2;
      Builder.SetResult();
    }
    /// <summary>
    /// Called by the builder to hand over the boxed copy that later resumptions use.
    /// </summary>
    [DebuggerHidden]
    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
    {
      Builder.SetStateMachine(stateMachine);
    }
  }
  /// <summary>
  /// Same states and steps as BulkDeleteAsyncState, except that the worker runs BulkInsert through
  /// BulkInsertClosure.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct BulkInsertAsyncState<T0> : IAsyncStateMachine where T0 : class
  {
    public int State;
    public AsyncTaskMethodBuilder Builder;
    public System.Data.Entity.DbContext Context;
    public IEnumerable<T0> Entities;
    public Action<Z.EntityFramework.Extensions.EntityBulkOperation<T0>> ConfigureOperation;
    public CancellationToken CancellationToken;
    private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;
    void IAsyncStateMachine.MoveNext()
    {
      int state = State;
      try
      {
        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
        if (state != 0)
        {
          BulkInsertClosure<T0> closure = new BulkInsertClosure<T0> { Context = Context, Entities = Entities, ConfigureOperation = ConfigureOperation };
          // Combined with the token before Task.Run, as in the delete machine.
          closure.ConfigureOperation = BulkOperationExtensions.WithCancellation2<T0>(closure.ConfigureOperation, CancellationToken);
          awaiter = Task.Run(new Action(closure.Execute), CancellationToken).ConfigureAwait(false).GetAwaiter();
          if (!awaiter.IsCompleted)
          {
            State = 0;
            Awaiter = awaiter;
            // Suspends here; the boxed copy resumes with State 0 and reads Awaiter.
            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
            return;
          }
        }
        else
        {
          awaiter = Awaiter;
          Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
          State = -1;
        }
        awaiter.GetResult();
      }
      catch (Exception exception)
      {
        State = -2;
        Builder.SetException(exception);
        return;
      }
      State = -2;
      Builder.SetResult();
    }
    [DebuggerHidden]
    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
    {
      Builder.SetStateMachine(stateMachine);
    }
  }
}
