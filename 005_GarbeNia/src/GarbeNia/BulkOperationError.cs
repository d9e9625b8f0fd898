using System;

namespace GarbeNia
{
    /// <summary>
    /// A bulk operation error
    /// </summary>
    public class BulkOperationError
    {
        /// <summary>
        /// Exception
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Record
        /// </summary>
        public object Record { get; set; }
    }
}
