/*
 * Collects small extension helpers used across the library. Some check whether a connection's
 * provider parameter-type enum defines particular numeric values. Others pull numeric error codes
 * out of provider exceptions, which are recognised by type name and read through dynamic member
 * access, so this code compiles without referencing any provider types. The rest are thin wrappers
 * over string, DataTable, data reader and reflection calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;

namespace GarbeNia.Internal
{
    public static class CoreExtensions
    {
        /// <summary>
        /// Returns true only when the helper yields an enum type and that type defines a name for
        /// the given numeric value; a null type gives false. Each (x ? 0 : 1) == 0 test here simply
        /// means x is true.
        /// </summary>
        internal static bool HasProviderEnumValue(this DbConnection @this)
        {
            bool result = false;

            Type enumType = ProviderBulkCopyHelper.GetNpgsqlDbType(@this);

            if ((enumType != null ? 0 : 1) == 0)
            {
                if ((enumType.GetEnumName(1073741850) != null ? 0 : 1) == 0)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Applies the same test as HasProviderEnumValue, against a different numeric enum value.
        /// </summary>
        internal static bool HasLargeProviderEnumValue(this DbConnection @this)
        {
            bool result = false;

            Type enumType = ProviderBulkCopyHelper.GetNpgsqlDbType(@this);

            if ((enumType != null ? 0 : 1) == 0)
            {
                if ((enumType.GetEnumName(0x37) != null ? 0 : 1) == 0)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Code is read dynamically and cast to string, and int.TryParse leaves 0 when the text is
        /// not a plain integer, so "23505" gives 23505 but "42P01" gives 0. A non-matching
        /// exception type, or any failure while reading the member, also gives 0.
        /// </summary>
        internal static int GetPostgresErrorCode(this DbException @this)
        {
            int code = 0;

            if ((@this.IsPostgresException() ? 0 : 1) == 0)
            {
                try
                {
                    int.TryParse((string)((dynamic)@this).Code, out code);
                }
                catch
                {
                }
            }

            return code;
        }

        internal static bool IsPostgresException(this DbException @this)
        {
            return @this.GetType()
                       .IsOfTypeName("PostgresException");
        }

        /// <summary>
        /// Number is read dynamically and converted to int; any exception during that access is
        /// caught and reported as 0.
        /// </summary>
        internal static int GetMySqlErrorNumber(this DbException @this)
        {
            try
            {
                return !@this.IsMySqlException() ? 0 : (int)((dynamic)@this).Number;
            }
            catch
            {
                return 0;
            }
        }

        internal static bool IsMySqlException(this DbException @this)
        {
            return @this.GetType()
                       .IsOfTypeName("MySqlException");
        }

        internal static bool IsSqlException(this DbException @this)
        {
            return @this.GetType()
                       .IsOfTypeName("SqlException");
        }

        public static System.Data.DataTable GetSchemaTable_Core(this IDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        /// This overload is chosen when the static type is DbDataReader; both overloads forward to
        /// the reader's own GetSchemaTable.
        /// </summary>
        public static System.Data.DataTable GetSchemaTable_Core(this DbDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        /// Compares ordinally, by exact character codes, whatever the name says, so no culture
        /// rules or case folding apply.
        /// </summary>
        public static bool StartsWith_InvariantCulture_Core(this string s, string text)
        {
            return s.StartsWith(text, StringComparison.Ordinal);
        }

        /// <summary>Replaces the first occurrence of oldValue only (ordinal).</summary>
        public static string ReplaceFirst(this string s, string oldValue, string newValue)
        {
            // An empty oldValue is found at index 0, so newValue is prepended. For example,
            // "a-b-b" with "b" replaced by "c" gives "a-c-b".
            var index = s.IndexOf(oldValue, StringComparison.Ordinal);
            return index == -1 ? s : s.Substring(0, index) + newValue + s.Substring(index + oldValue.Length);
        }

        public static string ToLower_InvariantCulture_Core(this string s)
        {
            return s.ToLower(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int IndexOf_InvariantCulture_Core(this string s, string text)
        {
            return s.IndexOf(text, StringComparison.Ordinal);
        }

        /// <summary>
        /// The cast over Rows is lazy, so rows are read only when the result is iterated.
        /// </summary>
        public static IEnumerable<DataRow> AsEnumerableCore(this DataTable @this)
        {
            return @this.Rows
                        .Cast<DataRow>();
        }

        /// <summary>
        /// Unlike the MySQL variant, this has no try block, so a failure reading or converting
        /// Number propagates to the caller.
        /// </summary>
        internal static int GetSqlErrorNumber(this DbException @this)
        {
            return !@this.IsSqlException() ? 0 : (int)((dynamic)@this).Number;
        }

        /// <summary>
        /// Matches on the simple Name, without namespace, of the type and then of each base type up
        /// to but excluding object. A class derived from one named "SqlException" therefore also
        /// matches, as does a type with that name in any namespace.
        /// </summary>
        public static bool IsOfTypeName(this Type @this, string name)
        {
            bool result = @this.Name == name;

            if (!result)
            {
                Type baseType = @this.BaseType;

                while (!result && baseType != null && baseType != typeof(object))
                {
                    result = baseType.Name == name;

                    baseType = baseType.BaseType;
                }
            }

            return result;
        }

        /// <summary>
        /// This and the following wrappers forward straight to the System.Type member of the same
        /// name; the overloads without BindingFlags see public members only.
        /// </summary>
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
        /// Looking up by name alone throws AmbiguousMatchException when the type has several public
        /// overloads with that name.
        /// </summary>
        public static MethodInfo GetMethodCore(this Type @this, string propertyName)
        {
            return @this.GetMethod(propertyName);
        }

        public static MethodInfo GetMethodCore(this Type @this, string propertyName, Type[] types)
        {
            return @this.GetMethod(propertyName, types);
        }

        public static MethodInfo GetMethodCore(
            this Type @this,
            string name,
            BindingFlags bindingAttr,
            Binder binder,
            Type[] types,
            ParameterModifier[] modifiers)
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
