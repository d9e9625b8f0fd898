/*
 * Converts NetTopologySuite geometry objects into SQL Server spatial bytes by loading the
 * SqlServerBytes assembly at run time and calling its writer through reflection. The assembly is
 * loaded on first use and kept in a static field for later calls.
 */
using System;
using System.Reflection;

using System.Linq;

using System.Linq.Expressions;

using Expression = System.Linq.Expressions.Expression;

internal class SqlServerBytesBridge
{
    public static System.Reflection.Assembly LoadedAssembly;

    public static System.Reflection.Assembly GetSqlServerBytesAssembly()
    {
        // The assembly loads only while the field is null, and any load failure is rethrown as an
        // exception naming the missing package.
        if (!((LoadedAssembly != null)))
        {
            try
            {
                LoadedAssembly = System.Reflection.Assembly.Load("NetTopologySuite.IO.SqlServerBytes");
            }
            catch (System.Exception)
            {
                throw new System.Exception("Oops! A reference to the https://www.nuget.org/packages/NetTopologySuite.IO.SqlServerBytes/ package must be added to use NetTopology with this library.");
            }
        }

        return LoadedAssembly;
    }

    public static byte[] ToSqlServerBytes(object value, bool isGeography)
    {
        if (!(((value != null))))
        {
            return null;
        }

        // Values outside the NetTopologySuite.Geometries namespace yield null, just as a null
        // value does.
        if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
        {
            var writerType = GetSqlServerBytesAssembly().GetType("NetTopologySuite.IO.SqlServerBytesWriter");
            var writer = writerType.GetConstructor(Type.EmptyTypes).Invoke(null);
            writerType.GetProperty("IsGeography").SetValue(writer, isGeography, null);
            var methods = writerType.GetMethods();
            // The geometry goes to the first public Write method that takes one parameter, after
            // IsGeography has been set on the writer.
            return (byte[])System.Linq.Enumerable.First<MethodInfo>(methods, method => method.Name == "Write" && method.GetParameters().Length == 1).Invoke(writer, new object[] { value });
        }

        return null;
    }
}
