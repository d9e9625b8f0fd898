/// <summary>
/// Adds nothing to DefaultSchemaProvider; all behavior comes from the base.
/// </summary>
internal class OleDbSecondaryOptions : DefaultSchemaProvider
{
}
