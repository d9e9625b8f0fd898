/*
 * Resolves the members picked by the configured lambdas, and the name- or attribute-based
 * mappings, to columns of Context.TargetTable. It fills each BulkColumnInfo's SchemaColumn and
 * name fields and registers entries in the Context lists. The Apply methods only flag or collect
 * entries already in Context.Chunks. The primary-key and delete-key resolvers may instead create
 * new entries and add them to Chunks, ParentTables and one flag list. Every column-name lookup
 * goes through FindColumn, which tries raw, transformed and normalized names and throws a
 * BuildMissingColumnMessage text on failure; every Resolve method wraps any failure in a new
 * exception that carries a fixed message and the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// For each member accessor in MergeMatchedAndConditionLambda, adds every Chunks entry
        /// accepted by an InsertColumnFilter keyed on that accessor to Context.Projections. No
        /// duplicate check is made, so an entry matched by two accessors is added twice.
        /// </summary>
        private void ApplyMergeMatchedAndConditionLambda()
        {
            foreach (MemberAccessor item in LambdaMemberExtensions.GetAccessors(MergeMatchedAndConditionLambda))
            {
                // A new filter is built per accessor so that MatchesKey compares the chunks
                // against this accessor only.
                var filter = new InsertColumnFilter { ExpectedKey = item };
                foreach (BulkColumnInfo item2 in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Projections.Add(item2);
                }
            }
        }

        /// <summary>
        /// Marks as IsReadOnly every Chunks entry that a KeyAnchorFilter, keyed on an accessor from
        /// IgnoreOnMergeInsertLambda, accepts. Entries that no accessor matches keep their current
        /// flag.
        /// </summary>
        private void ApplyIgnoreOnMergeInsertLambda()
        {
            foreach (MemberAccessor item in LambdaMemberExtensions.GetAccessors(IgnoreOnMergeInsertLambda))
            {
                var filter = new KeyAnchorFilter { ExpectedKey = item };
                foreach (BulkColumnInfo item2 in Context.Chunks.Where(filter.MatchesKey))
                {
                    item2.IsReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Marks as IsUnique every Chunks entry that an IdentityColumnFilter, keyed on an accessor
        /// from IgnoreOnMergeUpdateLambda, accepts. Setting the flag twice is harmless, so
        /// overlapping accessors need no special handling.
        /// </summary>
        private void ApplyIgnoreOnMergeUpdateLambda()
        {
            foreach (MemberAccessor item in LambdaMemberExtensions.GetAccessors(IgnoreOnMergeUpdateLambda))
            {
                var filter = new IdentityColumnFilter { ExpectedKey = item };
                foreach (BulkColumnInfo item2 in Context.Chunks.Where(filter.MatchesKey))
                {
                    item2.IsUnique = true;
                }
            }
        }

        /// <summary>
        /// Registers the ColumnInputOutputLambda members first as input mappings, then as output
        /// mappings. Each phase has its own try block, so a failure in the input phase throws
        /// before the output phase runs. A false return from either Add method also throws, with a
        /// null inner exception.
        /// </summary>
        private void ResolveColumnInputOutput()
        {
            // Stays false unless AddInputMappings2 returns true, so both an exception and a false
            // result lead to the throw below.
            bool flag = false;
            Exception exception = null;
            try
            {
                IEnumerable<MemberAccessor> enumerable = LambdaMemberExtensions.GetAccessors(ColumnInputOutputLambda);
                flag = AddInputMappings2(enumerable);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (!flag)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception);
            }

            bool flag2 = false;
            Exception exception2 = null;
            try
            {
                // The accessors are read from the lambda a second time rather than reusing the
                // first sequence, so the output phase does not depend on the first enumeration.
                IEnumerable<MemberAccessor> enumerable2 = LambdaMemberExtensions.GetAccessors(ColumnInputOutputLambda);
                flag2 = AddOutputMappings2(enumerable2);
            }
            catch (Exception ex)
            {
                exception2 = ex;
            }
            if (flag2)
            {
                return;
            }

            throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception2);
        }

        /// <summary>
        /// Same guarded pattern as the input/output case, for ColumnInputLambda only: a thrown
        /// exception or a false result from AddNestedInputMappings becomes one wrapped exception.
        /// </summary>
        private void ResolveColumnInput()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                IEnumerable<MemberAccessor> enumerable = LambdaMemberExtensions.GetAccessors(ColumnInputLambda);
                flag = AddNestedInputMappings(enumerable);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }

            throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
        }

        /// <summary>
        /// Same guarded pattern for ColumnOutputLambda and AddNestedOutputMappings.
        /// </summary>
        private void ResolveColumnOutput()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                IEnumerable<MemberAccessor> enumerable = LambdaMemberExtensions.GetAccessors(ColumnOutputLambda);
                flag = AddNestedOutputMappings(enumerable);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }

            throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", exception);
        }

        /// <summary>
        /// Turns each member in ColumnPrimaryKeyLambda into a column entry flagged IsComputed and
        /// listed in Context.Warnings. The column name is chosen in this order: an exact key in
        /// ColumnNameOverrides; then an override key found through the lookup's prefix predicates;
        /// then the member's schema attribute, but only if that name resolves to a column; and
        /// otherwise the accessor's own string.
        /// </summary>
        private void ResolvePrimaryKeys()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                foreach (MemberAccessor item in LambdaMemberExtensions.GetAccessors(ColumnPrimaryKeyLambda))
                {
                    var lookup = new PrimaryKeyLookup();
                    MemberAccessor current = item;
                    // Prefix is the accessor's string form, such as a member path, and it is both
                    // the override key tried first and the last-resort column name.
                    lookup.Prefix = current.ToString();
                    MemberInfo memberInfo = current.Members.Last();
                    string text;
                    if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(lookup.Prefix))
                    {
                        text = ColumnNameOverrides[lookup.Prefix];
                    }
                    else if (ColumnNameOverrides != null && ColumnNameOverrides.Keys.Count(lookup.StartsWithPrefix) == 1)
                    {
                        string matchedKey = ColumnNameOverrides.Keys.Single(lookup.StartsWithPrefixDuplicate);
                        // The accessor is rebuilt from the matched override key, so the Accessor
                        // created below and the duplicate check both use that key instead of the
                        // lambda's path.
                        current = new MemberAccessor(matchedKey);
                        text = ColumnNameOverrides[matchedKey];
                    }
                    else if (!TryGetSchemaAttribute(memberInfo, out text) || !TryFindColumn(text, Context.UseIdentity, CaseSensitiveLookup, false))
                    {
                        text = lookup.Prefix;
                    }
                    Accessor accessor = Context.Options.CreateAccessor(current);
                    bool flag2 = false;
                    // With allowMissing false this either returns a column or throws, and a throw
                    // aborts the whole method through the outer catch.
                    Column column = FindColumn(text, Context.UseIdentity, CaseSensitiveLookup, false);
                    foreach (BulkColumnInfo item2 in Context.ParentTables)
                    {
                        // An existing entry counts as the same key only when it points at the same
                        // Column instance and its converter prints the same as the new accessor.
                        // The same column reached through a different path therefore gets its own
                        // entry.
                        if (item2.SchemaColumn == column && item2.Converter.ToString() == accessor.ToString())
                        {
                            flag2 = true;
                            // An entry already flagged IsComputed is assumed to be in Warnings
                            // already, so it is not added twice.
                            if (item2.IsComputed)
                            {
                                break;
                            }
                            item2.IsComputed = true;
                            Context.Warnings.Add(item2);
                            break;
                        }
                    }
                    if (!flag2)
                    {
                        // A new entry has direction None. Its name fields are copied from the
                        // schema column: DefaultExpression holds the plain name, Collation and
                        // SourceName hold the escaped name, and TargetName holds the CLR type
                        // name.
                        BulkColumnInfo columnInfo = new BulkColumnInfo
                        {
                            Converter = accessor,
                            SchemaColumn = column,
                            Direction = ColumnMappingDirectionType.None
                        };
                        columnInfo.DefaultExpression = columnInfo.SchemaColumn.Name;
                        columnInfo.Collation = columnInfo.SchemaColumn.EscapedName;
                        columnInfo.SourceName = columnInfo.Collation;
                        columnInfo.TargetName = columnInfo.SchemaColumn.clrTypeName;
                        // The entry goes into Chunks, ParentTables and Warnings, so a later
                        // accessor for the same column and path finds it in the ParentTables scan
                        // above.
                        Context.Chunks.Add(columnInfo);
                        Context.ParentTables.Add(columnInfo);
                        Context.Warnings.Add(columnInfo);
                    }
                }
                flag = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }

            throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", exception);
        }

        /// <summary>
        /// Works like ResolvePrimaryKeys for ColumnSynchronizeDeleteKeySubsetLambda, but collects
        /// entries in Context.Notices and sets no flag. It has no prefix-matching step for
        /// overrides: either the exact override key applies, or the attribute name or the accessor
        /// string is used.
        /// </summary>
        private void ResolveSynchronizeDeleteKeys()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                foreach (MemberAccessor item in LambdaMemberExtensions.GetAccessors(ColumnSynchronizeDeleteKeySubsetLambda))
                {
                    MemberAccessor current = item;
                    string key = current.ToString();
                    MemberInfo memberInfo = current.Members.Last();
                    string text;
                    if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(key))
                    {
                        text = ColumnNameOverrides[key];
                    }
                    else if (!TryGetSchemaAttribute(memberInfo, out text) || !TryFindColumn(text, Context.UseIdentity, CaseSensitiveLookup, false))
                    {
                        text = key;
                    }
                    Accessor accessor = Context.Options.CreateAccessor(current);
                    bool flag2 = false;
                    Column column = FindColumn(text, Context.UseIdentity, CaseSensitiveLookup, false);
                    foreach (BulkColumnInfo item2 in Context.ParentTables)
                    {
                        if (item2.SchemaColumn == column && item2.Converter.ToString() == accessor.ToString())
                        {
                            flag2 = true;
                            // Membership in Notices is checked directly, because this path has no
                            // flag that would show an entry was already added.
                            if (Context.Notices.Contains(item2))
                            {
                                break;
                            }
                            Context.Notices.Add(item2);
                            break;
                        }
                    }
                    // The new entry is built the same way as a new primary-key entry, and it is
                    // added to Notices instead of Warnings.
                    if (!flag2)
                    {
                        BulkColumnInfo columnInfo = new BulkColumnInfo
                        {
                            Converter = accessor,
                            SchemaColumn = column,
                            Direction = ColumnMappingDirectionType.None
                        };
                        columnInfo.DefaultExpression = columnInfo.SchemaColumn.Name;
                        columnInfo.Collation = columnInfo.SchemaColumn.EscapedName;
                        columnInfo.SourceName = columnInfo.Collation;
                        columnInfo.TargetName = columnInfo.SchemaColumn.clrTypeName;
                        Context.Chunks.Add(columnInfo);
                        Context.ParentTables.Add(columnInfo);
                        Context.Notices.Add(columnInfo);
                    }
                }
                flag = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }

            throw new Exception("An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.", exception);
        }

        /// <summary>
        /// These four helpers only compare Context list counts. Any of the Has checks is true when
        /// at least one entry is present, while HasNoMappedColumns is true only when UniqueKeys is
        /// empty.
        /// </summary>
        private bool HasInputColumns() => Context.Indexes.Count > 0;

        private bool HasOutputColumns() => Context.Triggers.Count > 0;

        private bool HasKeyColumns() => Context.DefaultValues.Count > 0;

        private bool HasNoMappedColumns() => Context.UniqueKeys.Count == 0;

        /// <summary>
        /// Binds every CheckConstraints entry to the target column whose name equals its
        /// DefaultExpression exactly. Dictionary lookups use the default ordinal, case-sensitive
        /// comparer, so "Id" does not match "ID". The first name that does not match aborts the
        /// method.
        /// </summary>
        private void ResolveColumnsByName()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                Dictionary<string, Column> dictionary = new Dictionary<string, Column>();
                foreach (Column item in Context.TargetTable.Columns)
                {
                    Column current = item;
                    // Add throws if two schema columns share the same name. That exception is
                    // caught below and wrapped in the same InvalidOperationException.
                    dictionary.Add(current.Name, current);
                }
                foreach (BulkColumnInfo item2 in Context.CheckConstraints)
                {
                    BulkColumnInfo current2 = item2;
                    if (!dictionary.ContainsKey(current2.DefaultExpression))
                    {
                        throw new Exception(string.Format("The following column could not be found in the table schema: '{0}'", current2.DefaultExpression));
                    }
                    current2.SchemaColumn = dictionary[current2.DefaultExpression];
                }
                flag = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }

            throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", exception);
        }

        /// <summary>
        /// Binds every UniqueKeys entry to a target column by comparing lowercased
        /// invariant-culture names. A name that two columns share once lowercased is rejected
        /// rather than bound to either column.
        /// </summary>
        private void ResolveColumnsIgnoreCase()
        {
            bool flag = false;
            Exception ex = null;
            try
            {
                Dictionary<string, Column> dictionary = new Dictionary<string, Column>();
                HashSet<string> hashSet = new HashSet<string>();
                foreach (Column item in Context.TargetTable.Columns)
                {
                    Column current = item;
                    string lower_InvariantCulture_Core = current.Name.ToLower_InvariantCulture_Core();
                    // The first column keeps the dictionary slot and later clashes are only
                    // recorded. For columns "Id" and "ID", "id" maps to the first column and is
                    // also placed in the clash set.
                    if (dictionary.ContainsKey(lower_InvariantCulture_Core))
                    {
                        hashSet.Add(lower_InvariantCulture_Core);
                        continue;
                    }

                    dictionary.Add(lower_InvariantCulture_Core, current);
                }
                foreach (BulkColumnInfo item2 in Context.UniqueKeys)
                {
                    BulkColumnInfo current2 = item2;
                    string lower_InvariantCulture_Core2 = current2.DefaultExpression.ToLower_InvariantCulture_Core();
                    // Checking the clash set first makes a lookup of "iD" fail in the example
                    // above, even though the dictionary holds an entry for "id".
                    if (hashSet.Contains(lower_InvariantCulture_Core2) || !dictionary.ContainsKey(lower_InvariantCulture_Core2))
                    {
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", current2.DefaultExpression));
                    }
                    current2.SchemaColumn = dictionary[lower_InvariantCulture_Core2];
                }
                flag = true;
            }
            catch (Exception ex2)
            {
                ex = ex2;
            }
            if (flag)
            {
                return;
            }

            throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", ex);
        }

        /// <summary>
        /// Reports whether FindColumn resolves the name. Any exception and a null result both give
        /// false, so callers can probe a name without a try block.
        /// </summary>
        private bool TryFindColumn(string columnName, bool exactMatch, bool allowFallback, bool allowMissing)
        {
            try
            {
                return FindColumn(columnName, exactMatch, allowFallback, allowMissing) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a name to a Column of the target table using three lookups built by
        /// TargetTable: by name, by normalized name, and a set of ambiguous names. When exactMatch
        /// is true, allowMissing has no effect and a miss always throws; when exactMatch is false,
        /// allowFallback is unused.
        /// </summary>
        private Column FindColumn(string columnName, bool exactMatch, bool allowFallback, bool allowMissing)
        {
            // With UseSmartMatchNames, "Address.Zip_Code" becomes "AddressZipCode". Without it
            // only dots change, so "Address.Zip" becomes "Address_Zip".
            string text = UseSmartMatchNames ? columnName.Replace(".", "").Replace("_", "").Replace(" ", "") : columnName.Replace(".", "_");

            Dictionary<string, Column> dictionary = Context.TargetTable.GetColumnsByName(this);
            Dictionary<string, Column> dictionary2 = Context.TargetTable.GetColumnsByNormalizedName(this);
            HashSet<string> hashSet = Context.TargetTable.GetAmbiguousColumnNames(this);
            if (exactMatch)
            {
                // The raw name wins before the transformed one, so a real column literally named
                // "Address.Zip" is chosen over "Address_Zip".
                if (dictionary.ContainsKey(columnName))
                {
                    return dictionary[columnName];
                }
                if (dictionary.ContainsKey(text))
                {
                    return dictionary[text];
                }
                // The ambiguity check uses the transformed name, while the normalized lookup uses
                // the raw columnName.
                if (allowFallback)
                {
                    if (hashSet.Contains(text))
                    {
                        throw new Exception(BuildMissingColumnMessage(columnName));
                    }
                    if (!dictionary2.ContainsKey(columnName))
                    {
                        throw new Exception(BuildMissingColumnMessage(columnName));
                    }
                    return dictionary2[columnName];
                }
                throw new Exception(BuildMissingColumnMessage(columnName));
            }
            // The ambiguity check runs even after a successful normalized hit, so a name listed as
            // ambiguous fails instead of binding to an arbitrary column.
            if (dictionary2.ContainsKey(columnName))
            {
                if (hashSet.Contains(text))
                {
                    throw new Exception(BuildMissingColumnMessage(columnName));
                }
                return dictionary2[columnName];
            }
            // The transformed name is tried against the normalized lookup only in smart-match
            // mode, because otherwise it differs from the raw name by dots alone.
            if (UseSmartMatchNames && dictionary2.ContainsKey(text))
            {
                if (hashSet.Contains(text))
                {
                    throw new Exception(BuildMissingColumnMessage(columnName));
                }
                return dictionary2[text];
            }
            if (allowMissing)
            {
                return null;
            }
            throw new Exception(BuildMissingColumnMessage(columnName));
        }

        /// <summary>
        /// Builds a multi-line message, for example "Missing Column : Name\nOn entity :
        /// Customer\nOn Table : dbo.Customers". The entity line is left out when EntityType is
        /// null, and the table line when MappedName is null or empty.
        /// </summary>
        private string BuildMissingColumnMessage(string columnName)
        {
            string text = "Missing Column : " + columnName;
            if (EntityType != null)
            {
                text = text + "\nOn entity : " + EntityType.Name;
            }
            if (!string.IsNullOrEmpty(Context.MappedName))
            {
                text = text + "\nOn Table : " + Context.MappedName;
            }
            return text;
        }

        /// <summary>
        /// For each Overrides entry, sets SourceName to the mapping's destination alias when one is
        /// given and to the unescaped schema column name otherwise; TargetName gets the column's
        /// CLR type name. An entry without SchemaColumn fails here, and the error is wrapped.
        /// </summary>
        private void ResolveMappingNames()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                foreach (BulkColumnInfo item in Context.Overrides)
                {
                    BulkColumnInfo current = item;
                    current.SourceName = ((!string.IsNullOrEmpty(item.Mapping.DestinationAlias)) ? item.Mapping.DestinationAlias : item.SchemaColumn.Name);
                    current.TargetName = item.SchemaColumn.clrTypeName;
                }
                flag = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }
            throw new InvalidOperationException("An error occured while resolving mapping by expression. See the inner exception for details.", exception);
        }

        /// <summary>
        /// For each Indexes entry, tries first the Name of a single MappingAttribute and otherwise
        /// the member path of the mapping expression. On success the entry's column and name fields
        /// are filled the same way as for new key entries.
        /// </summary>
        private void ResolveMappingByAttributes()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                foreach (BulkColumnInfo item in Context.Indexes)
                {
                    BulkColumnInfo current = item;
                    // The == on two LambdaExpression values compares references, so the source
                    // expression is used only when both sides are the same object.
                    LambdaExpression lambdaExpression = (current.Mapping.sourceExpression == current.Mapping.destinationExpression) ? current.Mapping.sourceExpression : current.Mapping.destinationExpression;
                    Type type = lambdaExpression.Type;
                    // Attributes are matched by simple type name, so any attribute class named
                    // MappingAttribute qualifies whatever its namespace. For an enum type, the
                    // last dot-separated segment of the expression text names the field whose
                    // attributes are read.
                    object[] array = !type.IsEnumCore() ? type.GetCustomAttributesCore(false).Where(x => x.GetType().Name == "MappingAttribute").ToArray<object>() : type.GetFieldCore(lambdaExpression.ToString().Split(new char[]
                    {
                '.'
                }).Last<string>()).GetCustomAttributes(false).Where(x => x.GetType().Name == "MappingAttribute").ToArray<object>();
                    // Zero or several matching attributes skip the attribute path entirely, and
                    // the name-based lookup below is used.
                    if (array.Length == 1)
                    {
                        object obj = array[0];
                        PropertyInfo propertyInfo = obj.GetType().GetPropertyCore("Name");
                        if (propertyInfo != null)
                        {
                            object value = propertyInfo.GetValue(obj, null);
                            if (value != null)
                            {
                                string text = value.ToString();
                                if (!string.IsNullOrEmpty(text))
                                {
                                    try
                                    {
                                        // IsPrimaryKey is passed as exactMatch, so key entries
                                        // resolve through FindColumn's exact branch.
                                        current.SchemaColumn = FindColumn(text, current.IsPrimaryKey, CaseSensitiveLookup, false);
                                        current.DefaultExpression = current.SchemaColumn.Name;
                                        current.Collation = current.SchemaColumn.EscapedName;
                                        current.SourceName = ((!string.IsNullOrEmpty(item.Mapping.DestinationAlias)) ? item.Mapping.DestinationAlias : current.Collation);
                                        current.TargetName = current.SchemaColumn.clrTypeName;
                                        // After a successful attribute binding, continue skips the
                                        // name-based lookup. If FindColumn throws, the empty catch
                                        // drops the attribute name and falls through to that
                                        // lookup.
                                        continue;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                    // The name is the entry's converter string when source and destination are one
                    // expression, and otherwise the accessor path of the destination expression.
                    string text2 = (current.Mapping.sourceExpression == current.Mapping.destinationExpression) ? current.Converter.ToString() : LambdaMemberExtensions.GetAccessor(current.Mapping.destinationExpression).ToString();
                    current.SchemaColumn = FindColumn(text2, current.IsPrimaryKey, CaseSensitiveLookup, false);
                    current.DefaultExpression = current.SchemaColumn.Name;
                    current.Collation = current.SchemaColumn.EscapedName;
                    current.SourceName = ((!string.IsNullOrEmpty(item.Mapping.DestinationAlias)) ? item.Mapping.DestinationAlias : current.Collation);
                    current.TargetName = current.SchemaColumn.clrTypeName;
                }
                flag = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }
            throw new Exception("An error occured while resolving mapping by expression. See the inner exception for details.", exception);
        }

        /// <summary>
        /// Binds each Triggers entry by its mapping's DestinationName. An entry whose column is
        /// missing and that has UseDefault set is removed rather than failing; a key entry takes
        /// the exact branch of FindColumn, which throws even with UseDefault set. TargetName is not
        /// set here.
        /// </summary>
        private void ResolveMappingByName()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                List<BulkColumnInfo> list = new List<BulkColumnInfo>();
                foreach (BulkColumnInfo item in Context.Triggers)
                {
                    BulkColumnInfo current = item;
                    string destinationName = current.Mapping.DestinationName;
                    // Passing UseDefault as allowMissing makes FindColumn return null instead of
                    // throwing, but only outside the exact branch.
                    current.SchemaColumn = FindColumn(destinationName, current.IsPrimaryKey, CaseSensitiveLookup, current.UseDefault);
                    if (current.SchemaColumn == null && current.UseDefault)
                    {
                        list.Add(current);
                    }
                    else
                    {
                        current.DefaultExpression = current.SchemaColumn.Name;
                        current.Collation = current.SchemaColumn.EscapedName;
                        current.SourceName = ((!string.IsNullOrEmpty(item.Mapping.DestinationAlias)) ? item.Mapping.DestinationAlias : current.Collation);
                    }
                }
                // RemoveEntry runs only after the loop over Context.Triggers has finished, so the
                // list is never changed while it is being enumerated.
                if (list.Count > 0)
                {
                    list.ForEach(RemoveEntry);
                }
                flag = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (flag)
            {
                return;
            }
            throw new Exception("An error occured while resolving mapping by name. See the inner exception for details", exception);
        }
    }
}
