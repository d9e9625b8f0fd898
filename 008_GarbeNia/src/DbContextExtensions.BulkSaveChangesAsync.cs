using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>A database context extensions.</summary>
public static partial class DbContextExtensions
{
   /// <summary>Pulls the modified and unchanged entries from the state manager and validates them.</summary>
   internal static void PullAndValidateEntries(DbContext @this)
   {
      ObjectContext ctx = ((IObjectContextAdapter)@this).ObjectContext;
      object connection = null;
      object translator = null;
      // The adapter is read from the object context and given the DbContext's entity connection,
      // so the translator built next works against the same connection the context uses.
      connection = GetRealType(ctx).GetField("_adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ctx);
      GetRealType(ctx).Assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter").GetProperty("Connection").SetValue(connection, @this.Database.GetEntityConnection(), null);
      // The translator is built on that adapter. The following steps rely on its state, so they
      // must run in the order shown: modified entries, then unchanged entries, then the constraint
      // check, then the cycle check.
      translator = Activator.CreateInstance(GetRealType(ctx).Assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator"), connection);
      // Public and NonPublic are both searched because these members are found by name on internal
      // framework types.
      var methodInfo = translator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      try
      {
            // Reflection wraps any exception thrown by the target in a TargetInvocationException.
            // The real failure is therefore read from InnerException below.
            methodInfo.Invoke(translator, null);
      }
      catch (Exception ex)
      {
            if (ex.InnerException is UpdateException)
            {
                // An UpdateException is passed through the internal context's WrapUpdateException.
                // The caller then receives the same wrapped exception type a normal save would
                // throw, not the raw update failure.
                object wrapper = typeof(System.Data.Entity.DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                var method = wrapper.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)method.Invoke(wrapper, new[] { ex.InnerException });
            }

            // Any other failure is rethrown as the inner exception, so callers never see the
            // reflection wrapper.
            throw ex.InnerException;
      }

      // Unchanged entries are pulled only after modified entries have been pulled without error.
      // No exception handling is applied here, so a failure surfaces as the reflection wrapper.
      translator.GetType().GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(translator, null);

      // The constraint validator is read from the translator after both pulls. It checks the
      // entries those pulls gathered.
      object sic = translator.GetType().GetField("_constraintValidator", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(translator);
      var validateConstraintsMethod = sic.GetType().GetMethod("ValidateConstraints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

      try
      {
            // A constraint failure is unwrapped and converted by the same rules as the pull step
            // above.
            validateConstraintsMethod.Invoke(sic, null);
      }
      catch (Exception ex)
      {
            if (ex.InnerException is UpdateException)
            {
                object context = typeof(System.Data.Entity.DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                var method = context.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)method.Invoke(context, new[] { ex.InnerException });
            }

            throw ex.InnerException;
      }

      // The key manager holds the key relationships gathered by the pulls. The acyclic check below
      // needs them to be complete.
      object d = translator.GetType().GetProperty("KeyManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(translator, null);
      // The empty Type array selects the parameterless overload of the cycle check.
      var validateGraphMethod = d.GetType().GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance,
         null, new Type[] { }, null);

      try
      {
            // A reference cycle among the pulled entries is reported as an UpdateException. It is
            // then wrapped the same way as the failures above.
            validateGraphMethod.Invoke(d, null);
      }
      catch (Exception ex)
      {
            if (ex.InnerException is UpdateException)
            {
                object context = typeof(System.Data.Entity.DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                var method = context.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)method.Invoke(context, new[] { ex.InnerException });
            }

            throw ex.InnerException;
      }
   }

   /// <summary>Pulls the modified and unchanged entries from the state manager and validates them.</summary>
   internal static void PullAndValidateEntriesBySchema(DbContext @this)
   {
      // This variant repeats the same pull and validate sequence. It differs in resolving types
      // from the context's own runtime type.
      ObjectContext ctx = ((IObjectContextAdapter)@this).ObjectContext;
      object connection = null;
      object translator = null;
      // The adapter field is looked up on ctx.GetType() directly, not on the type returned by
      // GetRealType.
      connection = ctx.GetType().GetField("_adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ctx);
      ctx.GetType().Assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter").GetProperty("Connection").SetValue(connection, @this.Database.GetEntityConnection(), null);
      translator = Activator.CreateInstance(ctx.GetType().Assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator"), connection);
      var methodInfo = translator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      try
      {
         // The same unwrap and convert rules as in PullAndValidateEntries apply to each invoke in
         // this method.
         methodInfo.Invoke(translator, null);
      }
      catch (Exception ex)
      {
            if (ex.InnerException is UpdateException)
            {
                object wrapper = typeof(System.Data.Entity.DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                var method = wrapper.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)method.Invoke(wrapper, new[] { ex.InnerException });
            }

            throw ex.InnerException;
      }

      translator.GetType().GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(translator, null);

      object sic = translator.GetType().GetField("_constraintValidator", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(translator);
      var validateConstraintsMethod = sic.GetType().GetMethod("ValidateConstraints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

      try
      {
            validateConstraintsMethod.Invoke(sic, null);
      }
      catch (Exception ex)
      {
            if (ex.InnerException is UpdateException)
            {
                object context = typeof(System.Data.Entity.DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                var method = context.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)method.Invoke(context, new[] { ex.InnerException });
            }

            throw ex.InnerException;
      }

      object d = translator.GetType().GetProperty("KeyManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(translator, null);
      var validateGraphMethod = d.GetType().GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance,
         null, new Type[] { }, null);

      try
      {
            validateGraphMethod.Invoke(d, null);
      }
      catch (Exception ex)
      {
            if (ex.InnerException is UpdateException)
            {
                object context = typeof(System.Data.Entity.DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
                var method = context.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)method.Invoke(context, new[] { ex.InnerException });
            }

            throw ex.InnerException;
      }
   }

   /// <summary>
   /// A DbContext extension method that asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">The @this to act on.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this)
   {
      // The synchronous BulkSaveChanges runs on a task started by Task.Factory.StartNew. The
      // context is used from that task, so it should not be touched elsewhere until the returned
      // task completes.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this));
   }

   /// <summary>
   /// A DbContext extension method that asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">           The @this to act on.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, CancellationToken cancellationToken)
   {
      // The token is checked only before the task starts. Once BulkSaveChanges is running,
      // cancelling does not stop it.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this), cancellationToken);
   }

   /// <summary>
   /// A DbContext extension method that asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">                           The @this to act on.</param>
   /// <param name="useEntityFrameworkPropagation">true to use entity framework propagation.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation)
   {
      // The propagation flag is passed unchanged to the synchronous overload.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, useEntityFrameworkPropagation));
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">                           The @this to act on.</param>
   /// <param name="useEntityFrameworkPropagation">true to use entity framework propagation.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, CancellationToken cancellationToken)
   {
      // Cancellation only prevents the start. A save already in progress runs to completion.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, useEntityFrameworkPropagation), cancellationToken);
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">               The @this to act on.</param>
   /// <param name="bulkOperationFactory">The bulk operation factory.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, Action<BulkOperation> bulkOperationFactory)
   {
      // The factory action is handed to the synchronous overload, which decides when to apply it
      // to each bulk operation.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, bulkOperationFactory));
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">               The @this to act on.</param>
   /// <param name="bulkOperationFactory">The bulk operation factory.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
   {
      // The token affects scheduling only. It is not passed to BulkSaveChanges.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, bulkOperationFactory), cancellationToken);
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">                           The @this to act on.</param>
   /// <param name="useEntityFrameworkPropagation">true to use entity framework propagation.</param>
   /// <param name="bulkOperationFactory">The bulk operation factory.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
   {
      // Both the propagation flag and the factory action are forwarded together to the matching
      // synchronous overload.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, useEntityFrameworkPropagation, bulkOperationFactory));
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">                           The @this to act on.</param>
   /// <param name="useEntityFrameworkPropagation">true to use entity framework propagation.</param>
   /// <param name="bulkOperationFactory">The bulk operation factory.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
   {
      // The token only guards the start of the task. The flag and the factory action go to the
      // synchronous save unchanged.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, useEntityFrameworkPropagation, bulkOperationFactory), cancellationToken);
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">   The @this to act on.</param>
   /// <param name="options">Options for controlling the operation.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, BulkOperationOptions options)
   {
      // The options object is forwarded to the synchronous save. It is not copied first, so
      // changes made to it before the task runs may be observed.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, options));
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">   The @this to act on.</param>
   /// <param name="options">Options for controlling the operation.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, BulkOperationOptions options, CancellationToken cancellationToken)
   {
      // Cancelling after the task has started has no effect on the save.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, options), cancellationToken);
   }

   /// <summary>
   /// A DbContext extension method than can asynchronously bulk save changes.
   /// </summary>
   /// <param name="this">                           The @this to act on.</param>
   /// <param name="useEntityFrameworkPropagation">true to use entity framework propagation.</param>
   /// <param name="options">Options for controlling the operation.</param>
   /// <returns>A Threading.Tasks.Task.</returns>
   public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options)
   {
      // This overload has no cancellation variant. The flag and the options are forwarded as
      // given.
      await Task.Factory.StartNew(() => BulkSaveChanges(@this, useEntityFrameworkPropagation, options));
   }
}
