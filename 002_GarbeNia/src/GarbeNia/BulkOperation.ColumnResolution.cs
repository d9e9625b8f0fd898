/*
 * Resolves the expression- and name-based column selections of a bulk operation into
 * ColumnMapping2 entries bound to columns of context.DestinationTable. The selector methods turn a
 * lambda into member paths with ExpressionMemberExtensions.GetMembers and then either flag
 * existing mappings or create new ones in the shared context collections: ColumnMappings,
 * InputMappings, PrimaryKeyMappings and SynchronizeDeleteKeyExpressionColumns. FindColumn is the
 * central lookup, and TryResolveColumn wraps it as a probe that does not throw. Most methods keep
 * a success flag, capture any exception and rethrow it wrapped with a message naming the failed
 * step. ResolveMappingByNames reads DestinationColumn on each staging column, so it relies on
 * those columns having been bound first.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
#pragma warning disable IDE0130 // Namespace does not match folder structure
// ReSharper disable PartialTypeWithSinglePart

namespace GarbeNia;

/// <summary>
/// Represents a bulk operation.
/// </summary>
public partial class BulkOperation : IDisposable
{
    #region Resolve Expression Column

    /// <summary>
    /// Adds to MergeMatchedAndConditionExpressionColumns every mapping whose accessor text equals
    /// the text of a member in MergeMatchedAndConditionLambda. A member that matches no mapping is
    /// skipped without error, and a mapping is added once for each member whose text matches it.
    /// </summary>
    private void AddIncludedColumns()
    {
        foreach (var member in ExpressionMemberExtensions.GetMembers(MergeMatchedAndConditionLambda))
        {
            foreach (var mapping in context.ColumnMappings.Where(x => x.Accessor.ToString() == member.ToString()))
            {
                context.MergeMatchedAndConditionExpressionColumns.Add(mapping);
            }
        }
    }

    /// <summary>
    /// Sets IgnoreOnMergeInsert on the mappings picked out by IgnoreOnMergeInsertLambda, matching
    /// members to mappings by their text. Only existing ColumnMappings are flagged, and an
    /// unmatched member changes nothing.
    /// </summary>
    private void MarkIgnoreOnMergeInsertByExpression()
    {
        foreach (var member in ExpressionMemberExtensions.GetMembers(IgnoreOnMergeInsertLambda))
        {
            foreach (var mapping in context.ColumnMappings.Where(x => x.Accessor.ToString() == member.ToString()))
            {
                mapping.IgnoreOnMergeInsert = true;
            }
        }
    }

    /// <summary>
    /// Same text matching as MarkIgnoreOnMergeInsertByExpression, but it sets IgnoreOnMergeUpdate.
    /// </summary>
    private void MarkIgnoreOnMergeUpdateByExpression()
    {
        foreach (var member in ExpressionMemberExtensions.GetMembers(IgnoreOnMergeUpdateLambda))
        {
            foreach (var mapping in context.ColumnMappings.Where(x => x.Accessor.ToString() == member.ToString()))
            {
                mapping.IgnoreOnMergeUpdate = true;
            }
        }
    }

    /// <summary>
    /// Runs two passes over ColumnInputOutputLambda: input mappings through AddInsertMappings, then
    /// output mappings through AddOutputMappings. Each pass calls GetMembers again. If the first
    /// pass fails, the second never runs.
    /// </summary>
    private void ResolveColumnInputOutput()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            var members = ExpressionMemberExtensions.GetMembers(ColumnInputOutputLambda);
            success = AddInsertMappings(members);
        }
        catch (Exception e)
        {
            exception = e;
        }

        // A false return with no exception still throws here, and the inner exception is then
        // null.
        if (!success)
            throw new Exception(
                "An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.",
                exception);

        // The output pass repeats the input pass pattern with its own flag and exception, so a
        // failure in one pass is never reported under the other.
        var outputSuccess = false;
        Exception? outputException = null;

        try
        {
            var members = ExpressionMemberExtensions.GetMembers(ColumnInputOutputLambda);
            outputSuccess = AddOutputMappings(members);
        }
        catch (Exception e)
        {
            outputException = e;
        }

        if (!outputSuccess)
            throw new Exception(
                "An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.",
                outputException);
    }

    /// <summary>
    /// Resolves ColumnInputLambda through AddInputPathMappings. A false result or any exception
    /// becomes one wrapped exception that names ColumnInput.
    /// </summary>
    private void ResolveColumnInput()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            var members = ExpressionMemberExtensions.GetMembers(ColumnInputLambda);
            success = AddInputPathMappings(members);
        }
        catch (Exception e)
        {
            exception = e;
        }

        if (!success)
            throw new Exception(
                "An error occured while resolving ColumnInput expression or name. See the inner exception for details.",
                exception);
    }

    /// <summary>
    /// Resolves ColumnOutputExpression through AddOutputPathMappings, with the same wrapping on
    /// failure as ResolveColumnInput.
    /// </summary>
    private void ResolveColumnOutput()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            var members = ExpressionMemberExtensions.GetMembers(ColumnOutputExpression);
            success = AddOutputPathMappings(members);
        }
        catch (Exception e)
        {
            exception = e;
        }

        if (!success)
            throw new Exception(
                "An error occured while resolving ColumnOutput expression or name. See the inner exception for details.",
                exception);
    }

    #endregion

    #region Resolve Expression ColumnPrimaryKey

    /// <summary>
    /// Builds the key mappings from PrimaryKeyExpression, in order of precedence: an explicit
    /// custom path in PropertyToColumnNames, then a single PropertyToColumnNames key ending with the member path, then a name attribute
    /// that resolves to a real column. The raw member path is the last resort.
    /// </summary>
    private void ResolvePrimaryKeys()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            foreach (var item in ExpressionMemberExtensions.GetMembers(PrimaryKeyExpression))
            {
                var exp = item;
                // The member text is the key for every lookup below, while the last member in the
                // path supplies the attribute checked by TryGetNameAttributeValue.
                var memberKey = exp.ToString();
                var memberInfo = exp.Members.Last();

                string? columnPath = null;

                // when custom expression
                if (PropertyToColumnNames is not null && PropertyToColumnNames.ContainsKey(memberKey))
                {
                    columnPath = PropertyToColumnNames[memberKey];
                }
                else if ((PropertyToColumnNames is not null)
                    && (PropertyToColumnNames.Keys.Count(x => x.EndsWith(memberKey)) == 1))
                {
                    // foreign key extract
                    var foreignKeyPath = PropertyToColumnNames.Keys.Single(x => x.EndsWith(memberKey));
                    // The accessor is replaced by the full key path so the mapping reads the
                    // nested member. For example, member "Id" with one key "Customer.Id" resolves
                    // to PropertyToColumnNames["Customer.Id"]. Because EndsWith is a plain suffix
                    // test, a key such as "OrderId" also counts, and two such keys skip this
                    // branch.
                    exp = new MemberAccessor(foreignKeyPath);
                    columnPath = PropertyToColumnNames[foreignKeyPath];
                }
                else if (!TryGetNameAttributeValue(memberInfo, out columnPath)
                    || !TryResolveColumn(columnPath, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
                {
                    // use default
                    columnPath = memberKey;
                }

                // resolve mapping name by class
                var columnName = context.Source.CreateAccessor(exp);
                // By this point columnPath is a custom path, an attribute name that already
                // resolved, or the raw member text. With doNotThrow false, a miss throws and is
                // wrapped by the catch below instead of leaving column unset.
                Column? column = FindColumn(columnPath, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
                var isMappingAlreadyDefined = false;

                // Check if mapped column name has already been defined
                foreach (var inputMapping in context.InputMappings)
                {
                    // A mapping counts as already defined only when both the destination column
                    // and the accessor text match. The same column read through a different
                    // accessor gets a new mapping.
                    if ((inputMapping.DestinationColumn == column) && (inputMapping.Accessor.ToString() == columnName.ToString()))
                    {
                        isMappingAlreadyDefined = true;

                        // Column can only be used once, first mapping win
                        if (inputMapping.IsPrimaryKey) break;

                        // An existing input mapping is promoted to a key in place, so
                        // PrimaryKeyMappings and InputMappings share the same instance.
                        inputMapping.IsPrimaryKey = true;
                        context.PrimaryKeyMappings.Add(inputMapping);
                        break;
                    }
                }

                // Create a new mapped if the mapping is not already defined
                if (!isMappingAlreadyDefined)
                {
                    // Direction None marks a mapping created only to serve as a key, not one
                    // requested as input or output.
                    var newMapping = new ColumnMapping2
                    {
                        Accessor = columnName,
                        DestinationColumn = column,
                        Direction = ColumnMappingDirectionType.None
                    };

                    // Name is the raw column name, DestinationName is the escaped form, and
                    // StagingName copies the escaped form.
                    newMapping.Name = newMapping.DestinationColumn.Name;
                    newMapping.DestinationName = newMapping.DestinationColumn.EscapedName;
                    newMapping.StagingName = newMapping.DestinationName;
                    newMapping.ColumnNameSource = newMapping.DestinationColumn.hnx;

                    context.ColumnMappings.Add(newMapping);

                    // With automatic column mapping the key mapping stays out of InputMappings, but it is
                    // still tracked in ColumnMappings and PrimaryKeyMappings.
                    if (!AutoMapColumns)
                    {
                        context.InputMappings.Add(newMapping);
                    }

                    // Unlike InputMappings, PrimaryKeyMappings receives every new key mapping
                    // whatever AutoMapColumns is set to.
                    context.PrimaryKeyMappings.Add(newMapping);
                }
            }

            // success is set only after every member resolves, so one bad member fails the whole
            // call. Mappings added before the failure stay in the context collections.
            success = true;
        }
        catch (Exception e)
        {
            exception = e;
        }

        // The wrapped message names ColumnPrimaryKey, so callers can tell key resolution failures
        // apart from the other resolution steps.
        if (!success)
            throw new Exception(
                "An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.",
                exception);
    }

    #endregion

    #region Resolve Expression Synchronize

    /// <summary>
    /// Same resolution as ResolvePrimaryKeys except that there is no suffix match against PropertyToColumnNames keys.
    /// Duplicates are detected through membership in SynchronizeDeleteKeyExpressionColumns instead of a flag.
    /// </summary>
    private void ResolveSynchronizeDeleteKey()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            // Here the accessor is always built from the original member, because no
            // suffix-matched key path replaces it.
            foreach (var exp in ExpressionMemberExtensions.GetMembers(SynchronizeDeleteKeyExpression))
            {
                var memberKey = exp.ToString();
                var memberInfo = exp.Members.Last();

                string? columnPath = null;

                // when custom expression
                if (PropertyToColumnNames is not null && PropertyToColumnNames.ContainsKey(memberKey))
                {
                    columnPath = PropertyToColumnNames[memberKey];
                }
                else if (!TryGetNameAttributeValue(memberInfo, out columnPath)
                    || !TryResolveColumn(columnPath, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false))
                {
                    // use default
                    columnPath = memberKey;
                }

                // resolve mapping name by class
                var columnName = context.Source.CreateAccessor(exp);
                Column? column = FindColumn(columnPath, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
                var isMappingAlreadyDefined = false;

                // Check if mapped column name has already been defined
                foreach (var inputMapping in context.InputMappings)
                {
                    if ((inputMapping.DestinationColumn == column) && (inputMapping.Accessor.ToString() == columnName.ToString()))
                    {
                        isMappingAlreadyDefined = true;

                        // Column can only be used once, first mapping win
                        if (context.SynchronizeDeleteKeyExpressionColumns.Contains(inputMapping)) break;

                        // The existing input mapping is reused, so a key column listed again in
                        // SynchronizeDeleteKeyExpression is recorded once.
                        context.SynchronizeDeleteKeyExpressionColumns.Add(inputMapping);
                        break;
                    }
                }

                // Create a new mapped if the mapping is not already defined
                if (!isMappingAlreadyDefined)
                {
                    var newMapping = new ColumnMapping2
                    {
                        Accessor = columnName,
                        DestinationColumn = column,
                        Direction = ColumnMappingDirectionType.None
                    };

                    newMapping.Name = newMapping.DestinationColumn.Name;
                    newMapping.DestinationName = newMapping.DestinationColumn.EscapedName;
                    newMapping.StagingName = newMapping.DestinationName;
                    newMapping.ColumnNameSource = newMapping.DestinationColumn.hnx;

                    context.ColumnMappings.Add(newMapping);

                    if (!AutoMapColumns)
                    {
                        context.InputMappings.Add(newMapping);
                    }

                    // New mappings go straight into SynchronizeDeleteKeyExpressionColumns and are
                    // not added to PrimaryKeyMappings.
                    context.SynchronizeDeleteKeyExpressionColumns.Add(newMapping);
                }
            }

            success = true;
        }
        catch (Exception e)
        {
            exception = e;
        }

        if (!success)
            throw new Exception(
                "An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.",
                exception);
    }

    #endregion

    #region Resolve Expression Columns

    /// <summary>
    /// These predicates only test the counts of context collections and do not resolve anything.
    /// </summary>
    private bool HasDestinationMappings() => context.DestinationMappings.Count > 0;
    private bool HasDestinationNameMappings() => context.DestinationNameMappings.Count > 0;
    private bool HasDestinationOrdinalMappings() => context.DestinationOrdinalMappings.Count > 0;

    private bool HasNoDestinationInsensitiveMappings() => context.DestinationInsensitiveMappings.Count == 0;

    /// <summary>
    /// Binds each mapping in DestinationSensitiveMappings to its schema column by exact, case-sensitive name. Dictionary.Add
    /// throws if the schema holds the same name twice, and that error is wrapped like a missing
    /// column.
    /// </summary>
    private void ResolveDestinationSensitiveMappings()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            // Init table columns given by pk
            var tableColumns = new Dictionary<string, Column>();

            // The dictionary keys are the exact column names, so "Name" and "name" stay separate
            // entries, while a repeated exact name makes Add throw.
            foreach (var column in context.DestinationTable.Columns)
            {
                tableColumns.Add(column.Name, column);
            }

            // Update DestinationSensitiveMappings
            foreach (var item in context.DestinationSensitiveMappings)
            {
                // A mapping name must match a schema column exactly, including case. A miss aborts
                // the whole loop, leaving mappings bound earlier in the loop bound.
                if (!tableColumns.ContainsKey(item.Name))
                    throw new Exception($"The following column could not be found in the table schema: '{item.Name}'");

                item.DestinationColumn = tableColumns[item.Name];
            }

            success = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        if (!success)
            throw new
                InvalidOperationException(
                    "An error occured while resolving a column expression. See the inner exception for details.",
                    exception);
    }

    /// <summary>
    /// Binds each mapping in DestinationInsensitiveMappings by a key made from the name with
    /// ToLower_InvariantCulture_Core, applied the same way to schema columns and mapping names. If
    /// two schema columns give the same key, the first stays in the dictionary and the key is
    /// recorded as a duplicate. Any mapping that asks for that key then fails instead of binding to
    /// the first column.
    /// </summary>
    private void ResolveColumnNamesCaseInsensitive()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            // Init table columns given by pk
            var tableColumns = new Dictionary<string, Column>();
            var duplicateKeys = new HashSet<string>();

            foreach (var column in context.DestinationTable.Columns)
            {
                var columnName = column.Name.ToLower_InvariantCulture_Core();

                // Unlike the case-sensitive method, this method does not let duplicates throw
                // while the dictionary is built. A duplicate only fails when a mapping actually
                // asks for it.
                if (!tableColumns.ContainsKey(columnName))
                    tableColumns.Add(columnName, column);
                else
                    duplicateKeys.Add(columnName);
            }

            // Update DestinationInsensitiveMappings
            foreach (var item in context.DestinationInsensitiveMappings)
            {
                var columnName = item.Name.ToLower_InvariantCulture_Core();

                // This check must come before the lookup, because the dictionary does hold an
                // entry for a duplicated key.
                if (duplicateKeys.Contains(columnName))
                    throw new Exception($"The following column could not be found or has been found more than once in the table schema: '{item.Name}'");

                // Both failures use the same message, so the text does not say whether the column
                // was missing or ambiguous.
                if (!tableColumns.ContainsKey(columnName))
                    throw new Exception($"The following column could not be found or has been found more than once in the table schema: '{item.Name}'");

                // The binding uses the schema column itself, not the mapping's spelling, so a
                // later read of Name returns the casing from the schema.
                item.DestinationColumn = tableColumns[columnName];
            }

            success = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        if (!success)
            throw new
                InvalidOperationException(
                    "An error occured while resolving a column expression. See the inner exception for details.",
                    exception);
    }

    /// <summary>
    /// Turns any exception from FindColumn into false. With doNotThrow false, a miss therefore
    /// gives false instead of an exception.
    /// </summary>
    private bool TryResolveColumn(string expression, bool matchCase, bool allowIgnoreCaseFallback, bool doNotThrow)
    {
        try
        {
            return FindColumn(expression, matchCase, allowIgnoreCaseFallback, doNotThrow) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up a table column for a member path, trying the exact name first and then a normalized
    /// form. With UseSmartMatchNames, dots, underscores and spaces are stripped, so
    /// "Address.City_Name" becomes "AddressCityName". Otherwise only dots become underscores, so
    /// "Address.City" becomes "Address_City". matchCase selects which lookup
    /// set is searched first. When doNotThrow is false a miss throws with a message naming the
    /// entity and table. Otherwise a miss returns null.
    /// </summary>
    private Column? FindColumn(string expression, bool matchCase, bool allowIgnoreCaseFallback, bool doNotThrow)
    {
        // smart replace
        var smartExpression = UseSmartMatchNames
            ? expression.Replace(".", "").Replace("_", "").Replace(" ", "")
            : expression.Replace(".", "_");

        // The three lookup sets come from the destination table and take this operation as an
        // argument.
        var columnsByName = context.DestinationTable.GetColumnsByName(this);
        var columnsByNameIgnoreCase = context.DestinationTable.GetColumnsByNameIgnoreCase(this);
        var duplicateColumnNames = context.DestinationTable.GetDuplicateColumnNames(this);

        // Exact text is tried before the normalized form. For example, "Address.City" first looks
        // for a column literally named "Address.City" and then for "Address_City".
        if (matchCase)
        {
            if (columnsByName.ContainsKey(expression))
                return columnsByName[expression];

            if (columnsByName.ContainsKey(smartExpression))
                return columnsByName[smartExpression];

            // In this branch a lookup without allowIgnoreCaseFallback never falls back to the second
            // dictionary; it always throws.
            if (allowIgnoreCaseFallback)
            {
                // doNotThrow is not consulted anywhere in this branch: every miss throws, even
                // with the fallback enabled. The fallback lookup uses the raw expression, while
                // the duplicate check tests the normalized form.
                if (duplicateColumnNames.Contains(smartExpression))
                    throw new Exception(BuildMissingColumnMessage(expression));

                if (!columnsByNameIgnoreCase.ContainsKey(expression)) throw new Exception(BuildMissingColumnMessage(expression));

                return columnsByNameIgnoreCase[expression];
            }

            throw new Exception(BuildMissingColumnMessage(expression));
        }

        // Without matchCase the case-insensitive set is the only one searched, first with the raw
        // expression. A name listed as duplicated throws even when the lookup finds a column.
        if (columnsByNameIgnoreCase.ContainsKey(expression))
        {
            if (duplicateColumnNames.Contains(smartExpression)) throw new Exception(BuildMissingColumnMessage(expression));

            return columnsByNameIgnoreCase[expression];
        }

        // The normalized form is tried only when it could differ from the raw text. Without smart
        // matching, "Name" stays "Name" and the lookup is skipped, while "Address.City" becomes
        // "Address_City" and is tried.
        if (UseSmartMatchNames || smartExpression != expression)
        {
            if (columnsByNameIgnoreCase.ContainsKey(smartExpression))
            {
                if (duplicateColumnNames.Contains(smartExpression)) throw new Exception(BuildMissingColumnMessage(expression));

                return columnsByNameIgnoreCase[smartExpression];
            }
        }

        // This is the only path that returns null, and it is reached only when matchCase is false.
        if (!doNotThrow) throw new Exception(BuildMissingColumnMessage(expression));

        return null;
    }

    /// <summary>
    /// The result looks like "Missing Column : X", followed by entity and table lines only when
    /// EntityType is set and DestinationTableName is not empty.
    /// </summary>
    private string BuildMissingColumnMessage(string expression)
    {
        var message = "Missing Column : " + expression;
        if (EntityType != null) message = message + "\nOn entity : " + EntityType.Name;
        if (!string.IsNullOrEmpty(context.DestinationTableName)) message = message + "\nOn Table : " + context.DestinationTableName;
        return message;
    }

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    private void ResolveMappingByNames()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            // The staging name is the mapping's explicit DestinationName when set, or the
            // unescaped column name. A staging column without a DestinationColumn throws and is
            // reported through the wrapped exception.
            foreach (var item in context.StagingColumns)
            {
                // using destination name when exists or source name otherwise
                item.StagingName = (string.IsNullOrEmpty(item.ColumnMapping.DestinationName)) ? item.DestinationColumn.Name : item.ColumnMapping.DestinationName;
                item.ColumnNameSource = item.DestinationColumn.hnx;
            }

            success = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        if (!success)
            throw new
                InvalidOperationException(
                    "An error occured while resolving mapping by expression. See the inner exception for details.",
                    exception);
    }

    /// <summary>
    /// For each mapping in DestinationMappings, a Display attribute Name takes precedence when the attribute is
    /// present exactly once. If that name fails to resolve, the error is swallowed and the property
    /// name is used instead. Only a failure on the fallback path aborts the whole resolution.
    /// </summary>
    private void ResolveMappingByAttributes()
    {
        var success = false;
        Exception? exception = null;

        try
        {
            foreach (var item in context.DestinationMappings)
            {
                // get the generic type used for .PrimaryKey<Tkey>(...);
                var keySelector = item.ColumnMapping.SourceExpression == item.ColumnMapping.DestinationExpression ? item.ColumnMapping.SourceExpression : item.ColumnMapping.DestinationExpression;

                // For an enum type the attributes come from the field named by the last
                // dot-separated part of the selector text, so "Color.Red" reads the attributes of
                // field "Red". Otherwise they come from the type itself.
                var type = keySelector.Type;

                // read the Display attribute if found
                var attrs = type.IsEnumCore()
                    ? type.GetFieldCore(keySelector.ToString().Split('.').Last()).GetCustomAttributes(false)
                        .Where(x => x is DisplayAttribute)
                        .ToArray()
                    : type.GetCustomAttributesCore(false)
                        .Where(x => x is DisplayAttribute)
                        .ToArray();

                // Zero Display attributes, or more than one, skip straight to resolving by the
                // member path.
                if (attrs.Length == 1)
                {
                    var attr = attrs[0];

                    // get the value of the Display attribute "Name"
                    var pi = attr.GetType().GetPropertyCore("Name");
                    if (pi != null)
                    {
                        // Name is read through reflection, so the attribute value goes through the
                        // same null and empty checks as any other object.
                        var value = pi.GetValue(attr, null);
                        if (value is not null)
                        {
                            var name = value.ToString()!;
                            if (!string.IsNullOrEmpty(name))
                            {
                                // try to use the Display.Name to resolve the column mapping
                                try
                                {
                                    // Here FindColumn throws on a miss, and the catch turns that
                                    // into a fallback to the member path instead of a failure.
                                    item.DestinationColumn = FindColumn(name, item.CaseSensitiveDestination, AllowIgnoreCaseFallback, false);
                                    item.Name = item.DestinationColumn.Name;
                                    item.DestinationName = item.DestinationColumn.EscapedName;
                                    // An explicit destination name in ColumnMapping.DestinationName takes precedence over
                                    // the escaped column name.
                                    item.StagingName = string.IsNullOrEmpty(item.ColumnMapping.DestinationName) ? item.DestinationName : item.ColumnMapping.DestinationName;
                                    item.ColumnNameSource = item.DestinationColumn.hnx;
                                    // continue skips the member-path resolution, so a Display name
                                    // that resolves always takes precedence for this mapping.
                                    continue;
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                            }
                        }
                    }
                }


                // use the PrimaryKey propert name to find the column
                var expression = item.ColumnMapping.SourceExpression == item.ColumnMapping.DestinationExpression
                    ? item.Accessor.ToString()
                    : ExpressionMemberExtensions.GetSingleMember(item.ColumnMapping.DestinationExpression).ToString();

                // The switch has only a default case, so every mapping that reaches it goes
                // through FindColumn with doNotThrow false. A miss throws and ends the loop,
                // leaving mappings resolved earlier already updated.
                switch (expression)
                {
                    // use the entity property name to resolve the column mapping
                    default:
                        // When the source and destination expressions are the same object, the
                        // mapping's accessor text is used. Otherwise the single member of
                        // DestinationExpression is used.
                        item.DestinationColumn = FindColumn(expression, item.CaseSensitiveDestination, AllowIgnoreCaseFallback, false);
                        item.Name = item.DestinationColumn.Name;
                        item.DestinationName = item.DestinationColumn.EscapedName;
                        item.StagingName = string.IsNullOrEmpty(item.ColumnMapping.DestinationName) ? item.DestinationName : item.ColumnMapping.DestinationName;
                        item.ColumnNameSource = item.DestinationColumn.hnx;
                        break;
                }
            }

            success = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        // Only failures from the member-path step reach this point, because errors from the
        // Display name step are swallowed above.
        if (!success)
            throw new
                Exception(
                    "An error occured while resolving mapping by expression. See the inner exception for details.",
                    exception);
    }

    #endregion
}
