/// <summary>
/// Builds the columns and rows of a BulkDataReader from an Entity Framework 6 entity mapping.
/// AddScalarColumns and AddAssociationColumns declare reader columns from the mapping's scalar
/// accessors. BuildRowValues then fills the DataRow2 for one entity by walking the same accessors
/// under the same selectedPaths and skipAssociations rules, so each row key matches a declared
/// column name. Relationship accessors with no selection use a "DRALAVEL_Association_" prefixed
/// column and take their value from the context's relationship entry, not from the entity. External
/// key values that are zero, Guid.Empty or an empty string are written as DBNull, and the entity
/// can be collected for the caller. A filled row then goes through ReadRequiredColumns and
/// ConvertBoolColumns when the reader's lists for those steps are not empty.
/// </summary>
internal class RowMapper
{
    /// <summary>
    /// Declares one reader column per accepted scalar accessor, in mapping order. Columns are named
    /// by AccessorPath, except relationship accessors with no selection, which get the prefixed
    /// association name. BuildRowValues must be called with the same selectedPaths and
    /// skipAssociations so its row keys exist.
    /// </summary>
    public static void AddScalarColumns(BulkDataReader reader, Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType, bool flag, System.Collections.Generic.List<System.String> selectedPaths = null, bool skipAssociations = false)
    {
        if (selectedPaths != null)
        {
            // A selection that is not null but empty is rejected. With no paths, the filter below
            // would skip every accessor, relationship ones included, and declare no columns.
            if ((selectedPaths.Count == 0 ? 0 : 1) == 0)
            {
                throw new System.Exception("Oops! No properties has been found to map, EF6." + GarbeNia.ExceptionMessage.PleaseReportTheIssue24());
            }
        }

        using (System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping>.Enumerator accessors = entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.GetEnumerator())
        {
            while ((!accessors.MoveNext() ? 0 : 1) != 0)
            {
                Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor = accessors.Current;
                // Relationship accessors get a "DRALAVEL_Association_" column only when no
                // selection is given; skipAssociations drops them entirely.
                if (accessor.moz)
                {
                    if ((selectedPaths == null ? 0 : 1) == 0)
                    {
                        if ((!skipAssociations ? 0 : 1) != 0)
                        {
                            continue;
                        }

                        reader.Columns.Add(new ReaderColumn("DRALAVEL_Association_" + accessor.ColumnName, accessor.Type));
                        continue;
                    }
                }

                // With a selection, only accessors whose AccessorPath exactly equals an entry
                // (case-sensitive) get a column. Relationship accessors reach this filter too when
                // a selection is given, and they are then named by their plain AccessorPath, not
                // the prefixed name.
                if (selectedPaths != null)
                {
                    bool isSelected;
                    if (System.Linq.Enumerable.Any<System.String>(selectedPaths, (System.String path) => path == accessor.AccessorPath))
                    {
                        isSelected = true;
                    }
                    else
                    {
                        isSelected = false;
                    }

                    if (!isSelected)
                    {
                        continue;
                    }
                }

                // This drops only relationship accessors when skipAssociations is set. They can
                // reach this point only with a selection, because the branch above handles them
                // when there is none.
                if (!(accessor.moz & skipAssociations))
                {
                    reader.Columns.Add(new ReaderColumn(accessor.AccessorPath, accessor.Type));
                }
            }
        }
    }

    /// <summary>
    /// Declares columns from the scalar accessors of Ends[0] and then Ends[1], so column order
    /// follows end order.
    /// </summary>
    public static void AddAssociationColumns(BulkDataReader reader, Z.EntityFramework.Extensions.Core.SchemaObjectModel.EntityContainerAssociationSet associationSet)
    {
        using (System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping>.Enumerator accessors = associationSet.Ends[0].AssociationEndMapping.ScalarAccessors.GetEnumerator())
        {
            while ((!accessors.MoveNext() ? 0 : 1) != 0)
            {
                Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor = accessors.Current;
                reader.Columns.Add(new ReaderColumn(accessor.AccessorPath, accessor.Type));
            }
        }

        using (System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping>.Enumerator accessors = associationSet.Ends[1].AssociationEndMapping.ScalarAccessors.GetEnumerator())
        {
            while ((!accessors.MoveNext() ? 0 : 1) != 0)
            {
                Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor = accessors.Current;
                // A clashing path from the second end is qualified by that end's mapping name. For
                // example, if both ends map "Id" and end 1 is named "B", its column becomes
                // "B.Id".
                if (reader.ColumnsByName.ContainsKey(accessor.AccessorPath))
                {
                    reader.Columns.Add(new ReaderColumn(associationSet.Ends[1].AssociationEndMapping.Name + "." + accessor.AccessorPath, accessor.Type));
                }
                else
                {
                    reader.Columns.Add(new ReaderColumn(accessor.AccessorPath, accessor.Type));
                }
            }
        }
    }

