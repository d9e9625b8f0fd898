/*
 * Turns NetTopologySuite geometry objects into SQL Server spatial bytes through reflection, so the
 * serializer assembly is loaded only when such a value is seen. ToSqlServerBytes returns null for
 * null or non-geometry values. Otherwise it gets the assembly from LoadSqlServerBytesAssembly,
 * which caches it in the static field, then creates a writer, sets IsGeography and calls its
 * one-parameter Write.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class SqlServerBytesConverter
{
    public static Assembly NetTopologyAssembly;

    public static byte[] ToSqlServerBytes(object value, bool geography)
    {
        if (value == null)
            return null;
        if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
        {
            var assembly = LoadSqlServerBytesAssembly();

            var sqlServerBytesWriterClassInfo = assembly.GetType("NetTopologySuite.IO.SqlServerBytesWriter");
            var writer = sqlServerBytesWriterClassInfo.GetConstructor(new Type[] { }).Invoke(null);

            sqlServerBytesWriterClassInfo.GetProperty("IsGeography").SetValue(writer, geography, null);

            // Takes the first public Write overload with exactly one parameter, and the geometry
            // is passed as that argument.
            var writeMethodInfo = sqlServerBytesWriterClassInfo
                .GetMethods()
                .First(i => i.Name == "Write" && i.GetParameters().Length == 1);

            return (byte[])writeMethodInfo.Invoke(writer, new[] { value });
        }
        return null;
    }

    public static Assembly LoadSqlServerBytesAssembly()
    {
        if (NetTopologyAssembly == null)
            try
            {
                // The assembly is loaded only once and later calls reuse the cached one. If the
                // load fails, the error is thrown again as a message telling the caller to add the
                // package reference.
                NetTopologyAssembly = Assembly.Load("NetTopologySuite.IO.SqlServerBytes");
            }
            catch (Exception)
            {
                throw new Exception("Oops! A reference to the https://www.nuget.org/packages/NetTopologySuite.IO.SqlServerBytes/ package must be added to use NetTopology with this library.");
            }
        return NetTopologyAssembly;
    }
}
