/*
 * Maps what a database reader returns after a modification command onto result collections, then
 * checks the affected-row count. When the command tree has a reader, each column of the first row
 * is matched by name to a structural member, converted (spatial columns through the metadata
 * workspace), and recorded as a generated value and by identifier. Otherwise the first column of
 * the first row supplies the count.
 */
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using System.Threading;

internal partial class AsyncFieldLoader
{
   private sealed partial class CommandContextPair
   {
      internal void MapRow(System.Data.Common.DbDataReader i)
      {
         // Chooses between reading generated column values and reading a single row count.
         if (AsyncFieldLoader.hasReader(AsyncFieldLoader.getCommandTree(ItemType)))
         {
            // Counts at most one row: one row read gives 1, an empty reader gives 0, and either
            // goes to validation.
            var recordAffected = 0;

            // try to read result
            if (i.Read())
            {
               recordAffected++;

               dynamic properties = AsyncFieldLoader.getAllStructuralMembers(AsyncFieldLoader.getStructuralType2(AsyncFieldLoader.getUpdateCommandCurrentValues(ItemType)));

               // read each result column
               for (var c = 0; c < i.FieldCount; c++)
               {
                  var columnName = i.GetName(c);
                  dynamic column = properties[columnName];
                  dynamic value = null;

                  // Null spatial columns skip conversion and take the reader's raw value.
                  if (AsyncFieldLoader.isSpatialType(column.TypeUsage) && !i.IsDBNull(c))
                     value = AsyncFieldLoader.getSpatialValue(AsyncFieldLoader.getMetadataWorkspace(Context.Owner.bulkTarget), i, column.TypeUsage, c);
                  else
                     value = i.GetValue(c);

                  // The member's position selects the matching current value to pair with the
                  // column value.
                  dynamic position = properties.IndexOf(column);
                  dynamic indexedValue = AsyncFieldLoader.getMemberValue(AsyncFieldLoader.getUpdateCommandCurrentValues(ItemType), position);

                  AsyncFieldLoader.addGeneratedValue(Context.Results, indexedValue, value);

                  dynamic index = AsyncFieldLoader.getIdentifier(indexedValue);

                  // Values whose identifier equals the null identifier are kept out of the keyed
                  // results.
                  if (AsyncFieldLoader.getNullIdentifier() != index)
                     Context.ResultsByKey.Add(index, value);
               }
            }

            AsyncFieldLoader.validateRowsAffected(Context.Owner.bulkTarget, recordAffected, Key);
         }
         else
         {
            // A reader whose type name matches this string is neither read nor validated.
            if (i.GetType().Name != "NullDataReader")
            {
               if (i.Read())
               {
                  var recordAffected = i.GetInt32(0);
                  AsyncFieldLoader.validateRowsAffected(Context.Owner.bulkTarget, recordAffected, Key);
                  return;
               }

               // A count was expected, so an empty reader is an error.
               throw new Exception(ErrorMessages.NoRowReturned);
            }
         }
      }
   }

   private sealed class AsyncRowContext
   {
      public CancellationToken CancelToken;
      public AsyncFieldLoader Owner;
      public object Source;
      public Dictionary<int, object> Values;
   }

   private sealed partial class AsyncMethods
   {
      public object Source;
      public object ItemType;
      public AsyncFieldLoader.AsyncRowContext Context;
   }
}
