using System;
using System.Collections.Generic;
using GarbeNia;
using System.Data.Entity;

namespace Z.EntityFramework.Extensions{
   /// <summary>
   ///     Represents an Entity Framework Extensions manager which permit to call internal method without reflection.
   /// </summary>
   public class PublicInternalBulkOperationManager{
      #region Method

      /// <summary>
      ///     Provides a mechanism for casting <see cref="BulkOperation{object}" /> to <see cref="BulkOperation{T}" />.
      /// </summary>
      /// <typeparam name="T">The type of object represented by the DbSet.</typeparam>
      /// <param name="this">The BulkOperation to cast.</param>
      /// <param name="context">The context.</param>
      /// <param name="list">
      ///     A <see cref="IList" /> object in which each element is mapped to a column of the table. A nested
      ///     list generates multiple rows.
      /// </param>
      /// <param name="isManager">If true, permit to enable In-Memory mode</param>
      /// <param name="entitiesToUpdate">The entities to update.</param>
      /// <param name="type">The type.</param>
      /// <param name="typeName">The type <see cref="System.String" />.</param>
      public static void BulkInsertCast<T>(BulkOperation<object> @this, DbContext context, List<object> list, bool isManager,
          List<object> entitiesToUpdate = null, Type type = null, string typeName = null) where T : class{
         // A job that truncates first is rejected before any typed job is built, so nothing is
         // copied or sent to the context when TruncateFirst is set.
         if (@this.TruncateFirst){
            throw new Exception(ExceptionMessages.IncludeGraphUntypedMessage);
         }

         var newOperations = new BulkOperation<T>();

         // CopySettingsTo runs first and the four flags below are assigned after it, so for these
         // properties the values read from the untyped job are the ones the typed job ends with.
         @this.CopySettingsTo(newOperations);
         newOperations.IsLocked = @this.IsLocked;
         newOperations.IsSerialized = @this.IsSerialized;
         newOperations.IsOrdered = @this.IsOrdered;
         // The include-graph builder is passed as the same reference, not rebuilt, so the typed
         // job uses the builder set on the untyped job.
         newOperations.IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder;
         // The list is converted with its Capacity rather than its Count as the size, so a list of
         // 3 items created with capacity 16 passes 16.
         BulkOperationHelper.InsertMappedEntitiesWithOutput<T>(newOperations, context, ObjectConversionExtensions.ToListOptimized<object>(list, list.Capacity), isManager, entitiesToUpdate, type, typeName);
      }

      /// <summary>
      ///     Provides a mechanism for casting <see cref="BulkOperation{object}" /> to <see cref="BulkOperation{T}" />.
      /// </summary>
      /// <typeparam name="T">The type of object represented by the DbSet.</typeparam>
      /// <param name="this">The BulkOperation to cast.</param>
      /// <param name="context">The context.</param>
      /// <param name="list">
      ///     A <see cref="IList" /> object in which each element is mapped to a column of the table. A nested
      ///     list generates multiple rows.
      /// </param>
      /// <param name="isManager">If true, permit to enable In-Memory mode</param>
      /// <param name="type">The type.</param>
      /// <param name="typeName">The type <see cref="System.String" />.</param>
      public static void BulkMergeCast<T>(BulkOperation<object> @this, DbContext context, List<object> list, bool isManager, Type type = null, string typeName = null)
          where T : class{
         // The same TruncateFirst rule as for insert applies, and it throws before any work is
         // done.
         if (@this.TruncateFirst){
            throw new Exception(ExceptionMessages.IncludeGraphUntypedMessage);
         }

         var newOperations = new BulkOperation<T>();

         // The settings are copied in the same order as for insert, so the three bulk methods
         // build typed jobs with the same settings.
         @this.CopySettingsTo(newOperations);
         newOperations.IsLocked = @this.IsLocked;
         newOperations.IsSerialized = @this.IsSerialized;
         newOperations.IsOrdered = @this.IsOrdered;
         newOperations.IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder;
         BulkOperationHelper.MergeMappedEntities<T>(newOperations, context, ObjectConversionExtensions.ToListOptimized<object>(list, list.Capacity), isManager, type, typeName);
      }

      /// <summary>
      ///     Provides a mechanism for casting <see cref="BulkOperation{object}" /> to <see cref="BulkOperation{T}" />.
      /// </summary>
      /// <typeparam name="T">The type of object represented by the DbSet.</typeparam>
      /// <param name="this">The BulkOperation to cast.</param>
      /// <param name="context">The context.</param>
      /// <param name="list">
      ///     A <see cref="IList" /> object in which each element is mapped to a column of the table. A nested
      ///     list generates multiple rows.
      /// </param>
      /// <param name="isManager">If true, permit to enable In-Memory mode</param>
      /// <param name="type">The type.</param>
      /// <param name="typeName">The type <see cref="System.String" />.</param>
      public static void BulkUpdateCast<T>(BulkOperation<object> @this, DbContext context, List<object> list, bool isManager, Type type = null, string typeName = null)
          where T : class{
         // The same TruncateFirst rule as for insert applies, and it throws before any work is
         // done.
         if (@this.TruncateFirst){
            throw new Exception(ExceptionMessages.IncludeGraphUntypedMessage);
         }

         var newOperations = new BulkOperation<T>();

         // The settings are copied in the same order as for insert, so a change to this block is
         // likely needed in all three methods.
         @this.CopySettingsTo(newOperations);
         newOperations.IsLocked = @this.IsLocked;
         newOperations.IsSerialized = @this.IsSerialized;
         newOperations.IsOrdered = @this.IsOrdered;
         newOperations.IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder;
         BulkOperationHelper.UpdateMappedEntities<T>(newOperations, context, ObjectConversionExtensions.ToListOptimized<object>(list, list.Capacity), isManager, type, typeName);
      }

      /// <summary>
      ///     Create an action to execute.
      /// </summary>
      /// <typeparam name="T">Generic type parameter.</typeparam>
      /// <param name="action">The action to invoke.</param>
      /// <returns>
      ///     An action that invokes the given action with the entity bulk operation
      /// </returns>
      public static Action<EntityBulkOperation<T>> CreateAction<T>(Action<BulkOperation> action) where T : class{
         // The lambda passes the typed entity job where a general BulkOperation is expected, so
         // the returned action can be used as a callback for a typed entity job while reusing the
         // given callback.
         return i => action.Invoke(i);
      }

      #endregion
   }
}
