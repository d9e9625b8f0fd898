/// <summary>
/// Sets SqlTableOptions as recordWriter and SqlCommandSettings as recordReader on
/// OracleTableSchemaReader.
/// </summary>
internal class SqlBulkOptionsSet : OracleTableSchemaReader
{
    public SqlBulkOptionsSet()
    {
        recordWriter = new SqlTableOptions();
        recordReader = new SqlCommandSettings();
    }
}
