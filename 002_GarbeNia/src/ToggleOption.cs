/// <summary>A member path nested under another one (MemberMapping.NestedLinks).</summary>
internal class ToggleOption
{
}
