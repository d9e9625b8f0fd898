using GarbeNia;

namespace SelnoRen.Plus;

/// <summary>Builders of bulk options shared by the extension methods.</summary>
internal static class BulkOptionsHelper
{
    /// <summary>
    /// Wraps an options builder so that the operation also runs as a Single action, on one row.
    /// </summary>
    internal static Action<BulkOperation> ForSingleItem(Action<BulkOperation> bulkOptionsBuilder)
    {
        return bulkOperation =>
        {
            bulkOptionsBuilder?.Invoke(bulkOperation);
            bulkOperation.SetSingle();
        };
    }
}
