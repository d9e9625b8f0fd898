/// <summary>
/// Turns entity objects and relationship state entries into DataTable rows. AddScalarColumns and
/// AddAssociationColumns create the columns, and FillEntityRows and FillAssociationRows then write
/// cells by those same column names, so each fill must follow the matching column method for the
/// same mapping or the DataRow indexer throws on an unknown column. Entity rows take scalar values
/// through the mapping's accessors and navigation keys through the context's ObjectStateManager.
/// Association rows take key members from each relationship entry and write DBNull where an end is
/// optional, deleted or zero-valued.
/// </summary>
internal class EntityBulkTableBuilder
{
    /// <summary>
    /// Adds one column per scalar accessor, in mapping order. DataColumnCollection.Add throws if a
    /// name repeats, so two accessors that resolve to the same name make this method fail.
    /// </summary>
    public static void AddScalarColumns(DataTable dataTable,
        SchemaEntityType entity,
        bool newPropertyExpressions)
    {
        foreach (var accessor in entity.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            // Navigation accessors are named by a prefix plus ColumnName. FillEntityRows writes to
            // this exact prefixed name, so the two must stay in step.
            if (accessor.IsNavigation)
                dataTable.Columns.Add(("ZZZ_Association_" + accessor.ColumnName), accessor.Type);
            else
                dataTable.Columns.Add(accessor.AccessorPath, accessor.Type);
        }
    }

    /// <summary>
    /// Creates key columns for both association ends. Ends[0] always uses plain AccessorPath.
    /// Ends[1] falls back to its mapping Name plus "." plus the path when that path already exists:
    /// if both ends expose path P, the second column becomes Name + "." + P.
    /// </summary>
    public static void AddAssociationColumns(DataTable dataTable,
        EntityContainerAssociationSet associationSet)
    {
        foreach (var item in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors)
            dataTable.Columns.Add(item.AccessorPath, item.Type);

        foreach (var item2 in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors)
        {
            // DataColumnCollection.Contains ignores case, so paths that differ only in case also
            // take the prefixed name. FillAssociationRows writes a repeated key under this same
            // prefixed form.
            if (dataTable.Columns.Contains(item2.AccessorPath))
                dataTable.Columns.Add(associationSet.Ends[1].AssociationEndMapping.Name + "." +
                                      item2.AccessorPath, item2.Type);
            else
                dataTable.Columns.Add(item2.AccessorPath, item2.Type);
        }
    }

