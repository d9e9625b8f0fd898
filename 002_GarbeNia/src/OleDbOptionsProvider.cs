internal class OleDbOptionsProvider : BulkSchemaReader
{
    /// <summary>
    /// Sets ActionExecutor and ActionPlanner together so the provider is complete once constructed.
    /// </summary>
    public OleDbOptionsProvider()
    {
        ActionExecutor = new OleDbPrimaryOptions();
        ActionPlanner = new OleDbSecondaryOptions();
    }
}
