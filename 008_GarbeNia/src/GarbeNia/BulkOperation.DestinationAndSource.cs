/*
 * Prepares the destination and source side of a bulk operation on the shared Context. Attribute
 * readers use reflection to pull table, column and generated-option values from mapping
 * attributes. CreateAccessorIterator wraps DataSource2 in Context.Provider, which
 * ResolveDestinationTableName and BuildColumnMappings then read, so it has to run before them.
 * ResolveDestinationColumns clears ReadOnly on mapped DataTable columns and records them in
 * Context.DataColumns, so that LockReadOnlyColumns can set the flag again later. The destination
 * name is carried in Context.Label: it is set from the source or entity type, and can then be
 * schema-qualified, quoted or escaped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{

	/// <summary>Represents a bulk operation.</summary>
	public partial class BulkOperation : IDisposable
	{
		#region Gets information
		/// <summary>Gets the DatabaseGeneratedOption value from the member attribute.</summary>
		/// <param name="i">Member information from the mapping.</param>
		/// <param name="s">The database generated option.</param>
		/// <returns>True if the value is find, otherwise false.</returns>
		internal static bool TryGetDatabaseGeneratedOption(System.Reflection.MemberInfo i, out string s)
		{
			s = null;
			// Only attributes declared directly on the member are read (false). The helper
			// succeeds only when exactly one attribute matches; with none or several it returns
			// false and leaves s null. The property is found by name, so any matching attribute
			// type with a DatabaseGeneratedOption property works, and its ToString() text is
			// returned, such as an enum member name.
			var attrs = i.GetCustomAttributes(false).Where(BulkPredicates.MappingPredicateSource.IsDatabaseGeneratedAttribute).ToArray();

			if (attrs.Length == 1)
			{
				var attr = attrs[0];
				var attrPropertyName = attr.GetType().GetProperty("DatabaseGeneratedOption");

				if (attrPropertyName != null)
				{
					var value = attrPropertyName.GetValue(attr, null);
					if (value != null)
					{
						if (!string.IsNullOrEmpty(value.ToString()))
						{
							s = value.ToString();
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>Gets the table name from the member attribute.</summary>
		/// <param name="i">Member information from the mapping.</param>
		/// <param name="s">The name of the table.</param>
		/// <returns>True if the value is find, otherwise false.</returns>
		internal static bool TryGetTableName(System.Reflection.MemberInfo i, out string s)
		{
			s = null;
			// Follows the same steps as the generated-option reader but reads a property called
			// Name. A null or empty name counts as not found.
			var attrs = i.GetCustomAttributes(false).Where(BulkPredicates.MappingPredicateSource.IsTableAttribute).ToArray();

			if (attrs.Length == 1)
			{
				var attr = attrs[0];
				var attrPropertyName = attr.GetType().GetProperty("Name");

				if (attrPropertyName != null)
				{
					var value = attrPropertyName.GetValue(attr, null);
					if (value != null)
					{
						if (!string.IsNullOrEmpty(value.ToString()))
						{
							s = value.ToString();
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>Gets the column name from the member attribute.</summary>
		/// <param name="i">Member information from the mapping.</param>
		/// <param name="s">The name of the column.</param>
		/// <returns>True if the value is find, otherwise false.</returns>
		bool TryGetColumnName(System.Reflection.MemberInfo i, out string s)
		{
			s = null;
			// Uses the same exactly-one-attribute rule, this time for column attributes.
			var attrs = i.GetCustomAttributes(false).Where(BulkPredicates.MappingPredicateSource.IsColumnAttribute).ToArray();

			if (attrs.Length == 1)
			{
				var attr = attrs[0];
				var attrPropertyName = attr.GetType().GetProperty("Name");

				if (attrPropertyName != null)
				{
					var value = attrPropertyName.GetValue(attr, null);
					if (value != null)
					{
						if (!string.IsNullOrEmpty(value.ToString()))
						{
							s = value.ToString();
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>Check if exactly one matching attribute is present in the property.</summary>
		/// <param name="i">Member information from the mapping.</param>
		/// <returns>True if the value is find, otherwise false.</returns>
		bool HasExactlyOneAttribute(System.Reflection.MemberInfo i)
		{
			var attrs = i.GetCustomAttributes(false).Where(BulkPredicates.MappingPredicateSource.IsMarkerAttribute).ToArray();

			// Two or more marker attributes return false, the same as none.
			return attrs.Length == 1;
		}

		#endregion

		#region Options

		void ResolveDestinationColumns()
		{
			// With no parameters nothing runs, and Context.DataColumns keeps whatever it already
			// held.
			if (Context.Parameters.Count > 0)
			{
				if (DataSource2 is DataTable)
				{
					Context.DataColumns = new List<DataColumn>();
					var sourceTable = (DataTable) DataSource2;

					foreach (var m in Context.Parameters)
					{
						if (m.SourceMapping != null)
						{
							// A source name, when set, takes priority over the ordinal.
							var dc = m.SourceMapping.SourceName != null ? sourceTable.Columns[m.SourceMapping.SourceName] :
							sourceTable.Columns[m.SourceMapping.SourceOrdinal];

							// Only columns that were read-only are unlocked and recorded.
							// LockReadOnlyColumns therefore restores the flag on exactly these
							// columns and leaves columns that were already writable alone.
							if (dc.ReadOnly)
							{
								dc.ReadOnly = false;
								Context.DataColumns.Add(dc);
							}
						}
					}
				}
				else if (DataSource2 is IEnumerable<DataRow>)
				{
					Context.DataColumns = new List<DataColumn>();
					// For a sequence of rows, the columns come from the table of the first row.
					// First() throws if the sequence is empty.
					var first = ((IEnumerable<DataRow>) DataSource2).First().Table;

					foreach (var m in Context.Parameters)
					{
						if (m.SourceMapping != null)
						{
							var dc = m.SourceMapping.SourceName != null ? first.Columns[m.SourceMapping.SourceName]
							: first.Columns[m.SourceMapping.SourceOrdinal];

							if (dc.ReadOnly)
							{
								dc.ReadOnly = false;
								Context.DataColumns.Add(dc);
							}
						}
					}
				}
			}
		}

		void LockReadOnlyColumns()
		{
			if (Context.DataColumns != null)
			{
				foreach (DataColumn dc in Context.DataColumns)
				{
					dc.ReadOnly = true;
				}
			}
		}

		void CreateAccessorIterator()
		{
			var canContinue = false;
			Exception exsaved = null;

			try
			{
				// When there is no data source, an empty AccessorIterator is used, so later steps
				// still have a provider to call.
				Context.Provider = DataSource2 == null ? new AccessorIterator() :
				AccessorIterator.CreateIterator(DataSource2);

				canContinue = true;
			}
			catch (Exception ex)
			{
				exsaved = ex;
			}

			// Any failure from CreateIterator is rethrown inside a new exception, with the
			// original kept as the inner exception.
			if (!canContinue)
			{
				throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", exsaved);
			}
		}

		void ValidateDataSource()
		{
			if (DataSource2 == null)
			{
				throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
			}
		}

		void ThrowDiagnosticException()
		{
			var sb = new StringBuilder();

			var iterator = Context.Provider;

			sb.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
			sb.AppendLine("IsStreaming: " + Context.Provider.IsStreaming);
			sb.AppendLine("IteratorType: " + Context.Provider.GetType().FullName);

			if (iterator is AccessorIterator)
			{
				var accIterator = (AccessorIterator) iterator;

				// Walks the remaining items and records each position whose current item is null,
				// together with whether the backing list holds null at that index. The method
				// always ends by throwing the collected report.
				while (accIterator.MoveNext())
				{
					if (accIterator.current == null)
					{
						sb.AppendLine("Iterator Null Value At: " + accIterator.Position);

						if (accIterator.list != null)
						{
							var val = accIterator.list[accIterator.Position];

							sb.AppendLine("ValueList IsNull? " + (val == null));
						}
					}
				}
			}

			throw new Exception(sb.ToString());
		}

		void ApplySchemaName()
		{
			Context.Label = Escaper.ComposeSubsetName(DestinationSchemaName, Context.Label);
		}

		void EscapeDestinationName()
		{
			Context.Label = Escaper.QuoteName(Context.Label);
		}

		bool HasDestinationName()
		{
			return !string.IsNullOrEmpty(Context.Label);
		}

		void ResolveDestinationTableName()
		{
			// If no rule below yields a name, result stays empty and Context.Label keeps its
			// previous value.
			var result = "";

			if (DataSource2 != null)
			{
				// The provider's current item is checked first, so a DataTable name, or the table
				// name of the first row in a list, wins over naming by type.
				var source = Context.Provider.CurrentIteratorItem;

				if (source is DataTable)
				{
					result = ((DataTable) source).TableName;
				}
				else if (source is IList<DataRow>)
				{
					result = ((IList<DataRow>) source).First().Table.TableName;
				}
				else if (DataSource2.GetType().IsGenericTypeCore())
				{
					// For a generic source, the first type argument supplies the name. No name is
					// taken when that type is object, ExpandoObject, a type whose name starts with
					// "<>", or a type whose full name starts with "System.".
					var sourceType = DataSource2.GetType().GetGenericArgumentsCore()[0];

					if (sourceType != typeof (object))
					{
						if (sourceType != typeof (System.Dynamic.ExpandoObject))
						{
							if (!sourceType.Name.StartsWith_InvariantCulture_Core("<>"))
							{
								if (!sourceType.FullName.StartsWith_InvariantCulture_Core("System."))
								{
									string tableName;
									string schemaName;
									var hasTableAttribute = TryGetNameAndSchemaAttribute(sourceType, out tableName, out schemaName);

									if (hasTableAttribute)
									{
										// For example, schema "sales" with table "Orders" gives
										// "sales.Orders", and a table alone gives "Orders". A
										// schema without a table throws.
										if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(tableName))
										{
											result = schemaName + "." + tableName;
										}
										else if (!string.IsNullOrEmpty(tableName))
										{
											result = tableName;
										}
										else if (!string.IsNullOrEmpty(schemaName))
										{
											throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
										}

									}
									else
									{
										// Without a table attribute the type's own name is used,
										// so List<Customer> gives "Customer".
										result = sourceType.Name;
									}

								}
							}
						}
					}
				}
			}
			else
			{
				// Without a data source the entity type's name is used.
				result = EntityType.Name;
			}

			if (!string.IsNullOrEmpty(result))
			{
				Context.Label = result;

				// Escaped names are computed here only when IsSetIdentity is set.
				if (IsSetIdentity)
				{
					ComputeEscapedNames();
				}
			}

		}

		void ValidateDestinationTableName()
		{
			if (string.IsNullOrEmpty(Context.Label))
			{
				throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
			}
		}

		void ComputeEscapedNames()
		{
			Context.DisplayName = NameUtilities.NameParser.Escape(Context.Label, true);
			// IsEscaped is true only when escaping changed the label.
			Context.IsEscaped = !Context.Label.Equals(Context.DisplayName);
		}

		void ApplyColumnTransforms()
		{
			// Column conversion runs only for a custom source. An IDataSource converts its own
			// columns, and the method returns.
			if (_hasCustomSource)
			{
				if (DataSource2 is IDataSource)
				{
					((IDataSource) DataSource2).ConvertColumns(Context.Hosts);
					return;
				}

				if (DataSource2 is DataTable)
				{
					var sourceTable = (DataTable) DataSource2;

					foreach (var mapping in Context.Hosts)
					{
						var dc = sourceTable.Columns[mapping.Source.ToString()];

						// A string column mapped to a bit column is rebuilt as a bool column. A
						// new column with a GUID name is filled, the old column is removed, and
						// the new one is renamed to the old name. The converted column is
						// appended, so its ordinal changes while its name stays the same.
						if (mapping.Column.DbType != null && mapping.Column.DbType.Equals(SqlDbType.Bit) && dc.DataType == typeof (string))
						{
							var stringTempColumn = Guid.NewGuid().ToString();
							sourceTable.Columns.Add(stringTempColumn, typeof (bool));

							foreach (DataRow row in sourceTable.Rows)
							{
								if (row[dc] == DBNull.Value)
								{
									row[stringTempColumn] = DBNull.Value;
									continue;
								}

								var test = row[dc].ToString();
								int testInt;

								// Numeric text is converted through int: "1" gives true and "0"
								// gives false. Other text goes to Convert.ToBoolean(string), so
								// "True" gives true and any other word throws. DBNull values stay
								// DBNull.
								if (int.TryParse(test, out testInt))
								{
									row[stringTempColumn] = System.Convert.ToBoolean(testInt);
								}
								else
								{
									row[stringTempColumn] = System.Convert.ToBoolean(test);
								}
							}

							sourceTable.Columns.Remove(dc);
							sourceTable.Columns[stringTempColumn].ColumnName = dc.ColumnName;
						}

					}
				}
			}
		}

		void ResolveRowsAffectedValidation()
		{
			// Once KeepIdentity is true it stays true. UseSqlBulkCopyInternal or
			// ForceRowsAffectedValidation can also turn it on.
			Context.KeepIdentity = Context.KeepIdentity || UseSqlBulkCopyInternal || this.ForceRowsAffectedValidation;
		}

		#endregion

		#region Mapping

		bool BuildColumnMappings(IEnumerable<string> propertyNames)
		{
			foreach (var propertyName in propertyNames)
			{
				// When _columnsMapping renames a property, the mapped name is used to look up the
				// destination column. The accessor, however, is still taken from the original
				// propertyName.
				var destinationPropertyInEntityName = propertyName;

				// if let say Area is mapped as AreaSquareMeter
				//   Dictionary<string, string> has 2 values (Area -> Entity.AreaSquareMeter, AreaId -> Entity.PropName)
				//   We need the Name = AreaSquareMeter for mapping
				if (_columnsMapping != null)
				{
					if (_columnsMapping.ContainsKey((destinationPropertyInEntityName)))
					{
						destinationPropertyInEntityName = _columnsMapping[destinationPropertyInEntityName];
					}
				}

				try
				{
					var builder = new MappingBuilder();
					Column column = GetColumn(destinationPropertyInEntityName, Context.IsTransactional, MatchCase, false);

					builder.Row = new ColumnMapping2
					{
						Source = Context.Provider.GetMemberAccessor(propertyName),
						Column = column,
						ColumnMappingDirection = ColumnMappingDirectionType.Input
					};
					builder.Row.ColumnName = builder.Row.Column.Name;
					builder.Row.EscapedName = builder.Row.Column.EscapedName;
					builder.Row.DestinationName = builder.Row.EscapedName;
					builder.Row.DestinationType = builder.Row.Column.ProviderTypeName;

					// A row that matches an existing entry in Context.Procedures is skipped, so it
					// is added neither to Cells nor to Procedures.
					if (Context.Procedures.Any(builder.MatchesRowIdentity))
					{
						continue;
					}

					Context.Cells.Add(builder.Row);
					Context.Procedures.Add(builder.Row);
				}
				catch
				{
					// With ContinueOnError set, a property that fails is skipped and the loop goes
					// on; otherwise the exception propagates. The method returns true in every
					// case where it does not throw.
					if (!ContinueOnError)
					{
						throw;
					}
				}
			}

			return true;
		}

		#endregion

    }
}
