/// <summary>
/// A data source that reads the items of one type.
/// </summary>
internal interface IBulkReader<T> : DataSource2
{
}
