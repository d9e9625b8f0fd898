/// <summary>
/// Exposes an untyped advanced object through the read-only InternalAdvanced property.
/// </summary>
internal interface IAdvancedAccess
{
    object InternalAdvanced { get; }
}
