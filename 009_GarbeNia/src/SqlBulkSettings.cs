/// <summary>
/// Sets SqlQueryOptions as recordWriter and SqlCommandOptions as recordReader on
/// OracleSchemaReader.
/// </summary>
internal class SqlBulkSettings : OracleSchemaReader
{
    public SqlBulkSettings()
    {
        recordWriter = new SqlQueryOptions();
        recordReader = new SqlCommandOptions();
    }
}
