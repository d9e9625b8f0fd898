/*
 * Builds the column mappings for a bulk operation by matching source members or plain names to
 * destination columns. Each member path or name is resolved through PropertyToColumnNames, then
 * through a name attribute, then by the path itself. The resolved Column is wrapped in a
 * ColumnMapping2 and appended to context.ColumnMappings plus either context.BulkCopyMappings
 * (input) or context.OutputMappings (output). Input methods and AddOutputColumnMappings skip a
 * mapping whose destination column is already taken. When a path fails to map and UseTransaction
 * is set, the path methods instead try to map each child property of a class-typed member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
	/// <summary>
	/// Passed to every FindColumn and TryResolveColumn call in this file, together with
	/// context.DestinationCaseSensitive.
	/// </summary>
	internal bool AllowIgnoreCaseFallback;

	/// <summary>
	/// Only gates the child-property fallback in the two path methods; it is not otherwise read
	/// here.
	/// </summary>
	internal bool UseTransaction;

	/// <summary>
	/// Read only in the catch blocks, where it decides whether a failed mapping is rethrown.
	/// </summary>
	internal bool ThrowOnError;

	/// <summary>
	/// Supplies the source accessors, the case-sensitivity flag and the three mapping lists that
	/// every method here appends to.
	/// </summary>
	internal MappingContext context;

	/// <summary>
	/// Adds one input mapping per member accessor; on failure it may expand a class-typed property
	/// into mappings for its child properties.
	/// </summary>
	private bool AddInputPathMappings(IEnumerable<MemberAccessor> accessors)
	{
		foreach (MemberAccessor accessor in accessors)
		{
			// The dotted path serves both as the lookup key in PropertyToColumnNames and as the
			// last-resort column name.
			string path = accessor.ToString();
			MemberInfo memberInfo = accessor.Members.Last();
			string name2 = null;
			// Resolution order: an explicit custom mapping wins; otherwise the name attribute is
			// used only if it resolves to a column; otherwise the path itself. For example, a
			// member "Address" whose attribute names "Addr" with no such column ends up as
			// "Address".
			if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(path))
			{
				name2 = PropertyToColumnNames[path];
			}
			else if (!TryGetNameAttributeValue(memberInfo, out name2) || !TryResolveColumn(name2, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
			{
				name2 = path;
			}

			try
			{
				InputMappingState state = new InputMappingState();
				// An exception from here on, from the column lookup or accessor creation, is
				// handled by the catch, which may try the child properties instead.
				Column column = FindColumn(name2, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
				state.Mapping = new ColumnMapping2
				{
					Accessor = context.Source.CreateAccessor(accessor),
					DestinationColumn = column,
					Direction = ColumnMappingDirectionType.Input
				};
				// Name is the column's own name, while DestinationName and StagingName both take
				// the escaped form.
				state.Mapping.Name = state.Mapping.DestinationColumn.Name;
				state.Mapping.DestinationName = state.Mapping.DestinationColumn.EscapedName;
				state.Mapping.StagingName = state.Mapping.DestinationName;
				state.Mapping.DestinationDataType = state.Mapping.DestinationColumn.DataTypeName;

				// Matches compares destination columns, so when two accessors resolve to the same
				// column the first one added wins and later ones are dropped silently.
				if (!context.BulkCopyMappings.Any(state.Matches))
				{
					// Both lists are appended together, so every bulk-copy mapping is also present
					// in ColumnMappings.
					context.ColumnMappings.Add(state.Mapping);
					context.BulkCopyMappings.Add(state.Mapping);
				}
			}
			catch
			{
				// The fallback needs a non-empty member chain whose last member is a property of a
				// class type other than string, for example a "Customer" property holding an
				// object with a "City" property.
				if (UseTransaction && accessor.Members != null && accessor.Members.Length != 0 && accessor.Members.Last() is PropertyInfo propertyInfo && CoreExtensions.IsClassCore(propertyInfo.PropertyType) && propertyInfo.PropertyType != typeof(string))
				{
					// Type.GetProperties() with no binding flags returns the public properties of
					// the nested type.
					PropertyInfo[] properties = propertyInfo.PropertyType.GetProperties();
					for (int i = 0; i < properties.Length; i++)
					{
						PropertyInfo pi = properties[i];
						MemberMappingState memberState = new MemberMappingState();

						string name;
						// Properties for which HasSingleAttribute returns true are skipped
						// entirely.
						if (!HasSingleAttribute(pi))
						{
							name = "";
							// The child key is the parent path plus the property name, e.g.
							// "Customer.City".
							string key = path + "." + pi.Name;
							if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(key))
							{
								name = PropertyToColumnNames[key];
							}
							else if (!TryGetNameAttributeValue(pi, out name) || !TryResolveColumn(name, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
							{
								// Unlike the top-level path, a dotted child name that does not
								// resolve is skipped with no error.
								name = path + "." + pi.Name;
								if (!TryResolveColumn(name, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
								{
									continue;
								}
							}

							memberState.Mapping = new ColumnMapping2
							{
								Accessor = context.Source.CreateAccessor(key),
								DestinationColumn = FindColumn(name, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false),
								Direction = ColumnMappingDirectionType.Input
							};
							memberState.Mapping.Name = memberState.Mapping.DestinationColumn.Name;
							memberState.Mapping.DestinationName = memberState.Mapping.DestinationColumn.EscapedName;
							memberState.Mapping.StagingName = memberState.Mapping.DestinationName;
							memberState.Mapping.DestinationDataType = memberState.Mapping.DestinationColumn.DataTypeName;

							if (!context.BulkCopyMappings.Any(memberState.Matches))
							{
								context.ColumnMappings.Add(memberState.Mapping);
								context.BulkCopyMappings.Add(memberState.Mapping);
							}
						}
					}
				}
				else if (!ThrowOnError)
				{
					throw;
				}
			}
		}

		// The result is true whenever the method returns normally.
		return true;
	}

	/// <summary>
	/// Adds an output mapping for each plain column name, resolving it through PropertyToColumnNames
	/// first.
	/// </summary>
	private bool AddOutputNameMappings(IEnumerable<string> list)
	{
		foreach (string item in list)
		{
			string customMappedName = item;
			// The custom mapping changes only the destination lookup. The Accessor is still
			// derived from the original name.
			if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(customMappedName))
			{
				customMappedName = PropertyToColumnNames[customMappedName];
			}

			try
			{
				Column column = FindColumn(customMappedName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
				ColumnMapping2 columnMapping = new() { Accessor = context.Source.CreateAccessor(item), DestinationColumn = column, Direction = ColumnMappingDirectionType.Output };
				columnMapping.Name = columnMapping.DestinationColumn.Name;
				columnMapping.DestinationName = columnMapping.DestinationColumn.EscapedName;
				columnMapping.StagingName = columnMapping.DestinationName;
				columnMapping.DestinationDataType = columnMapping.DestinationColumn.DataTypeName;

				// No duplicate check is made, so repeating a name adds a second mapping to the
				// same column.
				context.ColumnMappings.Add(columnMapping);
				context.OutputMappings.Add(columnMapping);
			}
			catch
			{
				if (!ThrowOnError)
				{
					throw;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Adds output mappings for member accessors. This mirrors AddInputPathMappings but targets
	/// OutputMappings.
	/// </summary>
	private bool AddOutputPathMappings(IEnumerable<MemberAccessor> accessors)
	{
		foreach (MemberAccessor accessor in accessors)
		{
			string path = accessor.ToString();
			MemberInfo memberInfo = accessor.Members.Last();
			string name2 = null;
			if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(path))
			{
				name2 = PropertyToColumnNames[path];
			}
			else if (!TryGetNameAttributeValue(memberInfo, out name2) || !TryResolveColumn(name2, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
			{
				name2 = path;
			}

			try
			{
				// Same resolution and fallback as AddInputPathMappings, except that mappings go to
				// OutputMappings and are never de-duplicated.
				Column column = FindColumn(name2, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
				ColumnMapping2 item = new()
				{
					Accessor = context.Source.CreateAccessor(accessor),
					DestinationColumn = column,
					Direction = ColumnMappingDirectionType.Output
				};
				item.Name = item.DestinationColumn.Name;
				item.DestinationName = item.DestinationColumn.EscapedName;
				item.StagingName = item.DestinationName;
				item.DestinationDataType = item.DestinationColumn.DataTypeName;

				context.ColumnMappings.Add(item);
				context.OutputMappings.Add(item);
			}
			catch
			{
				if (UseTransaction && accessor.Members != null && accessor.Members.Length != 0 && accessor.Members.Last() is PropertyInfo propertyInfo && CoreExtensions.IsClassCore(propertyInfo.PropertyType) && propertyInfo.PropertyType != typeof(string))
				{
					PropertyInfo[] properties = propertyInfo.PropertyType.GetProperties();
					for (int i = 0; i < properties.Length; i++)
					{
						PropertyInfo pi = properties[i];
						if (!HasSingleAttribute(pi))
						{
							string name = "";
							string key = path + "." + pi.Name;
							if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(key))
							{
								name = PropertyToColumnNames[key];
							}
							else if (!TryGetNameAttributeValue(pi, out name) || !TryResolveColumn(name, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
							{
								name = path + "." + pi.Name;
								if (!TryResolveColumn(name, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
								{
									// A child whose dotted name does not resolve is skipped rather
									// than treated as an error.
									continue;
								}
							}

							ColumnMapping2 item2 = new()
							{
								Accessor = context.Source.CreateAccessor(key),
								DestinationColumn = FindColumn(name, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false),
								Direction = ColumnMappingDirectionType.Output
							};
							item2.Name = item2.DestinationColumn.Name;
							item2.DestinationName = item2.DestinationColumn.EscapedName;
							item2.StagingName = item2.DestinationName;
							item2.DestinationDataType = item2.DestinationColumn.DataTypeName;

							context.ColumnMappings.Add(item2);
							context.OutputMappings.Add(item2);
						}
					}
				}
				else if (!ThrowOnError)
				{
					throw;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Adds one input mapping per plain name, with no name attribute lookup and no child-property
	/// expansion. For example, "Total" mapped to "OrderTotal" reads the source member "Total" and
	/// writes column OrderTotal.
	/// </summary>
	private bool AddInputNameMappings(IEnumerable<string> list)
	{
		foreach (string item in list)
		{
			string customMappedName = item;
			// The custom mapping changes only the destination lookup. The Accessor still uses the
			// original item.
			if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(item))
			{
				customMappedName = PropertyToColumnNames[item];
			}

			try
			{
				InputNameMappingState state = new InputNameMappingState();
				Column column = FindColumn(customMappedName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
				state.Mapping = new ColumnMapping2 { Accessor = context.Source.CreateAccessor(item), DestinationColumn = column, Direction = ColumnMappingDirectionType.Input };
				state.Mapping.Name = state.Mapping.DestinationColumn.Name;
				state.Mapping.DestinationName = state.Mapping.DestinationColumn.EscapedName;
				state.Mapping.StagingName = state.Mapping.DestinationName;
				state.Mapping.DestinationDataType = state.Mapping.DestinationColumn.DataTypeName;

				// A name whose destination column is already in BulkCopyMappings, whether from a
				// path or an earlier name, is not added again.
				if (!context.BulkCopyMappings.Any(state.Matches))
				{
					context.ColumnMappings.Add(state.Mapping);
					context.BulkCopyMappings.Add(state.Mapping);
				}
			}
			catch
			{
				if (!ThrowOnError)
				{
					throw;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Adds output mappings for plain column names and skips any already present in OutputMappings.
	/// </summary>
	private bool AddOutputColumnMappings(IEnumerable<string> list)
	{
		foreach (string item in list)
		{
			string customMappedName = item;
			if (PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(customMappedName))
			{
				customMappedName = PropertyToColumnNames[customMappedName];
			}

			try
			{
				OutputNameMappingState state = new OutputNameMappingState();
				// Resolution is identical to AddOutputNameMappings; only the duplicate check below
				// differs.
				Column column = FindColumn(customMappedName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
				state.Mapping = new ColumnMapping2 { Accessor = context.Source.CreateAccessor(item), DestinationColumn = column, Direction = ColumnMappingDirectionType.Output };
				state.Mapping.Name = state.Mapping.DestinationColumn.Name;
				state.Mapping.DestinationName = state.Mapping.DestinationColumn.EscapedName;
				state.Mapping.StagingName = state.Mapping.DestinationName;
				state.Mapping.DestinationDataType = state.Mapping.DestinationColumn.DataTypeName;

				// Only OutputMappings is checked for duplicates here. The other output methods
				// append without checking.
				if (!context.OutputMappings.Any(state.Matches))
				{
					context.ColumnMappings.Add(state.Mapping);
					context.OutputMappings.Add(state.Mapping);
				}
			}
			catch
			{
				if (!ThrowOnError)
				{
					throw;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// A mapping being added, and the test that finds it among those already added: two mappings
	/// match when they write the same destination column.
	/// </summary>
	private class MappingState
	{
		public ColumnMapping2 Mapping;

		/// <summary>
		/// Used as a method-group predicate in Any; compares the Column objects returned by
		/// FindColumn with the == operator.
		/// </summary>
		internal bool Matches(ColumnMapping2 other) => other.DestinationColumn == Mapping.DestinationColumn;
	}

	/// <summary>
	/// These subclasses add no members; each only gives its call site its own state type and
	/// inherits Matches unchanged.
	/// </summary>
	private sealed class InputMappingState : MappingState { }
	private sealed class MemberMappingState : MappingState { }
	private sealed class InputNameMappingState : MappingState { }
	private sealed class OutputNameMappingState : MappingState { }
}
