using System;

/// <summary>How a column was mapped and how its value is handled when it is read.</summary>
[Flags]
internal enum ColumnFlags
{
    None = 0,
    Auto = 1 << 0,
    CustomAutoMapped = 1 << 1,
    KeyByUser = 1 << 2,
    FromValueConverter = 1 << 3,
    ManuallyMapped = 1 << 4,
    ManualShouldExcludeOnUpdateInsert = 1 << 5,
    EqualNullValue = 1 << 6,
    EqualGeneratedValue = 1 << 7,
    ExcludedFromSet = 1 << 8,
    ConcurrencyProperty = 1 << 9,
    /// <summary>The value read is written back onto the entity.</summary>
    WriteBack = 1 << 10,
    SkipConversion = 1 << 11,
    DictionaryKey = 1 << 12,
    DictionaryValue = 1 << 13,
}
