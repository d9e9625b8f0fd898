/*
 * Thin extension helpers for reader schemas, ordinal and invariant-culture string operations, row
 * enumeration, database-provider detection, error-code extraction and System.Type reflection.
 * Providers are recognised by simple type name through IsOfTypeName, so no provider type is named
 * here, and error codes are then read through dynamic member access on the exception. The
 * PostgreSQL connection checks ask BulkCopyFactory.GetNpgsqlDbType for an enum type and test
 * whether it defines particular values. Every member is static and keeps no state, so call order
 * does not matter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GarbeNia.Internal
{
    public static class CoreExtensions
    {
        #region DataReader

        /// <summary>
        /// Both overloads forward to GetSchemaTable; the compiler picks the DbDataReader one
        /// whenever the static type is DbDataReader.
        /// </summary>
        public static DataTable GetSchemaTable_Core(this IDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        public static DataTable GetSchemaTable_Core(this DbDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        #endregion DataReader

        #region String

        /// <summary>
        /// The comparison is ordinal, code unit by code unit, so
        /// "Abc".StartsWith_InvariantCulture_Core("abc") is false and no culture rules apply.
        /// </summary>
        public static bool StartsWith_InvariantCulture_Core(this string s, string text)
        {
            return s.StartsWith(text, StringComparison.Ordinal);
        }

        public static string ToLower_InvariantCulture_Core(this string s)
        {
            return s.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Also ordinal; returns -1 when text is absent and 0 when text is empty.
        /// </summary>
        public static int IndexOf_InvariantCulture_Core(this string s, string text)
        {
            return s.IndexOf(text, StringComparison.Ordinal);
        }

        #endregion String

        #region DataTable

        /// <summary>
        /// Casts Rows lazily, so rows come in table order and enumeration sees the collection as it
        /// is when iterated.
        /// </summary>
        public static IEnumerable<DataRow> AsEnumerableCore(this DataTable @this)
        {
            return @this.Rows.Cast<DataRow>();
        }

        #endregion DataTable

        #region SqlServer

        /// <summary>
        /// True only when the enum type resolved for the connection defines a name for 1073741850;
        /// a null type gives false.
        /// </summary>
        internal static bool IsEnumCodeLargeConnection(this DbConnection @this)
        {
            var type = BulkCopyFactory.GetNpgsqlDbType(@this);

            if (type != null && type.GetEnumName(1073741850) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same check as IsEnumCodeLargeConnection, for the value 55.
        /// </summary>
        internal static bool IsEnumCodeSmallConnection(this DbConnection @this)
        {
            var type = BulkCopyFactory.GetNpgsqlDbType(@this);

            if (type != null && type.GetEnumName(55) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads Code through dynamic binding and parses it as an integer; a non-numeric code gives
        /// 0 because TryParse resets its out value, and any binding or cast failure is swallowed,
        /// also leaving 0.
        /// </summary>
        internal static int GetPostgresErrorCode(this DbException @this)
        {
            var errorNumber = 0;
            if (@this.IsPostgresException())
            {
                try
                {
                    int.TryParse((string) ((dynamic) @this).Code, out errorNumber);
                }
                catch
                {
                }
            }
            return errorNumber;
        }

        internal static bool IsPostgresException(this DbException @this)
        {
            return @this.GetType().IsOfTypeName("PostgresException");
        }

        /// <summary>
        /// Gives 0 for any exception not recognised as MySQL and whenever the dynamic Number read
        /// or the int cast throws.
        /// </summary>
        internal static int GetMySqlErrorNumber(this DbException @this)
        {
            try
            {
                if (!@this.IsMySqlException()) return 0;

                return (int) ((dynamic) @this).Number;
            }
            catch
            {
                return 0;
            }
        }

        internal static bool IsMySqlException(this DbException @this)
        {
            return @this.GetType().IsOfTypeName("MySqlException");
        }

        internal static bool IsSqlException(this DbException @this)
        {
            return @this.GetType().IsOfTypeName("SqlException");
        }

        /// <summary>
        /// This reader has no catch, so a failing dynamic read of Number or cast to int reaches the
        /// caller.
        /// </summary>
        internal static int GetSqlErrorNumber(this DbException @this)
        {
            if (!@this.IsSqlException()) return 0;

            return (int) ((dynamic) @this).Number;
        }

        #endregion SqlServer

        #region Types

        /// <summary>
        /// Matches on the simple Name, first of the type and then of each base type up to but
        /// excluding object; a class deriving from one named SqlException matches "SqlException"
        /// whatever its namespace.
        /// </summary>
        public static bool IsOfTypeName(this Type @this, string name)
        {
            var result = @this.Name == name;
            if (!result)
                for (var baseType = @this.BaseType; (baseType != null) && (baseType != typeof (object)); baseType = baseType.BaseType)
                    if (baseType.Name == name)
                    {
                        result = true;
                        break;
                    }
            return result;
        }

        /// <summary>
        /// This and the remaining Core members each forward one call to the matching System.Type
        /// member, with its null and ambiguity behaviour.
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

        public static MethodInfo GetMethodCore(this Type @this, string propertyName, params Type[] types)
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

        #endregion Types
    }
}
