using GarbeNia;

/// <summary>Predicates over resolved column mappings.</summary>
internal sealed class AttributeFilters2
{
    internal static readonly AttributeFilters2 Instance = new AttributeFilters2();

    /// <summary>The default value text the SQL Server schema query gives when the user may not read it.</summary>
    private const string ErrorDefaultValue = "ZZZ_ERROR_DEFAULT_ZZZ";

    internal bool IsNotOutputDirection(ColumnMapping2 mapping) => mapping.Direction != ColumnMappingDirectionType.Output;

    internal bool HasErrorDefaultValue(ColumnMapping2 mapping) => mapping.DefaultValueSql == ErrorDefaultValue;

    internal bool HasUnknownDefaultValue(ColumnMapping2 mapping) => mapping.DefaultValueSql == null;

    internal bool HasNullErrorDefaultValue(ColumnMapping2 mapping) => IsNullResolution(mapping) && HasErrorDefaultValue(mapping);

    internal bool HasNullUnknownDefaultValue(ColumnMapping2 mapping) => IsNullResolution(mapping) && HasUnknownDefaultValue(mapping);

    internal string GetExpression(ColumnMapping2 mapping) => mapping.ColumnMapping?.InsertFormula;

    internal bool HasExpression(ColumnMapping2 mapping) => GetExpression(mapping) != null;

    private static bool IsNullResolution(ColumnMapping2 mapping) => mapping.ColumnMapping != null && mapping.ColumnMapping.DefaultValueResolution == DefaultValueResolutionType.Null;
}
