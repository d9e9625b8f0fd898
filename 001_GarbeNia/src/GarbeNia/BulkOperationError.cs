using System;

namespace GarbeNia
{
    /// <summary>A row that failed and was skipped (ErrorMode RetrySingleAndContinue), with its error.</summary>
    public class BulkOperationError
    {
        public Exception Exception { get; set; }

        public object Record { get; set; }
    }
}
