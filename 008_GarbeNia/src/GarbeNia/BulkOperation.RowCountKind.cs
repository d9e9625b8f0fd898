/*
 * Nests an internal enum in the partial BulkOperation class that names operation kinds by fixed
 * integer values.
 */
using System;

namespace GarbeNia
{
    /// <summary>
    /// Represent a bulk operation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        internal enum RowCountKind
        {
            Unset = 0,
            Insert = 1,
            Update = 2,
            Delete = 3,
            Merge = 4
        }
    }
}
