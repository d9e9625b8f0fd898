namespace Z.EntityFramework.Extensions.Shared.BatchSaveChanges
{
    /// <summary>
    /// The options a BatchSaveChanges call hands to EntityFrameworkManager.BatchSaveChangesOptionsFactory
    /// (and BulkOperationSettings.BatchSaveConfigurator) to configure.
    /// </summary>
    public class BatchSaveChangesOptions
    {
    }
}
