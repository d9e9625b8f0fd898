/*
 * Builds a member-access expression for a name on an expression's type, trying a public property,
 * then a public field, then a non-public property, then a non-public field, all as instance
 * members including inherited ones. The first match wins, so a public member hides a non-public
 * one of the same name.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace GarbeNia.Internal.Accessors
{
    /// <summary>
    /// Provide helper for accessor generation
    /// </summary>
    public static class AccessorHelper
    {
        /// <summary>
        /// Get a member on a expression base on its name, property or field
        /// </summary>
        /// <param name="expression">Type instance</param>
        /// <param name="propertyOrFieldName"></param>
        /// <returns></returns>
        public static MemberExpression PropertyOrField(Expression expression, string propertyOrFieldName)
        {
            PropertyInfo propertyInfo = ReflectionHelper.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy, true);
            if (propertyInfo != null) return Expression.Property(expression, propertyInfo);
            FieldInfo fieldInfo = ReflectionHelper.GetField(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy, true);
            if (fieldInfo != null) return Expression.Field(expression, fieldInfo);
            propertyInfo = ReflectionHelper.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, true);
            if (propertyInfo != null) return Expression.Property(expression, propertyInfo);
            fieldInfo = ReflectionHelper.GetField(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, true);
            if (fieldInfo != null) return Expression.Field(expression, fieldInfo);
            // Reached only when all four lookups fail; Expression.PropertyOrField then throws an
            // ArgumentException.
            return Expression.PropertyOrField(expression, propertyOrFieldName); // fallback - error will be thrown
        }
    }
}
