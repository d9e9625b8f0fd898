/// <summary>
/// Derives from BulkCommandExecutor2; construction sets Operations to a new ColumnTypeMapper.
/// </summary>
internal class TableSettings : BulkCommandExecutor2 {
	public TableSettings() {
		Operations = new ColumnTypeMapper();
	}
}
