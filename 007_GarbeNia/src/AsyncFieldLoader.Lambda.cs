/*
 * Runs a group of update commands as one bulk update. Each command becomes one DataTable row whose
 * columns are the set values, the prefixed where-clause values, any extra predicate columns and
 * store-computed output columns, and the first command's shape defines those columns for all rows.
 * Dictionaries filled while the columns are built then steer how the rows are filled and how each
 * column is mapped. After the update runs, store-computed values are read back from the same rows,
 * converted to their model types and added to the results list and the cache. Row i always pairs
 * with cmdgroup[i].
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
    /// <summary>
    /// Results is used as an IList of generated value pairs, and cachedValues is keyed by the index
    /// returned from getIndexFunc. The hasPredicateStarDelete flag is only passed on to
    /// CollectPredicateColumns.
    /// </summary>
    public void ExecuteBulkUpdate(List<BulkCommand> cmdgroup, object results, Dictionary<int, object> cachedValues, bool hasPredicateStarDelete)
    {
        // Maps an output-only computed column name to its ordinal in the first command's
        // Properties, so its read-back value can be tied to its parameter.
        var propertiesMembersOrdinals = new Dictionary<string, int>();
        // Maps a column name to its real spatial or hierarchy type when the column itself is
        // stored as object; it drives conversion both when filling rows and when reading values
        // back.
        var propertiesMembersTypes = new Dictionary<string, Type>();

        // Prefixing where-clause columns lets the same property appear both as a set column and as
        // a predicate column without a name clash, e.g. "Name" and "ZZZPredicate_Name".
        var predicateStr = "ZZZPredicate_";

        var dt = new DataTable();

        // The group must hold at least one command, since index 0 is read here. Every later
        // command is assumed to have the same set and where columns as this one.
        var firstUpdate = cmdgroup[0];
        var resolver = new ClauseColumnResolver { Source = firstUpdate };

        // Holds the prefixed names of columns that come only from the predicate; each row gets
        // null in them.
        var componyFunctionNames = new List<string>();
        // Maps a prefixed non-key where-clause column to its ordinal in Properties; these columns
        // become concurrency mappings and are checked for computed output later.
        var propertiesIndexes = new Dictionary<string, int>();

        // ADD ALL COLUMNS
        foreach (var item in ((DbUpdateCommandTree)firstUpdate.CommandTree).SetClauses.Select(t => resolver.ResolveClauseProperty(t)))
        {
            var propertyMember = (EdmMember)item;

            var type = TypeResolver.GetTypeFromName(item.TypeName, item.PrimitiveType);

            // A DataTable column cannot hold these types directly, so the column is typed object
            // and the real type is remembered for conversion.
            if (type == typeof(DbGeography) || type == typeof(DbGeometry) || type == EntityFrameworkManager.HierarchyIdType.Value)
            {
                propertiesMembersTypes.Add(propertyMember.Name, type);
                type = typeof(object);
            }

            dt.Columns.Add(propertyMember.Name, type);
        }

        // The first command's where clauses, resolved to properties; they become the prefixed key
        // or concurrency columns.
        var keys = firstUpdate.WhereClauses.Select(x => resolver.ResolveKeyProperty(x)).ToList();

        foreach (var key in keys)
        {
            var type = TypeResolver.GetTypeFromName(key.TypeName, key.PrimitiveType);

            // Only non-key where properties are recorded, so the remaining prefixed columns are
            // later mapped as primary keys.
            if (!isKeyMember(key))
            {
                propertiesIndexes.Add(predicateStr + key.Name, firstUpdate.Properties.IndexOf(key));
            }

            if (type == typeof(DbGeography) || type == typeof(DbGeometry) || type == EntityFrameworkManager.HierarchyIdType.Value)
            {
                propertiesMembersTypes.Add(predicateStr + key.Name, type);
                type = typeof(object);
            }

            dt.Columns.Add(predicateStr + key.Name, type);
        }

        // Adds predicate columns not already covered by a where clause, typed object. The Contains
        // check skips duplicates.
        foreach (var item in CollectPredicateColumns(((DbUpdateCommandTree)firstUpdate.CommandTree).Predicate, hasPredicateStarDelete))
        {
            if (!dt.Columns.Contains(predicateStr + item))
            {
                dt.Columns.Add(predicateStr + item, typeof(object));

                componyFunctionNames.Add(predicateStr + item);
            }
        }

        // Carries each row's command object; it is skipped when mappings are built.
        dt.Columns.Add("zzz_UpdateCommand", typeof(object));

        // Create the other remove columns
        foreach (var item in firstUpdate.Properties)
        {
            // Store-computed predicate columns that are neither keys nor set columns become
            // output-only columns. Their values are read back after the update, and the recorded
            // ordinal ties each one to its parameter.
            if (item.IsStoreGeneratedComputed)
            {
                // A computed property becomes an output-only column only if it is not a key, not
                // already a set column and not already a prefixed predicate column. A computed
                // non-key where property instead stays in propertiesIndexes and is read back in
                // the first output loop.
                if (keys.All(key => key.Name != item.Name))
                {
                    if (!dt.Columns.Contains(item.Name))
                    {
                        if (!dt.Columns.Contains(predicateStr + item.Name))
                        {
                            var type = TypeResolver.GetTypeFromName(item.TypeName, item.PrimitiveType);

                            propertiesMembersOrdinals.Add(item.Name, firstUpdate.Properties.IndexOf(item));

                            dt.Columns.Add(item.Name, type);
                        }
                    }
                }
            }
        }

        // INVALID TYPE
        if (propertiesMembersTypes.Count > 0)
        {
            // The check throws only when a spatial or hierarchy conversion is actually needed and
            // its type assembly is not loaded.
            if (!EntityFrameworkManager.IsSqlTypeAssemblyLoaded)
            {
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");
            }
        }

        // ADD ROWS
        foreach (var item in cmdgroup)
        {
            // Rows are added in cmdgroup order, which the output loops rely on to pair row i with
            // cmdgroup[i].
            var dr = dt.NewRow();
            dt.Rows.Add(dr);

            // SetClauses
            foreach (DbSetClause propsetClause in ((DbUpdateCommandTree)item.CommandTree).SetClauses)
            {
                var prop = (DbPropertyExpression)propsetClause.Property;

                // NULL
                if (propsetClause.Value is DbNullExpression)
                {
                    // A null set clause is stored as DBNull.Value rather than read as a constant.
                    dr[prop.Property.Name] = DBNull.Value;
                }
                else
                {
                    // The Count check skips the lookup when no spatial or hierarchy column exists.
                    if (propertiesMembersTypes.Count > 0)
                    {
                        Type propertyType;
                        if (propertiesMembersTypes.TryGetValue(prop.Property.Name, out propertyType))
                        {
                            if (propertyType == typeof(DbGeometry))
                            {
                                var dbGeometry = (DbGeometry)((DbConstantExpression)propsetClause.Value).Value;
                                var sqlGeometry = EntityFrameworkManager.ConvertToSqlGeometry(dbGeometry);

                                dr[prop.Property.Name] = sqlGeometry;
                                continue;
                            }

                            if (propertyType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                var hierarchyId = ((DbConstantExpression)propsetClause.Value).Value;
                                var sqlHierarchyId = EntityFrameworkManager.ConvertToSqlHierarchyId(hierarchyId);

                                dr[prop.Property.Name] = sqlHierarchyId;
                                continue;
                            }

                            // DbGeography is the only recorded type left after the geometry and
                            // hierarchy checks.
                            var dbGeography = (DbGeography)((DbConstantExpression)propsetClause.Value).Value;
                            var sqlGeography = EntityFrameworkManager.ConvertToSqlGeography(dbGeography);

                            dr[prop.Property.Name] = sqlGeography;
                            continue;
                        }
                    }

                    // DEFAULT
                    var dbConstantExpression = (DbConstantExpression)propsetClause.Value;

                    dr[prop.Property.Name] = dbConstantExpression.Value;
                }
            }

            // PredicateColumns
            foreach (var pairs in item.WhereClauses)
            {
                // Where-clause values go into the prefixed columns created earlier for that
                // property name.
                var key = predicateStr + pairs.Key;

                if (pairs.Value == DBNull.Value)
                {
                    dr[key] = DBNull.Value;
                }
                else
                {
                    if (propertiesMembersTypes.Count > 0)
                    {
                        Type propertyType;
                        if (propertiesMembersTypes.TryGetValue(key, out propertyType))
                        {
                            if (propertyType == typeof(DbGeometry))
                            {
                                var dbGeometry = (DbGeometry)pairs.Value;
                                var sqlGeometry = EntityFrameworkManager.ConvertToSqlGeometry(dbGeometry);

                                dr[key] = sqlGeometry;
                                continue;
                            }

                            if (propertyType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                var hierarchyId = pairs.Value;
                                var sqlHierarchyId = EntityFrameworkManager.ConvertToSqlHierarchyId(hierarchyId);

                                dr[key] = sqlHierarchyId;
                                continue;
                            }

                            var sqlGeography = EntityFrameworkManager.ConvertToSqlGeography((DbGeography)pairs.Value);

                            dr[key] = sqlGeography;
                            continue;
                        }
                    }

                    // Values that are neither DBNull nor a special type are copied as they are.
                    dr[key] = pairs.Value;
                }
            }

            // componyFunctionNames
            foreach (var componyFunctionName in componyFunctionNames)
            {
                // Predicate-only columns get null in every row.
                dr[componyFunctionName] = null;
            }

            // Each row keeps its own command, so the row can be traced back to the command that
            // produced it.
            dr["zzz_UpdateCommand"] = item.Command;
        }

        // INSERT
        using (var batch = new EntityBulkOperation(dbContext.Database.Connection))
        {
            // Shared settings are applied before any column mapping is added.
            configureOperation(batch);

            foreach (DataColumn item in dt.Columns)
            {
                if (item.ColumnName == "zzz_UpdateCommand")
                {
                    continue;
                }
                else if (item.ColumnName.StartsWith(predicateStr, StringComparison.InvariantCulture))
                {
                    // Prefixed columns map by stripping the prefix, e.g. "ZZZPredicate_Id" goes to
                    // "Id", with an alias of prefix plus ordinal, such as "ZZZPredicate_5" for
                    // ordinal 5. Non-key where columns are concurrency columns.
                    if (propertiesIndexes.ContainsKey(item.ColumnName))
                    {
                        batch.ColumnMappings.Add(new ColumnMapping
                                                   {
                                                       IsConcurrencyColumn = true,
                                                       Direction = ColumnMappingDirectionType.None,
                                                       SourceName = item.ColumnName,
                                                       DestinationName = item.ColumnName.Substring(predicateStr.Length),
                                                       DestinationAlias = predicateStr + item.Ordinal
                                                   });
                    }
                    else
                    {
                        // Predicate-only columns are also matched as concurrency columns.
                        if (componyFunctionNames.Contains(item.ColumnName))
                        {
                            batch.ColumnMappings.Add(new ColumnMapping
                                                       {
                                                           IsConcurrencyColumn = true,
                                                           Direction = ColumnMappingDirectionType.None,
                                                           SourceName = item.ColumnName,
                                                           DestinationName = item.ColumnName.Substring(predicateStr.Length),
                                                           DestinationAlias = predicateStr + item.Ordinal
                                                       });
                        }
                        else
                        {
                            // The prefixed columns left here come from key where clauses and
                            // identify the target row.
                            batch.ColumnMappings.Add(new ColumnMapping
                                                   {
                                                       IsPrimaryKey = true,
                                                       Direction = ColumnMappingDirectionType.None,
                                                       SourceName = item.ColumnName,
                                                       DestinationName = item.ColumnName.Substring(predicateStr.Length),
                                                       DestinationAlias =  predicateStr + item.Ordinal
                                                   });
                        }
                    }
                }
                else
                {
                    // Computed output-only columns get Output direction; the second output loop
                    // reads their values back from these rows.
                    if (propertiesMembersOrdinals.ContainsKey(item.ColumnName))
                    {
                        batch.ColumnMappings.Add(
                            new ColumnMapping
                            {
                                Direction = ColumnMappingDirectionType.Output,
                                SourceName = item.ColumnName,
                                DestinationName = item.ColumnName
                            });
                    }
                    else
                    {
                        // Plain set columns map to the destination column of the same name.
                        batch.ColumnMappings.Add(item.ColumnName, item.ColumnName);
                    }
                }
            }

            batch.CaseSensitive2 = true;
            // An optional hook may replace the DataTable as the source; the read-back below still
            // uses dt.
            batch.SourceData = EntityFrameworkManager.SetDataSourceModifiedAction != null ? EntityFrameworkManager.SetDataSourceModifiedAction(dt) : dt;
            batch.TableName = firstUpdate.TableName;

            // The post-configuration hook runs after the source and table are set, so it sees the
            // final setup.
            if (batch.PostConfiguration != null)
            {
                batch.PostConfiguration(batch);
            }

            batch.BulkUpdate();
        }

        #region OUTPUT

        // Add Output
        foreach (var propertiesMembersIndex in propertiesIndexes)
        {
            // Only computed properties among the non-key where columns produce output values.
            if (!firstUpdate.Properties[propertiesMembersIndex.Value].IsStoreGeneratedComputed)
            {
                continue;
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var dr = dt.Rows[i];
                var item = cmdgroup[i];

                // The unmodified member value at the same ordinal from this row's command is
                // paired with the row's value.
                var subvalue = getUnmodifiedMemberValue(item.Command, propertiesMembersIndex.Value);
                var value = dr[dr.Table.Columns[propertiesMembersIndex.Key]];

                if (propertiesMembersTypes.Count > 0)
                {
                    Type propertyType;
                    if (propertiesMembersTypes.TryGetValue(propertiesMembersIndex.Key, out propertyType))
                    {
                        // DBNull is passed through unchanged. Other values of a recorded type are
                        // parsed from their text form back into the model type.
                        if (value != DBNull.Value)
                        {
                            if (propertyType == typeof(DbGeometry))
                            {
                                value = DbGeometry.FromText(value.ToString());
                            }
                            else if (propertyType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                value = EntityFrameworkManager.ParseHierarchyId.Value(value.ToString());
                            }
                            else
                            {
                                value = DbGeography.FromText(value.ToString());
                            }
                        }
                    }
                }

                // Set Property - Value
                var otherDr = createGeneratedValuePair(subvalue, value);

                (results as IList).Add(otherDr);

                // Set Cache Action - KeyValuePair
                var parameterHashCode = getIndexFunc(subvalue);
                // An index of -1 means the value is not cached. For an existing index the first
                // value added is kept.
                if (parameterHashCode != -1)
                {
                    if (!cachedValues.ContainsKey(parameterHashCode))
                    {
                        cachedValues.Add(parameterHashCode, value);
                    }
                }
            }
        }

        // The same read-back is done for output-only computed columns, keyed by the ordinals
        // recorded while the columns were built.
        foreach (var propertiesMembersOrdinal in propertiesMembersOrdinals)
        {
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var dr = dt.Rows[i];
                var item = cmdgroup[i];
                var subvalue = getUnmodifiedMemberValue(item.Command, propertiesMembersOrdinal.Value);
                // The value comes from the row's Output-mapped column.
                var value = dr[propertiesMembersOrdinal.Key];

                if (propertiesMembersTypes.Count > 0)
                {
                    Type propertyType;
                    if (propertiesMembersTypes.TryGetValue(propertiesMembersOrdinal.Key, out propertyType))
                    {
                        if (value != DBNull.Value)
                        {
                            if (propertyType == typeof(DbGeometry))
                            {
                                value = DbGeometry.FromText(value.ToString());
                            }
                            else if (propertyType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                value = EntityFrameworkManager.ParseHierarchyId.Value(value.ToString());
                            }
                            else
                            {
                                value = DbGeography.FromText(value.ToString());
                            }
                        }
                    }
                }

                // Set Property - Value
                var otherDr = createGeneratedValuePair(subvalue, value);

                (results as IList).Add(otherDr);

                // Set Cache Action - KeyValuePair
                var parameterHashCode = getIndexFunc(subvalue);
                // Here the value is added under its index whenever the index is not -1, with no
                // earlier existence check.
                if (parameterHashCode != -1)
                {
                    cachedValues.Add(parameterHashCode, value);
                }
            }
        }

        #endregion
    }
}
