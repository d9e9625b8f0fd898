/*
 * Offers reflection and Entity Framework Core helpers for bulk operations. BindToTypeOrExpando
 * turns a key argument into either a typed object or an ExpandoObject keyed by mapping names.
 * BuildMemberAccess, FindField, FindProperty and FindMethod look up members by name. Smaller
 * helpers read EF Core state-manager, table and entity-type metadata, wrap bulk-operation
 * callbacks in closures, and detect duplicate items.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using GarbeNia;

internal static partial class BulkOperationExtensions2
{
	public static object BindToTypeOrExpando<T>(this object @this, List<string> matches)
	{
		object dynamicMembers = null;

		// An object whose runtime type is exactly T is returned unchanged.
		if (@this.GetType() == typeof(T) && typeof(T).IsAssignableFrom(@this.GetType()))
		{
			dynamicMembers = @this;
		}
		else if (@this.GetType().IsArray == false && @this.GetType().IsClass == true)
		{
			// For a non-array class, its public instance properties go to a PropertyHolder<T>. The
			// object itself is used when every mapping name passes ContainsPropertyName.
			// Otherwise, with a single key, the object is wrapped whole under that key.
			var instance = new PropertyHolder<T>();
			instance.Properties = @this.GetType().GetProperties(System.Reflection.BindingFlags.Public
																 | System.Reflection.BindingFlags.Instance
																 | System.Reflection.BindingFlags.FlattenHierarchy);

			if (matches.All(instance.ContainsPropertyName))
			{
				dynamicMembers = @this;
			}
			else if (matches.Count == 1)
			{
				IDictionary<string, object> expando = new ExpandoObject();
				expando.Add(matches[0], @this);
				dynamicMembers = expando;
			}
		}
		else if (@this.GetType().IsArray == false &&  @this.GetType().IsClass == false && matches.Count == 1)
		{
			IDictionary<string, object> expando = new ExpandoObject();

			expando.Add(matches[0], @this);
			dynamicMembers = expando;
		}
		else if (@this.GetType().IsArray && ((dynamic)@this).Length == 1)
		{
			dynamic item = ((dynamic)@this)[0];
			Type itemType = (Type)item.GetType();

			if (itemType.IsClass)
			{
				var instance = new PropertyHolderWithValue<T>();
				instance.Properties = itemType.GetProperties(System.Reflection.BindingFlags.Public
				                                             | System.Reflection.BindingFlags.Instance
				                                             | System.Reflection.BindingFlags.FlattenHierarchy);

				if (matches.All(instance.HasPropertyNamed))
				{
					dynamicMembers = item;
				}
			}
		}


		// Fallback: matches["Id","Code"] with @this = new object[]{5,"A"} gives {Id=5, Code="A"}.
		// A one-element array holding a value type lands here too, giving {key=item}. If @this has
		// no Length or indexer, the dynamic call throws a RuntimeBinderException.
		if (dynamicMembers == null)
		{
			dynamic dyn = @this;

			if (matches.Count != dyn.Length)
			{
				throw new Exception($"Oops! The number of key ({matches.Count}) in the mapping doesn't match the number of key ({dyn.Length}) passed in parameters");
			}

			IDictionary<string, object> expando = new ExpandoObject();

			for (int i = 0; i < matches.Count; i++)
			{
				expando.Add(matches[i], dyn[i]);
			}

			dynamicMembers = expando;
		}

		return dynamicMembers;
	}

	/// <summary>
	/// Uses the first delegate that is not null, in the order IList, List, then the read-only
	/// variant. The last one is called without a null check.
	/// </summary>
	public static List<InternalEntityEntry> GetEntriesToSave(this StateManager @this)
	{
		if (BulkOperationDispatcher.EntriesToSaveIList != null)
		{
			return BulkOperationDispatcher.EntriesToSaveIList(@this).Cast<InternalEntityEntry>().ToList();
		}

		if (BulkOperationDispatcher.EntriesToSaveList != null)
		{
			return BulkOperationDispatcher.EntriesToSaveList(@this);
		}

		return BulkOperationDispatcher.EntriesToSaveReadOnly(@this).Cast<InternalEntityEntry>().ToList();
	}

	public static Dictionary<ITypeBase, bool> GetOptionalTypes(this TableBase @this)
	{
		return @this.OptionalTypes;
	}

	/// <summary>
	/// The explicit cast throws InvalidCastException when TypeBase is not an IEntityType.
	/// </summary>
	public static IEntityType GetEntityType(this ITableMappingBase @this)
	{
		return (IEntityType)@this.TypeBase;
	}

	/// <summary>
	/// Lookup order is public property, public field, non-public property, then non-public field,
	/// all case-sensitive. An exact-case lookup that finds several members throws
	/// AmbiguousMatchException, and that exception is not wrapped.
	/// </summary>
	public static Expression BuildMemberAccess(this Type @this, Expression parameter, string propertyOrFieldName,
	                             bool ignoreAmbiguousMatchException)
	{
		{
			var property = @this.GetProperty(propertyOrFieldName,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
			if (property != null)
			{
				return Expression.Property(parameter, property);
			}
		}

		{
			var field = @this.GetField(propertyOrFieldName,
				BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.Instance);
			if (field != null)
			{
				return Expression.Field(parameter, field);
			}
		}

		{
			var property = @this.GetProperty(propertyOrFieldName,
				BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			if (property != null)
			{
				return Expression.Property(parameter, property);
			}
		}

		{
			var field = @this.GetField(propertyOrFieldName,
				BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Instance);
			if (field != null)
			{
				return Expression.Field(parameter, field);
			}
		}

		// When ignoreAmbiguousMatchException is true, the same four lookups run again with
		// IgnoreCase. Several case-insensitive matches, such as "Name" and "NAME", are rethrown as
		// an Exception that names the member.
		if (ignoreAmbiguousMatchException)
		{
			try
			{
				{
					var property = @this.GetProperty(propertyOrFieldName,
						BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.Instance |
						BindingFlags.IgnoreCase);
					if (property != null)
					{
						return Expression.Property(parameter, property);
					}
				}

				{
					var field = @this.GetField(propertyOrFieldName,
						BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.Instance |
						BindingFlags.IgnoreCase);
					if (field != null)
					{
						return Expression.Field(parameter, field);
					}
				}

				{
					var property = @this.GetProperty(propertyOrFieldName,
						BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Instance |
						BindingFlags.IgnoreCase);
					if (property != null)
					{
						return Expression.Property(parameter, property);
					}
				}

				{
					var field = @this.GetField(propertyOrFieldName,
						BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Instance |
						BindingFlags.IgnoreCase);
					if (field != null)
					{
						return Expression.Field(parameter, field);
					}
				}
			}
			catch (AmbiguousMatchException e)
			{
				throw new Exception($"Oops! Multiple members match the case-insensitive name '{propertyOrFieldName}' on type '{@this.Name}'.", e);
			}
		}

		throw new Exception($"Oops! The member '{propertyOrFieldName}' does not exist on type '{@this.Name}'.");
	}

	/// <summary>
	/// There is no FlattenHierarchy flag, so private fields declared on base types are not found.
	/// </summary>
	public static FieldInfo FindField(this Type @this, string propertyOrFieldName)
	{
		return @this.GetField(propertyOrFieldName,
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
	}

	/// <summary>
	/// The list runs from the type itself up to its root. For example, Dog deriving from Animal
	/// gives [Dog, Animal].
	/// </summary>
	public static List<IEntityType> GetBaseTypeChain(this IEntityType @this)
	{
		var entityTypes = new List<IEntityType>();

		for (var entityType = @this; entityType != null; entityType = entityType.BaseType)
		{
			entityTypes.Add(entityType);
		}

		return entityTypes;
	}

	public static PropertyInfo FindProperty(this Type @this, string propertyOrFieldName)
	{
		return @this.GetProperty(propertyOrFieldName,
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
	}

	/// <summary>
	/// int? becomes int; a type that is not nullable, such as string, is returned as it is.
	/// </summary>
	public static Type StripNullable(this Type @this)
	{
		return Nullable.GetUnderlyingType(@this) ?? @this;
	}

	/// <summary>
	/// GetMethod throws AmbiguousMatchException when the name is overloaded.
	/// </summary>
	public static MethodInfo FindMethod(this Type @this, string propertyOrFieldName)
	{
		return @this.GetMethod(propertyOrFieldName,
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
	}

	internal static Action<BulkOperation<T>> WrapGenericBulkAction<T>(this Action<BulkOperation<T>> @this) where T : class
	{
		var closure = new BulkActionClosure<T> { PostAction = @this };
		return closure.InvokeAndMarkDone;
	}

	internal static Action<BulkOperation> WrapBulkAction(this Action<BulkOperation> @this)
	{
		var closure = new BulkActionClosure2 { PostAction = @this };
		return closure.InvokeAndMarkDoneUntyped;
	}

	/// <summary>
	/// Any stops at the first item that the HashSet rejects, so an empty sequence gives false.
	/// Equality uses the default comparer, so two nulls count as a duplicate.
	/// </summary>
	public static bool HasDuplicates<T>(this IEnumerable<T> @this)
	{
		var lookup = new HashSet<T>();
		return @this.Any(item => !lookup.Add(item));
	}
}
