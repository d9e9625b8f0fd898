/// <summary>Escapes table names given without brackets.</summary>
internal static class NameEscaper
{
    /// <summary>Brackets each part of a dotted name, e.g. dbo.Order Details becomes [dbo].[Order Details].</summary>
    internal static string EscapeTableName(string name, bool escapeEachPart)
    {
        var parts = escapeEachPart ? name.Split('.') : new[] { name };
        return string.Join(".", parts.Select(part => part.StartsWith("[") ? part : "[" + part + "]"));
    }
}
