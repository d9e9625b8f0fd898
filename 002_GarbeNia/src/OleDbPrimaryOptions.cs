/// <summary>
/// Sets SqlBuilder to an OracleParameterSetter at construction; otherwise inherits
/// BulkCommandExecutor2.
/// </summary>
internal class OleDbPrimaryOptions : BulkCommandExecutor2
{
    public OleDbPrimaryOptions()
    {
        SqlBuilder = new OracleParameterSetter();
    }
}
