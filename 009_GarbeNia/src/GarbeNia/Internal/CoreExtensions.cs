using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace GarbeNia.Internal
{
    /// <summary>
    ///     A class that regroup extensions methods about legacy .NET framework feature.
    /// </summary>
    public static class CoreExtensions
    {
        /// <summary>
        /// Reports whether the connection's provider assembly declares an NpgsqlDbType member with
        /// the value 1073741850; false when the enum type is absent from that assembly.
        /// </summary>
        internal static bool HasNpgsqlEnumValueA(this DbConnection @this)
        {
            var isNpgsql = false;
            // The lookup is by name in the connection's own assembly, so no compile-time reference
            // to the Npgsql provider is needed.
            var enumType = @this.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            if (enumType != null)
                if (enumType.GetEnumName(1073741850) != null)
                    isNpgsql = true;

            return isNpgsql;
        }

        /// <summary>
        /// Same check as HasNpgsqlEnumValueA but for the enum value 55.
        /// </summary>
        internal static bool HasNpgsqlEnumValueB(this DbConnection @this)
        {
            var isNpgsql = false;
            var enumType = @this.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            if (enumType != null)
                if (enumType.GetEnumName(55) != null)
                    isNpgsql = true;

            return isNpgsql;
        }

        /// <summary>
        /// Returns 0 when the exception is not a PostgresException, when its Code is missing or not
        /// a string, or when the text is not an integer.
        /// </summary>
        internal static int GetPostgresErrorCode(this DbException @this)
        {
            var errorNumber = 0;

            if (@this.IsPostgresException())
                try
                {
                    // Code is read through dynamic binding; a failed binding or cast throws and is
                    // swallowed below, leaving errorNumber at 0.
                    int.TryParse((string)((dynamic)@this).Code, out errorNumber);
                }
                catch
                {
                    /*Ignored*/
                }

            return errorNumber;
        }

        /// <summary>
        /// Matches by simple type name anywhere in the inheritance chain, so provider assemblies
        /// need not be referenced.
        /// </summary>
        internal static bool IsPostgresException(this DbException @this)
        {
            return @this.GetType()
                .IsOfTypeName("PostgresException");
        }

        /// <summary>
        /// Returns 0 for non-MySQL exceptions and whenever the dynamic read of Number or its cast
        /// to int fails.
        /// </summary>
        internal static int GetMySqlErrorNumber(this DbException @this)
        {
            try
            {
                var number = @this.IsMySqlException()
                    ? (int)((dynamic)@this).Number
                    : 0;

                return number;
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

        /// <summary>
        /// Also true for any exception deriving from a type named SqlException, whichever namespace
        /// it lives in.
        /// </summary>
        internal static bool IsSqlException(this DbException @this)
        {
            return @this.GetType()
                .IsOfTypeName("SqlException");
        }

        /// <summary>
        ///     Get schema table (.NET 3.5 and prior)
        /// </summary>
        public static DataTable GetSchemaTable_Core(this IDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        ///     Get schema table (.NET 3.5 and prior)
        /// </summary>
        public static DataTable GetSchemaTable_Core(this DbDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        ///     Check if the string starts with the culture (.NET 3.5 and prior)
        /// </summary>
        public static bool StartsWith_InvariantCulture_Core(this string s, string text)
        {
            // Despite the name, the comparison is ordinal, not invariant-culture.
            return s.StartsWith(text, StringComparison.Ordinal);
        }

        /// <summary>
        ///     Convert a string to lower case (.NET 3.5 and prior)
        /// </summary>
        public static string ToLower_InvariantCulture_Core(this string s)
        {
            return s.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     Index of (.NET 3.5 and prior)
        /// </summary>
        public static int IndexOf_InvariantCulture_Core(this string s, string text)
        {
            // Ordinal comparison, like StartsWith_InvariantCulture_Core.
            return s.IndexOf(text, StringComparison.Ordinal);
        }

        public static IEnumerable<DataRow> AsEnumerableCore(this DataTable @this)
        {
            return @this.AsEnumerable();
        }

        /// <summary>
        /// Unlike the MySQL variant, a failing dynamic read of Number here is not caught and
        /// propagates to the caller.
        /// </summary>
        internal static int GetSqlErrorNumber(this DbException @this)
        {
            if (!@this.IsSqlException())
                return 0;

            return (int)((dynamic)@this).Number;
        }

        /// <summary>
        ///     An extension method that check if the type is of type name.
        /// </summary>
        /// <param name="this">The type.</param>
        /// <param name="name">The name.</param>
        /// <returns>The result.</returns>
        public static bool IsOfTypeName(this Type @this, string name)
        {
            // Compares Type.Name only, so generic types must be named with their arity suffix, as
            // in "List`1".
            var result = @this.Name == name;

            if (!result)
            {
                var type = @this.BaseType;
                // The walk stops before System.Object, so "Object" matches only when @this itself
                // is object.
                while (!result && type != null && type != typeof(object))
                {
                    result = type.Name == name;
                    type = type.BaseType;
                }
            }

            return result;
        }
        /// <summary>
        ///     Searches for the specified constructor and returns the object describing that method (.NET 3.5 and prior)
        /// </summary>
        public static ConstructorInfo GetConstructorCore(this Type @this, params Type[] types)
        {
            return @this.GetConstructor(types);
        }

        /// <summary>
        ///     Gets an array of the properties defined for the current object instance (.NET 3.5 and prior)
        /// </summary>
        public static PropertyInfo[] GetPropertiesCore(this Type @this)
        {
            return @this.GetProperties();
        }

        /// <summary>
        ///     Gets a value indicating if type &lt;T&gt; is a class (.NET 3.5 and prior)
        /// </summary>
        public static bool IsClassCore(this Type @this)
        {
            return @this.IsClass;
        }

        /// <summary>
        ///     Gets the assembly in which a type is declared (.NET 3.5 and prior)
        /// </summary>
        public static Assembly GetAssemblyCore(this Type @this)
        {
            return @this.Assembly;
        }

        /// <summary>
        ///     Gets an array of the custom attributes defined for the type (.NET 3.5 and prior)
        /// </summary>
        public static object[] GetCustomAttributesCore(this Type @this, bool inherit)
        {
            return @this.GetCustomAttributes(inherit);
        }

        /// <summary>
        ///     Searches for the specified field (.NET 3.5 and prior)
        /// </summary>
        public static FieldInfo GetFieldCore(this Type @this, string propertyName)
        {
            return @this.GetField(propertyName);
        }

        /// <summary>
        ///     Searches for the specified field (.NET 3.5 and prior)
        /// </summary>
        public static FieldInfo GetFieldCore(this Type @this, string propertyName, BindingFlags bindingAttr)
        {
            return @this.GetField(propertyName, bindingAttr);
        }

        /// <summary>
        ///     Returns an array of Types that represent the constituent parts of a closed generic type
        ///     (.NET 3.5 and prior)
        /// </summary>
        public static Type[] GetGenericArgumentsCore(this Type @this)
        {
            return @this.GetGenericArguments();
        }

        /// <summary>
        ///     Searches for the specified method (.NET 3.5 and prior)
        /// </summary>
        public static MethodInfo GetMethodCore(this Type @this, string propertyName)
        {
            return @this.GetMethod(propertyName);
        }

        /// <summary>
        ///     Searches for the specified method (.NET 3.5 and prior)
        /// </summary>
        public static MethodInfo GetMethodCore(this Type @this, string propertyName, Type[] types)
        {
            return @this.GetMethod(propertyName, types);
        }

        /// <summary>
        ///     Searches for the specified method (.NET 3.5 and prior)
        /// </summary>
        public static MethodInfo GetMethodCore(this Type @this, string name, BindingFlags bindingAttr, System.Reflection.Binder binder,
            Type[] types, ParameterModifier[] modifiers)
        {
            
            return @this.GetMethod(name, bindingAttr, binder, types, modifiers);
        }

        /// <summary>
        ///     Gets an array of the methods defined for the current object instance (.NET 3.5 and prior)
        /// </summary>
        public static MethodInfo[] GetMethodsCore(this Type @this)
        {
            return @this.GetMethods();
        }

        /// <summary>
        ///     Searches for the specified property (.NET 3.5 and prior)
        /// </summary>
        public static PropertyInfo GetPropertyCore(this Type @this, string propertyName)
        {
            return @this.GetProperty(propertyName);
        }

        /// <summary>
        ///     Searches for the specified property (.NET 3.5 and prior)
        /// </summary>
        public static PropertyInfo GetPropertyCore(this Type @this, string propertyName, BindingFlags bindingAttr)
        {
            return @this.GetProperty(propertyName, bindingAttr);
        }

        /// <summary>
        ///     Gets a value indicating whether the specified object represents an enumeration (.NET 3.5 and prior)
        /// </summary>
        public static bool IsEnumCore(this Type @this)
        {
            return @this.IsEnum;
        }

        /// <summary>
        ///     Gets a value indicating whether the specified object represents a generic type (.NET 3.5 and prior)
        /// </summary>
        public static bool IsGenericTypeCore(this Type @this)
        {
            return @this.IsGenericType;
        }
    }
}
