namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ForceTriggerResolution until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ForceTriggerResolutionBinder
    {
        internal bool ForceTriggerResolution2;

        internal void ApplyForceTriggerResolution(BulkOperation bulkOperation)
        {
            bulkOperation.ForceTriggerResolution = ForceTriggerResolution2;
        }
    }
}