    /// <summary>
    /// Adds one row per entity, in list order. A foreign key equal to 0 or Guid.Empty becomes
    /// DBNull, and the entity is appended to outputKeysIgnoreAssociation once for each such
    /// accessor. When isError is true, a failing accessor is skipped and its cell keeps the column
    /// default, but the row is still added.
    /// </summary>
    public static void FillEntityRows<TDBEntity>(DbContext context,
        List<TDBEntity> list,
        DataTable dataTable,
        SchemaEntityType entity,
        List<object> outputKeysIgnoreAssociation = null,
        bool isError = false)
    {
        // Declared outside the loops and overwritten by each navigation accessor; no value carries
        // over between accessors.
        IRelatedEnd relatedEnd = null;
        EntityKey entityKey = default(EntityKey);
        // Checked once per call; the entity object itself goes into that column when it exists.
        bool hasEntityReference = dataTable.Columns.Contains("zzz_entity");

        foreach (TDBEntity @object in list)
        {
            DataRow row = dataTable.NewRow();
            if (hasEntityReference)
                row["zzz_entity"] = @object;

            foreach (ScalarAccessorMapping accessor in entity.EntityTypeMapping.MappingFragment.ScalarAccessors)
                try
                {
                    if (accessor.IsNavigation)
                    {
                        // GetObjectStateEntry throws when the entity is not tracked by the
                        // context. The outer catch then rethrows unless isError is set.
                        relatedEnd = DbContextExtensions.GetObjectContext(context).ObjectStateManager
                            .GetObjectStateEntry(@object).RelationshipManager
                            .GetRelatedEnd(accessor.RelationshipName, accessor.TargetRoleName);
                        // IRelatedEnd does not expose EntityKey, so it is read by reflection. Only
                        // the first key member's value is used, so a composite key is reduced to
                        // its first part.
                        entityKey = (EntityKey)relatedEnd.GetType()
                            .GetProperty("EntityKey").GetValue(relatedEnd, null);
                        object association_value = (entityKey == default(EntityKey) || entityKey == null)
                            ? null
                            : entityKey.EntityKeyValues[0].Value;

                        // The cast must match the boxed type exactly: a long value with
                        // accessor.Type int throws InvalidCastException, which the outer catch
                        // handles. Example: an int key of 0 is stored as DBNull and the entity is
                        // recorded.
                        if (association_value != null
                            && accessor.IsExternalKey && (
                                    accessor.Type == typeof(int) && (int)association_value == 0
                                    || accessor.Type == typeof(long) && (long)association_value == 0
                                    || accessor.Type == typeof(Guid) && (Guid)association_value == Guid.Empty
                                )
                           )
                        {
                            row["ZZZ_Association_" + accessor.ColumnName] = DBNull.Value;
                            if (outputKeysIgnoreAssociation != null)
                                outputKeysIgnoreAssociation.Add(@object);
                        }
                        else
                        {
                            row["ZZZ_Association_" + accessor.ColumnName] = association_value == null
                                ? DBNull.Value
                                : association_value;
                        }
                    }
                    else
                    {
                        // Stays null when the member is missing or unreadable for a foreign key,
                        // which ends up as DBNull below.
                        object accessor_value = null;
                        try
                        {
                            // If HasMember rejects the entity, a non-key property stops the row unless
                            // isError is set, while a foreign key just stays null.
                            if (accessor.HasMember(@object))
                                accessor_value = accessor.GetValue(@object);
                            else if (!accessor.IsExternalKey && !isError)
                                throw new Exception(ExceptionMessage.GeneralException);
                        }
                        catch (Exception)
                        {
                            // Failures of foreign-key accessors are absorbed here. Any other
                            // failure goes to the outer catch, which decides by isError.
                            if (!accessor.IsExternalKey)
                                throw;
                        }

                        // Same zero-key rule as the navigation branch, applied to the accessor's
                        // own column.
                        if (accessor_value != null
                            && accessor.IsExternalKey && (
                                    accessor.Type == typeof(int) && (int)accessor_value == 0
                                    || accessor.Type == typeof(long) && (long)accessor_value == 0
                                    || accessor.Type == typeof(Guid) && (Guid)accessor_value == Guid.Empty
                                )
                           )
                        {
                            row[accessor.AccessorPath] = DBNull.Value;
                            if (outputKeysIgnoreAssociation != null)
                                outputKeysIgnoreAssociation.Add(@object);
                        }
                        else
                        {
                            row[accessor.AccessorPath] = accessor_value == null
                                ? DBNull.Value
                                : accessor_value;
                        }
                    }
                }
                catch (Exception)
                {
                    // With isError set, moves on to the next accessor and leaves the failed cell
                    // unset.
                    if (!isError) throw;
                }

            dataTable.Rows.Add(row);
        }
    }


