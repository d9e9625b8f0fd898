internal class OleDbOptionsProvider : BulkSchemaReader
{
    /// <summary>
    /// Sets ResultProcessor and SchemaLoader together so the provider is complete once constructed.
    /// </summary>
    public OleDbOptionsProvider()
    {
        ResultProcessor = new OleDbPrimaryOptions();
        SchemaLoader = new OleDbSecondaryOptions();
    }
}
