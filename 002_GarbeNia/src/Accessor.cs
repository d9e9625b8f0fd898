/// <summary>
/// Reads and writes one value of a source item: a member, a column, a constant or a row index.
/// </summary>
internal interface Accessor
{
    /// <summary>True when the value is cut to MaxLength characters before it is written.</summary>
    bool HasLength { get; set; }

    int MaxLength { get; set; }

    /// <summary>Set on accessors that write nothing back, such as the row-index accessor.</summary>
    bool IsReadOnly { get; }

    bool IsGeography { get; set; }

    object GetValue(object obj);

    void SetValue(object obj, object value);
}
