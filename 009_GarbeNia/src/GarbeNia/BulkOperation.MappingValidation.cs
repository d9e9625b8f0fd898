/*
 * Prepares and checks the column mappings of a bulk operation before any data moves.
 * MergeColumnMappings gathers mappings from several setting lists into Context.ColumnMappings.
 * Separate Context lists then get either a destination SchemaColumn from Context.TargetTable or a
 * Converter that reads values from the source in Context.Options. The Validate* methods check
 * ranges, duplicates and that every mapping has both a source and a destination, and
 * AddIndexColumns adds a synthetic index column for the current provider. Most methods catch any
 * exception raised in their loop and rethrow it outside the catch, wrapped in a message that names
 * the failed step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        /// <summary>
        /// Fills each Context.DefaultValues entry from the target-table column at
        /// Mapping.DestinationOrdinal. DefaultExpression gets the column name, Collation its
        /// escaped name and TargetName its clrTypeName. ValidateUniqueDestinations later compares
        /// the DefaultExpression values set here.
        /// </summary>
        private void ResolveOrdinalMappings()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                foreach (var columnMapping in Context.DefaultValues)
                {
                    // An ordinal outside Columns makes the indexer throw, and the catch turns that
                    // into the InvalidOperationException below; ValidateDestinationOrdinals checks
                    // the same range and gives a clearer message.
                    columnMapping.SchemaColumn = Context.TargetTable.Columns[columnMapping.Mapping.DestinationOrdinal];
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    // A null or empty destinationAlias falls back to the escaped name. For
                    // example, no alias gives the escaped column name, while alias "Key" gives
                    // "Key".
                    columnMapping.SourceName = string.IsNullOrEmpty(columnMapping.Mapping.destinationAlias) ? columnMapping.Collation : columnMapping.Mapping.destinationAlias;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            // The throw sits outside the catch, so the original exception travels only as
            // InnerException; the same pattern repeats in the methods below.
            if (!isSuccessed)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", innerException);
            }
        }

        private void ValidateUniqueDestinations()
        {
            var isSuccessed = false;
            Exception innerException = null;

            var isMarked = false;

            try
            {
                var lst = new HashSet<string>();
                foreach (var columnMapping in Context.Chunks)
                {
                    // isMarked is overwritten on every pass, so when the loop throws it holds the
                    // flag of the mapping that caused the duplicate.
                    isMarked = columnMapping.Mapping != null && columnMapping.Mapping.IsMarked;

                    // Only Formula, Input and InputOutput mappings count; mappings with any other
                    // direction may share a destination name.
                    if (columnMapping.Direction == ColumnMappingDirectionType.Formula || columnMapping.Direction == ColumnMappingDirectionType.Input || columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                    {
                        // The set uses the default ordinal comparer, so "Id" and "ID" count as
                        // different destinations. For example, two Input mappings with
                        // DefaultExpression "Id" pass on the first and throw on the second.
                        if (lst.Contains(columnMapping.DefaultExpression))
                        {
                            throw new Exception(string.Format("The following destination column is mapped more than once: '{0}'.", columnMapping.DefaultExpression));
                        }
                        lst.Add(columnMapping.DefaultExpression);
                    }
                }
                isSuccessed = true;
            }
            catch (Exception exc)
            {
                innerException = exc;
            }


            if (!isSuccessed)
            {
                // When the duplicate mapping was marked, the message gains a "; Mapping=" suffix;
                // the caught exception becomes its InnerException.
                var message = new Exception("One of your column have a destination mapped more than once. See the inner exception for details." + (isMarked ? "; Mapping=" : ""), innerException);

                // With _isDapperPlus set, the message exception is wrapped once more in an
                // exception carrying extra guidance, so the duplicate's name sits two levels down.
                if (_isDapperPlus)
                    throw new Exception("Oops! A destination column has been mapped more than once; see the inner exception for more details. A common error with Dapper Plus is using `Global Context Mapping` inside a method (which adds the same mapping over and over every time the method is called). Use an `Instance Context Mapping` instead to solve it: https://docs.example/getting-started-mapping#instance-context-mapping.", message);

                throw message;
            }
        }

        /// <summary>
        /// Fails on the first non-Formula chunk that has no SchemaColumn; Formula chunks may lack
        /// one. No inner exception is attached, so the message does not say which column failed.
        /// </summary>
        private void ValidateDestinationColumns()
        {
            var isSuccessed = true;

            foreach (var columnMapping in Context.Chunks)
            {
                if (columnMapping.Direction != ColumnMappingDirectionType.Formula && columnMapping.SchemaColumn == null)
                {
                    isSuccessed = false;
                    break;
                }
            }

            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving the destination column mapping.");
            }
        }

        private void ValidateDestinationOrdinals()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                var destinationColumnCount = Context.TargetTable.Columns.Count;

                foreach (var columnMapping in Context.DefaultValues)
                {
                    var cm = columnMapping.Mapping;

                    // With 5 target columns, valid ordinals run from 0 to 4. An ordinal of 5 or -1
                    // throws, and the message gives 4 as the upper bound.
                    if (cm.destinationOrdinal < 0 || cm.destinationOrdinal >= destinationColumnCount)
                    {
                        throw new Exception(string.Format("The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.", cm.destinationOrdinal, (destinationColumnCount - 1)));
                    }
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Each Has* predicate reports whether one Context list is non-empty. Each matches the list
        /// that one resolver below walks: Conversions, Transforms, Validations, Exclusions or
        /// Inclusions.
        /// </summary>
        private bool HasExpressionMappings()
        {
            return Context.Conversions.Count > 0;
        }

        private bool HasNameMappings()
        {
            return Context.Transforms.Count > 0;
        }

        private bool HasSourceOrdinalMappings()
        {
            return Context.Validations.Count > 0;
        }

        private bool HasConstantMappings()
        {
            return Context.Exclusions.Count > 0;
        }

        private bool HasValueFactoryMappings()
        {
            return Context.Inclusions.Count > 0;
        }

        /// <summary>
        /// Returns true for a DataTableReader or DataReaderWrapper source, and for a
        /// DataRowListReader only when HasElement is true; any other source gives false.
        /// </summary>
        private bool HasUnsupportedSource()
        {
            if (!(Context.Options is DataTableReader))
            {
                if (!(Context.Options is DataReaderWrapper))
                {
                    return (Context.Options is DataRowListReader) && Context.Options.HasElement;
                }
            }

            return true;
        }


        /// <summary>
        /// Lists source column names in ordinal order. Any source type not handled here yields an
        /// empty list, which ResolveColumnNames treats as having no names to check against.
        /// </summary>
        private List<string> GetSourceColumnNames2()
        {
            var validColumnNames = new List<string>();
            var source = Context.Options;

            if (source is DataTableReader)
            {
                var dataTable = ((DataTableReader)source).SourceTable;

                for (var index = 0; index < dataTable.Columns.Count; index++)
                {
                    validColumnNames.Add(dataTable.Columns[index].ColumnName);
                }
            }

            else if (source is DataRowListReader)
            {
                // The names come from the first row's owning DataTable, so an empty row list
                // leaves the result empty.
                var firstRow = ((DataRowListReader)source).SourceRows.FirstOrDefault();

                if (firstRow != null)
                {
                    var dataTable = firstRow.Table;

                    for (var index = 0; index < dataTable.Columns.Count; index++)
                    {
                        validColumnNames.Add(dataTable.Columns[index].ColumnName);
                    }
                }
            }

            else if (source is DataReaderWrapper)
            {
                var reader = ((DataReaderWrapper)source).Reader;

                for (var index = 0; index < reader.FieldCount; index++)
                {
                    validColumnNames.Add(reader.GetName(index));
                }
            }

            return validColumnNames;
        }

        private void ResolveExpressionColumns()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                foreach (var columnMapping in Context.Conversions)
                {
                    // GetAccessor turns the mapping's sourceExpression into the form that the
                    // source's CreateAccessor takes; a failure in either call is wrapped below.
                    var accessor = LambdaMemberExtensions.GetAccessor(columnMapping.Mapping.sourceExpression);

                    columnMapping.Converter = Context.Options.CreateAccessor(accessor);
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Gives each Context.Transforms entry an accessor for its Mapping.sourceName. The name is
        /// checked against the source column names either case-sensitively or case-insensitively,
        /// and a missing or ambiguous name fails the whole step.
        /// </summary>
        private void ResolveColumnNames()
        {
            Exception innerException = null;
            string customColumnName = null;
            List<string> validColumnNames = null;
            Dictionary<string, string> ignoreCaseDupColumnDic = null;
            HashSet<string> ignoreCaseColumnDic = null;
            Dictionary<string, string> caseColumnDic = null;
            string validCustomColumnName = null;

            var isSuccessed = false;

            caseColumnDic = new Dictionary<string, string>();
            ignoreCaseColumnDic = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            innerException = null;
            ignoreCaseDupColumnDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            customColumnName = null;
            // This call is outside the try, so a failure while reading source names escapes
            // without the wrapping messages below.
            validColumnNames = GetSourceColumnNames2();
            var caseDupColumnDic = new HashSet<string>();

            try
            {
                // Builds four lookups. ignoreCaseDupColumnDic maps each name, ignoring case, to
                // its first spelling, and ignoreCaseColumnDic collects names repeated when case is
                // ignored. caseColumnDic and caseDupColumnDic do the same with case kept. Example:
                // source columns Id, ID and Name put ID into ignoreCaseColumnDic only.
                foreach (var column in validColumnNames)
                {
                    if (ignoreCaseDupColumnDic.ContainsKey(column))
                    {
                        // Dup
                        ignoreCaseColumnDic.Add(column);
                    }
                    else
                    {
                        ignoreCaseDupColumnDic.Add(column, column);
                    }

                    if (caseColumnDic.ContainsKey(column))
                    {
                        caseDupColumnDic.Add(column);

                    }
                    else
                    {
                        caseColumnDic.Add(column, column);
                    }
                }

                foreach (var columnMapping in Context.Transforms)
                {
                    validCustomColumnName = columnMapping.Mapping.sourceName;
                    customColumnName = validCustomColumnName;


                    // A name starting with "(?" skips the source lookup and gets a MemberAccessor
                    // built from the raw text.
                    if (CoreExtensions.StartsWith_InvariantCulture_Core(validCustomColumnName, "(?") || CoreExtensions.StartsWith_InvariantCulture_Core(validCustomColumnName, "(??"))
                    {
                        columnMapping.Converter = new MemberAccessor(validCustomColumnName);
                        continue;
                    }

                    // With no source names to check against, the name goes straight to
                    // CreateAccessor, prefixed with "(?i:)" unless IsNullableOverride is set.
                    if (validColumnNames.Count == 0)
                    {
                        if (columnMapping.IsNullableOverride)
                        {
                            columnMapping.Converter = Context.Options.CreateAccessor(validCustomColumnName);
                        }
                        else
                        {
                            columnMapping.Converter = Context.Options.CreateAccessor("(?i:)" + validCustomColumnName);
                        }
                        continue;
                    }


                    // IsNullableOverride selects exact, case-sensitive matching. The name must
                    // appear exactly once with the same case; otherwise the step throws "Duplicate
                    // Name" or "Column not found".
                    if (columnMapping.IsNullableOverride)
                    {
                        if (caseColumnDic.ContainsKey(validCustomColumnName))
                        {
                            if (caseDupColumnDic.Contains(validCustomColumnName))
                            {
                                throw new Exception("Duplicate Name");
                            }

                            columnMapping.Converter = Context.Options.CreateAccessor(validCustomColumnName);
                            continue;
                        }

                        throw new Exception("Column not found");
                    }

                    // Otherwise matching ignores case, and the accessor uses the source's own
                    // spelling. For example, mapping "name" with source column Name resolves to
                    // Name, while mapping "id" with source columns Id and ID throws "Duplicate
                    // Name".
                    if (ignoreCaseDupColumnDic.ContainsKey(validCustomColumnName))
                    {
                        if (ignoreCaseColumnDic.Contains(validCustomColumnName))
                        {
                            throw new Exception("Duplicate Name");
                        }

                        columnMapping.Converter = Context.Options.CreateAccessor(ignoreCaseDupColumnDic[validCustomColumnName]);
                        continue;
                    }

                    throw new Exception("Column not found.");
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!isSuccessed)
            {
                // customColumnName still holds the name being resolved when the failure happened,
                // and all source names are joined with commas. Example: Column Name: 'Foo', Valid
                // Value: "Id,Name".
                var columnValue = string.Join(",", validColumnNames);
                var customException = new Exception(string.Format("Column Name: '{0}', Valid Value: \"{1}\"", customColumnName, columnValue), innerException);

                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", customException);
            }
        }


        /// <summary>
        /// Gives each Context.Validations entry an index accessor for Mapping.SourceOrdinal;
        /// ValidateSourceOrdinals checks those ordinals against the source column count.
        /// </summary>
        private void ResolveSourceOrdinals()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                foreach (var columnMapping in Context.Validations)
                {
                    columnMapping.Converter = Context.Options.CreateIndexAccessor(columnMapping.Mapping.SourceOrdinal);
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Each Context.Exclusions entry reads the fixed Mapping.sourceValue through a
        /// ConstantAccessor, independent of the source rows.
        /// </summary>
        private void ResolveConstantValues()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                foreach (var columnMapping in Context.Exclusions)
                {
                    columnMapping.Converter = new ConstantAccessor(columnMapping.Mapping.sourceValue);
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Each Context.Inclusions entry reads its value through a DelegateAccessor that wraps
        /// Mapping.sourceValueFactory.
        /// </summary>
        private void ResolveValueFactories()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                foreach (var columnMapping in Context.Inclusions)
                {
                    columnMapping.Converter = new DelegateAccessor(columnMapping.Mapping.sourceValueFactory);
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Checks Context.ParentTables after the resolvers have run. An entry passes if it has a
        /// Converter, or if its mapping carries a sourceValue, sourceValueFactory or formulaInsert.
        /// The first entry with none of these fails the whole check, and the message does not name
        /// the column.
        /// </summary>
        private void ValidateSourceNameMappings()
        {
            var isSuccessed = true;

            foreach (var columnMapping in Context.ParentTables)
            {
                if (columnMapping.Converter == null && columnMapping.Mapping.sourceValue == null && columnMapping.Mapping.sourceValueFactory == null && columnMapping.Mapping.formulaInsert == null)
                {
                    isSuccessed = false;
                    break;
                }
            }

            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        private void ValidateSourceOrdinals()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                // The source column count depends on the source type: the DataTable's column
                // count, the reader's FieldCount, or the column count of the first row's table for
                // a row list. Any other source gives -1, so every ordinal mapping fails the range
                // test. An empty SourceList throws on the [0] access, and that exception is
                // wrapped like a range error.
                var sourceColumnCount = (Context.Options is DataTableReader) ?
                    ((DataTableReader)Context.Options).SourceTable.Columns.Count :
                    ((Context.Options is DataReaderWrapper) ?
                    ((DataReaderWrapper)Context.Options).Reader.FieldCount :
                    ((Context.Options is DataRowListReader) ?
                    ((DataRowListReader)Context.Options).SourceList[0].Table.Columns.Count : -1));

                foreach (var columnMapping in Context.Validations)
                {
                    var cm = columnMapping.Mapping;

                    // With 3 source columns, ordinals 0 to 2 pass. Ordinal 3 throws, and the
                    // message gives 2 as the upper bound.
                    if (cm.SourceOrdinal < 0 || cm.SourceOrdinal >= sourceColumnCount)
                    {
                        throw new Exception(string.Format("The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.", cm.SourceOrdinal, (sourceColumnCount - 1)));
                    }
                }

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// True when Context.ColumnMappings holds at least one entry, such as those appended by
        /// MergeColumnMappings.
        /// </summary>
        private bool HasColumnMappings2()
        {
            return Context.ColumnMappings.Count > 0;
        }

        /// <summary>
        /// Appends one synthetic index column, chosen by provider, to both Context.Overrides and
        /// Context.Fallbacks. Its RootAccessor converter and SkipOnInsert flag set it apart from
        /// mapped columns. The Oracle test reads Provider, while the other two branches read
        /// Provider2.
        /// </summary>
        private void AddIndexColumns()
        {
            // The Oracle column uses the quoted name "DRALAVEL_INDEX" and the type text
            // NUMBER(38); its DbType value depends on which Oracle provider is set.
            if (Provider == ProviderType.Oracle || Provider == ProviderType.OracleManaged || Provider == ProviderType.OracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracle || Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt || Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                // Oracle
                var oracle_Index = new BulkColumnInfo()
                {
                    Converter = new RootAccessor(),

                    DefaultExpression = "DRALAVEL_INDEX",
                    SourceName = "DRALAVEL_INDEX",
                    Collation = "\"DRALAVEL_INDEX\"",
                    TargetName = "DRALAVEL_INDEX",
                    SchemaColumn = new GarbeNia.Internal.InformationSchema.Column()
                    {
                        clrTypeName = "DRALAVEL_INDEX",
                        Name = "DRALAVEL_INDEX",
                        tableSchema = "NUMBER(38)",
                        DbType = Provider == ProviderType.OracleDevArt ? 19 : 107
                    },
                    SkipOnInsert = true
                };

                Context.Overrides.Add(oracle_Index);
                Context.Fallbacks.Add(oracle_Index);
            }
            else
            {
                // The SQL Server column uses the bracketed name [ZZZ_Index], the type text [INT]
                // NOT NULL and DbType SqlDbType.Int.
                if (Provider2 == ProviderType.SqlServer || Provider2 == ProviderType.GlimpseSqlServer || Provider2 == ProviderType.HibernatingRhinosAppenderSqlServer || Provider2 == ProviderType.MiniProfilerSqlServer)
                {
                    // SQL Server
                    var sqlserver_Index = new BulkColumnInfo()
                    {
                        Converter = new RootAccessor(),
                        DefaultExpression = "ZZZ_Index",
                        SourceName = "ZZZ_Index",
                        Collation = "[ZZZ_Index]",
                        SchemaColumn = new Column()
                        {
                            Name = "ZZZ_Index",
                            tableSchema = "[INT] NOT NULL",
                            DbType = System.Data.SqlDbType.Int
                        },
                        SkipOnInsert = true
                    };

                    Context.Overrides.Add(sqlserver_Index);
                    Context.Fallbacks.Add(sqlserver_Index);
                }
                else
                {
                    //PosgreSql
                    object dbType = System.Data.SqlDbType.Int;
                    // This branch serves every Provider2 outside the SQL Server group. DbType
                    // stays the boxed SqlDbType.Int unless Provider2 is one of the two PostgreSql
                    // values, which each get their own number.
                    if (Provider2 == ProviderType.PostgreSql)
                    {
                        dbType = 9;
                    }
                    else if (Provider2 == ProviderType.PostgreSqlDevArt)
                    {
                        dbType = 23;
                    }

                    var posgresql_Index = new BulkColumnInfo()
                    {
                        Converter = new RootAccessor(),
                        DefaultExpression = "ZZZ_Index",
                        SourceName = "ZZZ_Index",
                        Collation = "[ZZZ_Index]",
                        SchemaColumn = new Column()
                        {
                            Name = "ZZZ_Index",
                            tableSchema = "int",
                            DbType = dbType
                        },
                        SkipOnInsert = true
                    };

                    Context.Overrides.Add(posgresql_Index);
                    Context.Fallbacks.Add(posgresql_Index);
                }
            }

        }


        /// <summary>
        /// Appends mappings to Context.ColumnMappings in a fixed order: ColumnMappingsSetting, then
        /// ObjectMappings, the Mapping of each BasicMappings entry and the InternalAdvanced of each
        /// ExpressionMappings entry. Each of the last three is added only when not null. Existing
        /// entries are kept, so calling this twice appends the lists again.
        /// </summary>
        private void MergeColumnMappings()
        {
            var isSuccessed = false;
            Exception innerException = null;

            try
            {
                Context.ColumnMappings.AddRange(ColumnMappingsSetting.Select(x => x));
                if (ObjectMappings != null)
                    Context.ColumnMappings.AddRange(ObjectMappings.Cast<ColumnMapping>());
                if (BasicMappings != null)
                    Context.ColumnMappings.AddRange(BasicMappings.Select(x => x.Mapping));
                if (ExpressionMappings != null)
                    Context.ColumnMappings.AddRange(ExpressionMappings.Select(x => (ColumnMapping)x.InternalAdvanced));

                isSuccessed = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }


            if (!isSuccessed)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", innerException);
            }
        }
        #endregion

    }
}
