/*
 * Turns NetTopologySuite geometry objects into SQL Server spatial bytes through reflection, so the
 * writer package is loaded by name at runtime instead of being referenced. SerializeGeometry gets
 * the assembly from LoadBytesAssembly, which stores it in BytesAssembly after the first successful
 * load.
 */
using System;
using System.Linq;
using System.Reflection;

internal class SqlServerBytesConverter
{
    public static Assembly LoadBytesAssembly()
    {
        if (BytesAssembly == null)
        {
            try
            {
                BytesAssembly = Assembly.Load("NetTopologySuite.IO.SqlServerBytes");
            }
            catch (Exception)
            {
                // Any load failure becomes a plain Exception asking for the package reference.
                throw new Exception("Oops! A reference to the https://www.nuget.org/packages/NetTopologySuite.IO.SqlServerBytes/ package must be added to use NetTopology with this library.");
            }
        }

        return BytesAssembly;
    }

    public static Assembly BytesAssembly;

    public static byte[] SerializeGeometry(object o, bool isGeo)
    {
        if (o == null)
        {
            return null;
        }

        // Objects outside the geometries namespace return null, the same as a null input.
        if (o.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
        {
            var type = LoadBytesAssembly().GetType("NetTopologySuite.IO.SqlServerBytesWriter");
            var instance = type.GetConstructor(new Type[] { }).Invoke(null);
            type.GetProperty("IsGeography").SetValue(instance, isGeo, null);
            // The first public Write overload with one parameter is used, after IsGeography has
            // been set from isGeo.
            return (byte[])type.GetMethods().Where(x => x.Name == "Write" && x.GetParameters().Length == 1).First().Invoke(instance, new object[] { o });
        }

        return null;
    }
}
