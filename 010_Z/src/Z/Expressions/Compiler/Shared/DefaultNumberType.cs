namespace Z.Expressions.Compiler.Shared
{
    /// <summary>
    /// The type given to a number literal without suffix; Default keeps the C# rules (int, uint,
    /// long, ulong, or double for a real).
    /// </summary>
    public enum DefaultNumberType
    {
        Default,
        Int,
        UInt,
        Long,
        ULong,
        Float,
        Double,
        Decimal
    }
}
