/*
 * Resolves and checks the column mappings of a bulk operation, working on the lists held in
 * Context. ResolveColumnMappings2 gathers the configured mappings into Context.ColumnMappings. The
 * Resolve methods then give each source mapping an accessor: expression, name and ordinal mappings
 * get one from Context.Iterator, while constant and factory mappings get fixed accessors. The
 * Validate methods check destination names, resolved destination columns, ordinals and source
 * bindings. Most failures are wrapped in an outer exception that holds the detail as its inner
 * exception. AddIndexColumn adds a technical index column for each provider family, and
 * SplitColumns fills the insert column lists.
 */
using GarbeNia.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia.Internal.InformationSchema;
using System.Runtime.Caching;
using System.Transactions;

namespace GarbeNia
{
    /// <summary>
    /// Represents the bulk operation configuration.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Function: ValidateUniqueDestinations()

        /// <summary>
        /// Only Formula, Input and InputOutput mappings are checked; other directions are skipped
        /// and may repeat a destination. Names are compared with the default case-sensitive
        /// comparer, so "Name" and "name" both pass. Any throw inside the try, including the
        /// duplicate message, is caught and then wrapped in an outer exception, so callers always
        /// get the general message with the detail inside.
        /// </summary>
        private void ValidateUniqueDestinations()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            bool hasMapping = false;

            try
            {
                var HASH_NAMES = new HashSet<string>();

                foreach (var col in Context.Mappings)
                {
                    // This is set again on every pass, so when a duplicate throws it describes the
                    // mapping that caused the throw; it only adds a marker to the outer message.
                    hasMapping = col.Mapping != null && col.Mapping.IsTemporary;

                    if (col.Direction != ColumnMappingDirectionType.Formula &&
                        col.Direction != ColumnMappingDirectionType.Input &&
                        col.Direction != ColumnMappingDirectionType.InputOutput)
                        continue;

                    if (HASH_NAMES.Contains(col.DestinationName))
                        throw new Exception(string.Format("The following destination column is mapped more than once: '{0}'.", col.DestinationName));

                    HASH_NAMES.Add(col.DestinationName);
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                string mappingDisplay = hasMapping ? "; Mapping=" : "";
                var exception = new Exception("One of your column have a destination mapped more than once. See the inner exception for details." + mappingDisplay, INNER_EXCEPTION);

                // When _isDapperPlus is set, the wrapped error is wrapped once more with guidance
                // about adding the same context mapping repeatedly, so the duplicate detail sits
                // two levels down.
                if (_isDapperPlus)
                {
                    throw new Exception("Oops! A destination column has been mapped more than once; see the inner exception for more details. A common error with Dapper Plus is using `Global Context Mapping` inside a method (which adds the same mapping over and over every time the method is called). Use an `Instance Context Mapping` instead to solve it: https://mapper-docs.example/getting-started-mapping#instance-context-mapping.", exception);
                }

                throw exception;
            }
        }

        #endregion

        #region Function: ValidateDestinationResolved()

        /// <summary>
        /// Every mapping except Formula ones must have a DestinationColumn. The loop stops at the
        /// first missing one, and the error does not say which mapping it was.
        /// </summary>
        private void ValidateDestinationResolved()
        {
            bool IS_OK = true;

            foreach (var col in Context.Mappings)
            {
                if (col.Direction != ColumnMappingDirectionType.Formula)
                    if (col.DestinationColumn == null)
                    {
                        IS_OK = false;
                        break;
                    }
            }

            if (IS_OK == false)
                throw new Exception("An error occured while resolving the destination column mapping.");
        }

        #endregion

        #region Function: ValidateDestinationOrdinals()

