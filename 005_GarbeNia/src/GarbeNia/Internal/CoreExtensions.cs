/*
 * Detects provider-specific connection and exception types by type name rather than by type, and
 * reads provider error codes through dynamic binding. Exception checks match the simple class name
 * on the type or any of its ancestors. The remaining members forward directly to string, schema,
 * DataTable and reflection calls under one set of method names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;

namespace GarbeNia.Internal
{
    public static class CoreExtensions
    {
        /// <summary>
        /// Resolves an enum type from the connection through BulkCopyBinder. Returns true only when
        /// that type exists and defines a member with the constant's numeric value, because
        /// Enum.GetName returns null when no member has it.
        /// </summary>
        internal static bool IsConnectionKindOne(this DbConnection @this)
        {
            var result = false;
            var type = BulkCopyBinder.ResolveNpgsqlDbType(@this);
            if (type != null && Enum.GetName(type, 1073741850) != null)
                result = true;
            return result;
        }

        /// <summary>
        /// Same check as IsConnectionKindOne with a different constant; both give false when no
        /// enum type is resolved.
        /// </summary>
        internal static bool IsConnectionKindTwo(this DbConnection @this)
        {
            var result = false;
            var type = BulkCopyBinder.ResolveNpgsqlDbType(@this);
            if (type != null && Enum.GetName(type, 55) != null)
                result = true;
            return result;
        }

        internal static int GetPostgresErrorCode(this DbException @this)
        {
            var result = 0;
            if (@this.IsPostgresException())
                try
                {
                    // Code is a string. TryParse turns a numeric code such as "12345" into 12345
                    // and sets result to 0 for a non-numeric one such as "AB123". A binding or
                    // cast failure is swallowed, so it also leaves 0.
                    int.TryParse((string)((dynamic)@this).Code, out result);
                }
                catch
                {
                }

            return result;
        }

        /// <summary>
        /// A provider subclass of a type named PostgresException also matches, since ancestors are
        /// checked too.
        /// </summary>
        internal static bool IsPostgresException(this DbException @this)
        {
            return IsOfTypeName(@this.GetType(), "PostgresException");
        }

        internal static int GetMySqlErrorNumber(this DbException @this)
        {
            try
            {
                // Number is read late-bound. A non-MySQL exception gives 0, and any binding or
                // cast error is caught and also gives 0.
                return !@this.IsMySqlException() ? 0 : (int)((dynamic)@this).Number;
            }
            catch
            {
                return 0;
            }
        }

        internal static bool IsMySqlException(this DbException @this)
        {
            return IsOfTypeName(@this.GetType(), "MySqlException");
        }

        internal static bool IsSqlException(this DbException @this)
        {
            return IsOfTypeName(@this.GetType(), "SqlException");
        }

        public static DataTable GetSchemaTable_Core(this IDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        public static DataTable GetSchemaTable_Core(this DbDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        /// Compares ordinally, by exact code units and case-sensitively, so the result never
        /// depends on the current culture.
        /// </summary>
        public static bool StartsWith_InvariantCulture_Core(this string s, string text)
        {
            return s.StartsWith(text, StringComparison.Ordinal);
        }

        /// <summary>
        /// Lower-casing uses the invariant culture, so the output is the same under every machine
        /// locale.
        /// </summary>
        public static string ToLower_InvariantCulture_Core(this string s)
        {
            return s.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ordinal search like StartsWith_InvariantCulture_Core; returns -1 when text is absent.
        /// </summary>
        public static int IndexOf_InvariantCulture_Core(this string s, string text)
        {
            return s.IndexOf(text, StringComparison.Ordinal);
        }

        public static IEnumerable<DataRow> AsEnumerableCore(this DataTable @this)
        {
            return DataTableExtensions.AsEnumerable(@this);
        }

        /// <summary>
        /// Returns 0 for other exception types; otherwise Number is read late-bound, and errors
        /// here are not caught.
        /// </summary>
        internal static int GetSqlErrorNumber(this DbException @this)
        {
            if (!@this.IsSqlException())
                return 0;
            return (int)((dynamic)@this).Number;
        }

        /// <summary>
        /// Compares only the simple Name, not the namespace or assembly. The walk stops before
        /// System.Object. For example, a class deriving from SqlException matches "SqlException",
        /// while "Object" matches only when the type itself is object.
        /// </summary>
        public static bool IsOfTypeName(this Type @this, string name)
        {
            var flag = @this.Name == name;
            if (!flag)
            {
                var baseType = @this.BaseType;
                while (!flag && baseType != null && baseType != typeof(object))
                {
                    flag = baseType.Name == name;
                    baseType = baseType.BaseType;
                }
            }

            return flag;
        }

        /// <summary>
        /// This and the following *Core members are one-line forwards to the matching System.Type
        /// members.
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

        public static MethodInfo GetMethodCore(this Type @this, string propertyName)
        {
            return @this.GetMethod(propertyName);
        }

        public static MethodInfo GetMethodCore(this Type @this, string propertyName, Type[] types)
        {
            return @this.GetMethod(propertyName, types);
        }

        public static MethodInfo GetMethodCore(this Type @this, string name, BindingFlags bindingAttr,
            Binder binder, Type[] types, ParameterModifier[] modifiers)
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
