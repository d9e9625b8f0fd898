/// <summary>
/// Adds only a parameterless constructor to BulkOperationRunner's behavior.
/// </summary>
internal class DefaultBulkRunner : BulkOperationRunner {
    public DefaultBulkRunner() : base() {
    }
}