    /// <summary>
    /// Fills the row for entities[index], so index must be a valid position in the list. Each
    /// accessor is handled in its own try block. With ignoreErrors, a failing accessor leaves its
    /// column unset and the loop goes on to the next accessor.
    /// </summary>
    public static DataRow2 BuildRowValues<T>(System.Data.Entity.DbContext context, System.Collections.Generic.List<T> entities, BulkDataReader reader, Z.EntityFramework.Extensions.Core.SchemaObjectModel.SchemaEntityType entityType, System.Int32 index, System.Collections.Generic.List<System.Object> entitiesWithEmptyKey = null, System.Boolean ignoreErrors = false, System.Collections.Generic.List<System.String> selectedPaths = null, System.Boolean skipAssociations = false)
    {
        // The "dralavel_entity" column is optional; when the reader declares it, the row carries
        // the entity object itself alongside its column values.
        bool hasEntityColumn = reader.ColumnsByName.ContainsKey("dralavel_entity");
        T entity = entities[index];
        DataRow2 row = reader.CreateRow();
        if (hasEntityColumn)
        {
            row["dralavel_entity"] = (System.Object)entity;
        }

        // The set is local to this call and holds only this row's entity. It keeps that entity
        // from being appended to entitiesWithEmptyKey more than once when several of its key
        // columns are empty.
        System.Collections.Generic.HashSet<T> added = new System.Collections.Generic.HashSet<T>();
        using (System.Collections.Generic.List<Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping>.Enumerator accessors = entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.GetEnumerator())
        {
            while ((!accessors.MoveNext() ? 0 : 1) != 0)
            {
                Z.EntityFramework.Extensions.Core.Mapping.ScalarAccessorMapping accessor = accessors.Current;
                try
                {
                    if (accessor.moz)
                    {
                        // Skipping here matches AddScalarColumns, which declares no column for
                        // relationship accessors when skipAssociations is set.
                        if ((!skipAssociations ? 0 : 1) != 0)
                        {
                            continue;
                        }

                        if ((selectedPaths == null ? 0 : 1) == 0)
                        {
                            if ((!skipAssociations ? 0 : 1) == 0)
                            {
                                // The foreign key value comes from the relationship entry in the
                                // context's ObjectStateManager, looked up by the accessor's erc
                                // and ere, rather than from a property on the entity. Because of
                                // this, the entity must be tracked by the context.
                                System.Data.Objects.DataClasses.IRelatedEnd relatedEnd = DbContextExtensions.GetObjectContext(context).ObjectStateManager.GetObjectStateEntry((System.Object)entity).RelationshipManager.GetRelatedEnd(accessor.erc, accessor.ere);
                                // EntityKey is read by reflection through the property of that
                                // name. A null key leads to DBNull in the association column.
                                System.Data.EntityKey entityKey = (System.Data.EntityKey)relatedEnd.GetType().GetProperty("EntityKey").GetValue((System.Object)relatedEnd, null);

                                System.Object keyValue;
                                if (entityKey != null)
                                {
                                    // The key member whose name equals AccessorPath is used if one
                                    // exists, otherwise the first member. For example, with
                                    // members {A=1, B=2}, path "B" gives 2 and path "C" gives 1.
                                    keyValue = System.Linq.Enumerable.Any<System.Data.EntityKeyMember>(entityKey.EntityKeyValues, (System.Data.EntityKeyMember member) => member.Key == accessor.AccessorPath)
                                        ? System.Linq.Enumerable.Single<System.Data.EntityKeyMember>(entityKey.EntityKeyValues, (System.Data.EntityKeyMember member) => member.Key == accessor.AccessorPath).Value
                                        : entityKey.EntityKeyValues[0].Value;
                                }
                                else
                                {
                                    keyValue = null;
                                }

                                if (keyValue != null && accessor.IsExternalKey)
                                {
                                    // Only these four types count as empty. For example, an Int32
                                    // key of 0 becomes DBNull, while a key of another type passes
                                    // through unchanged.
                                    bool isEmptyKey = (accessor.Type == typeof(System.Int32) && (System.Int32)keyValue == 0)
                                        || (accessor.Type == typeof(System.Int64) && (System.Int64)keyValue == 0L)
                                        || (accessor.Type == typeof(System.Guid) && (System.Guid)keyValue == System.Guid.Empty)
                                        || (accessor.Type == typeof(System.String) && (System.String)keyValue == System.String.Empty);

                                    if (isEmptyKey)
                                    {
                                        // The empty value is written to the plain AccessorPath
                                        // column when the reader declares one, which happens when
                                        // columns were built with a selection. Otherwise it goes
                                        // to the prefixed association column.
                                        if (System.Linq.Enumerable.Any<ReaderColumn>((System.Collections.Generic.IEnumerable<ReaderColumn>)row.Reader.Columns.mnz, (ReaderColumn column) => column.Name == accessor.AccessorPath))
                                        {
                                            row[accessor.AccessorPath] = (System.Object)System.DBNull.Value;
                                        }
                                        else
                                        {
                                            row["DRALAVEL_Association_" + accessor.ColumnName] = (System.Object)System.DBNull.Value;
                                        }

                                        if (entitiesWithEmptyKey != null)
                                        {
                                            if (!added.Contains(entity))
                                            {
                                                entitiesWithEmptyKey.Add((System.Object)entity);
                                                added.Add(entity);
                                            }
                                        }

                                        continue;
                                    }
                                }

                                // A non-empty key, or a missing one, goes to the prefixed column
                                // that AddScalarColumns declares when there is no selection.
                                row["DRALAVEL_Association_" + accessor.ColumnName] = keyValue ?? System.DBNull.Value;
                                continue;
                            }
                        }
                    }

                    // This is the same exact-match path filter as in AddScalarColumns, so a value
                    // is written only where a column was declared.
                    if (selectedPaths != null)
                    {
                        bool isSelected;
                        if (System.Linq.Enumerable.Any<System.String>(selectedPaths, (System.String path) => path == accessor.AccessorPath))
                        {
                            isSelected = true;
                        }
                        else
                        {
                            isSelected = false;
                        }

                        if (!isSelected)
                        {
                            continue;
                        }
                    }

                    System.Object value = null;
                    try
                    {
                        // Dictionary-shaped entities are read through the indexer by AccessorPath.
                        // A missing key throws KeyNotFoundException, which the catch below
                        // swallows only for external key accessors.
                        System.Collections.Generic.IDictionary<System.String, System.Object> dictionary = (System.Object)entity as System.Collections.Generic.IDictionary<System.String, System.Object>;
                        if (dictionary != null)
                        {
                            value = dictionary[accessor.AccessorPath];
                        }
                        else
                        {
                            System.Boolean hasValue = false;
                            try
                            {
                                hasValue = accessor.esa((System.Object)entity);
                            }
                            catch (System.Exception)
                            {
                                // Errors from esa are tolerated only for TPH entity types, where
                                // hasValue stays false. For any other type they are rethrown.
                                if ((!entityType.IsTPH ? 0 : 1) == 0)
                                {
                                    throw;
                                }
                            }

                            if (hasValue)
                            {
                                value = accessor.GetValue((System.Object)entity);
                            }
                            else if ((!accessor.IsExternalKey ? 0 : 1) == 0)
                            {
                                // When there is no value, a nested path that uses an is-null
                                // column takes null. Any other non-key accessor is an error unless
                                // ignoreErrors is set. External key accessors skip this check and
                                // keep null.
                                if ((!ignoreErrors ? 0 : 1) == 0)
                                {
                                    if (accessor.AccessorPath.Contains(".") && accessor.UseIsNullColumn)
                                    {
                                        value = null;
                                    }
                                    else
                                    {
                                        throw new System.Exception(GarbeNia.ExceptionMessage.GeneralException);
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        // For external key accessors a read failure is swallowed and value stays
                        // null, which becomes DBNull below. Other failures go to the outer catch.
                        if ((!accessor.IsExternalKey ? 0 : 1) == 0)
                        {
                            throw;
                        }
                    }

                    if (value != null && accessor.IsExternalKey)
                    {
                        // Plain external keys get the same emptiness test as association keys. The
                        // DBNull is written under AccessorPath because that is how these columns
                        // are declared.
                        bool isEmptyKey = (accessor.Type == typeof(System.Int32) && (System.Int32)value == 0)
                            || (accessor.Type == typeof(System.Int64) && (System.Int64)value == 0L)
                            || (accessor.Type == typeof(System.Guid) && (System.Guid)value == System.Guid.Empty)
                            || (accessor.Type == typeof(System.String) && (System.String)value == System.String.Empty);

                        if (isEmptyKey)
                        {
                            row[accessor.AccessorPath] = (System.Object)System.DBNull.Value;
                            if (entitiesWithEmptyKey != null)
                            {
                                if (!added.Contains(entity))
                                {
                                    entitiesWithEmptyKey.Add((System.Object)entity);
                                    added.Add(entity);
                                }
                            }

                            continue;
                        }
                    }

                    // A null value is stored as DBNull.Value, so every processed column holds an
                    // object in the row.
                    row[accessor.AccessorPath] = value ?? System.DBNull.Value;
                }
                catch (System.Exception)
                {
                    if ((!ignoreErrors ? 0 : 1) == 0)
                    {
                        throw;
                    }
                }
            }
        }

        // Post-processing runs in this order, reading ordered columns before the conversion
        // rewrites values in NonStringColumns. Each step runs only when its list has entries.
        if (reader.OrderedColumns.Count > 0)
        {
            ReadRequiredColumns(reader, row);
        }

        if (reader.NonStringColumns.Count > 0)
        {
            ConvertBoolColumns(reader, row);
        }

        return row;
    }

    /// <summary>
    /// Throws unless EntityFrameworkManager reports the SQL type assembly as loaded. It then reads
    /// each column of OrderedColumns from the row, in list order.
    /// </summary>
    public static void ReadRequiredColumns(BulkDataReader reader, DataRow2 row)
    {
        if ((!Z.EntityFramework.Extensions.EntityFrameworkManager.IsSqlTypeLoaded ? 0 : 1) == 0)
        {
            throw new System.Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (sales@vendor.example).");
        }

        using (System.Collections.Generic.List<ReaderColumn>.Enumerator columns = reader.OrderedColumns.GetEnumerator())
        {
            while ((!columns.MoveNext() ? 0 : 1) != 0)
            {
                ReaderColumn column = columns.Current;
                System.Object value = row[column];
            }
        }
    }

    /// <summary>
    /// Rewrites each non-DBNull value in NonStringColumns as a boolean, based on its ToString text.
    /// DBNull values are left as they are.
    /// </summary>
    public static void ConvertBoolColumns(BulkDataReader reader, DataRow2 row)
    {
        using (System.Collections.Generic.List<ReaderColumn>.Enumerator columns = reader.NonStringColumns.GetEnumerator())
        {
            while ((!columns.MoveNext() ? 0 : 1) != 0)
            {
                ReaderColumn column = columns.Current;
                if (row[column] == (System.Object)System.DBNull.Value)
                {
                    continue;
                }

                System.String text = row[column].ToString();
                System.Int32 number;
                // Integer text converts by zero versus nonzero. For example, "0" gives false, and
                // both "1" and "-5" give true.
                if (System.Int32.TryParse(text, out number))
                {
                    row[column] = (System.Object)System.Convert.ToBoolean(number);
                }
                else if (text == "null")
                {
                    // Only the exact lowercase text "null" becomes DBNull. Any other text goes on
                    // to the boolean parse.
                    row[column] = (System.Object)System.DBNull.Value;
                }
                else
                {
                    // Boolean text such as "True" or "false" parses without regard to case. Text
                    // that is neither a boolean nor an integer throws FormatException.
                    row[column] = (System.Object)System.Convert.ToBoolean(text);
                }
            }
        }
    }
}
