/// <summary>Checks on members and values that the mapping code makes by name.</summary>
internal static class AttributeChecker
{
    /// <summary>True when the member carries an attribute of that type name (e.g. "KeyAttribute").</summary>
    internal static bool HasAttribute(MemberInfo member, string attributeName)
    {
        return member.GetCustomAttributes(true).Any(attribute => attribute.GetType().Name == attributeName);
    }

    /// <summary>True when at least one of the values is set.</summary>
    internal static bool HasAny<T>(IEnumerable<T> values)
    {
        return values.Any(value => value != null);
    }
}
