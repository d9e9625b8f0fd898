/// <summary>Whether a query filter is applied to the key query (Select) or not at all.</summary>
internal enum QueryFilterMode
{
    None,
    Select,
}
