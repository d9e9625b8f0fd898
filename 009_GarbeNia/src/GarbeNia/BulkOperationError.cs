/*
 * Holds an exception together with an associated record.
 */
using System;
using System.Data.Common;

namespace GarbeNia
{
    public class BulkOperationError
    {
        public Exception Exception { get; set; }
        public object Record { get; set; }
    }
}
