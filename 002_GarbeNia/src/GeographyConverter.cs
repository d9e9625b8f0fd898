/// <summary>
/// Turns NetTopologySuite geometries into SQL Server geometry/geography bytes through
/// NetTopologySuite.IO.SqlServerBytes, found by reflection.
/// </summary>
internal static class GeographyConverter
{
    private static Type writerType;

    internal static object ConvertGeometry(object value, bool isGeography)
    {
        if (writerType == null)
        {
            writerType = Type.GetType("NetTopologySuite.IO.SqlServerBytesWriter, NetTopologySuite.IO.SqlServerBytes");

            if (writerType == null)
                throw new Exception("Oops! A reference to the NetTopologySuite.IO.SqlServerBytes package is required to save NetTopologySuite values.");
        }

        var writer = Activator.CreateInstance(writerType);
        writerType.GetProperty("IsGeography").SetValue(writer, isGeography, null);

        var write = writerType.GetMethods().First(method => method.Name == "Write" && method.GetParameters().Length == 1);
        return write.Invoke(writer, new[] { value });
    }
}
