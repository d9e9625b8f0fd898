/// <summary>
/// Adds nothing to BulkInvoker; ReaderFactory assigns it as ReadExecutor.
/// </summary>
internal class ReaderOptions : BulkInvoker {
}
