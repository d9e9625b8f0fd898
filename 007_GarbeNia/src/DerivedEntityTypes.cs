/*
 * Gathers a type and all its descendants in the conceptual model by walking BaseType links
 * recursively, then reverses that list and can drop the entity set's own type.
 */
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class DerivedEntityTypes
{
	public static void CollectDerivedTypes(List<SchemaEntityType> list, DbModel model, SchemaEntityType schemaEntityType)
	{
		var Descendants = model.ConceptualModel.EntityTypes.Where(x => x.BaseType == schemaEntityType).ToList();
		list.AddRange(Descendants);

		Descendants.ForEach(x => CollectDerivedTypes(list, model, x));
	}

	public static List<SchemaEntityType> ResolveEntityTypes(Assembly assembly, DbModel model, SchemaEntityType schemaEntityType, bool withConfigurationDifferent)
	{
		var list = new List<SchemaEntityType>();

		list.Add(schemaEntityType);

		CollectDerivedTypes(list, model, schemaEntityType);
		// Collection is parent-before-child, so reversing puts each descendant ahead of its base
		// type and the starting type last.
		list.Reverse();

		// The entity set's type is removed only when other types remain and
		// withConfigurationDifferent is true.
		if (list.Count > 1 && list.Contains(schemaEntityType.EntitySet.EntityType))
		{
			if (withConfigurationDifferent)
				list.Remove(schemaEntityType.EntitySet.EntityType);
		}

		return list;
	}
}
