/*
 * Converts NetTopologySuite geometry objects into SQL Server geometry or geography bytes through
 * reflection, with no compile-time reference to the NetTopologySuite.IO.SqlServerBytes assembly.
 * That assembly is loaded on first use and kept in a static field, and a failed load becomes an
 * exception asking for the package reference.
 */
using System;
using System.Linq;
using System.Reflection;

internal class GeometryBytesConverter
{
    public static Assembly NetTopologyAssembly;
    public static Assembly LoadBytesAssembly()
    {
        if (NetTopologyAssembly == null)
        {
            try
            {
                NetTopologyAssembly = Assembly.Load("NetTopologySuite.IO.SqlServerBytes");
            }
            catch (Exception)
            {
                throw new Exception("Oops! A reference to the https://www.nuget.org/packages/NetTopologySuite.IO.SqlServerBytes/ package must be added to use NetTopology with this library.");
            }
        }
        return NetTopologyAssembly;
    }
    public static byte[] ToSqlServerBytes(object value, bool isGeography)
    {
        if (value == null)
        {
            return null;
        }
        // A value whose runtime type lies outside the NetTopologySuite.Geometries namespace gives
        // null, not an error.
        if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries.") == false)
        {
            return null;
        }
        Type writerType = LoadBytesAssembly().GetType("NetTopologySuite.IO.SqlServerBytesWriter");
        object writer = writerType.GetConstructor(new Type[0]).Invoke(null);
        writerType.GetProperty("IsGeography").SetValue(writer, isGeography, null);
        MethodInfo[] methods = writerType.GetMethods();
        // Takes the first public Write method with one parameter, the geometry, and casts its
        // result to a byte array.
        return (byte[])methods.First((MethodInfo f) => f.Name == "Write" && f.GetParameters().Length == 1).Invoke(writer, new object[] { value });
    }
}
