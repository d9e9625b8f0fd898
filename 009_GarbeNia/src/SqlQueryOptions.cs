/// <summary>
/// Gives OracleBulkProvider an OracleBulkCommandBuilder as its Statements when constructed.
/// </summary>
internal class SqlQueryOptions : OracleBulkProvider
{
    public SqlQueryOptions()
    {
        Statements = new OracleBulkCommandBuilder();
    }
}
