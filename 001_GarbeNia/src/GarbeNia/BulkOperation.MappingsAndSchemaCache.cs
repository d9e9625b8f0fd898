/*
 * Works out which destination columns a bulk operation reads from and writes back, and manages the
 * cached information-schema table for the target. AddInputMappings and AddOutputMappings walk
 * property accessors and pick a destination name from ColumnNameMappings, then an attribute name,
 * then the accessor's own text. They add each resolved column to Context.AllColumns and to the
 * input or output list; with IgnoreErrors set, a failing class-typed property is expanded into its
 * own properties. TryLoadSchemaFromCache may replace Context.SettingFullIndex with a precomputed
 * key, and AddSchemaToCache later stores a freshly loaded table under that same index. The
 * remaining helpers handle identity and key decisions, self-hierarchy custom keys and lazy
 * table-name escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Represents the base information used to perform a bulk operation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Returns true whenever it completes, so callers learn of failures only through
        /// exceptions. The first accessor that resolves to a given column wins, and later accessors
        /// that resolve to the same column are dropped.
        /// </summary>
        private bool AddInputMappings(IEnumerable<PropertyAccessor> columnInputOnly)
        {
            foreach (PropertyAccessor info in columnInputOnly)
            {
                // The accessor's text serves both as the lookup key into ColumnNameMappings and as
                // the last-resort column name.
                string key = info.ToString();

                MemberInfo lastMember = info.Members.Last();

                string destinationColumn = null;

                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(key))
                {
                    // An explicit mapping is taken without checking that the column exists; if it
                    // doesn't, the FindColumn call below fails and control moves to the catch.
                    destinationColumn = ColumnNameMappings[key];
                }
                else if (TryGetAttributeName(lastMember, out destinationColumn) == false || TryFindColumn(destinationColumn, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false) == false)
                {
                    // Reached when the last member has no attribute name, or when the attribute's
                    // name matches no column. Short-circuiting means TryFindColumn runs only when
                    // an attribute name was found.
                    destinationColumn = key;
                }

                try
                {
                    // Any exception thrown while resolving the column or building the mapping is
                    // handled by the catch below.
                    Column destinationInformationSchemaColumn = FindColumn(destinationColumn, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);
                    ColumnMapping2 item = new ColumnMapping2
                    {
                        Name = Context.DataSource.GetSourceName(info),
                        Column = destinationInformationSchemaColumn,
                        Direction = ColumnMappingDirectionType.Input
                    };

                    {
                        item.EscapedName = item.Column.EscapedName;
                        item.StagingName = item.EscapedName;
                        // Replaces the source name set in the initializer, so the duplicate check
                        // below compares destination column names.
                        item.Name = item.Column.Name;
                        item.TypeDeclaration = item.Column.TypeDeclaration;

                        // Matching on either the name or the escaped name skips the item
                        // completely, so it is added to neither AllColumns nor InputColumns.
                        if (Context.InputColumns.Any(p => p.Name == item.Name || p.Column.EscapedName == item.Column.EscapedName))
                        {
                            continue;
                        }
                    }

                    Context.AllColumns.Add(item);

                    Context.InputColumns.Add(item);
                }
                catch
                {
                    // With IgnoreErrors set, a failing accessor whose last member is a class-typed
                    // property other than string is replaced by its child properties. Any other
                    // failure is rethrown unchanged.
                    if (IgnoreErrors)
                    {
                        if (info.Members != null && info.Members.Length != 0 && info.Members.Last() is PropertyInfo && ((PropertyInfo)info.Members.Last()).PropertyType.IsClassCore() && ((PropertyInfo)info.Members.Last()).PropertyType != typeof(string))
                        {
                            PropertyInfo[] propertiesInfo = ((PropertyInfo)info.Members.Last()).PropertyType.GetProperties();

                            foreach (PropertyInfo propertyInfo in propertiesInfo)
                            {
                                // Children that HasNotMappedAttribute reports are never mapped.
                                if (HasNotMappedAttribute(propertyInfo)) continue;

                                string valueKey = "";

                                // An accessor "Address" with a child "City" gives the key
                                // "Address.City".
                                string keyName = info + "." + propertyInfo.Name;

                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(keyName))
                                {
                                    valueKey = ColumnNameMappings[keyName];
                                }
                                else if (TryGetAttributeName(propertyInfo, out valueKey) == false || TryFindColumn(valueKey, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false) == false)
                                {
                                    // Unlike the top level, a child whose dotted name matches no
                                    // column is skipped silently instead of failing.
                                    valueKey = info + "." + propertyInfo.Name;
                                    if (TryFindColumn(valueKey, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false) == false)
                                    {
                                        continue;
                                    }
                                }

                                // This lookup has no try of its own, so if it throws, for example
                                // for a child mapped through ColumnNameMappings, the exception
                                // leaves the catch block and the method.
                                Column destinationInformationSchemaColumn = FindColumn(valueKey, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);
                                ColumnMapping2 item = new ColumnMapping2
                                {
                                    Name = Context.DataSource.GetSourceName(keyName),
                                    Column = destinationInformationSchemaColumn,
                                    Direction = ColumnMappingDirectionType.Input
                                };

                                {
                                    item.EscapedName = item.Column.EscapedName;
                                    item.StagingName = item.EscapedName;
                                    item.Name = item.Column.Name;
                                    item.TypeDeclaration = item.Column.TypeDeclaration;

                                    if (Context.InputColumns.Any(p => p.Name == item.Name || p.Column.EscapedName == item.Column.EscapedName))
                                    {
                                        continue;
                                    }
                                }

                                Context.AllColumns.Add(item);

                                Context.InputColumns.Add(item);
                            }

                            // Once expanded, the parent accessor gets no mapping of its own, and
                            // the loop moves on to the next accessor.
                            continue;
                        }
                    }

                    // A bare throw keeps the original exception and stack trace.
                    throw;
                }
            }

            return true;
        }
        /// <summary>
        /// Follows the same resolution and fallback steps as AddInputMappings, but marks mappings
        /// as Output and checks for duplicates only against OutputColumns. As a result, a column
        /// that is both input and output appears twice in AllColumns.
        /// </summary>
        private bool AddOutputMappings(IEnumerable<PropertyAccessor> columnInputAndOutput)
        {
            foreach (PropertyAccessor info in columnInputAndOutput)
            {
                string key = info.ToString();

                MemberInfo lastMember = info.Members.Last();

                string destinationColumn = null;

                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(key))
                {
                    destinationColumn = ColumnNameMappings[key];
                }
                else if (TryGetAttributeName(lastMember, out destinationColumn) == false || TryFindColumn(destinationColumn, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false) == false)
                {
                    destinationColumn = key;
                }

                try
                {
                    Column destinationInformationSchemaColumn = FindColumn(destinationColumn, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);
                    ColumnMapping2 item = new ColumnMapping2
                    {
                        Name = Context.DataSource.GetSourceName(info),
                        Column = destinationInformationSchemaColumn,
                        Direction = ColumnMappingDirectionType.Output
                    };

                    {
                        item.EscapedName = item.Column.EscapedName;
                        item.StagingName = item.EscapedName;
                        item.Name = item.Column.Name;
                        item.TypeDeclaration = item.Column.TypeDeclaration;

                        // Only earlier output mappings count here, so an existing input mapping
                        // for the same column does not stop this one.
                        if (Context.OutputColumns.Any(p => p.Name == item.Name || p.Column.EscapedName == item.Column.EscapedName))
                        {
                            continue;
                        }
                    }

                    Context.AllColumns.Add(item);

                    Context.OutputColumns.Add(item);
                }
                catch
                {
                    // Uses the same child-property expansion as the input path; children are
                    // checked for duplicates against OutputColumns.
                    if (IgnoreErrors)
                    {
                        if (info.Members != null && info.Members.Length != 0 && info.Members.Last() is PropertyInfo && ((PropertyInfo)info.Members.Last()).PropertyType.IsClassCore() && ((PropertyInfo)info.Members.Last()).PropertyType != typeof(string))
                        {
                            PropertyInfo[] propertiesInfo = ((PropertyInfo)info.Members.Last()).PropertyType.GetProperties();

                            foreach (PropertyInfo propertyInfo in propertiesInfo)
                            {
                                if (HasNotMappedAttribute(propertyInfo)) continue;

                                string valueKey = "";

                                string keyName = info + "." + propertyInfo.Name;

                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(keyName))
                                {
                                    valueKey = ColumnNameMappings[keyName];
                                }
                                else if (TryGetAttributeName(propertyInfo, out valueKey) == false || TryFindColumn(valueKey, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false) == false)
                                {
                                    valueKey = info + "." + propertyInfo.Name;
                                    if (TryFindColumn(valueKey, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false) == false)
                                    {
                                        continue;
                                    }
                                }

                                Column destinationInformationSchemaColumn = FindColumn(valueKey, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);
                                ColumnMapping2 item = new ColumnMapping2
                                {
                                    Name = Context.DataSource.GetSourceName(keyName),
                                    Column = destinationInformationSchemaColumn,
                                    Direction = ColumnMappingDirectionType.Output
                                };

                                {
                                    item.EscapedName = item.Column.EscapedName;
                                    item.StagingName = item.EscapedName;
                                    item.Name = item.Column.Name;
                                    item.TypeDeclaration = item.Column.TypeDeclaration;

                                    if (Context.OutputColumns.Any(p => p.Name == item.Name || p.Column.EscapedName == item.Column.EscapedName))
                                    {
                                        continue;
                                    }
                                }

                                Context.AllColumns.Add(item);

                                Context.OutputColumns.Add(item);
                            }

                            continue;
                        }
                    }

                    // Rethrows when IgnoreErrors is off or the failing member is not an expandable
                    // class property.
                    throw;
                }
            }
            return true;
        }
        /// <summary>
        /// The result is stored in Context.EscapedTableName on the first call, and later calls
        /// return it even if TableName changes.
        /// </summary>
        internal string GetRawTableName()
        {
            if (Context.EscapedTableName == null)
            {
                if (Context.TableName.Contains(".") && DisableDotCheckForEscapeTableName == false)
                {
                    // Each dotted part that does not start with '[', '"' or '`' gets brackets, so
                    // "dbo.Orders" becomes "[dbo].[Orders]" and "[dbo].Orders" becomes
                    // "[dbo].[Orders]".
                    Context.EscapedTableName = string.Join(".", Context.TableName.Split('.').Select(c =>
                    {
                        if (c.StartsWith("[") == false && c.StartsWith("\"") == false && c.StartsWith("`") == false)
                        {
                            return '[' + c + ']';
                        }

                        return c;
                    }));
                    return Context.EscapedTableName;
                }

                // Without a dot, or with the dot check disabled, the first and last characters are
                // cut off, so "[Orders]" becomes "Orders". A name shorter than two characters
                // makes Substring throw ArgumentOutOfRangeException.
                Context.EscapedTableName = Context.TableName.Substring(1, Context.TableName.Length - 2);
            }

            return Context.EscapedTableName;
        }

        /// <summary>
        /// Returns false only when there are no ColumnMappings, no input or input-output
        /// expression, and no input or input-output names; any one of these makes it true.
        /// ColumnMappings is read without a null check, so it must be non-null.
        /// </summary>
        internal virtual bool HasDefaultColumnSelection()
        {
            if (ColumnMappings.Count <= 0 && ColumnInputExpression == null && (ColumnInputNames == null || ColumnInputNames.Count <= 0) && ColumnInputOutputExpression == null)
            {
                return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
            }

            return true;
        }

        /// <summary>
        /// With DisableValueGenerated set, every key column is used. Otherwise a property qualifies
        /// only if it is a key and the action keeps identity; for example, an Insert with
        /// InsertKeepIdentity off returns false even for the key.
        /// </summary>
        internal bool ShouldUseKeyColumn(BulkOperationActionType action, PropertyZInfo propertyZInfo)
        {
            if (DisableValueGenerated == false)
            {
                return KeepsIdentity(action) && propertyZInfo.IsKey;
            }

            return true;
        }
        /// <summary>
        /// Only Insert, Merge and Synchronize check their own keep-identity flag; any other action,
        /// such as Update, returns false. Because &amp;&amp; binds tighter than ||, each action is
        /// paired only with its own flag.
        /// </summary>
        internal bool KeepsIdentity(BulkOperationActionType action)
        {
            if (action == BulkOperationActionType.Insert && InsertKeepIdentity ||
                action == BulkOperationActionType.Merge && MergeKeepIdentity ||
                action == BulkOperationActionType.Synchronize && SynchronizeKeepidentity)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless BulkOperationInfo is set and has a self-hierarchy mapping. A null
        /// column name is treated as "" so the resolver lookups can go ahead.
        /// </summary>
        internal void AddSelfHierarchyKey(string columnName, bool isPrimaryKey, bool isFromIds)
        {
            BulkPropertyResolver propertyResolver;

            //Self-hierarchy
            if (BulkOperationInfo != null)
            {
                if (BulkOperationInfo.HasSelfHierarchyMapping)
                {
                    if (columnName == null)
                    {
                        columnName = "";
                    }

                    // The ids path returns quietly only when the column has a resolver whose
                    // property is not a self-hierarchy foreign key. A key property also needs
                    // AutoMapOutputDirection. An unknown column falls through to the exception
                    // below.
                    if (isFromIds)
                    {
                        if (PropertyResolvers != null && PropertyResolvers.ContainsKey(columnName))
                        {
                            propertyResolver = PropertyResolvers[columnName];

                            if (propertyResolver.Property.IsKey)
                            {
                                if (!AutoMapOutputDirection)
                                {
                                    throw new Exception(
                                        "Oops! All custom key columns need to be outputted for the self-hierarchy logic to work. For example, you cannot use AutoMapOutputDirection = false.");
                                }
                            }

                            if (BulkOperationInfo.SelfHierarchyForeignKeys.Contains(propertyResolver.Property) == false)
                            {
                                return;
                            }
                        }

                        throw new Exception("Oops! The foreign key '" + columnName + "' used for the self-hiearchy cannot be used in a custom key." + ExceptionMessage.PleaseReportTheIssue37());
                    }

                    if (BulkOperationInfo.CustomKeyForeignKeys == null)
                    {
                        // The set is created lazily on the first custom key that needs it.
                        BulkOperationInfo.CustomKeyForeignKeys = new HashSet<PropertyZInfo>();
                    }

                    BulkPropertyResolver foreignKeyPropertyResolver = null;

                    if (PropertyResolvers != null)
                    {
                        if (PropertyResolvers.ContainsKey(columnName))
                        {
                            foreignKeyPropertyResolver = PropertyResolvers[columnName];
                        }
                        else if (isPrimaryKey)
                        {
                            // A primary-key fallback that applies only when exactly one resolver
                            // key contains a dot; keys "Id" and "Parent.Id" with column "X"
                            // resolve to "Parent.Id". With no dotted key, or two or more, the
                            // resolver stays null and the next check throws.
                            if (PropertyResolvers.Keys.Count(p => p.Contains(".")) == 1)
                            {
                                string key = PropertyResolvers.Keys.Single(p => p.Contains("."));
                                foreignKeyPropertyResolver = PropertyResolvers[key];
                            }
                        }
                    }

                    if (foreignKeyPropertyResolver == null)
                    {
                        throw new Exception("Oops! The property '" + columnName + "' was not found in the mapping." + ExceptionMessage.PleaseReportTheIssue37());
                    }

                    // A property cannot serve both as a self-hierarchy foreign key and as part of
                    // the custom key.
                    if (BulkOperationInfo.SelfHierarchyForeignKeys.Contains(foreignKeyPropertyResolver.Property))
                    {
                        throw new Exception("Oops! The foreign key '" + columnName + "' used for the self-hiearchy cannot be used in the custom key." + ExceptionMessage.PleaseReportTheIssue37());
                    }

                    // Adding a property that is already in the HashSet leaves the set unchanged.
                    BulkOperationInfo.CustomKeyForeignKeys.Add(foreignKeyPropertyResolver.Property);
                }
            }
        }

        /// <summary>
        /// Returns whether the schema cache holds an entry for the current settings. On a miss,
        /// when a pre-cache request is allowed, it computes an alternative key through
        /// Mapper.GetSchemaCacheKey. If that key hits, SettingFullIndex is switched to it and
        /// IsPreCacheRequest is left true, which is why AddSchemaToCache uses the same key
        /// afterwards.
        /// </summary>
        private bool TryLoadSchemaFromCache()
        {
            bool result = DisableInformationSchemaCache == false && InformationSchemaManager.TableCache.ContainsKey(Context.SettingFullIndex);

            if (DisableInformationSchemaCache == false)
            {
                if (result == false)
                {
                    if (Context.CanPreCacheRequest)
                    {
                        //search for pre index
                        bool success = false;

                        try
                        {
                            // The flag is set only while the key is computed, and the finally
                            // block clears it even if GetSchemaCacheKey throws.
                            Context.IsPreCacheRequest = true;

                            Context.PreSettingFullIndex = Mapper.GetSchemaCacheKey();

                            success = true;
                        }
                        catch (Exception)
                        {
                            //ignore
                        }
                        finally
                        {
                            Context.IsPreCacheRequest = false;
                        }

                        if (success)
                        {
                            //try to get from cache
                            result = InformationSchemaManager.TableCache.ContainsKey(Context.PreSettingFullIndex);

                            if (result)
                            {
                                // The flag stays true only on this path, once a cache hit through
                                // the precomputed key has been confirmed.
                                Context.IsPreCacheRequest = true;

                                Context.SettingFullIndex = Context.PreSettingFullIndex;
                            }
                        }
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Stores the loaded schema table only when caching is enabled, a table exists and that
        /// table did not itself come from the cache. It is stored under the current
        /// SettingFullIndex, which TryLoadSchemaFromCache may have replaced.
        /// </summary>
        private void AddSchemaToCache()
        {
            bool success = false;
            Exception exception = null;

            try
            {
                if (DisableInformationSchemaCache == false)
                {
                    if (Context.InformationSchemaTable != null)
                    {
                        if (Context.InformationSchemaTable.IsFromCache == false)
                        {
                            InformationSchemaManager.TableCache.GetOrAdd(Context.SettingFullIndex, Context.InformationSchemaTable);
                        }
                    }
                }
                success = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (success == false)
            {
                // Any failure is rethrown wrapped, with the original exception kept as the inner
                // exception.
                throw new Exception("An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", exception);
            }
        }
    }
}
