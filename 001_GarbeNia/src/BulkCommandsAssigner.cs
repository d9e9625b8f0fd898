using System;
using System.Collections.Generic;
using GarbeNia;
using Microsoft.EntityFrameworkCore.Update;

/// <summary>
/// Hands the modification commands of one table group of a BulkSaveChanges to the bulk call that
/// saves them, after the caller's options.
/// </summary>
internal class BulkCommandsAssigner
{
    public Action<BulkOperation<object>> Callback;

    public List<ModificationCommand> Commands;

    internal void Apply(BulkOperation<object> operation)
    {
        Callback?.Invoke(operation);
        operation.ModificationCommands = Commands;
        operation.UsesModificationCommands = true;
        operation.IsBulkSaveChanges = true;
    }
}
