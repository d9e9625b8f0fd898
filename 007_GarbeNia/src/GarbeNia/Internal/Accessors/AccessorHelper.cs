namespace GarbeNia.Internal.Accessors
{
    using GarbeNia;
    using System;
    using System.Data.SqlTypes;
    using System.Collections.Concurrent;
    using System.Data;
    using System.Reflection;
    using System.Linq.Expressions;

    /// <summary>
    /// Builds member-access expressions by name for accessor paths, preferring public members over
    /// non-public ones.
    /// </summary>
    public static class AccessorHelper
    {
        public static MemberExpression PropertyOrField(Expression expression, string propertyOrFieldName)
        {
            // Lookup order is public property, public field, non-public property, non-public
            // field, so a public member wins over a hidden member of the same name.
            var propertyInfo = ReflectionExtensions.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy, true);
            if (propertyInfo != null)
            {
                return Expression.Property(expression, propertyInfo);
            }

            var fieldInfo = ReflectionExtensions.GetField(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy, true);
            if (fieldInfo != null)
            {
                return Expression.Field(expression, fieldInfo);
            }

            propertyInfo = ReflectionExtensions.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, true);
            if (propertyInfo != null)
            {
                return Expression.Property(expression, propertyInfo);
            }

            fieldInfo = ReflectionExtensions.GetField(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, true);
            if (fieldInfo != null)
            {
                return Expression.Field(expression, fieldInfo);
            }

            // Reached only when no lookup matched, letting Expression.PropertyOrField raise its
            // own error for an unknown name.
            return Expression.PropertyOrField(expression, propertyOrFieldName);
        }
    }
}
