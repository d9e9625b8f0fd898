/*
 * Resolves the member expressions and names configured on a bulk operation into column mappings
 * bound to columns of Context.Table, then sets flags on those mappings or files them into the
 * lists held on Context. The expression resolvers turn each configured expression into member
 * chains, find the matching entries in Context.Cells or Context.Procedures, and either flag them,
 * add them to another list, or create a new mapping. GetColumn is the shared lookup for the key
 * and mapping resolvers: it normalizes the wanted name, checks the table's input and full column
 * dictionaries, and throws a message from CreateMissingColumnMessage when nothing unambiguous
 * matches. The Resolve* and Bind* methods and ApplyMappingAliases run their work inside try, set a
 * success flag only at the end, and rethrow any failure as a new exception wrapping the original.
 * ApplyMappingAliases reads InputColumn, so it depends on columns already being bound on the
 * mappings in Context.Hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

// ReSharper disable once CheckNamespace

#nullable disable
namespace GarbeNia
{
    /// <summary>
    /// A class that allow to build a bulk operation.
    /// </summary>
    public partial class BulkOperation
    {
        #region Expression

        /// <summary>
        /// Adds to Context.Joins every mapping in Context.Cells that matches a member chain from
        /// ExpressionMap13. A mapping that matches several chains is added once for each of them.
        /// </summary>
        private void ApplyIgnoredColumns()
        {
            foreach (var member in LambdaMemberExtensions.ToMemberChains(ExpressionMap13))
            {
                // A new filter is made for each chain, so MatchesKey compares the mappings against
                // that chain alone.
                var filter = new IgnoredColumnFilter();
                filter.Key = member;

                foreach (var mapping in Context.Cells.Where(filter.MatchesKey))
                {
                    Context.Joins.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Sets IsColumnInputGenerated on each mapping in Context.Cells that matches a member chain
        /// from ExpressionMap07. Mappings that match no chain keep whatever value they already had.
        /// </summary>
        private void MarkIdentityColumns()
        {
            foreach (var member in LambdaMemberExtensions.ToMemberChains(ExpressionMap07))
            {
                var filter = new IdentityColumnFilter2();
                filter.Key = member;

                foreach (var mapping in Context.Cells.Where(filter.MatchesKey))
                {
                    mapping.IsColumnInputGenerated = true;
                }
            }
        }

        /// <summary>
        /// Same pattern as MarkIdentityColumns, but driven by ExpressionMap08 and setting
        /// IsColumnInputComputed instead.
        /// </summary>
        private void MarkReadOnlyColumns()
        {
            foreach (var member in LambdaMemberExtensions.ToMemberChains(ExpressionMap08))
            {
                var filter = new KeyMatchSpec();
                filter.Key = member;

                foreach (var mapping in Context.Cells.Where(filter.MatchesKey))
                {
                    mapping.IsColumnInputComputed = true;
                }
            }
        }

        /// <summary>
        /// Runs two phases over the same expression, input first and output second. If the input
        /// phase throws or returns false, the method throws at once and the output phase never
        /// runs.
        /// </summary>
        private void ResolveColumnInputOutput()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                var members = LambdaMemberExtensions.ToMemberChains(ColumnInputOutputExpression2);
                // A false return without an exception still counts as failure; in that case the
                // thrown exception carries a null inner exception.
                isSuccess = AddInputColumnMappings(members);
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", innerEx);

            var isOutputSuccess = false;
            Exception outputInnerEx = null;

            try
            {
                // The member chains are built again from ColumnInputOutputExpression2 rather than
                // reused from the input phase.
                var members = LambdaMemberExtensions.ToMemberChains(ColumnInputOutputExpression2);
                isOutputSuccess = AddOutputColumnMappings(members);
            }
            catch (Exception ex)
            {
                outputInnerEx = ex;
            }

            if (!isOutputSuccess)
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", outputInnerEx);
        }

        /// <summary>
        /// Resolves ColumnInputExpression3 through MapInputMembers. Both a thrown exception and a
        /// false return end in the same wrapped exception.
        /// </summary>
        private void ResolveColumnInput()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                var members = LambdaMemberExtensions.ToMemberChains(ColumnInputExpression3);
                isSuccess = MapInputMembers(members);
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", innerEx);
        }

        /// <summary>
        /// Output counterpart of ResolveColumnInput, driven by ColumnOutputExpression2 and
        /// MapOutputMembers.
        /// </summary>
        private void ResolveColumnOutput()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                var members = LambdaMemberExtensions.ToMemberChains(ColumnOutputExpression2);
                isSuccess = MapOutputMembers(members);
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", innerEx);
        }

        /// <summary>
        /// For each member chain in ExpressionMap04, finds the table column and flags the matching
        /// mapping as a primary key, or creates one. A flagged mapping is added to Context.Grants
        /// only once, and a new mapping goes into Cells, Procedures and Grants together.
        /// </summary>
        private void ResolvePrimaryKeys()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                foreach (var expr in LambdaMemberExtensions.ToMemberChains(ExpressionMap04))
                {
                    var filter = new PrefixFilter();
                    var col = expr;

                    // The chain's text, for example "Address.City", is the key used against
                    // NameColumnMappings and the last-resort column name.
                    filter.Prefix = col.ToString();
                    var memberInfo = col.Members.Last();
                    string propertyName = null;

                    // Name resolution order: an exact key in NameColumnMappings; otherwise a
                    // single key accepted by StartsWithPrefixFirst; otherwise the name from
                    // TryGetColumnName, but only if that column exists; otherwise the chain text
                    // itself.
                    if (NameColumnMappings != null && NameColumnMappings.ContainsKey(filter.Prefix))
                        propertyName = NameColumnMappings[filter.Prefix];
                    else if (NameColumnMappings != null && NameColumnMappings.Keys.Count(filter.StartsWithPrefixFirst) == 1)
                    {
                        // Single throws unless StartsWithPrefixSecond accepts exactly one key.
                        // Such an exception is caught below and wrapped.
                        var key = NameColumnMappings.Keys.Single(filter.StartsWithPrefixSecond);
                        // The value accessor is then built from the matched key rather than from
                        // the configured expression.
                        col = new MemberAccessor(key);
                        propertyName = NameColumnMappings[key];
                    }
                    else if (TryGetColumnName(memberInfo, out propertyName) == false || TryGetColumn(propertyName, Context.IsTransactional, MatchCase, false) == false)
                        propertyName = filter.Prefix;

                    var inputExpression = Context.Provider.CreateValueAccessor(col);

                    // Context.IsTransactional is passed as the isInput argument. That choice
                    // decides whether the input dictionary branch of GetColumn is taken.
                    var inputColumn = GetColumn(propertyName, Context.IsTransactional, MatchCase, false);

                    bool isDuplicate = false;

                    // Duplicates are detected by the same column instance together with identical
                    // accessor text. Comparing only the column would merge different expressions
                    // that point at one column.
                    foreach (var mapping in Context.Procedures)
                    {
                        if (mapping.InputColumn == inputColumn && mapping.InputExpression.ToString() == inputExpression.ToString())
                        {
                            isDuplicate = true;
                            // A mapping already flagged as a primary key is skipped, so
                            // Context.Grants never receives it twice from this method.
                            if (mapping.IsPrimaryKey)
                                break;

                            mapping.IsPrimaryKey = true;
                            Context.Grants.Add(mapping);
                            break;
                        }
                    }

                    if (!isDuplicate)
                    {
                        // Direction None marks the mapping as created here for key matching, not
                        // from an input or output expression.
                        var mapping = new ColumnMapping2
                        {
                            InputExpression = inputExpression,
                            InputColumn = inputColumn,
                            Direction = ColumnMappingDirectionType.None
                        };

                        mapping.InputName = mapping.InputColumn.Name;
                        mapping.InputEscapeName = mapping.InputColumn.EscapedName;
                        // The destination name uses the escaped column name, since no alias is
                        // available on this path.
                        mapping.DestinationName = mapping.InputEscapeName;
                        mapping.InputType = mapping.InputColumn.ProviderTypeName;

                        Context.Cells.Add(mapping);
                        Context.Procedures.Add(mapping);
                        Context.Grants.Add(mapping);
                    }
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", innerEx);
        }

        /// <summary>
        /// Same lookup as ResolvePrimaryKeys, applied to ExpressionMap05. Matches are collected in
        /// Context.Roles, and a mapping already in Roles is not added again.
        /// </summary>
        private void ResolveSynchronizeDeleteKeys()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                foreach (var expr in LambdaMemberExtensions.ToMemberChains(ExpressionMap05))
                {
                    var propertyKey = expr.ToString();
                    var memberInfo = expr.Members.Last();
                    string propertyName = null;

                    // Unlike ResolvePrimaryKeys, there is no prefix fallback here. The order is an
                    // exact NameColumnMappings key, then TryGetColumnName if that column exists,
                    // then the chain text.
                    if (NameColumnMappings != null && NameColumnMappings.ContainsKey(propertyKey))
                        propertyName = NameColumnMappings[propertyKey];
                    else if (TryGetColumnName(memberInfo, out propertyName) == false || TryGetColumn(propertyName, Context.IsTransactional, MatchCase, false) == false)
                        propertyName = propertyKey;

                    var inputExpression = Context.Provider.CreateValueAccessor(expr);

                    var inputColumn = GetColumn(propertyName, Context.IsTransactional, MatchCase, false);

                    bool isDuplicate = false;

                    foreach (var mapping in Context.Procedures)
                    {
                        if (mapping.InputColumn == inputColumn && mapping.InputExpression.ToString() == inputExpression.ToString())
                        {
                            isDuplicate = true;
                            if (Context.Roles.Contains(mapping))
                                break;
                            Context.Roles.Add(mapping);
                            break;
                        }
                    }

                    if (!isDuplicate)
                    {
                        var mapping = new ColumnMapping2
                        {
                            InputExpression = inputExpression,
                            InputColumn = inputColumn,
                            Direction = ColumnMappingDirectionType.None
                        };

                        mapping.InputName = mapping.InputColumn.Name;
                        mapping.InputEscapeName = mapping.InputColumn.EscapedName;
                        mapping.DestinationName = mapping.InputEscapeName;
                        mapping.InputType = mapping.InputColumn.ProviderTypeName;

                        Context.Cells.Add(mapping);
                        Context.Procedures.Add(mapping);
                        Context.Roles.Add(mapping);
                    }
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.", innerEx);
        }

        #endregion

        /// <summary>
        /// True when Context.Defaults has at least one entry.
        /// </summary>
        private bool HasInputColumns()
        {
            return Context.Defaults.Count > 0;
        }

        /// <summary>
        /// True when Context.UniqueKeys has at least one entry.
        /// </summary>
        private bool HasOutputColumns()
        {
            return Context.UniqueKeys.Count > 0;
        }

        /// <summary>
        /// True when Context.Sequences has at least one entry.
        /// </summary>
        private bool HasPrimaryKeyColumns()
        {
            return Context.Sequences.Count > 0;
        }

        /// <summary>
        /// True only when Context.Constraints is empty.
        /// </summary>
        private bool HasNoSynchronizeDeleteKeys()
        {
            return Context.Constraints.Count == 0;
        }

        /// <summary>
        /// Binds each mapping in Context.Checks to the table column whose name matches InputName
        /// exactly, case included.
        /// </summary>
        private void BindColumnsByName()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                var dictionaryTableColumn = new Dictionary<string, Column>();

                foreach (var column in Context.Table.Columns)
                {
                    // Dictionary.Add throws ArgumentException if two table columns share a name.
                    // That exception is caught and wrapped like any other failure.
                    dictionaryTableColumn.Add(column.Name, column);
                }

                foreach (var mapping in Context.Checks)
                {
                    if (dictionaryTableColumn.ContainsKey(mapping.InputName) == false)
                        throw new Exception(string.Format("The following column could not be found in the table schema: '{0}'", mapping.InputName));

                    mapping.InputColumn = dictionaryTableColumn[mapping.InputName];
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new InvalidOperationException(
                    "An error occured while resolving a column expression. See the inner exception for details.",
                    innerEx);
        }

        /// <summary>
        /// Binds each mapping in Context.Constraints by name, ignoring case. A name that matches
        /// two or more table columns is rejected rather than bound to one of them arbitrarily.
        /// </summary>
        private void BindColumnsByCaseInsensitiveName()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                var dictionaryTableColumn = new Dictionary<string, Column>();
                var duplicateNames = new HashSet<string>();

                foreach (var column in Context.Table.Columns)
                {
                    // Lowercasing with the invariant culture makes "OrderId" and "ORDERID" map to
                    // the same key "orderid".
                    var name = CoreExtensions.ToLower_InvariantCulture_Core(column.Name);

                    if (dictionaryTableColumn.ContainsKey(name) == false)
                        dictionaryTableColumn.Add(name, column);
                    else
                        duplicateNames.Add(name);
                }

                foreach (var mapping in Context.Constraints)
                {
                    var name = CoreExtensions.ToLower_InvariantCulture_Core(mapping.InputName);

                    // Checking duplicates first prevents binding to whichever column happened to
                    // be listed first.
                    if (duplicateNames.Contains(name))
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", mapping.InputName));

                    if (dictionaryTableColumn.ContainsKey(name) == false)
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", mapping.InputName));

                    mapping.InputColumn = dictionaryTableColumn[name];
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new InvalidOperationException(
                    "An error occured while resolving a column expression. See the inner exception for details.",
                    innerEx);
        }

        /// <summary>
        /// Wraps GetColumn and turns any exception, including a missing or duplicate column, into
        /// false. Its result is used only as a yes or no.
        /// </summary>
        private bool TryGetColumn(string wanted, bool isInput, bool matchCase, bool returnNullColumnName)
        {
            try
            {
                return this.GetColumn(wanted, isInput, matchCase, returnNullColumnName) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the table column for a name. Input lookups go through the input dictionary, with a
        /// full-dictionary fallback only when matchCase is set. Other lookups go through the full
        /// dictionary, with an optional smart-match name, and can return null instead of throwing.
        /// </summary>
        private Column GetColumn(string wanted, bool isInput, bool matchCase, bool returnNullColumnName)
        {
            // Example: "Address.City" becomes "AddressCity" with smart matching and "Address_City"
            // without it, while "My_Col Name" becomes "MyColName" with smart matching.
            var wantedName = UseSmartMatchNames
                ? wanted.Replace(".", "").Replace("_", "").Replace(" ", "")
                : wanted.Replace(".", "_");

            var inputDictionary = Context.Table.GetInputColumnDictionary(this);
            var dictionary = Context.Table.GetColumnDictionary(this);
            var duplicateNames = Context.Table.GetDuplicateColumnNames(this);

            // Input lookups try the raw name first and then the normalized one. Without matchCase,
            // a miss in the input dictionary always throws, and returnNullColumnName has no effect
            // on this branch.
            if (isInput)
            {
                if (inputDictionary.ContainsKey(wanted))
                    return inputDictionary[wanted];
                if (inputDictionary.ContainsKey(wantedName))
                    return inputDictionary[wantedName];
                if (matchCase)
                {
                    // The duplicate check uses the normalized name, while the lookup below uses
                    // the raw name.
                    if (duplicateNames.Contains(wantedName))
                        throw new Exception(CreateMissingColumnMessage(wanted));
                    if (dictionary.ContainsKey(wanted) == false)
                        throw new Exception(CreateMissingColumnMessage(wanted));
                    return dictionary[wanted];
                }

                throw new Exception(CreateMissingColumnMessage(wanted));
            }

            if (dictionary.ContainsKey(wanted))
            {
                // Even an exact hit is refused when its normalized name is listed as a duplicate.
                if (duplicateNames.Contains(wantedName))
                    throw new Exception(CreateMissingColumnMessage(wanted));
                return dictionary[wanted];
            }

            // Without smart matching, the normalized name serves only for the duplicate checks and
            // is never used as a lookup key on this branch.
            if (UseSmartMatchNames && dictionary.ContainsKey(wantedName))
            {
                if (duplicateNames.Contains(wantedName))
                    throw new Exception(CreateMissingColumnMessage(wanted));
                return dictionary[wantedName];
            }

            // Only non-input lookups reach this point, so only they can yield null.
            if (returnNullColumnName)
                return null;

            throw new Exception(CreateMissingColumnMessage(wanted));
        }

        /// <summary>
        /// Builds the error text, adding the entity name and table label when they are present.
        /// Example: "Missing Column : City", then a new line with "On entity : Customer", then a
        /// new line with "On Table :" and the label.
        /// </summary>
        private string CreateMissingColumnMessage(string wanted)
        {
            var message = "Missing Column : " + wanted;
            if (EntityType != null)
                message += "\nOn entity : " + EntityType.Name;
            if (string.IsNullOrEmpty(Context.Label) == false)
                message += "\nOn Table : " + Context.Label;

            return message;
        }

        #region Mapping By Expression

        /// <summary>
        /// Sets each mapping in Context.Hosts to use its alias as the destination name, or else the
        /// unescaped column name, and copies the provider type. A mapping whose InputColumn is
        /// unset makes the whole call fail.
        /// </summary>
        private void ApplyMappingAliases()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                foreach (var mapping in Context.Hosts)
                {
                    mapping.DestinationName = string.IsNullOrEmpty(mapping.Expression.DestinationAlias) == false
                        ? mapping.Expression.DestinationAlias
                        : mapping.InputColumn.Name;
                    mapping.InputType = mapping.InputColumn.ProviderTypeName;
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new InvalidOperationException("An error occured while resolving mapping by expression. See the inner exception for details.", innerEx);
        }

        /// <summary>
        /// Binds each mapping in Context.Defaults to a column. The column name comes from a Name
        /// property on a single matching attribute when one exists; otherwise it comes from the
        /// mapping's expression.
        /// </summary>
        private void ResolveMappingByExpression()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                foreach (var mapping in Context.Defaults)
                {
                    // MemberLambda is used unless the two lambdas compare equal, in which case
                    // ColumnLambda is taken.
                    var lambda = mapping.Expression.ColumnLambda == mapping.Expression.MemberLambda
                        ? mapping.Expression.ColumnLambda
                        : mapping.Expression.MemberLambda;
                    var type = lambda.Type;

                    object[] attributes;
                    // For a non-enum type, the type's own attributes are used. For an enum, the
                    // attributes come from the field named by the last dotted segment of the
                    // lambda text.
                    if (CoreExtensions.IsEnumCore(type) == false)
                    {
                        attributes = CoreExtensions.GetCustomAttributesCore(type, false)
                            .Where(BulkPredicates.MappingPredicateSource.IsTypeNameAttribute)
                            .ToArray();
                    }
                    else
                    {
                        attributes = CoreExtensions.GetFieldCore(type, lambda.ToString().Split('.').Last())
                            .GetCustomAttributes(false)
                            .Where(BulkPredicates.MappingPredicateSource.IsFieldNameAttribute)
                            .ToArray();
                    }

                    // The attribute path is taken only when the filter leaves exactly one
                    // attribute, so zero or several attributes fall through to the expression
                    // name.
                    if (attributes.Length == 1)
                    {
                        var attribute = attributes[0];
                        // The Name property is read by reflection, so any attribute type with a
                        // property called Name works here.
                        var nameProperty = CoreExtensions.GetPropertyCore(attribute.GetType(), "Name");

                        if (nameProperty != null)
                        {
                            var value = nameProperty.GetValue(attribute, null);

                            if (value != null)
                            {
                                var attributeName = value.ToString();

                                if (string.IsNullOrEmpty(attributeName) == false)
                                {
                                    try
                                    {
                                        mapping.InputColumn = GetColumn(attributeName, mapping.IsProperty, MatchCase, false);
                                        mapping.InputName = mapping.InputColumn.Name;
                                        mapping.InputEscapeName = mapping.InputColumn.EscapedName;
                                        mapping.DestinationName = string.IsNullOrEmpty(mapping.Expression.DestinationAlias) == false
                                            ? mapping.Expression.DestinationAlias
                                            : mapping.InputEscapeName;
                                        mapping.InputType = mapping.InputColumn.ProviderTypeName;
                                        // Success skips the expression-name fallback below. A
                                        // lookup failure is swallowed so that the fallback gets
                                        // its chance.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // When the lambdas compare equal, the mapping's accessor text is the name.
                    // Otherwise the member chain text of MemberLambda is used.
                    var columnName = mapping.Expression.ColumnLambda == mapping.Expression.MemberLambda
                        ? mapping.InputExpression.ToString()
                        : LambdaMemberExtensions.ToMemberChain(mapping.Expression.MemberLambda).ToString();

                    // mapping.IsProperty decides whether the input dictionary branch of GetColumn
                    // is used. A miss here throws, and that exception is wrapped below.
                    mapping.InputColumn = GetColumn(columnName, mapping.IsProperty, MatchCase, false);
                    mapping.InputName = mapping.InputColumn.Name;
                    mapping.InputEscapeName = mapping.InputColumn.EscapedName;
                    mapping.DestinationName = string.IsNullOrEmpty(mapping.Expression.DestinationAlias) == false
                        ? mapping.Expression.DestinationAlias
                        : mapping.InputEscapeName;
                    mapping.InputType = mapping.InputColumn.ProviderTypeName;
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving mapping by expression. See the inner exception for details.", innerEx);
        }

        #endregion

        #region Mapping By Name

        /// <summary>
        /// Binds each mapping in Context.UniqueKeys through its configured destination name. A
        /// mapping flagged IsNotMappedColumn whose column cannot be found is set aside instead of
        /// failing.
        /// </summary>
        private void ResolveMappingByName()
        {
            var isSuccess = false;
            Exception innerEx = null;

            try
            {
                var list = new List<ColumnMapping2>();

                foreach (var mapping in Context.UniqueKeys)
                {
                    // Passing IsNotMappedColumn as returnNullColumnName lets a lookup return null
                    // only on the non-input branch. When IsProperty is true, a missing column
                    // still throws.
                    mapping.InputColumn = GetColumn(mapping.Expression.DestinationName, mapping.IsProperty, MatchCase, mapping.IsNotMappedColumn);

                    if (mapping.InputColumn == null && mapping.IsNotMappedColumn)
                    {
                        // Set-aside mappings keep a null InputColumn and get no names assigned.
                        list.Add(mapping);
                        continue;
                    }

                    mapping.InputName = mapping.InputColumn.Name;
                    mapping.InputEscapeName = mapping.InputColumn.EscapedName;
                    mapping.DestinationName = string.IsNullOrEmpty(mapping.Expression.DestinationAlias) == false
                        ? mapping.Expression.DestinationAlias
                        : mapping.InputEscapeName;
                }

                if (list.Count > 0)
                {
                    // ExcludeMappingByName runs only after the loop over Context.UniqueKeys has
                    // finished.
                    list.ForEach(ExcludeMappingByName);
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                innerEx = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving mapping by name. See the inner exception for details", innerEx);
        }

        #endregion
    }
}
