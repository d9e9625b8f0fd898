using System;
using System.Collections.Generic;
using GarbeNia;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Update;

/// <summary>
/// The batches a combined BulkSaveChanges (SQL Server) gathers across table groups before they run
/// as one: each part gets its own prefix ("0_", "1_"...) so the combined statements do not clash.
/// </summary>
internal class BulkSaveContext
{
    public Action<BulkOperation> Callback;

    public DbContext Context;

    public List<BulkBatch> Entries;

    public List<ModificationCommand> Commands;

    public int Counter;

    internal void Prepare(BulkOperation<object> operation)
    {
        Callback?.Invoke(operation);
        operation.IsBatchPart = true;
        operation.BatchPrefix = Counter.ToString() + "_";
        operation.UseBatchPrefix = true;
        Counter++;
    }

    /// <summary>Runs the gathered batches, then empties the lists; resetCounter restarts the prefixes.</summary>
    internal void ClearState(bool resetCounter)
    {
        BulkOperationDispatcher.ExecuteCombinedBulkSave(Context, Entries, Commands, Callback);
        Entries.Clear();
        Commands.Clear();
        if (resetCounter)
        {
            Counter = 0;
        }
    }
}
