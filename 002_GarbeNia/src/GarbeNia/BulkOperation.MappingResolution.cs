/*
 * Resolves and validates the column mappings of a bulk operation on the shared context before any
 * rows are written. CollectColumnMappings gathers every mapping into context.Mappings. The
 * destination resolvers then bind each mapping to a column of context.DestinationTable and set its
 * escaped destination and staging names, and the source resolvers give each source mapping an
 * Accessor from an expression, name, ordinal, constant or factory. The Validate methods read
 * fields that the resolvers set, so they only give meaningful results after them. Most steps catch
 * any exception and rethrow it as the inner exception of a new exception with a message naming the
 * step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

#pragma warning disable 612
#pragma warning disable CS0618 // Disable obsolete warning
namespace GarbeNia
{
    public partial class BulkOperation
    {
        #region Methods

        #region ResolveColumnMappings

        /// <summary>
        /// Binds each destination name mapping to a column through FindColumn, using the mapping's
        /// case sensitivity, the AllowIgnoreCaseFallback setting and its optional flag. Name takes
        /// the column's plain name and DestinationName its escaped form. StagingName is
        /// DbParameterName when that is set; when it is null or empty, StagingName is the escaped
        /// name.
        /// </summary>
        private void ResolveMappingsByName()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                // Removals are deferred to after the loop because the loop is still enumerating
                // DestinationNameMappings.
                var toRemove = new List<ColumnMapping2>();

                foreach (var item in context.DestinationNameMappings)
                {
                    item.DestinationColumn =
                        FindColumn(item.ColumnMapping.DestinationName, item.CaseSensitiveDestination,
                            AllowIgnoreCaseFallback, item.IsOptional);

                    // An optional mapping that matches no column is dropped from the mappings
                    // instead of failing the operation.
                    if (item.DestinationColumn == null && item.IsOptional)
                    {
                        toRemove.Add(item);
                        continue;
                    }

                    item.Name = item.DestinationColumn.Name;
                    item.DestinationName = item.DestinationColumn.EscapedName;
                    item.StagingName = string.IsNullOrEmpty(item.ColumnMapping.DbParameterName) ? item.DestinationName : item.ColumnMapping.DbParameterName;
                }

                if (toRemove.Count > 0)
                {
                    toRemove.ForEach(delegate (ColumnMapping2 item)
                    {
                        context.DestinationNameMappings.Remove(item);
                    });
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            // The flag stays false whenever the try block threw, so the caught exception is always
            // wrapped and rethrown, never swallowed.
            if (success == false)
            {
                throw new Exception("An error occured while resolving mapping by name. See the inner exception for details", innerException);
            }
        }

        /// <summary>
        /// Binds each ordinal mapping by indexing DestinationTable.Columns directly, so an ordinal
        /// outside the list throws inside the try. The error is wrapped as an
        /// InvalidOperationException, while the other steps use a plain Exception. ColumnNameSource
        /// is copied from the column's SourceName.
        /// </summary>
        private void ResolveMappingsByOrdinal()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                foreach (var item in context.DestinationOrdinalMappings)
                {
                    var dbColumn = context.DestinationTable.Columns[item.ColumnMapping.DestinationOrdinal];
                    item.DestinationColumn = dbColumn;
                    item.DestinationName = dbColumn.Name;
                    item.DestinationName = dbColumn.EscapedName;
                    item.StagingName = string.IsNullOrEmpty(item.ColumnMapping.DbParameterName) ? item.DestinationName : item.ColumnMapping.DbParameterName;
                    item.ColumnNameSource = dbColumn.SourceName;
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Fails when two Formula, Input or InputOutput mappings share a DestinationName. Mappings
        /// with any other direction are skipped, so they may repeat a name. The HashSet uses the
        /// default ordinal, case-sensitive comparer on the escaped names, so "[Name]" and "[name]"
        /// count as different columns.
        /// </summary>
        private void ValidateDestinationUnique()
        {
            var check = false;
            var isObject = false;
            Exception? innerException = null;

            try
            {
                var columns = new HashSet<string>();
                foreach (var item in context.DestinationMappings)
                {
                    // Overwritten on every iteration, so after a duplicate throws it reflects the
                    // mapping that caused the throw; it only affects the message text.
                    isObject = item.ColumnMapping != null && item.ColumnMapping.isObject;

                    if (item.Direction != ColumnMappingDirectionType.Formula
                        && item.Direction != ColumnMappingDirectionType.Input
                        && item.Direction != ColumnMappingDirectionType.InputOutput)
                    {
                        continue;
                    }

                    if (columns.Contains(item.DestinationName))
                    {
                        throw new Exception($"The following destination column is mapped more than once: '{item.DestinationName}'.");
                    }

                    columns.Add(item.DestinationName);
                }

                check = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (check == false)
            {
                var ex = new Exception("One of your column have a destination mapped more than once. See the inner exception for details." + (isObject ? "; Mapping=" : ""), innerException);

                // When _isDapperPlus is set, the error is wrapped once more with guidance about
                // mappings that get added again on each call; otherwise the first wrapper is
                // thrown.
                if (_isDapperPlus)
                {
                    throw new Exception("Oops! A destination column has been mapped more than once; see the inner exception for more details. A common error with Dapper Plus is using `Global Context Mapping` inside a method (which adds the same mapping over and over every time the method is called). Use an `Instance Context Mapping` instead to solve it: https://docs.example/getting-started-mapping#instance-context-mapping.", ex);
                }

                throw ex;
            }
        }

        /// <summary>
        /// Any mapping other than a Formula mapping must have a DestinationColumn by this point.
        /// The check stops at the first unresolved mapping, and the message does not name it.
        /// </summary>
        private void ValidateDestinationResolved()
        {
            var check = true;
            foreach (var item in context.DestinationMappings)
            {
                if (item.Direction != ColumnMappingDirectionType.Formula)
                {
                    if (item.DestinationColumn == null)
                    {
                        check = false;
                        break;
                    }
                }
            }

            if (check == false)
            {
                throw new Exception("An error occured while resolving the destination column mapping.");
            }
        }

        /// <summary>
        /// Accepts ordinals from 0 to Columns.Count - 1. For example, with 5 columns, ordinal 5
        /// matches n &gt;= columns and the message says it must be between 0 and 4. With no columns
        /// every ordinal fails, and the message gives -1 as the upper bound.
        /// </summary>
        private void ValidateDestinationOrdinals()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                var columns = context.DestinationTable.Columns.Count;
                foreach (var item in context.DestinationOrdinalMappings)
                {
                    switch (item.ColumnMapping.DestinationOrdinal)
                    {
                        case int n when n < 0:
                            throw new Exception($"The destination ordinal: '{item.ColumnMapping.DestinationOrdinal}' is out of range. The ordinal value must be between 0 and '{(columns - 1)}.");
                        case int n when n >= columns:
                            throw new Exception($"The destination ordinal: '{item.ColumnMapping.DestinationOrdinal}' is out of range. The ordinal value must be between 0 and '{(columns - 1)}.");
                        default:
                            break;
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("A destination column ordinal is out of range. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Each Has* predicate only tests whether the matching context collection has any entries.
        /// </summary>
        private bool HasColumnExpressions() => context.ExpressionMappings.Count > 0;
        private bool HasColumnNames() => context.NameMappings.Count > 0;
        private bool HasSourceOrdinals() => context.OrdinalMappings.Count > 0;
        private bool HasConstantValues() => context.ConstantMappings.Count > 0;
        private bool HasValueFactories() => context.FactoryMappings.Count > 0;

        /// <summary>
        /// True for a DataTableReader, a DataReaderSource, or a DataRowListReader whose
        /// IsStreaming2 is false. Any other source type, and a streaming row list, returns false.
        /// </summary>
        private bool CanUseSourceDirectly()
            => context.Source is DataTableReader || context.Source is DataReaderSource || (context.Source is DataRowListReader && !context.Source.IsStreaming2);

        /// <summary>
        /// GetSingleMember reduces each SourceExpression to one member, and the source builds the
        /// Accessor for that member.
        /// </summary>
        private void ResolveColumnExpressions()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                foreach (var item in context.ExpressionMappings)
                {
                    var member = ExpressionMemberExtensions.GetSingleMember(item.ColumnMapping.SourceExpression);
                    item.Accessor = context.Source.CreateAccessor(member);
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("An error occured while resolving a column expression. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Builds four lookups over the source column names: a first-seen map and a duplicate set
        /// for ignore-case (OrdinalIgnoreCase) matching, and a pair for case-sensitive matching.
        /// Example: for source columns "Id" and "ID", the ignore-case map keeps "Id" and its
        /// duplicate set gets "ID", while the case-sensitive map holds both names with no
        /// duplicates. An ignore-case mapping "id" then fails with "Duplicate Name", and a
        /// case-sensitive "ID" resolves.
        /// </summary>
        private void ResolveColumnNames()
        {
            // Declared outside the try so the final error can name the mapping that was being
            // resolved when it failed.
            string? nameMapping = null;
            var sourceColumns = GetSourceColumnNames();

            var success = false;
            Exception? innerException = null;
            try
            {
                var columnByNameIgnoreCase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var columnByNameWithDuplicate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var columnByNameCaseSensitive = new Dictionary<string, string>();
                var columnByNameWithDuplicateCaseSensitive = new HashSet<string>();

                foreach (var columnName in sourceColumns)
                {
                    if (columnByNameIgnoreCase.ContainsKey(columnName))
                    {
                        columnByNameWithDuplicate.Add(columnName);
                    }
                    else
                    {
                        columnByNameIgnoreCase.Add(columnName, columnName);
                    }

                    if (columnByNameCaseSensitive.ContainsKey(columnName))
                    {
                        columnByNameWithDuplicateCaseSensitive.Add(columnName);
                    }
                    else
                    {
                        columnByNameCaseSensitive.Add(columnName, columnName);
                    }
                }

                foreach (var item in context.NameMappings)
                {
                    nameMapping = item.ColumnMapping.SourceName;

                    // Names beginning with "(?" skip the source column checks and get a
                    // MemberAccessor built from the raw name.
                    if (nameMapping.StartsWith_InvariantCulture_Core("(?") || nameMapping.StartsWith_InvariantCulture_Core("(??"))
                    {
                        item.Accessor = new MemberAccessor(item.ColumnMapping.SourceName);
                        continue;
                    }

                    // When source names are known, the name must exist and be unique under the
                    // chosen comparison. The ignore-case path passes the stored source spelling,
                    // so a mapping "id" creates an accessor for "Id".
                    if (sourceColumns.Count > 0)
                    {
                        if (item.CaseSensitiveDestination)
                        {
                            if (columnByNameCaseSensitive.ContainsKey(nameMapping))
                            {
                                if (columnByNameWithDuplicateCaseSensitive.Contains(nameMapping))
                                {
                                    throw new Exception("Duplicate Name");
                                }
                                else
                                {
                                    item.Accessor = context.Source.CreateAccessor(nameMapping);
                                }
                            }
                            else
                            {
                                throw new Exception("Column not found");
                            }
                        }
                        else
                        {
                            if (columnByNameIgnoreCase.ContainsKey(nameMapping))
                            {
                                if (columnByNameWithDuplicate.Contains(nameMapping))
                                {
                                    throw new Exception("Duplicate Name");
                                }
                                else
                                {
                                    item.Accessor = context.Source.CreateAccessor(columnByNameIgnoreCase[nameMapping]);
                                }
                            }
                            else
                            {
                                throw new Exception("Column not found.");
                            }
                        }
                    }
                    else
                    {
                        // No source names are available, so nothing can be checked. The accessor
                        // is created from the name itself, and the ignore-case branch passes it
                        // with the "(?i:)" prefix instead.
                        if (item.CaseSensitiveDestination)
                        {
                            item.Accessor = context.Source.CreateAccessor(nameMapping);
                        }
                        else
                        {
                            item.Accessor = context.Source.CreateAccessor("(?i:)" + nameMapping);
                        }
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }
            // The wrapper lists every source column name, joined by commas, beside the name that
            // failed, so the message shows which names were valid.
            if (success == false)
            {
                var add = string.Join(",", sourceColumns);
                var ex = new Exception($"Column Name: '{nameMapping}', Valid Value: \"{add}\"", innerException);
                throw new Exception("An error occured while resolving a column name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Only builds index accessors; whether the ordinals are in range is checked separately by
        /// ValidateSourceOrdinals.
        /// </summary>
        private void ResolveSourceOrdinals()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                foreach (var item in context.OrdinalMappings)
                {
                    item.Accessor = context.Source.CreateIndexAccessor(item.ColumnMapping.SourceOrdinal);
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("An error occured while resolving a column ordinal. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Wraps each SourceConstant in a ConstantAccessor, so every row gets the same value.
        /// </summary>
        private void ResolveConstantValues()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                foreach (var item in context.ConstantMappings)
                {
                    item.Accessor = new ConstantAccessor(item.ColumnMapping.SourceConstant);
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("An error occured while resolving a column constant value. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// Wraps each SourceFactory in a ConstantOrDelegateAccessor.
        /// </summary>
        private void ResolveValueFactories()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                foreach (var item in context.FactoryMappings)
                {
                    item.Accessor = new ConstantOrDelegateAccessor(item.ColumnMapping.SourceFactory);
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("An error occured while resolving a column value factory. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// A source mapping fails only when it has no Accessor and also has no SourceConstant, no
        /// SourceFactory and no sourceCustom. A mapping with any of these three set passes even
        /// without an accessor.
        /// </summary>
        private void ValidateSourceNames()
        {
            var check = true;
            foreach (var item in context.SourceMappings)
            {
                if (item.Accessor == null)
                {
                    if (item.ColumnMapping.SourceConstant is null)
                    {
                        if (item.ColumnMapping.SourceFactory is null)
                        {
                            if (item.ColumnMapping.sourceCustom is null)
                            {
                                check = false;
                                break;
                            }
                        }
                    }
                }
            }

            if (check == false)
            {
                throw new Exception("An error occured while resolving the source name mapping of one of your columns.");
            }
        }

        private void ValidateSourceOrdinals()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                // The column count comes from the DataTable, from the reader's FieldCount, or from
                // the table of the first row in the list. For any other source the count is -1, so
                // every non-negative ordinal matches n >= sourceColumns and is rejected.
                var sourceColumns =
                    context.Source is DataTableReader ? (context.Source as DataTableReader).Table.Columns.Count :
                    context.Source is DataReaderSource ? (context.Source as DataReaderSource).Reader.FieldCount :
                    context.Source is DataRowListReader ? (context.Source as DataRowListReader).List[0].Table.Columns.Count :
                    -1;

                foreach (var item in context.OrdinalMappings)
                {
                    // Example: for a reader with FieldCount 3, ordinal 3 is rejected and the
                    // message says it must be between 0 and 2.
                    switch (item.ColumnMapping.SourceOrdinal)
                    {
                        case int n when n < 0:
                            throw new Exception($"The source ordinal: '{item.ColumnMapping.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{(sourceColumns - 1)}.");
                        case int n when n >= sourceColumns:
                            throw new Exception($"The source ordinal: '{item.ColumnMapping.SourceOrdinal}' is out of range. The ordinal value must be between 0 and '{(sourceColumns - 1)}.");
                        default:
                            break;
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("A source column ordinal is out of range. See the inner exception for details.", innerException);
            }
        }

        /// <summary>
        /// True when CollectColumnMappings has gathered at least one mapping.
        /// </summary>
        private bool HasColumnMappings() => context.Mappings.Count > 0;

        /// <summary>
        /// Adds a generated row-index column, marked IsDapperPlusGeneratedIndex, to the input
        /// mappings, so the staging rows carry it. The name, escaping and type depend on the provider. Its value comes
        /// from EmptyAccessor, not from the source. Each provider branch returns early, so exactly
        /// one index mapping is added.
        /// </summary>
        private void AddIndexMapping()
        {
            ColumnMapping2 cm;

            // Oracle-family providers are tested first, and the later branches test the
            // other providers. The Oracle mapping uses an upper-case, double-quoted name and NUMBER(38),
            // and it sets ColumnNameSource, which the other branches leave unset.
            if (Provider == ProviderType.Oracle
                || Provider == ProviderType.OracleManaged
                || Provider == ProviderType.OracleDevArt
                || Provider == ProviderType.HibernatingRhinosAppenderOracle
                || Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt
                || Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                cm = new ColumnMapping2
                {
                    Accessor = new EmptyAccessor(),
                    Name = "ZZZ_INDEX",
                    StagingName = "ZZZ_INDEX",
                    DestinationName = "\"ZZZ_INDEX\"",
                    ColumnNameSource = "ZZZ_INDEX",
                    DestinationColumn = new Column
                    {
                        SourceName = "ZZZ_INDEX",
                        Name = "ZZZ_INDEX",
                        DataTypeName = "NUMBER(38)",
                        DbType = (Provider == ProviderType.OracleDevArt ? 19 : 107)
                    },
                    IsDapperPlusGeneratedIndex = true
                };

                context.InputMappings.Add(cm);

                return;
            }

            #region SqlServer

            // SQL Server providers get a bracket-escaped name and an "[INT] NOT NULL" type with
            // SqlDbType.Int.
            if (Provider == ProviderType.SqlServer
                || Provider == ProviderType.GlimpseSqlServer
                || Provider == ProviderType.HibernatingRhinosAppenderSqlServer
                || Provider == ProviderType.MiniProfilerSqlServer)
            {
                var dbType = System.Data.SqlDbType.Int;

                cm = new ColumnMapping2
                {
                    Accessor = new EmptyAccessor(),
                    Name = "ZZZ_Index",
                    StagingName = "ZZZ_Index",
                    DestinationName = "[ZZZ_Index]",
                    DestinationColumn = new Column
                    {
                        Name = "ZZZ_Index",
                        DataTypeName = "[INT] NOT NULL",
                        DbType = dbType
                    },
                    IsDapperPlusGeneratedIndex = true
                };
                context.InputMappings.Add(cm);

                return;
            }

            #endregion

            #region Non-SqlServer

            // Providers not matched above start with SqlDbType.Int, boxed as object. PostgreSql
            // and PostgreSqlDevArt replace it with their own numeric codes, and every other
            // provider keeps SqlDbType.Int. All of them get the bracketed DestinationName.
            object dbType2 = System.Data.SqlDbType.Int;
            if (Provider == ProviderType.PostgreSql)
            {
                dbType2 = 9;
            }
            else if (Provider == ProviderType.PostgreSqlDevArt)
            {
                dbType2 = 23;
            }

            cm = new ColumnMapping2
            {
                Accessor = new EmptyAccessor(),
                Name = "ZZZ_Index",
                StagingName = "ZZZ_Index",
                DestinationName = "[ZZZ_Index]",
                DestinationColumn = new Column
                {
                    Name = "ZZZ_Index",
                    DataTypeName = "int",
                    DbType = dbType2
                },
                IsDapperPlusGeneratedIndex = true
            };

            // Only PostgreSql also sets NpgsqlDbType, and it gets the same value as DbType.
            if (Provider == ProviderType.PostgreSql)
            {
                cm.DestinationColumn.NpgsqlDbType = 9;
            }

            // The index is read back from each result row as ZZZ_Index, not written back into the
            // source, so it is an input of the staging rows only.
            context.InputMappings.Add(cm);

            #endregion
        }

        /// <summary>
        /// Appends ColumnMappings, then InternalColumnMappings, basicMappings and directMappings,
        /// in that order, and skips any of the last three that are null. Cast&lt;ColumnMapping&gt;
        /// is evaluated while AddRange enumerates, so an element of another type throws an
        /// InvalidCastException there, which is caught and wrapped.
        /// </summary>
        private void CollectColumnMappings()
        {
            var success = false;
            Exception? innerException = null;

            try
            {
                context.Mappings.AddRange(ColumnMappings);

                if (InternalColumnMappings != null)
                {
                    context.Mappings.AddRange(InternalColumnMappings.Cast<ColumnMapping>());
                }

                if (basicMappings != null)
                {
                    context.Mappings.AddRange(basicMappings);
                }

                if (directMappings != null)
                {
                    context.Mappings.AddRange(directMappings);
                }

                success = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (success == false)
            {
                throw new Exception("An error occured while resolving column mapping. See the inner exception for details.", innerException);
            }
        }

        #endregion

        #endregion
    }
}
#pragma warning restore 612
#pragma warning restore CS0618
