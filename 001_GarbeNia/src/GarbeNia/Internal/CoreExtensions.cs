using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GarbeNia.Internal
{
    /// <summary>
    /// Reflection and text helpers the engine calls in one form whatever the target framework, and
    /// the error numbers of the providers' exceptions, read by type name since no provider is
    /// referenced.
    /// </summary>
    public static class CoreExtensions
    {
        public static DataTable GetSchemaTable_Core(this IDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        public static DataTable GetSchemaTable_Core(this DbDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        public static bool StartsWith_InvariantCulture_Core(this string s, string text)
        {
            return s.StartsWith(text, StringComparison.Ordinal);
        }

        public static string ToLower_InvariantCulture_Core(this string s)
        {
            return s.ToLower(CultureInfo.InvariantCulture);
        }

        public static int IndexOf_InvariantCulture_Core(this string s, string text)
        {
            return s.IndexOf(text, StringComparison.Ordinal);
        }

        public static bool IsOfTypeName(this Type @this, string name)
        {
            for (var type = @this; type != null && type != typeof(object); type = type.BaseType)
            {
                if (type.Name == name)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsClassCore(this Type @this)
        {
            return @this.IsClass;
        }

        public static bool IsEnumCore(this Type @this)
        {
            return @this.IsEnum;
        }

        public static bool IsGenericTypeCore(this Type @this)
        {
            return @this.IsGenericType;
        }

        public static Assembly GetAssemblyCore(this Type @this)
        {
            return @this.Assembly;
        }

        public static object[] GetCustomAttributesCore(this Type @this, bool inherit)
        {
            return @this.GetCustomAttributes(inherit);
        }

        public static FieldInfo GetFieldCore(this Type @this, string name)
        {
            return @this.GetField(name);
        }

        public static FieldInfo GetFieldCore(this Type @this, string name, BindingFlags bindingAttr)
        {
            return @this.GetField(name, bindingAttr);
        }

        public static Type[] GetGenericArgumentsCore(this Type @this)
        {
            return @this.GetGenericArguments();
        }

        public static MethodInfo GetMethodCore(this Type @this, string name)
        {
            return @this.GetMethod(name);
        }

        public static MethodInfo GetMethodCore(this Type @this, string name, Type[] types)
        {
            return @this.GetMethod(name, types);
        }

        public static MethodInfo GetMethodCore(this Type @this, string name, BindingFlags bindingAttr)
        {
            return @this.GetMethod(name, bindingAttr);
        }

        public static MethodInfo GetMethodCore(this Type @this, string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers)
        {
            return @this.GetMethod(name, bindingAttr, binder, types, modifiers);
        }

        public static MethodInfo[] GetMethodsCore(this Type @this)
        {
            return @this.GetMethods();
        }

        public static PropertyInfo GetPropertyCore(this Type @this, string name)
        {
            return @this.GetProperty(name);
        }

        public static PropertyInfo GetPropertyCore(this Type @this, string name, BindingFlags bindingAttr)
        {
            return @this.GetProperty(name, bindingAttr);
        }

        internal static bool IsSqlServerException(this DbException @this)
        {
            return IsOfTypeName(@this.GetType(), "SqlException");
        }

        internal static int GetSqlServerErrorNumber(this DbException @this)
        {
            return @this.IsSqlServerException() ? (int)((dynamic)@this).Number : 0;
        }

        internal static bool IsPostgreSqlException(this DbException @this)
        {
            return IsOfTypeName(@this.GetType(), "PostgresException");
        }

        /// <summary>The SQLSTATE of a PostgreSQL error as a number (23505 for a unique violation); 0 when it is not numeric.</summary>
        internal static int GetPostgreSqlErrorCode(this DbException @this)
        {
            int result = 0;

            if (@this.IsPostgreSqlException())
            {
                int.TryParse((string)@this.GetType().GetProperty("SqlState").GetValue(@this), out result);
            }

            return result;
        }

        internal static bool IsMySqlException(this DbException @this)
        {
            return IsOfTypeName(@this.GetType(), "MySqlException");
        }

        internal static int GetMySqlErrorNumber(this DbException @this)
        {
            return @this.IsMySqlException() ? Convert.ToInt32(@this.GetType().GetProperty("Number").GetValue(@this)) : 0;
        }

        /// <summary>The connection is an Npgsql one with NodaTime types loaded.</summary>
        internal static bool IsNodaTimeConnection(DbConnection connection)
        {
            return connection != null && connection.GetType().FullName.StartsWith("Npgsql.", StringComparison.Ordinal)
                && AppDomain.CurrentDomain.GetAssemblies().Any(x => x.GetName().Name == "Npgsql.NodaTime");
        }

        /// <summary>Npgsql writes enums by their underlying value.</summary>
        internal static bool RequiresEnumConversion(DbConnection connection)
        {
            return connection != null && connection.GetType().FullName.StartsWith("Npgsql.", StringComparison.Ordinal);
        }
    }
}
