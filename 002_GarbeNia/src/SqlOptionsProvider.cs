internal class SqlOptionsProvider : OracleSchemaProvider
{
    /// <summary>
    /// Pairs the Oracle result processor with its schema loader.
    /// </summary>
    public SqlOptionsProvider()
    {
        ResultProcessor = new SqlPrimaryOptions();
        SchemaLoader = new SqlSecondaryOptions();
    }
}
