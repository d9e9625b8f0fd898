/// <summary>
/// Adds nothing to BulkExecutor2; SchemaLoader installs it as its column reader.
/// </summary>
internal class DefaultSchemaProvider : BulkExecutor2
{
}
