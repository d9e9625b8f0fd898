/// <summary>How a saving group filters the rows it changes.</summary>
internal class SavingSelectorSettings
{
    /// <summary>Rows are matched on their concurrency values as well as their keys.</summary>
    internal bool IsConcurrencyFilter;
}
