using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarbeNia.Internal
{
    /// <summary>
    /// Provides extension methods to all .NET types.
    /// </summary>
    public static class CoreExtensions
    {
        #region Compatibility

        /// <summary>
        /// Reports whether the provider assembly that defines this connection's type has an
        /// NpgsqlTypes.NpgsqlDbType enum with a member named for the value 1073741850. Returns
        /// false, rather than throwing, when that assembly has no such enum.
        /// </summary>
        internal static bool IsNpgsqlEnumWithLargeValue(this DbConnection @this)
        {
            // The lookup runs against the connection's own assembly, so a provider loaded from a
            // different assembly is not found and the result is false.
            Type enumType = @this.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            // GetEnumName returns null when no member has this value, so the check tests for the
            // member without naming it.
            if (enumType != null && enumType.GetEnumName(1073741850) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Same probe as IsNpgsqlEnumWithLargeValue, but for the enum value 55.
        /// </summary>
        internal static bool IsNpgsqlEnumWithValue55(this DbConnection @this)
        {
            Type enumType = @this.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            if (enumType != null && enumType.GetEnumName(55) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the exception's Code parsed as an int, or 0 when the exception is not a
        /// PostgresException, Code cannot be read, or Code is not a whole number.
        /// </summary>
        internal static int GetPostgresErrorCode(this DbException @this)
        {
            var number = 0;

            if (@this.IsPostgresException())
            {
                try
                {
                    // Code is read late-bound so this layer needs no compile-time reference to the
                    // provider assembly.
                    dynamic exception = @this;
                    string text = exception.Code;
                    // TryParse sets number to 0 on failure, so a non-numeric code also yields 0.
                    int.TryParse(text, out number);
                }
                catch
                {
                }
            }

            return number;
        }

        /// <summary>
        /// Matches by type name along the base-type chain, so any subclass of a type named
        /// PostgresException also counts.
        /// </summary>
        internal static bool IsPostgresException(this DbException @this)
        {
            return @this.GetType().IsOfTypeName("PostgresException");
        }

        /// <summary>
        /// Returns the Number of a MySqlException, or 0 for any other exception type or when Number
        /// cannot be read.
        /// </summary>
        internal static int GetMySqlErrorNumber(this DbException @this)
        {
            try
            {
                dynamic sqlException = @this;
                // Number is read before the type check, so a non-MySQL exception lacking Number
                // throws here and the catch returns 0.
                int number = sqlException.Number;

                return @this.IsMySqlException() ? number : 0;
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

        internal static bool IsSqlServerException(this DbException @this)
        {
            return @this.GetType().IsOfTypeName("SqlException");
        }

        /// <summary>
        /// Provides the stand-alone implementation of a .NET Framework script in the format returned by calling the <see cref="T:System.Reflection.MethodInfo.IDataReader.GetSchemaTable" /> method of a .NET Framework data provider.
        /// </summary>
        /// <param name="reader">
        /// Data reader.
        /// </param>
        /// <returns>
        /// Data table.
        /// </returns>
        public static DataTable GetSchemaTable_Core(this IDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        /// Provides the stand-alone implementation of a .NET Framework script in the format returned by calling the <see cref="T:System.Reflection.MethodInfo.IDataReader.GetSchemaTable" /> method of a .NET Framework data provider.
        /// </summary>
        /// <param name="reader">
        /// Data reader.
        /// </param>
        /// <returns>
        /// Data table.
        /// </returns>
        public static DataTable GetSchemaTable_Core(this DbDataReader reader)
        {
            return reader.GetSchemaTable();
        }

        /// <summary>
        /// Determines whether the beginning of the current string object matches the specified string using the <see cref="F:System.StringComparison.Ordinal" /> rules.
        /// </summary>
        /// <param name="s">
        /// The character to check.
        /// </param>
        /// <param name="text">
        /// A <see cref="T:System.String" />.
        /// </param>
        /// <returns>
        /// <b>true</b> if <i>text</i> matches the beginning of the string; otherwise, <b>false</b>.
        /// </returns>
        public static bool StartsWith_InvariantCulture_Core(this string s, string text)
        {
            return s.StartsWith(text, StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts the current string to lowercase equivalent using the invariant culture.
        /// </summary>
        /// <param name="s">
        /// The character to lower.
        /// </param>
        /// <returns>
        /// A <see cref="T:System.String" /> in lowercase.
        /// </returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// <i>value</i> is <b>null</b>.
        /// </exception>
        public static string ToLower_InvariantCulture_Core(this string s)
        {
            return s.ToLower(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reports the zero-based index of the first occurrence of the specified string using the <see cref="F:System.StringComparison.Ordinal" /> rules.
        /// </summary>
        /// <param name="s">
        /// The character to check.
        /// </param>
        /// <returns>
        /// The zero-based index of <i>text</i>, or -1 if it is not found.
        /// </returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// <i>text</i> is <b>null</b>.
        /// </exception>
        public static int IndexOf_InvariantCulture_Core(this string s, string text)
        {
            return s.IndexOf(text, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the <see cref="T:System.Data.DataRow" /> objects in the <see cref="T:System.Data.DataRowCollection" /> to an <see cref="T:System.Collections.Generic.IEnumerable{T}" /> object.
        /// </summary>
        /// <param name="this">
        /// 
        /// </param>
        /// <returns>
        /// Returns a <see cref="T:System.Collections.Generic.IEnumerable{T}" />, where T is <see cref="T:System.Data.DataRow" />.
        /// </returns>
        public static IEnumerable<DataRow> AsEnumerableCore(this DataTable @this)
        {
            return DataTableExtensions.AsEnumerable(@this);
        }

        #endregion

        /// <summary>
        /// Unlike the MySQL variant, nothing is caught here: if a type named SqlException has no
        /// Number, or Number cannot be cast to int, the exception propagates.
        /// </summary>
        internal static int GetSqlServerErrorNumber(this DbException @this)
        {
            if (!@this.IsSqlServerException())
                return 0;

            dynamic sqlException = @this;
            return (int)sqlException.Number;
        }

        #region Type

        /// <summary>Determines whether this type is of type name.</summary>
        /// <param name="this">This type.</param>
        /// <param name="name">Name of the type to check.</param>
        /// <returns>true if this type is of type name, false if not.</returns>
        public static bool IsOfTypeName(this Type @this, string name)
        {
            bool areTypeEqual = @this.Name == name;
            // Walks up the base types and stops before object. A type with no base type, such as
            // an interface, returns only the result of the direct name test.
            if (!areTypeEqual && @this.BaseType != null)
                for (Type i = @this.BaseType; i != null && i != typeof(object); i = i.BaseType)
                {
                    if (i.Name == name)
                        return true;
                }

            return areTypeEqual;
        }

        /// <summary>
        /// A compatible method of GetConstructor in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="types">
        /// The types.
        /// </param>
        /// <returns>
        /// The <see cref="ConstructorInfo"/>.
        /// </returns>
        public static ConstructorInfo GetConstructorCore(this Type @this, params Type[] types)
        {
            return @this.GetConstructor(types);
        }

        /// <summary>
        /// A compatible method of GetProperties in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="PropertyInfo"/>.
        /// </returns>
        public static PropertyInfo[] GetPropertiesCore(this Type @this)
        {
            return @this.GetProperties();
        }

        /// <summary>
        /// A compatible method of IsClass in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsClassCore(this Type @this)
        {
            return @this.IsClass;
        }

        /// <summary>
        /// A compatible method of Assembly in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="Assembly"/>.
        /// </returns>
        public static Assembly GetAssemblyCore(this Type @this)
        {
            return @this.Assembly;
        }

        /// <summary>
        /// A compatible method of GetCustomAttributes in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="inherit">
        /// The inherit.
        /// </param>
        /// <returns>
        /// The <see cref="Object[]"/>.
        /// </returns>
        public static object[] GetCustomAttributesCore(this Type @this, bool inherit)
        {
            return @this.GetCustomAttributes(inherit);
        }

        /// <summary>
        /// A compatible method of GetField in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// The <see cref="FieldInfo"/>.
        /// </returns>
        public static FieldInfo GetFieldCore(this Type @this, string propertyName)
        {
            return @this.GetField(propertyName);
        }

        /// <summary>
        /// A compatible method of GetField in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <param name="bindingAttr">
        /// The binding attr.
        /// </param>
        /// <returns>
        /// The <see cref="FieldInfo"/>.
        /// </returns>
        public static FieldInfo GetFieldCore(this Type @this, string propertyName, BindingFlags bindingAttr)
        {
            return @this.GetField(propertyName, bindingAttr);
        }

        /// <summary>
        /// A compatible method of GetGenericArguments in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="Type[]"/>.
        /// </returns>
        public static Type[] GetGenericArgumentsCore(this Type @this)
        {
            return @this.GetGenericArguments();
        }

        /// <summary>
        /// A compatible method of GetMethod in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// The <see cref="MethodInfo"/>.
        /// </returns>
        public static MethodInfo GetMethodCore(this Type @this, string propertyName)
        {
            return @this.GetMethod(propertyName);
        }

        /// <summary>
        /// A compatible method of GetMethod in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <param name="types">
        /// The types.
        /// </param>
        /// <returns>
        /// The <see cref="MethodInfo"/>.
        /// </returns>
        public static MethodInfo GetMethodCore(this Type @this, string propertyName, Type[] types)
        {
            return @this.GetMethod(propertyName, types);
        }

        /// <summary>
        /// A compatible method of GetMethod in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="bindingAttr">
        /// The binding attr.
        /// </param>
        /// <param name="binder">
        /// The binder.
        /// </param>
        /// <param name="types">
        /// The types.
        /// </param>
        /// <param name="modifiers">
        /// The modifiers.
        /// </param>
        /// <returns>
        /// The <see cref="MethodInfo"/>.
        /// </returns>
        public static MethodInfo GetMethodCore(this Type @this, string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers)
        {
            return @this.GetMethod(name, bindingAttr, binder, types, modifiers);
        }

        /// <summary>
        /// A compatible method of GetMethods in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="MethodInfo[]"/>.
        /// </returns>
        public static MethodInfo[] GetMethodsCore(this Type @this)
        {
            return @this.GetMethods();
        }

        /// <summary>
        /// A compatible method of GetProperty in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// The <see cref="PropertyInfo"/>.
        /// </returns>
        public static PropertyInfo GetPropertyCore(this Type @this, string propertyName)
        {
            return @this.GetProperty(propertyName);
        }

        /// <summary>
        /// A compatible method of GetProperty in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <param name="bindingAttr">
        /// The binding attr.
        /// </param>
        /// <returns>
        /// The <see cref="PropertyInfo"/>.
        /// </returns>
        public static PropertyInfo GetPropertyCore(this Type @this, string propertyName, BindingFlags bindingAttr)
        {
            return @this.GetProperty(propertyName, bindingAttr);
        }

        /// <summary>
        /// A compatible method of IsEnum in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsEnumCore(this Type @this)
        {
            return @this.IsEnum;
        }

        /// <summary>
        /// A compatible method of IsGenericType in the PCL world.
        /// </summary>
        /// <param name="this">
        /// The <see cref="Type"/>
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsGenericTypeCore(this Type @this)
        {
            return @this.IsGenericType;
        }

        #endregion
    }
}
