using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal class ScalarMappingBuilder
{
    /// <summary>Add columns relative to scalar properties.</summary>
    /// <param name="reader">The data reader receiving the columns.</param>
    /// <param name="entityType">The schema entity type.</param>
    /// <param name="ignored">Not used.</param>
    /// <param name="propertyNames">The names of the properties to map.</param> 
    /// <param name="skipAssociations">Do not map association accessors.</param>
    public static void CollectScalarAccessors(EntityDataReader reader, SchemaEntityType entityType, bool ignored, List<string> propertyNames = null, bool skipAssociations = false)
	{
		// An empty list is rejected because it would map no columns, unlike null, which maps all
		// of them.
		if (propertyNames != null && propertyNames.Count == 0)
		{
			throw new Exception("Oops! No properties has been found to map, EF6."+ ExceptionMessage.PleaseReportTheIssue24());
		}

		foreach (var accessor in entityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
		{
			if (accessor.IsNavigation && propertyNames == null)
			{
				if (skipAssociations)
				{
					continue;
				}

				// The prefix keeps association key columns apart from property columns sharing the
				// same column name; BuildEntityRow writes to these same prefixed names.
				reader.Columns.Add(new ReaderColumn("ZZZ_Association_" + accessor.ColumnName, accessor.Type));
				continue;
			}
			// A property filter also drops every association accessor, since those are handled
			// only when propertyNames is null.
			if (propertyNames != null && propertyNames.Any(name => name == accessor.AccessorPath) == false)
			{
				continue;
			}

			if (!(accessor.IsNavigation && skipAssociations))
			{
				reader.Columns.Add(new ReaderColumn(accessor.AccessorPath, accessor.Type));
			}
		}
	}

    /// <summary>Add relative scalar properties from association.</summary>
    /// <param name="reader">The data reader receiving the columns.</param>
    /// <param name="associationSet">The association set.</param>
    public static void CollectAssociationAccessors(EntityDataReader reader, EntityContainerAssociationSet associationSet)
	{
		foreach (var accessor in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors)
		{
			reader.Columns.Add(new ReaderColumn(accessor.AccessorPath, accessor.Type));
		}

		foreach (var accessor in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors)
		{
			// When both ends expose the same accessor path, the second end's column is qualified
			// with its mapping name, e.g. "End.Id", to keep names unique.
			if (reader.columnsByName.ContainsKey(accessor.AccessorPath))
			{
				reader.Columns.Add(new ReaderColumn(associationSet.Ends[1].AssociationEndMapping.Name + "." + accessor.AccessorPath, accessor.Type));
			}
			else
			{
				reader.Columns.Add(new ReaderColumn(accessor.AccessorPath, accessor.Type));
			}
		}
	}

    /// <summary>Create a table row associated with the scalar properties.</summary>
    /// <param name="context">The context tracking the entities.</param>
    /// <param name="entities">The entities.</param>
    /// <param name="reader">The data reader creating the row.</param> 
    /// <param name="entityType">The schema entity type.</param>
    /// <param name="index">The index of the entity.</param> 
    /// <param name="entitiesWithDefaultKeys">Receives the entities having a default external key value.</param>
    /// <param name="ignoreErrors">Indicates whether errors while reading a value are ignored.</param> 
    /// <param name="propertyNames">The names of the properties to map.</param>
    /// <param name="skipAssociations">Do not read association accessors from the related ends.</param>
    public static ReaderRow BuildEntityRow<T>(DbContext context, List<T> entities, EntityDataReader reader, SchemaEntityType entityType, int index, List<object> entitiesWithDefaultKeys = null, bool ignoreErrors = false, List<string> propertyNames = null, bool skipAssociations = false)
	{
		// The entity column is optional; it is filled only when the reader declared it.
		var hasEntityColumn = reader.columnsByName.ContainsKey("zzz_entity");
		var entity = entities[index];

		var row = reader.CreateRow();
		if (hasEntityColumn)
		{
			row["zzz_entity"] = entity;
		}

		// Tracks entities already reported so several default-valued keys on one entity add it
		// only once.
		var addedEntities = new HashSet<T>();

		foreach (var accessor in entityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
		{
			try
			{
				// Association accessors are read from the tracked relationship, not the object, so
				// the entity must already be tracked by the context or GetObjectStateEntry throws.
				if (accessor.IsNavigation && propertyNames == null && !skipAssociations)
				{
					// We can attach the entity and get the value
					var relatedEnd = DbContextExtensions.GetObjectContext(context).ObjectStateManager.GetObjectStateEntry(entity).RelationshipManager.GetRelatedEnd(accessor.RelationshipName, accessor.TargetRoleName);
					var entityKey = (EntityKey)relatedEnd.GetType().GetProperty("EntityKey").GetValue(relatedEnd, null);

					// Prefers the key member whose name matches the accessor path; otherwise falls
					// back to the first key member, so a composite key without a matching name
					// yields only its first value. A missing EntityKey gives null.
					object keyValue = entityKey != null
						? (entityKey.EntityKeyValues.Any(member => member.Key == accessor.AccessorPath)
							? entityKey.EntityKeyValues.Single(member => member.Key == accessor.AccessorPath).Value
							: entityKey.EntityKeyValues[0].Value)
						: null;

					if (keyValue != null && accessor.IsExternalKey)
					{
						// Set the value to DBNull since the value cannot be specified (default value)
						if ((accessor.Type == typeof (int) && (int) keyValue == 0)
							|| (accessor.Type == typeof (long) && (long) keyValue == 0)
							|| (accessor.Type == typeof (Guid) && (Guid) keyValue == Guid.Empty)
							|| (accessor.Type == typeof (string) && (string) keyValue == string.Empty))
						{
							// The default-key null goes to the plain column when one exists under
							// the accessor path, otherwise to the prefixed association column
							// added by CollectScalarAccessors.
							if (row.reader.Columns.Columns.Any(column => column.ColumnName == accessor.AccessorPath))
							{
								row[accessor.AccessorPath] = DBNull.Value;
							}
							else
							{
								row["ZZZ_Association_" + accessor.ColumnName] = DBNull.Value;
							}

							if (entitiesWithDefaultKeys != null && addedEntities.Contains(entity) == false)
							{
								entitiesWithDefaultKeys.Add(entity);
								addedEntities.Add(entity);
							}
							// A default-valued external key is written as DBNull and the entity is
							// reported once through entitiesWithDefaultKeys; the continue keeps
							// the raw key from overwriting that null below.
							continue;
						}
					}

					row["ZZZ_Association_" + accessor.ColumnName] = keyValue ?? DBNull.Value;
					continue;
				}

				if ((propertyNames != null && propertyNames.Any(name => name == accessor.AccessorPath) == false) || (accessor.IsNavigation && skipAssociations))
				{
					continue;
				}

				object value = null;

				try
				{
					var dictionary = entity as IDictionary<string, object>;

					if (dictionary != null)
					{
						value = dictionary[accessor.AccessorPath];
					}
					else
					{
						var hasValue = false;

						try
						{
							hasValue = accessor.HasMember(entity);
						}
						catch (Exception)
						{
							// A failing presence check is tolerated only for TPH types, where a
							// property may not exist on every derived type; hasValue then stays
							// false.
							if (entityType.IsTPH == false)
							{
								throw;
							}
						}

						if (hasValue)
						{
							value = accessor.GetValue(entity);
						}
						else if (!accessor.IsExternalKey && !ignoreErrors)
						{
							// A nested path using an is-null column may be absent and maps to
							// null; any other missing non-key value throws unless ignoreErrors is
							// set.
							if (accessor.AccessorPath.Contains(".") && accessor.UseIsNullColumn)
							{
								value = null;
							}
							else
							{
								throw new Exception(ExceptionMessage.GeneralException);
							}
						}
					}
				}
				catch (Exception)
				{
					// Read failures on external keys are swallowed so the value stays null and
					// becomes DBNull.
					if (!accessor.IsExternalKey)
					{
						throw;
					}
				}

				// Non-key values skip the default check, so a zero int property is written as 0,
				// not null.
				if (value != null)
				{
					if (accessor.IsExternalKey)
					{
						// Set the value to DBNull since the value cannot be specified (default value)
						if ((accessor.Type == typeof (int) && (int) value == 0)
							|| (accessor.Type == typeof (long) && (long) value == 0)
							|| (accessor.Type == typeof (Guid) && (Guid) value == Guid.Empty)
							|| (accessor.Type == typeof (string) && (string) value == string.Empty))
						{
							row[accessor.AccessorPath] = DBNull.Value;
							if (entitiesWithDefaultKeys != null && addedEntities.Contains(entity) == false)
							{
								entitiesWithDefaultKeys.Add(entity);
								addedEntities.Add(entity);
							}
							continue;
						}
					}
				}

				row[accessor.AccessorPath] = value ?? DBNull.Value;
			}
			catch (Exception)
			{
				if (!ignoreErrors)
				{
					throw;
				}
			}
		}

		if (reader.columnList.Count > 0)
		{
			ScalarMappingBuilder.EnsureRequiredColumns(reader, row);
		}

		if (reader.nonStringColumns.Count > 0)
		{
			ScalarMappingBuilder.ConvertBooleanValues(reader, row);
		}

		return row;
	}

    /// <summary>
    /// Read the values of the listed columns.
    /// </summary>
    /// <param name="reader">The data reader.</param>
    /// <param name="row">The row.</param>
    public static void EnsureRequiredColumns(EntityDataReader reader, ReaderRow row)
	{
		if (!EntityFrameworkManager.SqlTypeAssemblyReady)
		{
			throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (sales@vendor.example).");
		}

		foreach (var column in reader.columnList)
		{
			// Reading each listed column through dynamic forces its value to be resolved before
			// the row is used.
			dynamic value = row[column];
		}
	}

    /// <summary>
    /// Convert the values of the listed columns into booleans.
    /// </summary>
    /// <param name="reader">The data reader.</param>
    /// <param name="row">The row.</param>
    public static void ConvertBooleanValues(EntityDataReader reader, ReaderRow row)
	{
		foreach (var column in reader.nonStringColumns)
		{
			if (row[column] == DBNull.Value)
			{
				continue;
			}

			var text = row[column].ToString();
			int number;

			// Numeric text maps through Convert.ToBoolean, so 0 gives false and any other number,
			// e.g. 2 or -1, gives true.
			if (int.TryParse(text, out number))
			{
				row[column] = Convert.ToBoolean(number);
			}
			else
			{
				// The literal text "null" becomes DBNull; other text must parse as "True" or
				// "False" or Convert.ToBoolean throws.
				if (text == "null")
				{
					row[column] = DBNull.Value;
				}
				else
				{
					row[column] = Convert.ToBoolean(text);
				}
			}
		}
	}
}
