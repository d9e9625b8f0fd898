/*
 * Resolves a property or field by name on an expression's type and wraps it as a MemberExpression
 * for building expression trees. PropertyOrField removes an optional case-insensitive prefix and
 * asks FindPropertyOrField for an exact match. It retries ignoring case only when the prefix was
 * present, and then falls back to Expression.PropertyOrField.
 */
namespace GarbeNia.Internal.Accessors
{
    using GarbeNia;
    using System;
    using System.Data.SqlTypes;
    using System.Collections.Concurrent;
    using System.Data;
    using System.Reflection;
    using System.Linq.Expressions;

    public static class AccessorHelper
    {
        /// <summary>Marks a member name to be matched without regard to case, e.g. "(?i:)name".</summary>
        internal const string CaseInsensitivePrefix = "(?i:)";

        public static MemberExpression PropertyOrField(Expression expression, string propertyOrFieldName)
        {
            // A name with the case-insensitive prefix is tried exactly first and then ignoring case,
            // so "(?i:)name" finds a property Name.
            var ignoreCase = propertyOrFieldName.StartsWith(CaseInsensitivePrefix, StringComparison.Ordinal);
            if (ignoreCase)
            {
                // The prefix is removed so that both searches and the final fallback use the bare
                // name.
                propertyOrFieldName = propertyOrFieldName.Substring(CaseInsensitivePrefix.Length);
            }

            // BindingFlags.Default adds nothing to the search flags, so only the base instance
            // flags apply here.
            var member = FindPropertyOrField(expression, propertyOrFieldName, BindingFlags.Default);
            if (member == null && ignoreCase)
            {
                member = FindPropertyOrField(expression, propertyOrFieldName, BindingFlags.IgnoreCase);
            }

            if (member != null)
            {
                return member;
            }

            // Reached when neither search matched; Expression.PropertyOrField throws an
            // ArgumentException if the type has no such member.
            return Expression.PropertyOrField(expression, propertyOrFieldName);
        }

        private static MemberExpression FindPropertyOrField(Expression expression, string propertyOrFieldName, BindingFlags extraFlags)
        {
            // The first hit wins, in the order public property, public field, non-public property,
            // non-public field. So a public field is chosen over a non-public property with the
            // same name.
            var propertyInfo = ReflectionExtensions.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy | extraFlags, true);
            if (propertyInfo != null)
            {
                return Expression.Property(expression, propertyInfo);
            }

            var fieldInfo = ReflectionExtensions.GetField(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy | extraFlags, true);
            if (fieldInfo != null)
            {
                return Expression.Field(expression, fieldInfo);
            }

            propertyInfo = ReflectionExtensions.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | extraFlags, true);
            if (propertyInfo != null)
            {
                return Expression.Property(expression, propertyInfo);
            }

            fieldInfo = ReflectionExtensions.GetField(expression.Type, propertyOrFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | extraFlags, true);
            if (fieldInfo != null)
            {
                return Expression.Field(expression, fieldInfo);
            }

            // Null tells PropertyOrField to retry ignoring case or to fall back.
            return null;
        }
    }
}
