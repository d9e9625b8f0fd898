/// <summary>
/// Sets SqlBuilder to an OracleBulkSqlBuilder at construction; otherwise inherits
/// OracleBulkOperationProvider2.
/// </summary>
internal class SqlPrimaryOptions : OracleBulkOperationProvider2
{
    public SqlPrimaryOptions()
    {
        SqlBuilder = new OracleBulkSqlBuilder();
    }
}
