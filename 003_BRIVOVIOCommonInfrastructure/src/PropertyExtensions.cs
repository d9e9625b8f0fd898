using System;
using System.ComponentModel;
using System.Reflection;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// 
    /// </summary>
    public static class PropertyExtensions
    {
        /// <summary>
        /// Õ®π˝∑¥…‰ªÒ»°ƒ≥◊÷∂Œ µÃÂµƒDescription
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string GetDesc(this PropertyInfo t)
        {
            // Returns null when the property has no DescriptionAttribute.
            return (t.GetCustomAttribute(typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute)?.Description;
        }

        #region property and fild  operate

        /// <summary>
        /// Covers public and non-public members, both instance and static, so the lookups below
        /// also reach private members.
        /// </summary>
        private static BindingFlags _bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Gets a value indocating whether the type has a specific property.
        /// </summary>
        /// <param name="obj">The type instance to check.</param>
        /// <param name="propertyName">The name of the property to check.</param>
        /// <returns>True if the type has the specific property, otherwise false.</returns>
        public static Boolean ContainsProperty(this object obj, String propertyName)
            => obj.GetType().GetProperty(propertyName, _bindingFlags) != null;

        /// <summary>
        /// Gets the value of a specifcic property.
        /// </summary>
        /// <param name="obj">The object instance to get the property value from.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The value fof the specific property.</returns>
        public static Object GetPropertyValue(this object obj, String propertyName)
            => obj.GetType().GetProperty(propertyName, _bindingFlags).GetValue(obj);

        /// <summary>
        /// Sets the value of a specific property.
        /// </summary>
        /// <param name="obj">The object instance to set the property's value.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="value">The value to set to the property.</param>
        public static void SetPropertyValue(this object obj, String propertyName, object value)
            => obj.GetType().GetProperty(propertyName, _bindingFlags).SetValue(obj, value);

        /// <summary>
        /// Gets a value indocating whether the type has a specific field.
        /// </summary>
        /// <param name="obj">The type instance to check.</param>
        /// <param name="fieldName">The name of the field to check.</param>
        /// <returns>True if the type has the specific field, otherwise false.</returns>
        public static Boolean ContainsField(this object obj, string fieldName)
            => obj.GetType().GetField(fieldName, _bindingFlags) != null;

        /// <summary>
        /// Gets the value of a specifcic field.
        /// </summary>
        /// <param name="obj">The object instance to get the field value from.</param>
        /// <param name="fieldName">The name of the field.</param>
        /// <returns>The value fof the specific field.</returns>
        public static Object GetGetFieldValue(this object obj, String fieldName)
            => obj.GetType().GetField(fieldName, _bindingFlags).GetValue(obj);

        /// <summary>
        /// Sets the value of a specific field.
        /// </summary>
        /// <param name="obj">The object instance to set the field's value.</param>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="value">The value to set to the field.</param>
        public static void SetFieldValue(this object obj, String fieldName, object value)
            => obj.GetType().GetField(fieldName, _bindingFlags).SetValue(obj, value);

        /// <summary>
        /// Gets the MethodInfo of a specific metohd by name.
        /// </summary>
        /// <param name="obj">The object instance to get method from.</param>
        /// <param name="methodName">The name of the method.</param>
        /// <returns></returns>
        public static MethodInfo GetMethod(this object obj, String methodName)
            => obj.GetType().GetMethod(methodName, _bindingFlags);

        #endregion

        /// <summary>
        /// ¡‰∫Ûµ√µ Ã Ù–‘√Ë ˆ
        /// </summary>
        /// <param name="value"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static string GetEntityDescription(this Type value, string Name)
        {
            // Uses TypeDescriptor rather than reflection, so descriptors added at runtime are
            // included; the name lookup is case-sensitive.
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties(value)[Name];
            DescriptionAttribute myAttribute = (descriptor == null) ? null : descriptor.Attributes[typeof(DescriptionAttribute)] as DescriptionAttribute;
            // Returns an empty string, not null, when the property or its description is missing;
            // this differs from GetDesc.
            return myAttribute == null ? "" : myAttribute.Description;
        }
        /// <summary>
        /// ¡‰∫Ûµ√µ Ã Ù–‘√Ë ˆ
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static String GetEntityDescription(this PropertyDescriptor s)
        {
            // A null descriptor is allowed and yields an empty string.
            DescriptionAttribute myAttribute = (s == null) ? null : s.Attributes[typeof(DescriptionAttribute)] as DescriptionAttribute;
            return myAttribute == null ? "" : myAttribute.Description;
        }

    }
}