        /// <summary>
        /// The upper bound is the column count of Context.Table. With 5 columns, ordinals 0 to 4
        /// pass, while 5 or -1 throw with the message "between 0 and '4".
        /// </summary>
        private void ValidateDestinationOrdinals()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                int destinationEstimatedMaximumColumn = Context.Table.Columns.Count;
                foreach (var col in Context.DestinationOrdinalMappings)
                {
                    if (col.Mapping.destinationOrdinal < 0 || col.Mapping.destinationOrdinal >= destinationEstimatedMaximumColumn)
                    {
                        throw new Exception(string.Format("The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.", col.Mapping.destinationOrdinal, destinationEstimatedMaximumColumn - 1));
                    }
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: HasExpressionMappings2()

        /// <summary>
        /// Reports whether any expression mappings exist; the sibling helpers below do the same
        /// test on the name, ordinal, constant and factory subsets of Context.
        /// </summary>
        private bool HasExpressionMappings2()
        {
            return Context.SourceExpressionMappings.Count > 0;
        }

        #endregion

        #region Function: HasNameMappings2()

        private bool HasNameMappings2()
        {
            return Context.SourceNameMappings.Count > 0;
        }

        #endregion

        #region Function: HasOrdinalMappings2()

        private bool HasOrdinalMappings2()
        {
            return Context.SourceOrdinalMappings.Count > 0;
        }

        #endregion

        #region Function: HasConstantMappings()

        private bool HasConstantMappings()
        {
            return Context.SourceValueMappings.Count > 0;
        }

        #endregion

        #region Function: HasValueFactoryMappings()

        private bool HasValueFactoryMappings()
        {
            return Context.ComputedValueMappings.Count > 0;
        }

        #endregion

        #region Function: IsRowSourceSupported()

        /// <summary>
        /// Returns true for a table cursor or a reader wrapper. A row cursor counts only when it
        /// has elements, because the column names for a row source come from the table of its first
        /// row.
        /// </summary>
        private bool IsRowSourceSupported()
        {
            if (Context.Iterator is DataTableCursor ||
                    Context.Iterator is DataReaderWrapper ||
                    (Context.Iterator is DataRowCursor && Context.Iterator.HasElements)
                )
                return true;

            return false;
        }

        #endregion

        #region Function: GetSourceColumnNames2()

        /// <summary>
        /// Returns the source column names in source order, read from the DataTable, the reader's
        /// fields, or the table of the first DataRow. The list is empty for any other iterator and
        /// for a row cursor with no rows; ResolveColumnNames then binds by path instead of by name
        /// lookup.
        /// </summary>
        private List<string> GetSourceColumnNames2()
        {
            int sourceColumnIndex;

            List<string> sourceNames = new List<string>();

            if (Context.Iterator is DataTableCursor)
            {
                var dataTable = ((DataTableCursor)Context.Iterator).Table;

                for (sourceColumnIndex = 0; sourceColumnIndex < dataTable.Columns.Count; sourceColumnIndex++)
                    sourceNames.Add(dataTable.Columns[sourceColumnIndex].ColumnName);
            }
            else if (Context.Iterator is DataReaderWrapper)
            {
                var dataReader = ((DataReaderWrapper)Context.Iterator).DataReader;

                for (sourceColumnIndex = 0; sourceColumnIndex < dataReader.FieldCount; sourceColumnIndex++)
                    sourceNames.Add(dataReader.GetName(sourceColumnIndex));
            }
            else if (Context.Iterator is DataRowCursor)
            {
                // FirstOrDefault starts an enumeration of RowEnumerable just to reach the first
                // row's Table.
                var first = ((DataRowCursor)Context.Iterator).RowEnumerable.FirstOrDefault();

                if (first != null)
                {
                    var dataTable = first.Table;

                    for (sourceColumnIndex = 0; sourceColumnIndex < dataTable.Columns.Count; sourceColumnIndex++)
                        sourceNames.Add(dataTable.Columns[sourceColumnIndex].ColumnName);
                }
            }

            return sourceNames;
        }

        #endregion

        #region Function: ResolveExpressions()

        /// <summary>
        /// Each source expression is turned into a member path, and the iterator builds the
        /// accessor. The first failure stops the loop and is rethrown wrapped.
        /// </summary>
        private void ResolveExpressions()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                foreach (var col in Context.SourceExpressionMappings)
                {
                    var expressionExpression = MemberPathExtensions.ToMemberPath(col.Mapping.sourceExpression);
                    col.Accessor = Context.Iterator.AsAccessor(expressionExpression);
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: ResolveColumnNames()

        /// <summary>
        /// Builds two lookups over the source names, one case-insensitive and one exact. Repeated
        /// names are recorded rather than rejected, so a mapping fails only if it targets a
        /// repeated name. With source names "Id" and "ID", a case-insensitive mapping "id" throws
        /// "Duplicate Name", while a case-sensitive mapping "Id" binds.
        /// </summary>
        private void ResolveColumnNames()
        {
            Exception innerException = null;
            // This is read before the try, so the final error message can list the valid names
            // even when a lookup fails.
            var sourceNames = GetSourceColumnNames2();

            // This holds the name currently being resolved, outside the try, so the error message
            // can show which mapping failed.
            string expression = null;

            try
            {
                // Names starting with this prefix are taken as patterns and go straight to a
                // MemberAccessor, without any lookup against the source names.
                const string REGEX_KEYWORD = "(?";
                var hashIgnoreCaseName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var hashDuplicateName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var hashDuplicateExplicitName = new HashSet<string>();
                var hashIgnoreCaseExplicitName = new Dictionary<string, string>();

                // Both dictionaries keep the first spelling seen. The case-insensitive one flags
                // "ID" as a duplicate after "Id", while the exact one does not.
                foreach (var sourceName in sourceNames)
                {
                    if (hashIgnoreCaseName.ContainsKey(sourceName))
                        hashDuplicateName.Add(sourceName);
                    else
                        hashIgnoreCaseName.Add(sourceName, sourceName);

                    if (hashIgnoreCaseExplicitName.ContainsKey(sourceName))
                        hashDuplicateExplicitName.Add(sourceName);
                    else
                        hashIgnoreCaseExplicitName.Add(sourceName, sourceName);
                }

                foreach (var col in Context.SourceNameMappings)
                {
                    expression = col.Mapping.sourceName;

                    if (CoreExtensions.StartsWith_InvariantCulture_Core(col.Mapping.sourceName, REGEX_KEYWORD) == true ||
                        CoreExtensions.StartsWith_InvariantCulture_Core(col.Mapping.sourceName, "(??") == true)
                    {
                        col.Accessor = new MemberAccessor(col.Mapping.sourceName);
                        continue;
                    }

                    // An empty name list comes from sources other than a table, reader or row
                    // cursor, or from a row cursor with no rows. Binding is then left to
                    // Iterator.ForPath. Case-insensitive matching is asked for by prefixing
                    // "(?i:)", so "Name" becomes "(?i:)Name".
                    if (sourceNames.Count == 0)
                    {
                        if (col.IsSourceCaseSensitive)
                        {
                            col.Accessor = Context.Iterator.ForPath(expression);
                        }
                        else
                        {
                            col.Accessor = Context.Iterator.ForPath(PropertyPath.IgnoreCasePrefix + expression);
                        }
                        continue;
                    }

                    // The case-sensitive path must match the exact spelling. A name that appears
                    // twice exactly, or that is missing, throws.
                    if (col.IsSourceCaseSensitive)
                    {
                        if (hashIgnoreCaseExplicitName.ContainsKey(expression))
                        {
                            if (hashDuplicateExplicitName.Contains(expression))
                                throw new Exception("Duplicate Name");

                            col.Accessor = Context.Iterator.ForPath(expression);
                        }
                        else
                            throw new Exception("Column not found");
                    }
                    else
                    {
                        // Binds using the spelling stored from the source, not the mapping's
                        // spelling. For example, mapping "name" against a source column "Name"
                        // calls ForPath("Name").
                        if (hashIgnoreCaseName.ContainsKey(expression))
                        {
                            if (hashDuplicateName.Contains(expression))
                                throw new Exception("Duplicate Name");

                            col.Accessor = Context.Iterator.ForPath(hashIgnoreCaseName[expression]);
                        }
                        else
                            throw new Exception("Column not found.");
                    }
                }
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            // The message names the failing mapping and all source names joined with commas. For
            // example: Column Name: 'Nmae', Valid Value: "Id,Name". It is nested twice under the
            // general message.
            if (innerException != null)
            {
                string joinNames = string.Join(",", sourceNames);
                var ex2 = new Exception(string.Format("Column Name: '{0}', Valid Value: \"{1}\"", expression, joinNames), innerException);
                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", ex2);
            }
        }

        #endregion

        #region Function: ResolveOrdinals()

        /// <summary>
        /// Ordinals are bound without a range check here; ValidateSourceOrdinals does the bounds
        /// check against the source column count.
        /// </summary>
        private void ResolveOrdinals()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                foreach (var col in Context.SourceOrdinalMappings)
                {
                    col.Accessor = Context.Iterator.IndexedPath(col.Mapping.SourceOrdinal);
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: ResolveConstants()

        /// <summary>
        /// Each constant mapping gets a ConstantAccessor that wraps its sourceValue.
        /// </summary>
        private void ResolveConstants()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                foreach (var col in Context.SourceValueMappings)
                {
                    col.Accessor = new ConstantAccessor(col.Mapping.sourceValue);
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: ResolveValueFactories()

        /// <summary>
        /// Each factory mapping gets a FuncValueAccessor that wraps its sourceValueFactory.
        /// </summary>
        private void ResolveValueFactories()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                foreach (var col in Context.ComputedValueMappings)
                {
                    col.Accessor = new FuncValueAccessor(col.Mapping.sourceValueFactory);
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: ValidateSourceNames()

        /// <summary>
        /// A mapping passes if it has an accessor, a constant value, a value factory or a
        /// formulaInsert. Because accessors are set by the Resolve methods, this check only makes
        /// sense after they have run. It stops at the first failure and does not name the column.
        /// </summary>
        private void ValidateSourceNames()
        {
            bool IS_OK = true;

            foreach (var col in Context.Mappings)
            {
                if (!(col.Accessor != null || col.Mapping.sourceValue != null || col.Mapping.sourceValueFactory != null || col.Mapping.formulaInsert != null))
                {
                    IS_OK = false;
                    break;
                }
            }

            if (IS_OK == false)
            {
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        #endregion

        #region Function: ValidateSourceOrdinals()

        /// <summary>
        /// The bound comes from the iterator type: the table's column count, the reader's
        /// FieldCount, or the column count of the first row's table. A reader with 3 fields accepts
        /// ordinals 0 to 2.
        /// </summary>
        private void ValidateSourceOrdinals()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                int sourceEstimatedMaximumColumn = Context.Iterator is DataTableCursor
                    ? ((DataTableCursor)Context.Iterator).Table.Columns.Count
                    : Context.Iterator is DataReaderWrapper
                        ? ((DataReaderWrapper)Context.Iterator).DataReader.FieldCount
                        : Context.Iterator is DataRowCursor
                            ? ((DataRowCursor)Context.Iterator).RowEnumerable.First().Table.Columns.Count
                            : -1;

                foreach (var col in Context.SourceOrdinalMappings)
                {
                    if (col.Mapping.SourceOrdinal < 0 || col.Mapping.SourceOrdinal >= sourceEstimatedMaximumColumn)
                    {
                        throw new Exception(string.Format("The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.", col.Mapping.SourceOrdinal, sourceEstimatedMaximumColumn - 1));
                    }
                }

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: HasMappedColumns()

        /// <summary>
        /// True once ResolveColumnMappings2, or any other code, has put at least one entry into
        /// Context.ColumnMappings.
        /// </summary>
        private bool HasMappedColumns()
        {
            return Context.ColumnMappings.Count > 0;
        }

        #endregion

        #region Function: AddIndexColumn()

        /// <summary>
        /// Adds one technical identity column with an EmptyAccessor to both TemporaryColumnMappings
        /// and OrdinalColumnMappings, in the form of the provider family. Oracle providers get a
        /// quoted upper-case name, NUMBER(38) and a ParameterName. SQL Server providers get a
        /// bracketed name with "[INT] NOT NULL". All other providers get a bracketed name with
        /// "int".
        /// </summary>
        private void AddIndexColumn()
        {
            if (Provider == ProviderType.Oracle || Provider == ProviderType.OracleManaged || Provider == ProviderType.OracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracle ||
                Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                var col = new ColumnMapping2()
                {
                    Accessor = new EmptyAccessor(),

                    SourceName = "ZZZ_INDEX",
                    StagingName = "ZZZ_INDEX",

                    DestinationEscapedName = "\"ZZZ_INDEX\"",
                    DestinationName = "ZZZ_INDEX",
                    ParameterName = "ZZZ_INDEX",

                    DestinationColumn = new Column()
                    {
                        Collation = "ZZZ_INDEX",
                        Name = "ZZZ_INDEX",
                        ClientName = "NUMBER(38)",
                        DbType = Provider == ProviderType.OracleDevArt ? 19 : 107
                    },

                    IsTechnicalIdentity = true
                };

                Context.TemporaryColumnMappings.Add(col);
                Context.OrdinalColumnMappings.Add(col);
            }
            else if (Provider == ProviderType.SqlServer || Provider == ProviderType.GlimpseSqlServer || Provider == ProviderType.HibernatingRhinosAppenderSqlServer || Provider == ProviderType.MiniProfilerSqlServer)
            {
                // This is typed as object so the same DbType property can hold this enum here and
                // plain provider numbers in the other branches.
                object sqlDbType = SqlDbType.Int; // 8

                var col = new ColumnMapping2()
                {
                    Accessor = new EmptyAccessor(),

                    SourceName = "ZZZ_Index",
                    StagingName = "ZZZ_Index",

                    DestinationEscapedName = "[ZZZ_Index]",
                    DestinationName = "ZZZ_Index",

                    DestinationColumn = new Column()
                    {
                        Name = "ZZZ_Index",
                        ClientName = "[INT] NOT NULL",
                        DbType = sqlDbType,
                    },

                    IsTechnicalIdentity = true
                };

                Context.TemporaryColumnMappings.Add(col);
                Context.OrdinalColumnMappings.Add(col);
            }
            else
            {
                // This starts as SqlDbType.Int and is replaced by a provider-specific number only
                // for the two PostgreSQL providers; every other provider keeps the enum.
                object sqlDbTypeNpgsql = SqlDbType.Int;
                if (Provider == ProviderType.PostgreSql)
                {
                    sqlDbTypeNpgsql = 9;
                }
                else if (Provider == ProviderType.PostgreSqlDevArt)
                {
                    sqlDbTypeNpgsql = 23;
                }

                var col = new ColumnMapping2()
                {
                    Accessor = new EmptyAccessor(),

                    SourceName = "ZZZ_Index",
                    StagingName = "ZZZ_Index",

                    DestinationEscapedName = "[ZZZ_Index]",
                    DestinationName = "ZZZ_Index",

                    DestinationColumn = new Column()
                    {
                        Name = "ZZZ_Index",
                        ClientName = "int",
                        DbType = sqlDbTypeNpgsql
                    },

                    IsTechnicalIdentity = true
                };

                // Only the PostgreSql provider also sets NpgsqlDbType; the other provider in this
                // branch sets DbType alone.
                if (Provider == ProviderType.PostgreSql)
                {
                    col.DestinationColumn.NpgsqlDbType = 9;
                }

                Context.TemporaryColumnMappings.Add(col);
                Context.OrdinalColumnMappings.Add(col);
            }
        }

        #endregion

        #region Function: ResolveColumnMappings2()

        /// <summary>
        /// Appends mappings in a fixed order: clones of ColumnMappings, then object mappings, then
        /// basic and then advanced mappings, each when present. Only the ColumnMappings entries are
        /// cloned; the others are added exactly as the cast or property returns them. A failure in
        /// any source aborts the rest and is rethrown wrapped.
        /// </summary>
        private void ResolveColumnMappings2()
        {
            bool IS_OK = false;
            Exception INNER_EXCEPTION = null;

            try
            {
                Context.ColumnMappings.AddRange(ColumnMappings.Select(x => x.Clone()));

                if (ObjectColumnMappings != null)
                    Context.ColumnMappings.AddRange(ObjectColumnMappings.Cast<ColumnMapping>());

                if (BasicColumnMappings != null)
                    Context.ColumnMappings.AddRange(BasicColumnMappings.Select(x => x.Mapping));

                if (AdvancedColumnMappings != null)
                    Context.ColumnMappings.AddRange(AdvancedColumnMappings.Select(x => (ColumnMapping)x.InternalAdvanced));

                IS_OK = true;
            }
            catch (Exception ex)
            {
                INNER_EXCEPTION = ex;
            }

            if (IS_OK == false)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", INNER_EXCEPTION);
            }
        }

        #endregion

        #region Function: ValidateDefaultValueResolution()

        /// <summary>
        /// Reads DestinationColumn on every mapping, so each mapping must already have one
        /// resolved. Both checks throw; the first one met decides the message shown.
        /// </summary>
        private void ValidateDefaultValueResolution()
        {
            if ((DefaultValueResolution == DefaultValueResolutionType.Null && Context.Mappings.Any(x => x.DestinationColumn.IsNullable == false))
                || Context.Mappings.Any(x => x.DestinationColumn.IsDefaultValueUnreadable))
            {
                throw new Exception("Oops! You have enabled default value resolution, but the current user doesn't have the right to view database default value. The minimum security required is \"GRANT VIEW DEFINITION\" to the SQL User.");
            }

            if ((DefaultValueResolution == DefaultValueResolutionType.Null && Context.Mappings.Any(x => x.DestinationColumn.IsDefaultValueUnknown == false))
                || Context.Mappings.Any(x => x.DestinationColumn.IsDefaultValueUnknown))
            {
                throw new Exception("Oops! You have enabled default value resolution, but it's currently impossible for the library to determine if the table have default value or not. It might be caused by security access.");
            }
        }

        #endregion

        #region Function: SplitColumns

        /// <summary>
        /// Only mappings with UseBulkColumn are split, and they keep their order from
        /// Context.Mappings. A value-generated column therefore appears in
        /// InsertColumnsWithIdentity but not in InsertColumns.
        /// </summary>
        private void SplitColumns()
        {
            foreach (var col in Context.Mappings.Where(x => x.UseBulkColumn))
            {
                // Identity columns and value-generated columns are left out of the insert columns.
                // They are still kept in InsertColumnsWithIdentity.
                if (!col.IsValueGenerated)
                    Context.InsertColumns.Add(col);

                Context.InsertColumnsWithIdentity.Add(col);
            }
        }

        #endregion
    }
}
