using System.Reflection;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ProviderAssembly until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ProviderAssemblyBinder
    {
        internal Assembly ProviderAssembly3;

        internal void ApplyProviderAssembly(BulkOperation bulkOperation)
        {
            bulkOperation.ProviderAssembly = ProviderAssembly3;
        }
    }
}
