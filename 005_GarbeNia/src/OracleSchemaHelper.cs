/// <summary>
/// Adds no members; only gives BulkOperationExecutor4 a distinct type, which
/// OracleTableSchemaProvider uses as its Planner.
/// </summary>
internal class OracleSchemaHelper : BulkOperationExecutor4
{
}
