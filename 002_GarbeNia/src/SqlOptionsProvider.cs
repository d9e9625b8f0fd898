/// <summary>
/// Assigns SqlPrimaryOptions and SqlSecondaryOptions as executor and planner when constructed.
/// </summary>
internal class SqlOptionsProvider : OracleSchemaProvider
{
    public SqlOptionsProvider()
    {
        ActionExecutor = new SqlPrimaryOptions();
        ActionPlanner = new SqlSecondaryOptions();
    }
}
