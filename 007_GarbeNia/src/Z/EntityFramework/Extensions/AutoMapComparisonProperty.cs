namespace Z.EntityFramework.Extensions
{
    /// <summary>How properties are matched to columns when the columns are mapped automatically.</summary>
    public enum AutoMapComparisonProperty
    {
        /// <summary>A property matches the column of the same name.</summary>
        RegularMatching = 0,

        /// <summary>A property carrying a Column attribute is matched by that attribute first.</summary>
        MappedAttributePriority = 1
    }
}
