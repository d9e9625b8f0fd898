/*
 * Reads an executed command's results asynchronously and checks the affected-row count. When
 * hasReader is true for the command tree of ItemType, it reads at most one row. It matches each
 * column by name to a structural member, reads the value and passes it to addGeneratedValue. It
 * stores it in Context.Values under the member's identifier, then validates the row count (0 or
 * 1). Otherwise the first column of a single returned row is taken as the count, and a missing row
 * throws.
 */
using Z.EntityFramework.Extensions;
using System;
using System.Data.Common;
using System.Threading.Tasks;

internal partial class AsyncFieldLoader
{
    private sealed partial class AsyncMethods
    {
        internal async Task ReadResultAsync(DbDataReader reader)
        {
            if (hasReader(getCommandTree(ItemType)))
            {
                var rowCount = 0;

                // The row is read once, not looped, so rowCount reaches at most 1 before
                // validateRowsAffected.
                if (await reader.ReadAsync(Context.CancelToken).ConfigureAwait(false))
                {
                    rowCount++;

                    dynamic entry = getAllStructuralMembers(getStructuralType2(getUpdateCommandCurrentValues(ItemType)));

                    // Read all columns of the current row
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i);
                        // entry is dynamic, so this lookup by column name is resolved at runtime.
                        var column = entry[name];
                        object value = null;

                        var isValid = isSpatialType(column.TypeUsage);

                        // Null values in isSpatialType columns skip the spatial conversion and are
                        // read through GetFieldValueAsync instead.
                        if (isValid && !reader.IsDBNull(i))
                        {
                            value = await getSpatialValueAsync(getMetadataWorkspace(Context.Owner.bulkTarget), reader, column.TypeUsage, i, Context.CancelToken).ConfigureAwait(false);
                        }
                        else
                        {
                            value = await reader.GetFieldValueAsync<object>(i).ConfigureAwait(false);
                        }

                        var index = entry.IndexOf(column);
                        var item = getMemberValue(getUpdateCommandCurrentValues(ItemType), index);
                        addGeneratedValue(Context.Source, item, value);

                        var key = getIdentifier(item);

                        // Values are still passed to addGeneratedValue above, but only those with
                        // a non-null identifier are added to Context.Values.
                        if (getNullIdentifier() != key)
                        {
                            Context.Values.Add(key, value);
                        }
                    }
                }

                validateRowsAffected(Context.Owner.bulkTarget, rowCount, Source);
            }
            else
            {
                // A reader of this type name ends the method with no row-count validation.
                if (reader.GetType().Name == "NullDataReader")
                {
                    return;
                }

                if (await reader.ReadAsync(Context.CancelToken).ConfigureAwait(false))
                {
                    var rowCount = reader.GetInt32(0);
                    validateRowsAffected(Context.Owner.bulkTarget, rowCount, Source);
                }
                else
                {
                    throw new Exception(ErrorMessages.NoRowReturned);
                }
            }
        }
    }
}
