/// <summary>
/// Holds column settings: a list of labels, enabled and visible flags, and a title.
/// </summary>
internal class ColumnOptions
{
    public List<string>? Labels;

    public bool Enabled;

    public bool Visible;

    public string? Title;

    public ColumnOptions()
    {
    }
}
