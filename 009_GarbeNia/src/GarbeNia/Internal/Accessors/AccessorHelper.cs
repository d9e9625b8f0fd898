/*
 * Builds an expression that reads a named property or field of an expression's type, searching
 * instance members, including inherited ones. The search runs in a fixed order: public property,
 * public field, non-public property, non-public field. The first match wins, so a public member
 * hides a non-public one of the same name.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace GarbeNia.Internal.Accessors
{
	/// <summary>
	/// Represents the AccessorHelper.
	/// </summary>
	public static class AccessorHelper
	{
		/// <summary>
		/// PropertyOrField.
		/// </summary>
		public static MemberExpression PropertyOrField(Expression expression, string propertyOrFieldName)
		{
			var prop = ReflectionExtensions.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy, true);
			if (prop != null) return Expression.Property(expression, prop);

			var field = ReflectionExtensions.GetField(expression.Type, propertyOrFieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy, true);
			if (field != null) return Expression.Field(expression, field);

			prop = ReflectionExtensions.GetProperty(expression.Type, propertyOrFieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy, true);
			if (prop != null) return Expression.Property(expression, prop);

			field = ReflectionExtensions.GetField(expression.Type, propertyOrFieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy, true);
			if (field != null) return Expression.Field(expression, field);

			// Last resort when the four lookups find nothing; `Expression.PropertyOrField` throws
			// `ArgumentException` if the type has no such member.
			return Expression.PropertyOrField(expression, propertyOrFieldName);
		}
	}
}
