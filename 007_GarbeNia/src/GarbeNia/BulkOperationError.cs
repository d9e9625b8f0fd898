using System;

namespace GarbeNia
{
    /// <summary>A record the operation could not write, and why, when errors are collected.</summary>
    public class BulkOperationError
    {
        public object Record { get; set; }
        public Exception Exception { get; set; }
    }
}
