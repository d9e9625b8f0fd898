internal class OptionsProvider : SchemaReader
{
    /// <summary>
    /// Sets ResultProcessor and SchemaLoader together so the provider is complete once constructed.
    /// </summary>
    public OptionsProvider()
    {
        ResultProcessor = new PrimaryOptions();
        SchemaLoader = new SecondaryOptions();
    }
}