    /// <summary>
    /// Adds one row per relationship state entry. The first entry's state chooses CurrentValues
    /// (Added) or OriginalValues for every entry, and also fixes the field count, so the list is
    /// read as sharing one state. An empty list adds nothing.
    /// </summary>
    public static void FillAssociationRows(DataTable dataTable,
        EntityContainerAssociationSet associationSet,
        List<ObjectStateEntry> list)
    {
        if (list.Count == 0)
            return;

        var first = list[0];
        int fieldCount;
        if (first.State == EntityState.Added)
            fieldCount = first.CurrentValues.FieldCount;
        else
            fieldCount = first.OriginalValues.FieldCount;

        // Never reset inside the loop, so once one entry sets it, later entries in the same list
        // also take the dependent branch.
        bool isDependentOfEntity = false; // to support One To Zero Or One (1..0..1)
        foreach (ObjectStateEntry item2 in list)
        {
            DataRow row = dataTable.NewRow();

            // to support One To Zero Or One (1..0..1)
            if (first.State != EntityState.Added &&
                associationSet.Ends[0].AssociationEnd.Multiplicity == "0..1" &&
                associationSet.Ends[1].AssociationEnd.Multiplicity == "0..1")
            {
                dynamic forSetRef = first.State == EntityState.Added
                    ? item2.CurrentValues.GetValue(0)
                    : item2.OriginalValues.GetValue(0);
                dynamic forSetDependent = first.State == EntityState.Added
                    ? item2.CurrentValues.GetValue(1)
                    : item2.OriginalValues.GetValue(1);

                var containerNamePath = forSetDependent.EntityContainerName;
                var forSetDependentEntitySetNamePath = forSetDependent.EntitySetName;
                var forSetRefEntitySetNamePath = forSetRef.EntitySetName;

                // Both keys use the container name of the end at index 1, combined with each end's
                // own set name, to look up the two related entities.
                var entityKeyReferencePath =
                    new EntityKey(
                        containerNamePath + "." + forSetRefEntitySetNamePath,
                        forSetRef.EntityKeyValues);

                var entityKeyDependentPath =
                    new EntityKey(containerNamePath + "." + forSetDependentEntitySetNamePath,
                        forSetDependent.EntityKeyValues);

                var entry1 =
                    item2.ObjectStateManager.GetObjectStateEntry(entityKeyReferencePath);
                var entry2 =
                    item2.ObjectStateManager.GetObjectStateEntry(entityKeyDependentPath);

                // If either related entity is being deleted, the key cells of deleted ends are
                // written as DBNull further down.
                if (entry1.State == EntityState.Deleted || entry2.State == EntityState.Deleted)
                    isDependentOfEntity = true;
            }

            // Records column names already written in this row so a repeated key name, as in a
            // self-association, goes to the prefixed column.
            List<string> haveValue = new List<string>();
            for (int i = 0; i < fieldCount; i++)
            {
                // Each field holds an EntityKey, accessed dynamically for its set name and key
                // members.
                dynamic value = first.State == EntityState.Added
                    ? item2.CurrentValues.GetValue(i)
                    : item2.OriginalValues.GetValue(i);

                dynamic entitySetName = value.EntitySetName;
                EntityKeyMember[] keyMembers = value.EntityKeyValues;

                foreach (EntityKeyMember keyMember in keyMembers)
                {
                    if (first.State == EntityState.Added)
                    {
                        // Example: a self-association on set S with key Id writes the first end to
                        // "S.Id" and the second to Ends[1] Name + ".S.Id".
                        dynamic columnName = entitySetName + "." + keyMember.Key;
                        if (!haveValue.Contains(columnName))
                        {
                            haveValue.Add(columnName);
                            row[columnName] = keyMember.Value;
                        }
                        else
                        {
                            columnName = associationSet.Ends[1].AssociationEndMapping.Name + "." + entitySetName + "." + keyMember.Key;
                            haveValue.Add(columnName);
                            row[columnName] = keyMember.Value;
                        }

                        continue;
                    }

                    // For a deleted self-association, the key at field index 1 is written as
                    // DBNull under the prefixed column, while index 0 keeps its value.
                    if (first.State == EntityState.Deleted &&
                        associationSet.Ends[0].EntitySetName == associationSet.Ends[1].EntitySetName)
                    {
                        dynamic columnName = entitySetName + "." + keyMember.Key;
                        if (i == 1)
                        {
                            columnName = associationSet.Ends[1].AssociationEndMapping.Name + "." + columnName;
                            row[columnName] = DBNull.Value;
                        }
                        else
                        {
                            row[columnName] = keyMember.Value;
                        }

                        continue;
                    }

                    // Handles associations where both ends are 0..1.
                    if (associationSet.Ends[0].AssociationEnd.Multiplicity == "0..1" &&
                        associationSet.Ends[1].AssociationEnd.Multiplicity == "0..1")
                    {
                        if (isDependentOfEntity)
                        {
                            var containerName = value.EntityContainerName;
                            var entityKey = new EntityKey(containerName + "." + entitySetName, keyMembers);

                            // The entity's own state decides: a deleted end writes DBNull, the
                            // other end keeps its key.
                            if (item2.ObjectStateManager.GetObjectStateEntry(entityKey).State == EntityState.Deleted)
                                row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                            else
                                row[entitySetName + "." + keyMember.Key] = keyMember.Value;

                            continue;
                        }

                        // An end whose key has no Identity property gets DBNull when its set name
                        // matches this key's set. Ends[0] is tested before Ends[1].
                        bool isNotIdentity = associationSet.Ends[0].EntitySet.EntityType.Key.PropertyRefs
                            .All(propertyRef => propertyRef.Property.StoreGeneratedPattern != "Identity");
                        if (isNotIdentity && associationSet.Ends[0].EntitySet.Name == entitySetName)
                        {
                            row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                            continue;
                        }

                        isNotIdentity = associationSet.Ends[1].EntitySet.EntityType.Key.PropertyRefs
                            .All(propertyRef => propertyRef.Property.StoreGeneratedPattern != "Identity");
                        if (isNotIdentity && associationSet.Ends[1].EntitySet.Name == entitySetName)
                        {
                            row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                            continue;
                        }

                        row[entitySetName + "." + keyMember.Key] = keyMember.Value;
                        continue;
                    }

                    // For other multiplicities, a key belonging to an optional end becomes DBNull
                    // and a key on a required end keeps its value. Ends[0] is checked first.
                    if (associationSet.Ends[0].AssociationEnd.Multiplicity == "0..1" &&
                        associationSet.Ends[0].EntitySet.Name == entitySetName)
                        row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                    else if (associationSet.Ends[1].AssociationEnd.Multiplicity == "0..1" &&
                             associationSet.Ends[1].EntitySet.Name == entitySetName)
                        row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                    else
                        row[entitySetName + "." + keyMember.Key] = keyMember.Value;
                }
            }

            // Every entry yields exactly one row, even when all of its key cells are DBNull.
            dataTable.Rows.Add(row);
        }
    }
}
