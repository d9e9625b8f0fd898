internal class OptionsProvider : SchemaReader
{
    /// <summary>
    /// Sets ActionExecutor and ActionPlanner together so the provider is complete once constructed.
    /// </summary>
    public OptionsProvider()
    {
        ActionExecutor = new PrimaryOptions();
        ActionPlanner = new SecondaryOptions();
    }
}
