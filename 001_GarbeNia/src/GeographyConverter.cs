/// <summary>Turns a NetTopologySuite geometry into the well-known binary the provider expects.</summary>
internal static class GeographyConverter
{
    /// <summary>
    /// Uses the geometry's own AsBinary method through reflection, so no reference to the
    /// geometry library is needed; a value without it is returned unchanged.
    /// </summary>
    internal static object Convert(object value, bool isGeography)
    {
        var asBinary = value.GetType().GetMethod("AsBinary", System.Type.EmptyTypes);
        return asBinary != null ? asBinary.Invoke(value, null) : value;
    }
}
