/*
 * Resolves the column mappings of a bulk operation on both sides and then checks the result. On
 * the source side, each mapping gets a Binding against Context.DataSource, built from a member
 * path, a column name, an ordinal, a constant or a value factory. On the destination side, each
 * mapping is matched to a column of the information schema by attribute name, member path, name or
 * ordinal, and the Column, Name, EscapedName, StagingName and IsPrimaryKey fields of the shared
 * Context entries are filled in. The check methods reject out-of-range ordinals, destination
 * columns mapped twice and entries left without a binding or column. Most steps collect a failure
 * and rethrow it wrapped in an exception whose message names the step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// A class that represents a bulk operation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Mapping

        /// <summary>
        /// For each expression mapping, this first looks for a single marker attribute that carries
        /// a Name (on the type, or on the enum field for enum values). That name is tried as the
        /// destination column, and the member path is used when no such name exists or the lookup
        /// fails.
        /// </summary>
        private void MapColumnExpressions()
        {
            // As in the other resolvers, the flag and the saved exception let the wrapper be
            // thrown outside the catch, with the original failure kept as the inner exception.
            bool succeeded = false;
            Exception exception = null;

            try
            {
                foreach (var info in Context.DestinationExpressionMappings)
                {
                    // Whichever branch is taken, the chosen expression describes the destination
                    // member; the source expression is picked only when both references are the
                    // same object.
                    var expression = ReferenceEquals(info.Mapping.SourceExpression, info.Mapping.DestinationExpression)
                        ? info.Mapping.SourceExpression
                        : info.Mapping.DestinationExpression;

                    var expressionType = expression.Type;

                    object[] customAttributes;
                    // For an enum value, the attribute lives on the enum field rather than the
                    // type. The field name is the last dotted segment of the expression text, so
                    // text such as "a.b.C" looks up field "C".
                    if (!expressionType.IsEnumCore())
                    {
                        customAttributes = expressionType
                            .GetCustomAttributesCore(false)
                            .Where(AssemblyFilters.AssemblyPredicates.MatchesTypeAttribute)
                            .ToArray();
                    }
                    else
                    {
                        customAttributes = expressionType
                            .GetFieldCore(expression.ToString().Split('.').Last())
                            .GetCustomAttributes(false)
                            .Where(AssemblyFilters.AssemblyPredicates.MatchesFieldAttribute)
                            .ToArray();
                    }

                    // A name is taken only when exactly one matching attribute exists; zero or
                    // several fall through to the member-name lookup below.
                    if (customAttributes.Length == 1)
                    {
                        var description = customAttributes[0];
                        // The Name property is found by reflection, so any attribute type that
                        // passes the filter and exposes a Name works; a missing property or an
                        // empty value falls through as well.
                        var propertyName = description.GetType().GetPropertyCore("Name");

                        if (propertyName != null)
                        {
                            var value = propertyName.GetValue(description, null);

                            if (value != null)
                            {
                                var name = value.ToString();

                                if (!string.IsNullOrEmpty(name))
                                {
                                    // A failed lookup by attribute name is swallowed here so the
                                    // member-name lookup still gets a chance; only that second
                                    // lookup can fail the whole method.
                                    try
                                    {
                                        info.Column = FindColumn(name, info.CaseSensitiveDestination, FallbackToCaseInsensitive, false);

                                        info.Name = info.Column.Name;
                                        info.EscapedName = info.Column.EscapedName;
                                        // StagingName prefers the mapping's DestinationAlias and
                                        // falls back to the escaped column name when the alias is
                                        // null or empty.
                                        info.StagingName = string.IsNullOrEmpty(info.Mapping.DestinationAlias) ? info.EscapedName : info.Mapping.DestinationAlias;
                                        info.IsPrimaryKey = info.Column.IsPrimaryKey;
                                        // Skips the member-name lookup, since this entry is
                                        // already resolved.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        // Ignore errors on this stage, get the column as normal member
                                    }
                                }
                            }
                        }
                    }

                    // When source and destination are the same expression, the column name is the
                    // text of the Binding already stored on this entry, so that Binding must be
                    // set before this runs. Otherwise the destination expression's member path is
                    // used.
                    var memberName = ReferenceEquals(info.Mapping.SourceExpression, info.Mapping.DestinationExpression) ? info.Binding.ToString() : ExpressionExtensions2.ToMemberPath(info.Mapping.DestinationExpression).ToString();
                    info.Column = FindColumn(memberName, info.CaseSensitiveDestination, FallbackToCaseInsensitive, false);
                    info.Name = info.Column.Name;
                    info.EscapedName = info.Column.EscapedName;
                    info.StagingName = string.IsNullOrEmpty(info.Mapping.DestinationAlias) ? info.EscapedName : info.Mapping.DestinationAlias;
                    info.IsPrimaryKey = info.Column.IsPrimaryKey;
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving mapping by expression. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Matches each name mapping to a destination column. Entries flagged IgnoreMappingErrors
        /// that find no column are dropped instead of failing the operation.
        /// </summary>
        private void MapColumnNames()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                var ignoreMappingErrors = new List<ColumnMapping2>();

                foreach (var info in Context.DestinationNameMappings)
                {
                    // With the ignore flag passed, FindColumn may return null rather than
                    // throwing; without it, a missing column surfaces as an exception caught
                    // below.
                    info.Column = FindColumn(info.Mapping.DestinationName, info.CaseSensitiveDestination, FallbackToCaseInsensitive, info.IgnoreMappingErrors);

                    if (info.Column == null && info.IgnoreMappingErrors)
                    {
                        // Removal happens after the loop, so DestinationNameMappings is fully
                        // enumerated before any entry is taken out.
                        ignoreMappingErrors.Add(info);
                        continue;
                    }

                    info.Name = info.Column.Name;
                    info.EscapedName = info.Column.EscapedName;
                    info.StagingName = string.IsNullOrEmpty(info.Mapping.DestinationAlias) ? info.EscapedName : info.Mapping.DestinationAlias;
                }

                if (ignoreMappingErrors.Count > 0)
                {
                    ignoreMappingErrors.ForEach(RemoveIgnoredMapping);
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving mapping by name. See the inner exception for details", exception);
            }
        }

        /// <summary>
        /// Assigns destination columns by position in the information schema table. This relies on
        /// the ordinals already being in range; CheckDestinationOrdinal checks that.
        /// </summary>
        private void MapColumnOrdinals()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                foreach (var info in Context.DestinationOrdinalMappings)
                {
                    // An out-of-range ordinal throws from the indexer here and is reported as an
                    // InvalidOperationException, unlike the plain Exception used by the other
                    // steps.
                    info.Column = Context.InformationSchemaTable.Columns[info.Mapping.DestinationOrdinal];
                    info.Name = info.Column.Name;
                    info.EscapedName = info.Column.EscapedName;
                    info.StagingName = string.IsNullOrEmpty(info.Mapping.DestinationAlias) ? info.EscapedName : info.Mapping.DestinationAlias;
                    info.IsPrimaryKey = info.Column.IsPrimaryKey;
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Ensures that no destination column receives values from more than one entry. Only
        /// Formula, Input and InputOutput entries are counted, since other directions do not write
        /// to the destination.
        /// </summary>
        private void CheckDestinationMapping()
        {
            bool succeeded = false;
            bool isMapping = false;
            Exception exception = null;

            try
            {
                // The default comparer is ordinal and case-sensitive, so "Id" and "id" count as
                // different columns, while two entries named "Id" fail on the second.
                var destinationNames = new HashSet<string>();

                foreach (var info in Context.AllColumns)
                {
                    // Updated for every entry visited, so at failure it describes the entry that
                    // hit the duplicate.
                    isMapping = info.Mapping != null && info.Mapping.HasMapping;

                    if (info.Direction != ColumnMappingDirectionType.Formula
                        && info.Direction != ColumnMappingDirectionType.Input
                        && info.Direction != ColumnMappingDirectionType.InputOutput)
                    {
                        continue;
                    }

                    if (destinationNames.Contains(info.Name))
                    {
                        throw new Exception($"The following destination column is mapped more than once: '{info.Name}'.");
                    }

                    destinationNames.Add(info.Name);
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                // When the failing entry had a mapping, "; Mapping=" is appended to the message.
                var detailedException = new Exception(
                        $"One of your column have a destination mapped more than once. See the inner exception for details.{(isMapping ? "; Mapping=" : "")}",
                        exception);

                // NOTE: Alert a user about a common mistake with Dapper Plus with a clear message.
                if (_isDapperPlus)
                {
                    // Under the flag checked above, the detailed exception is wrapped once more
                    // with a message explaining the repeated-global-mapping mistake.
                    throw new Exception("Oops! A destination column has been mapped more than once; see the inner exception for more details. A common error with Dapper Plus is using `Global Context Mapping` inside a method (which adds the same mapping over and over every time the method is called). Use an `Instance Context Mapping` instead to solve it: https://mapping-docs.example/getting-started-mapping#instance-context-mapping.", detailedException);
                }

                throw detailedException;
            }
        }

        /// <summary>
        /// Fails when any non-formula entry was left without a destination column. Formula entries
        /// are exempt because they are not tied to a resolved column here. No inner exception is
        /// attached.
        /// </summary>
        private void IsValidDestinationMapping()
        {
            bool succeeded = true;

            foreach (var info in Context.AllColumns)
            {
                if (info.Direction != ColumnMappingDirectionType.Formula && info.Column == null)
                {
                    succeeded = false;
                    break;
                }
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving the destination column mapping.");
            }
        }

        /// <summary>
        /// Validates destination ordinals against the number of columns in the information schema.
        /// With 5 columns, ordinals 0 to 4 pass and 5 or -1 throw, and the message gives the range
        /// as 0 to 4.
        /// </summary>
        private void CheckDestinationOrdinal()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                var count = Context.InformationSchemaTable.Columns.Count;

                foreach (var info in Context.DestinationOrdinalMappings)
                {
                    switch (info.Mapping.DestinationOrdinal)
                    {
                        case var ordinal when ordinal >= 0 && ordinal < count: break;
                        default: throw new Exception($"The destination ordinal: '{info.Mapping.DestinationOrdinal}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
                    }
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", exception);
            }
        }

        private bool HasColumnExpressions()
        {
            return Context.SourceExpressionMappings.Count > 0;
        }

        private bool HasColumnNames()
        {
            return Context.SourceNameMappings.Count > 0;
        }

        private bool HasColumnOrdinals()
        {
            return Context.SourceOrdinalMappings.Count > 0;
        }

        private bool HasColumnConstantValues()
        {
            return Context.ConstantValueMappings.Count > 0;
        }

        private bool HasColumnValueFactory()
        {
            return Context.ValueFactoryMappings.Count > 0;
        }

        /// <summary>
        /// Data tables and data readers count as source data even with no rows. A row source counts
        /// only when it is not empty, and any other source type returns false.
        /// </summary>
        private bool HasSourceData()
        {
            if (Context.DataSource is DataTableSource || Context.DataSource is DataReaderSource)
                return true;

            return Context.DataSource is DataRowSource && !Context.DataSource.IsEmpty;
        }

        #region SourceColumnNameList

        /// <summary>
        /// Lists the source column names in column order. For a row source the first row's table is
        /// used, and no rows gives an empty list; sources of any other type also give an empty
        /// list, which makes ResolveProviderNames bind without validation.
        /// </summary>
        private List<string> GetConvertedSourceColumnNameList()
        {
            var index = 0;
            var columns = new List<string>();

            switch (Context.DataSource)
            {
                case DataTableSource dataTableSource:
                    {
                        var dataTable = dataTableSource.Table;

                        for (; index < dataTable.Columns.Count; ++index)
                            columns.Add(dataTable.Columns[index].ColumnName);

                        break;
                    }

                case DataRowSource dataRowSource:
                    {
                        var dataRow = dataRowSource.Rows.FirstOrDefault();

                        if (dataRow != null)
                        {
                            var dataTable = dataRow.Table;

                            for (; index < dataTable.Columns.Count; ++index)
                                columns.Add(dataTable.Columns[index].ColumnName);
                        }

                        break;
                    }

                case DataReaderSource dataReaderSource:
                    {
                        var dataReader = dataReaderSource.Reader;

                        for (var i = 0; i < dataReader.FieldCount; i++)
                            columns.Add(dataReader.GetName(i));

                        break;
                    }
            }

            return columns;
        }

        #endregion

        /// <summary>
        /// Turns each source expression into a member path and asks the data source for a binding
        /// that reads that path.
        /// </summary>
        private void ResolveProviderExpressions()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                foreach (var info in Context.SourceExpressionMappings)
                {
                    var memberPath = ExpressionExtensions2.ToMemberPath(info.Mapping.SourceExpression);
                    info.Binding = Context.DataSource.CreateBinding(memberPath);
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            { 
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Binds name mappings to source columns. Each name is checked for existence and ambiguity
        /// under the case rule of its entry, and the error message lists every available column
        /// name.
        /// </summary>
        private void ResolveProviderNames()
        {
            Exception exception = null;
            string withValue = null;
            List<string> members = null;
            Dictionary<string, string> caseInsensitiveNames = null;
            HashSet<string> duplicateNames = null;
            Dictionary<string, string> caseSensitiveNames = null;
            HashSet<string> duplicateCaseSensitiveNames = null;
            string value = null;
            var succeeded = false;

            // Called outside the try, so a failure while reading column names escapes unwrapped.
            members = GetConvertedSourceColumnNameList();
            // Each dictionary maps a name to the first spelling seen. The duplicate sets record
            // names seen again under that comparer: columns "Name" and "NAME" are duplicates
            // case-insensitively but distinct case-sensitively.
            caseInsensitiveNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            duplicateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            caseSensitiveNames = new Dictionary<string, string>();
            duplicateCaseSensitiveNames = new HashSet<string>();

            try
            {
                foreach (var member in members)
                {
                    if (caseInsensitiveNames.ContainsKey(member))
                    {
                        duplicateNames.Add(member);
                    }
                    else
                    {
                        caseInsensitiveNames.Add(member, member);
                    }

                    if (caseSensitiveNames.ContainsKey(member))
                    {
                        duplicateCaseSensitiveNames.Add(member);
                    }
                    else
                    {
                        caseSensitiveNames.Add(member, member);
                    }
                }

                foreach (var info in Context.SourceNameMappings)
                {
                    var sourceName = info.Mapping.SourceName;
                    // Kept outside the loop so the error message can name the mapping that was
                    // being resolved when the failure occurred.
                    withValue = sourceName;

                    // Names starting with "(?" skip the column lookup and become a PropertyAccessor
                    // exactly as written.
                    if (info.Mapping.SourceName.StartsWith_InvariantCulture_Core("(?") || info.Mapping.SourceName.StartsWith_InvariantCulture_Core("(??"))
                    {
                        info.Binding = new PropertyAccessor(info.Mapping.SourceName);
                        continue;
                    }

                    // With no column list to check against, the name is passed through as written.
                    // Case-insensitive entries get the "(?i:)" prefix, which leaves the case
                    // handling to CreateBinding.
                    if (members.Count == 0)
                    {
                        if (info.CaseSensitiveSource)
                        {
                            info.Binding = Context.DataSource.CreateBinding(sourceName);
                        }
                        else
                        {
                            info.Binding = Context.DataSource.CreateBinding("(?i:)" + sourceName);
                        }
                        continue;
                    }

                    // A case-sensitive name must match one column exactly and must not be shared
                    // by two columns with the identical spelling.
                    if (info.CaseSensitiveSource)
                    {
                        if (!caseSensitiveNames.ContainsKey(sourceName))
                        {
                            throw new Exception("Column not found");
                        }

                        if (duplicateCaseSensitiveNames.Contains(sourceName))
                        {
                            throw new Exception("Duplicate Name");
                        }

                        info.Binding = Context.DataSource.CreateBinding(sourceName);
                    }
                    else
                    {
                        if (!caseInsensitiveNames.ContainsKey(sourceName))
                        {
                            throw new Exception("Column not found.");
                        }

                        if (duplicateNames.Contains(sourceName))
                        {
                            throw new Exception("Duplicate Name");
                        }

                        // Binds to the column's real spelling, so a mapping "name" against column
                        // "Name" binds "Name". A name matching two columns that differ only in
                        // case is rejected above.
                        info.Binding = Context.DataSource.CreateBinding(caseInsensitiveNames[sourceName]);
                    }
                }

                succeeded = true;
            } 
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                // All source column names, comma-separated, are added to the message so the caller
                // can see which names were valid.
                value = string.Join<string>(",", members);
                var details = new Exception(string.Format("Column Name: '{0}', Valid Value: \"{1}\"", withValue, value), exception);
                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", details);
            }
        }

        /// <summary>
        /// Binds each ordinal mapping by position. Range checking is left to CheckSourceOrdinal.
        /// </summary>
        private void ResolveProviderOrdinals()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                foreach (var info in Context.SourceOrdinalMappings)
                {
                    info.Binding = Context.DataSource.CreateBinding(info.Mapping.SourceOrdinal);
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Wraps each mapping's Constant in a ConstantValue binding, so the same value is supplied
        /// for every row.
        /// </summary>
        private void ResolveProviderConstantValue()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                foreach (var info in Context.ConstantValueMappings)
                {
                    info.Binding = new ConstantValue(info.Mapping.Constant);
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Wraps each mapping's ValueFactory delegate in a ValueFactory binding.
        /// </summary>
        private void ResolveProviderValueFactory()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                foreach (var info in Context.ValueFactoryMappings)
                {
                    info.Binding = new ValueFactory(info.Mapping.ValueFactory);
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// An entry fails only when it has no Binding and also lacks a constant, a value factory
        /// and a formula insert, since any of these can supply its value.
        /// </summary>
        private void CheckProviderMapping()
        {
            var succeeded = true;

            foreach (var info in Context.SourceMappings)
            {
                if (info.Binding == null && info.Mapping.Constant == null && info.Mapping.ValueFactory == null && info.Mapping.FormulaInsert == null)
                {
                    succeeded = false;
                    break;
                }
            }

            if (!succeeded)
            {
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        /// <summary>
        /// Validates source ordinals against the column count of the data source. Other source
        /// types get a count of -1, so every ordinal mapping fails for them.
        /// </summary>
        private void CheckSourceOrdinal()
        {
            bool succeeded = false;
            Exception exception = null;

            try
            {
                int count;

                switch (Context.DataSource)
                {
                    case DataTableSource dataTableSource: { count = dataTableSource.Table.Columns.Count; } break;
                    case DataReaderSource dataReaderSource: { count = dataReaderSource.Reader.FieldCount; } break;
                    // A row source with no rows throws at Rows[0]; that failure is caught and
                    // wrapped like an out-of-range ordinal.
                    case DataRowSource dataRowSource: { count = dataRowSource.Rows[0].Table.Columns.Count; } break;
                    default: { count = -1; } break;
                }

                foreach (var info in Context.SourceOrdinalMappings)
                {
                    switch (info.Mapping.SourceOrdinal)
                    {
                        // With a count of 3, ordinals 0 to 2 pass and 3 or -1 throw.
                        case var ordinal when ordinal >= 0 && ordinal < count: break;
                        default: throw new Exception($"The source ordinal: '{info.Mapping.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{count - 1}.");
                    }
                }

                succeeded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!succeeded)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", exception);
            }
        }

        private bool HasColumnMappings()
        {
            return Context.AllColumns.Count > 0;
        }

        #endregion
    }
}
