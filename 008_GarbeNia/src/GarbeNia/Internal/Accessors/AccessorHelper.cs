/*
 * Turns a member name into a MemberExpression on the expression's type. It tries four lookups in a
 * fixed order: public property, public field, non-public property, then non-public field. The
 * first match wins, so a public member hides a non-public one of the same name.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace GarbeNia.Internal.Accessors
{
	/// <summary>
    /// HELPER.
	/// </summary>
    public static class AccessorHelper
    {
		/// <summary>
        /// HELPER.
		/// </summary>
		/// <param name="expression">The expression.</param>
		/// <param name="propertyOrFieldName">Property or field name.</param>
		/// <returns>Expression.</returns>
        public static MemberExpression PropertyOrField(Expression expression, string propertyOrFieldName)
        {
            // Only instance members are searched, with FlattenHierarchy set. A public property is
            // tried before a same-named public field.
            PropertyInfo propertyInfo = ReflectionHelper.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public, true);
        
            if (propertyInfo != null)
            {
                return Expression.Property(expression, propertyInfo);
            }

         
            FieldInfo fieldInfo = ReflectionHelper.GetField(expression.Type, propertyOrFieldName, BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public, true);

            if (fieldInfo != null)
            {
                return Expression.Field(expression, fieldInfo);
            }

            // Non-public members are tried only after both public lookups return null.
            PropertyInfo propertyInfo2 = ReflectionHelper.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.NonPublic, true);

            if (propertyInfo2 != null)
            {
                return Expression.Property(expression, propertyInfo2);
            }
         
            FieldInfo fieldInfo2 = ReflectionHelper.GetField(expression.Type, propertyOrFieldName, BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.NonPublic, true);

            if (fieldInfo2 != null)
            {
                return Expression.Field(expression, fieldInfo2);
            }


			// Reached only when all four lookups return null. Expression.PropertyOrField throws
			// ArgumentException if the type has no such property or field.
			return Expression.PropertyOrField(expression, propertyOrFieldName);
        }
    }
}
