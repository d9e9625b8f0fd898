/*
 * Builds a member-access expression for a named instance property or field of an expression's
 * type. The lookup order is public property, public field, non-public property, non-public field,
 * so a public member hides a non-public one of the same name and a property wins over a field of
 * the same visibility. When all four lookups fail, Expression.PropertyOrField makes the final
 * attempt and throws ArgumentException if it also finds nothing.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;


namespace GarbeNia.Internal.Accessors
{
    public static class AccessorHelper
    {
        public static MemberExpression PropertyOrField(Expression expression, string propertyOrFieldName)
        {
            PropertyInfo property = expression.Type.GetProperty(propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy, true);
            if (property != null) return Expression.Property(expression, property);

            FieldInfo field = expression.Type.GetField(propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy, true);
            if (field != null) return Expression.Field(expression, field);

            // if normal property or field fail, then try private
            property = expression.Type.GetProperty(propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, true);
            if (property != null) return Expression.Property(expression, property);

            field = expression.Type.GetField(propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, true);
            if (field != null) return Expression.Field(expression, field);

            return Expression.PropertyOrField(expression, propertyOrFieldName);
        }
    }
}
