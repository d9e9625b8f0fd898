/// <summary>
/// Adds nothing to BulkCommandBuilder3, so instances behave exactly like that base class.
/// </summary>
internal class DefaultSchemaProvider2 : BulkCommandBuilder3
{
}
