/*
 * Thin wrappers that forward each call unchanged to the matching ADO.NET, string or System.Type
 * member, giving callers one set of Core-suffixed names for schema reads, bulk copy,
 * culture-invariant string work and reflection lookups. None adds checks or caching, so nulls,
 * missing members and ambiguous matches behave exactly as the wrapped framework call does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ReflectionHelpers
{
  public static class CoreExtensions
  {
    public static DataTable GetSchemaTable_Core(this IDataReader reader)
    {
      return reader.GetSchemaTable();
    }

    /// <summary>
    /// The compiler picks this overload over the IDataReader one whenever the argument's static
    /// type is DbDataReader.
    /// </summary>
    public static DataTable GetSchemaTable_Core(this DbDataReader reader)
    {
      return reader.GetSchemaTable();
    }

    public static void WriteToServerCore(this SqlBulkCopy @this, IDataReader reader)
    {
      @this.WriteToServer(reader);
    }

    /// <summary>
    /// The InvariantCulture comparison is culture-aware but fixed, so the result does not change
    /// with the thread's current culture as the default StartsWith(string) would.
    /// </summary>
    public static bool StartsWith_InvariantCulture_Core(this string s, string text)
    {
      return s.StartsWith(text, StringComparison.InvariantCulture);
    }

    public static string ToLower_InvariantCulture_Core(this string s)
    {
      return s.ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns -1 when text is not found, as string.IndexOf does.
    /// </summary>
    public static int IndexOf_InvariantCulture_Core(this string s, string text)
    {
      return s.IndexOf(text, StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Cast runs lazily, so rows are read from the collection only as the result is enumerated.
    /// </summary>
    public static IEnumerable<DataRow> AsEnumerableCore(this DataTable @this)
    {
      return @this.Rows.Cast<DataRow>();
    }

    public static ConstructorInfo GetConstructorCore(this Type @this, params Type[] types)
    {
      return @this.GetConstructor(types);
    }

    public static PropertyInfo[] GetPropertiesCore(this Type @this)
    {
      return @this.GetProperties();
    }

    public static bool IsClassCore(this Type @this)
    {
      return @this.IsClass;
    }

    public static Assembly GetAssemblyCore(this Type @this)
    {
      return @this.Assembly;
    }

    public static object[] GetCustomAttributesCore(this Type @this, bool inherit)
    {
      return @this.GetCustomAttributes(inherit);
    }

    /// <summary>
    /// Despite the parameter name, this looks up a field; the one-argument form searches public
    /// fields only.
    /// </summary>
    public static FieldInfo GetFieldCore(this Type @this, string propertyName)
    {
      return @this.GetField(propertyName);
    }

    public static FieldInfo GetFieldCore(this Type @this, string propertyName, BindingFlags bindingAttr)
    {
      return @this.GetField(propertyName, bindingAttr);
    }

    public static Type[] GetGenericArgumentsCore(this Type @this)
    {
      return @this.GetGenericArguments();
    }

    /// <summary>
    /// The name-only GetMethod throws AmbiguousMatchException when several public overloads share
    /// the name; the overloads taking parameter types pick one by signature.
    /// </summary>
    public static MethodInfo GetMethodCore(this Type @this, string propertyName)
    {
      return @this.GetMethod(propertyName);
    }

    public static MethodInfo GetMethodCore(this Type @this, string propertyName, Type[] types)
    {
      return @this.GetMethod(propertyName, types);
    }

    public static MethodInfo GetMethodCore(this Type @this, string name, BindingFlags bindingAttr, Binder binder,
      Type[] types, ParameterModifier[] modifiers)
    {
      return @this.GetMethod(name, bindingAttr, binder, types, modifiers);
    }

    public static MethodInfo[] GetMethodsCore(this Type @this)
    {
      return @this.GetMethods();
    }

    public static PropertyInfo GetPropertyCore(this Type @this, string propertyName)
    {
      return @this.GetProperty(propertyName);
    }

    public static PropertyInfo GetPropertyCore(this Type @this, string propertyName, BindingFlags bindingAttr)
    {
      return @this.GetProperty(propertyName, bindingAttr);
    }

    public static bool IsEnumCore(this Type @this)
    {
      return @this.IsEnum;
    }

    public static bool IsGenericTypeCore(this Type @this)
    {
      return @this.IsGenericType;
    }
  }
}
