namespace GarbeNia
{
    /// <summary>The predicates and selectors the mapping steps of BulkOperation pass to LINQ.</summary>
    internal static class AssemblyFilters
    {
        internal static readonly Predicates AssemblyPredicates = new Predicates();

        internal sealed class Predicates
        {
            /// <summary>A column name attribute on the member's type.</summary>
            internal bool MatchesTypeAttribute(object attribute) => attribute.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute";

            /// <summary>A column name attribute on an enum field.</summary>
            internal bool MatchesFieldAttribute(object attribute) => attribute.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute";

            /// <summary>The columns the auto map added.</summary>
            internal bool FilterMapping(ColumnMapping2 mapping) => mapping.IsAutoMap;

            internal string SelectOutputName(PropertyAccessor member) => member.ToString();

            internal string SelectInputName(PropertyAccessor member) => member.ToString();
        }
    }
}
