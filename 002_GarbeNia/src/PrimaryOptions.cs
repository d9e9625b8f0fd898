/// <summary>
/// Sets SqlBuilder to an OracleParameterSetup at construction; otherwise inherits NonQueryExecutor.
/// </summary>
internal class PrimaryOptions : NonQueryExecutor
{
    public PrimaryOptions()
    {
        SqlBuilder = new OracleParameterSetup();
    }
}
