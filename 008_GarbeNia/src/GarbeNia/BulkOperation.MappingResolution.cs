/*
 * Turns the configured column mappings of a bulk operation into resolved source accessors and
 * destination columns, and checks them before use. BuildColumnMappings gathers the mapping lists
 * into Context.ColumnMappings. The Has* predicates test whether a mapping group on Context holds
 * entries, and the matching Resolve* method sets SourceAccessor or destination fields on each
 * mapping in that group. The Validate* methods reject unresolved, duplicated or out-of-range
 * mappings, and AddIndexColumnMapping appends a synthetic index column chosen by provider. All
 * state is shared through Context, whose Provider supplies source column names and accessors, and
 * many methods turn any failure into a new exception with a step-specific message and the first
 * error as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{
        #region Resolve

        /// <summary>
        /// Fills the destination fields of each mapping in Context.Sequences by indexing
        /// Context.Table.Columns with its DestinationOrdinal. Any failure, such as an index outside
        /// the column list, is wrapped in an InvalidOperationException.
        /// </summary>
        private void ResolveOrdinalMappings()
        {
            Exception exc = null;
            bool blockSuccess;
            blockSuccess = false;

            try
            {
                foreach (ColumnMapping2 mapping in Context.Sequences)
                {
                    mapping.DestinationColumn = Context.Table.Columns[mapping.Mapping.DestinationOrdinal];
                    mapping.DestinationName = mapping.DestinationColumn.Name;
                    mapping.DestinationEscapedName = mapping.DestinationColumn.EscapedName;
                    // The alias falls back to the escaped column name when no alias value is set;
                    // for example, with an empty DestinationAliasValue and an escaped name "[Id]",
                    // the alias becomes "[Id]".
                    mapping.DestinationAlias = String.IsNullOrEmpty(mapping.Mapping.DestinationAliasValue) ? mapping.DestinationEscapedName : mapping.Mapping.DestinationAliasValue;
                    mapping.ProviderTypeName = mapping.DestinationColumn.ProviderTypeName;
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Makes sure no destination name is written by more than one mapping in Context.Cells.
        /// Only mappings with direction InputOutput, Input or Formula are counted, so mappings of
        /// other direction types may share a destination. Names are compared case-sensitively,
        /// because the HashSet uses the default comparer.
        /// </summary>
        private void ValidateUniqueDestinations()
        {
            bool isDestinationMappingMany = false;
            Exception exc = null;
            bool blockSuccess;
            blockSuccess = false;

            try
            {
                HashSet<string> mappingNames = new HashSet<string>();

                foreach (var mapping in Context.Cells)
                {
                    // Overwritten for each mapping visited, so after a failure it holds the flag
                    // of the mapping that caused the duplicate.
                    isDestinationMappingMany = mapping.Mapping != null && mapping.Mapping.IsBypassed;

                    switch (mapping.MappingActionType)
                    {
                        case ColumnMappingDirectionType.InputOutput:
                        case ColumnMappingDirectionType.Input:
                        case ColumnMappingDirectionType.Formula:
                            // Example: two Input mappings that both target "Name" pass on the
                            // first and throw on the second, while an Input mapping and a mapping
                            // of an unchecked direction type that both target "Name" do not throw.
                            if (mappingNames.Contains(mapping.DestinationName))
                            {
                                throw new Exception(String.Format("The following destination column is mapped more than once: '{0}'.", mapping.DestinationName));
                            }
                            mappingNames.Add(mapping.DestinationName);
                            break;
                    }
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                // The outer message gets a trailing "; Mapping=" marker only when the offending
                // mapping has IsBypassed set.
                var message = "One of your column have a destination mapped more than once. See the inner exception for details." + (isDestinationMappingMany ? "; Mapping=" : "");
                var exception = new Exception(message, exc);
                // When _isDapperPlus is set, the error is wrapped a second time with guidance
                // about repeated mapping registration, so the original duplicate message sits two
                // levels down in InnerException.
                if (_isDapperPlus)
                {
                    throw new Exception("Oops! A destination column has been mapped more than once; see the inner exception for more details. A common error with Dapper Plus is using `Global Context Mapping` inside a method (which adds the same mapping over and over every time the method is called). Use an `Instance Context Mapping` instead to solve it: https://docs.example/getting-started-mapping#instance-context-mapping.", exception);
                }
                throw exception;
            }
        }

        /// <summary>
        /// Fails on the first non-Formula mapping in Context.Cells that has no DestinationColumn,
        /// because Formula mappings may have none. No inner exception is attached, so the message
        /// does not name the mapping.
        /// </summary>
        private void ValidateDestinationColumns()
        {
            bool resolved = true;
            foreach (var mapping in Context.Cells)
            {
                if (mapping.MappingActionType != ColumnMappingDirectionType.Formula)
                {
                    if (mapping.DestinationColumn == null)
                    {
                        resolved = false;
                        break;
                    }
                }
            }

            if (!resolved)
            {
                throw new Exception("An error occured while resolving the destination column mapping.");
            }
        }

        /// <summary>
        /// Checks every DestinationOrdinalValue in Context.Sequences against the destination
        /// table's column count. Example: with 5 columns, ordinals 0 to 4 pass, and -1 or 5 throw
        /// with a message giving the range 0 to 4.
        /// </summary>
        private void ValidateDestinationOrdinals()
        {
            bool blockSuccess;
            blockSuccess = false;

            var exc = default(Exception);

            try
            {
                var columnsLength = Context.Table.Columns.Count;

                foreach (ColumnMapping2 mapping in Context.Sequences)
                {
                    if (mapping.Mapping.DestinationOrdinalValue < 0 || mapping.Mapping.DestinationOrdinalValue >= columnsLength)
                    {
                        throw new Exception(String.Format("The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.", mapping.Mapping.DestinationOrdinalValue, columnsLength - 1));
                    }
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Each Has* predicate reports whether one mapping group on Context has entries. These are
        /// the groups that the Resolve* methods below walk: Schemas for expressions, Catalogs for
        /// names, Databases for source ordinals, Servers for constants and Ports for value
        /// factories.
        /// </summary>
        private bool HasColumnExpressions()
        {
            return Context.Schemas.Count > 0;
        }

        private bool HasNameMappings()
        {
            return Context.Catalogs.Count > 0;
        }

        private bool HasOrdinalMappings()
        {
            return Context.Databases.Count > 0;
        }

        private bool HasConstantMappings()
        {
            return Context.Servers.Count > 0;
        }

        private bool HasValueFactoryMappings()
        {
            return Context.Ports.Count > 0;
        }

        /// <summary>
        /// Returns true for exactly the providers whose column list GetSourceColumnNames2 can read:
        /// a DataTableReader, a DataReaderAdapter, or a DataRowReader whose IsAnonymousType is
        /// false.
        /// </summary>
        private bool RequiresSourceMetadata()
        {
            if (Context.Provider is DataTableReader || Context.Provider is DataReaderAdapter)
            {
                return true;
            }

            return Context.Provider is DataRowReader && !Context.Provider.IsAnonymousType;
        }

        /// <summary>
        /// Returns the source column names in column order, duplicates included. A DataRowReader
        /// takes the table of its first row, so an empty row list yields no names, and any other
        /// provider type also yields an empty list.
        /// </summary>
        private List<string> GetSourceColumnNames2()
        {
            int i = default(int);
            List<string> result = new List<string>();

            if (Context.Provider is DataTableReader)
            {
                DataTable table = ((DataTableReader)Context.Provider).table;
                for (i = 0; i < table.Columns.Count; i++)
                {
                    var tableColumn = table.Columns[i];
                    result.Add(tableColumn.ColumnName);
                }
            }
            else if (Context.Provider is DataRowReader)
            {
                var row = ((DataRowReader)Context.Provider).rows.FirstOrDefault();
                if (row != null)
                {
                    var table = row.Table;
                    for (i = 0; i < table.Columns.Count; i++)
                    {
                        var tableColumn = table.Columns[i];
                        result.Add(tableColumn.ColumnName);
                    }
                }
            }
            else if (Context.Provider is DataReaderAdapter)
            {
                // Names come from FieldCount and GetName on the wrapped reader, so no row is read.
                var dr = ((DataReaderAdapter)Context.Provider).reader;
                for (i = 0; i < dr.FieldCount; i++)
                {
                    result.Add(dr.GetName(i));
                }
            }

            return result;
        }

        /// <summary>
        /// For each mapping in Context.Schemas, turns the source lambda into a MemberAccessor chain
        /// and asks the provider for the accessor of that member.
        /// </summary>
        private void ResolveColumnExpressions()
        {
            MemberAccessor member;
            bool blockSuccess;
            blockSuccess = false;

            var exc = default(Exception);

            try
            {
                foreach (ColumnMapping2 mapping in Context.Schemas)
                {
                    member = LambdaMemberExtensions.ToMemberChain(mapping.Mapping.SourceExpressionValue);
                    mapping.SourceAccessor = Context.Provider.ForName(member);
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Resolves each mapping in Context.Catalogs to a source accessor by name. Source names are
        /// indexed twice: comparerNames and hashNames ignore case, while insensitiveNames and the
        /// insensitive list compare exactly.
        /// </summary>
        private void ResolveColumnNames()
        {
            Exception exc = default(Exception);
            string capturedPattern = default(string);
            List<string> names = default(List<string>);
            Dictionary<string, string> comparerNames = default(Dictionary<string, string>);
            HashSet<string> hashNames = default(HashSet<string>);
            Dictionary<string, string> insensitiveNames = default(Dictionary<string, string>);
            string pattern = default(string);
            bool blockSuccess;
            blockSuccess = false;
            comparerNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            insensitiveNames = new Dictionary<string, string>();
            capturedPattern = null;
            hashNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            exc = null;
            // This call is outside the try block, so an exception thrown here escapes without the
            // wrapping below.
            names = this.GetSourceColumnNames2();
            List<string> insensitive = new List<string>();
            try
            {
                // The first occurrence of each name is recorded, and later repeats go to hashNames
                // when equal ignoring case and to insensitive when equal exactly. Example: the
                // names "Id", "ID", "Name" give hashNames {"ID"}, an empty insensitive list,
                // comparerNames keyed by "Id" and "Name", and insensitiveNames keyed by all three.
                foreach (var name in names)
                {
                    if (comparerNames.ContainsKey(name))
                    {
                        hashNames.Add(name);
                    }
                    else
                    {
                        comparerNames.Add(name, name);
                    }

                    if (insensitiveNames.ContainsKey(name))
                    {
                        insensitive.Add(name);
                    }
                    else
                    {
                        insensitiveNames.Add(name, name);
                    }
                }

                foreach (var mapping in Context.Catalogs)
                {
                    pattern = mapping.Mapping.SourceNameValue;
                    // Kept outside the loop so the error message can name the pattern that was
                    // being resolved when the failure happened.
                    capturedPattern = pattern;

                    // A name that starts with "(?" goes straight into a MemberAccessor and is not
                    // checked against the source names.
                    if (pattern.StartsWith_InvariantCulture_Core("(?"))
                    {
                        mapping.SourceAccessor = new MemberAccessor(pattern);
                        continue;
                    }

                    // With no known source names (an unlisted provider or a row reader without
                    // rows), the name is passed to the provider unchecked; case-insensitive
                    // mappings get a "(?i:)" prefix first.
                    if (names.Count == 0)
                    {
                        if (mapping.CaseSensitive)
                        {
                            mapping.SourceAccessor = Context.Provider.ForName(pattern);
                        }
                        else
                        {
                            mapping.SourceAccessor = Context.Provider.ForName("(?i:)" + pattern);
                        }
                    }
                    else
                    {
                        // A case-sensitive name must match a source column exactly and must not
                        // occur twice with identical spelling; for example, "ID" resolves against
                        // "Id", "ID", "Name", but "id" throws Column not found.
                        if (mapping.CaseSensitive)
                        {
                            if (insensitiveNames.ContainsKey(pattern))
                            {
                                if (insensitive.Contains(pattern))
                                {
                                    throw new Exception("Duplicate Name");
                                }
                                mapping.SourceAccessor = Context.Provider.ForName(pattern);
                            }
                            else
                            {
                                throw new Exception("Column not found");
                            }
                        }
                        else if (comparerNames.ContainsKey(pattern))
                        {
                            // Reached for case-insensitive names found ignoring case. Such a name
                            // resolves to the first spelling in the source, so "name" calls
                            // ForName("Name"). It fails when the source has columns that differ
                            // only in case, so "id" against "Id" and "ID" throws Duplicate Name.
                            if (hashNames.Contains(pattern))
                            {
                                throw new Exception("Duplicate Name");
                            }
                            mapping.SourceAccessor = Context.Provider.ForName(comparerNames[pattern]);
                        }
                        else
                        {
                            throw new Exception("Column not found.");
                        }
                    }
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                // The error lists every source column name, comma-separated, next to the last
                // pattern tried, and nests that under a general message, so the original error
                // sits two levels down.
                var message = string.Join(",", names);
                var exception = new Exception(String.Format("Column Name: '{0}', Valid Value: \"{1}\"", capturedPattern, message), exc);
                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Each mapping in Context.Databases gets the provider's accessor for its SourceOrdinal.
        /// The range is not checked here; ValidateSourceOrdinals does that.
        /// </summary>
        private void ResolveSourceOrdinals()
        {
            bool blockSuccess;
            blockSuccess = false;

            var exc = default(Exception);

            try
            {
                foreach (ColumnMapping2 mapping in Context.Databases)
                {
                    mapping.SourceAccessor = Context.Provider.ForIndex(mapping.Mapping.SourceOrdinal);
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Wraps the SourceValueValue of each mapping in Context.Servers in a ConstantAccessor, so
        /// the same value is supplied for every row.
        /// </summary>
        private void ResolveConstantValues()
        {
            var exc = default(Exception);
            bool blockSuccess;
            blockSuccess = false;

            try
            {
                foreach (ColumnMapping2 mapping in Context.Servers)
                {
                    mapping.SourceAccessor = new ConstantAccessor(mapping.Mapping.SourceValueValue);
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Wraps the ColumnValueFactory of each mapping in Context.Ports in a DelegateAccessor. The
        /// factory itself is not called here.
        /// </summary>
        private void ResolveValueFactories()
        {
            var exc = default(Exception);
            bool blockSuccess;
            blockSuccess = false;

            try
            {
                foreach (ColumnMapping2 mapping in Context.Ports)
                {
                    mapping.SourceAccessor = new DelegateAccessor(mapping.Mapping.ColumnValueFactory);
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Fails on the first mapping in Context.Procedures that has no SourceAccessor and also has
        /// no constant value, value factory or formula insert value to fall back on.
        /// </summary>
        private void ValidateSourceNames()
        {
            bool resolved = true;

            foreach (ColumnMapping2 mapping in Context.Procedures)
            {
                if (mapping.SourceAccessor == null)
                {
                    if (mapping.Mapping.SourceValueValue == null)
                    {
                        if (mapping.Mapping.ColumnValueFactory == null)
                        {
                            if (mapping.Mapping.FormulaInsertValue == null)
                            {
                                resolved = false;
                                break;
                            }
                        }
                    }
                }
            }

            if (!resolved)
            {
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        /// <summary>
        /// Checks each SourceOrdinal in Context.Databases against the source's column count.
        /// Example: a reader with FieldCount 3 accepts 0 to 2 and rejects 3 with a message giving
        /// the range 0 to 2.
        /// </summary>
        private void ValidateSourceOrdinals()
        {
            bool blockSuccess;
            blockSuccess = false;

            var exc = default(Exception);

            try
            {
                // Providers other than the three listed give -1, so every source ordinal fails the
                // range check for them. A DataRowReader is sized from the table of its first row.
                // A DataRowReader with no rows exposes no columns, so its ordinals are not checked.
                if (Context.Provider is DataRowReader && !((DataRowReader)Context.Provider).list2.Any())
                {
                    // Returning here skips both the check and the failure branch, so the method
                    // ends without error.
                    return;
                }
                int columnsLength = Context.Provider is DataTableReader ? ((DataTableReader)Context.Provider).table.Columns.Count : Context.Provider is DataReaderAdapter ? ((DataReaderAdapter)Context.Provider).reader.FieldCount : Context.Provider is DataRowReader ? ((DataRowReader)Context.Provider).list2[0].Table.Columns.Count : -1;
                foreach (ColumnMapping2 mapping in Context.Databases)
                {
                    if (mapping.Mapping.SourceOrdinal < 0 || mapping.Mapping.SourceOrdinal >= columnsLength)
                    {
                        throw new Exception(String.Format("The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.", mapping.Mapping.SourceOrdinal, columnsLength - 1));
                    }
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", exc);
            }
        }

        /// <summary>
        /// Reports whether Context.ColumnMappings, the list that BuildColumnMappings fills, holds
        /// any entry.
        /// </summary>
        private bool HasResolvedMappings()
        {
            return Context.ColumnMappings.Count > 0;
        }

        /// <summary>
        /// Appends one synthetic index column mapping to both Context.Hosts and Context.Tables,
        /// with a DefaultAccessor source and IsNotDestinationMatchingSource set. The first test
        /// reads Provider and the later tests read DatabaseProvider. The name casing, quoting,
        /// declared type text and DbType differ by branch.
        /// </summary>
        private void AddIndexColumnMapping()
        {
            ColumnMapping2 newMapping;
            // Only this branch uses the upper-case name "ZZZ_INDEX" and double-quote escaping, and
            // only it sets ProviderTypeName on both the mapping and the column. Its DbType takes
            // one of two integer values, depending on the exact Provider value.
            if (Provider == ProviderType.Oracle || Provider == ProviderType.OracleManaged || Provider == ProviderType.OracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracle || Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                newMapping = new ColumnMapping2
                {
                    SourceAccessor = new DefaultAccessor(),
                    DestinationName = "ZZZ_INDEX",
                    DestinationAlias = "ZZZ_INDEX",
                    DestinationEscapedName = "\"ZZZ_INDEX\"",
                    ProviderTypeName = "ZZZ_INDEX",
                    DestinationColumn = new Column
                    {
                        ProviderTypeName = "ZZZ_INDEX",
                        Name = "ZZZ_INDEX",
                        ClrName = "NUMBER(38)",
                        DbType = Provider == ProviderType.OracleDevArt ? 19 : 107
                    },
                    IsNotDestinationMatchingSource = true
                };

                Context.Hosts.Add(newMapping);
                Context.Tables.Add(newMapping);
            }
            else if (DatabaseProvider == ProviderType.SqlServer || DatabaseProvider == ProviderType.GlimpseSqlServer || DatabaseProvider == ProviderType.HibernatingRhinosAppenderSqlServer || DatabaseProvider == ProviderType.MiniProfilerSqlServer)
            {
                // Here DbType holds the SqlDbType.Int enum value, while the first branch uses
                // integer codes.
                object dbType = SqlDbType.Int;
                newMapping = new ColumnMapping2
                {
                    SourceAccessor = new DefaultAccessor(),
                    DestinationName = "ZZZ_Index",
                    DestinationAlias = "ZZZ_Index",
                    DestinationEscapedName = "[ZZZ_Index]",
                    DestinationColumn = new Column
                    {
                        Name = "ZZZ_Index",
                        ClrName = "[INT] NOT NULL",
                        DbType = dbType
                    },
                    IsNotDestinationMatchingSource = true
                };

                Context.Hosts.Add(newMapping);
                Context.Tables.Add(newMapping);
            }
            else
            {
                // Any remaining provider gets bracket-escaped "ZZZ_Index" with type text "int".
                // DbType is an integer code for two specific DatabaseProvider values and
                // SqlDbType.Int otherwise.
                object dbType;
                if (DatabaseProvider == ProviderType.PostgreSql)
                {
                    dbType = 9;
                }
                else if (DatabaseProvider == ProviderType.PostgreSqlDevArt)
                {
                    dbType = 23;
                }
                else
                {
                    dbType = SqlDbType.Int;
                }
                newMapping = new ColumnMapping2
                {
                    SourceAccessor = new DefaultAccessor(),
                    DestinationName = "ZZZ_Index",
                    DestinationAlias = "ZZZ_Index",
                    DestinationEscapedName = "[ZZZ_Index]",
                    DestinationColumn = new Column
                    {
                        Name = "ZZZ_Index",
                        ClrName = "int",
                        DbType = dbType
                    },
                    IsNotDestinationMatchingSource = true
                };

                Context.Hosts.Add(newMapping);
                Context.Tables.Add(newMapping);
            }
        }

        #endregion

        /// <summary>
        /// Appends to Context.ColumnMappings in a fixed order: ColumnMappings2 always, then
        /// ObjectMappings, BasicMappings and ExpressionMappings when they are not null. Each call
        /// appends, so running it twice adds every entry twice.
        /// </summary>
        private void BuildColumnMappings()
        {
            bool blockSuccess;
            blockSuccess = false;

            var exc = default(Exception);

            try
            {
                Context.ColumnMappings.AddRange(ColumnMappings2.Select(m => new ColumnMapping(m)));

                if (ObjectMappings != null)
                {
                    // Cast<ColumnMapping> throws while AddRange enumerates if an element is not a
                    // ColumnMapping, and the catch turns that into the wrapped error below.
                    Context.ColumnMappings.AddRange(ObjectMappings.Cast<ColumnMapping>());
                }

                if (BasicMappings != null)
                {
                    Context.ColumnMappings.AddRange(BasicMappings.Select(m => new ColumnMapping(m)));
                }

                if (ExpressionMappings != null)
                {
                    Context.ColumnMappings.AddRange(ExpressionMappings.Select(m => new ColumnMapping(m)));
                }

                blockSuccess = true;
            }
            catch (Exception ex)
            {
                exc = ex;
            }

            if (!blockSuccess)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", exc);
            }
        }
    }
}
