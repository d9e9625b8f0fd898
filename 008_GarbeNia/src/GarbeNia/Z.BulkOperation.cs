/*
 * Turns member accessors into input and output column mappings and manages how the table schema
 * behind those mappings is looked up, loaded and cached. Each accessor gets a destination column
 * by trying three sources in turn: an explicit name map, a name taken from the member that matches
 * an existing column, and finally the accessor's own text. If the mapping cannot be built, a
 * complex-typed property can instead be expanded into one mapping per sub-property. Column lookups
 * read Context.IsTransactional, so InitializeOperationState must run before the mapping methods.
 * The schema helpers share Context.TargetName, Alias and IsQuoted, which TryUseCachedSchema and
 * RetrieveInformationSchemaTable may switch to a quoted subset key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Transactions;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using GarbeNia;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>A class for bulk operations.</summary>
    public partial class BulkOperation : IDisposable
    {
        #region Column Mapping

        /// <summary>
        /// Builds input mappings and always returns true; failures surface only as exceptions
        /// rethrown from the catch block. The destination name is resolved before the try. If
        /// _columnMappingNames has the accessor text, that value wins. Otherwise the name from
        /// TryGetColumnName is kept only when TryGetColumn also finds that column; in every other
        /// case the accessor text itself is used.
        /// </summary>
        private bool AddInputColumnMappings(IEnumerable<MemberAccessor> expressionInfos)
        {
            foreach (MemberAccessor expressionInfo in expressionInfos)
            {
                MemberInfo memberInfo = expressionInfo.Members.Last();
                string sourceName = expressionInfo.ToString();
                string destinationName = null;

                // Check mapping to name
                if (_columnMappingNames != null && _columnMappingNames.ContainsKey(sourceName))
                    destinationName = _columnMappingNames[sourceName];
                else if (TryGetColumnName(memberInfo, out destinationName) == false || TryGetColumn(destinationName, Context.IsTransactional, MatchCase, false) == false)
                {
                    // Use the source as the name
                    destinationName = sourceName;
                }

                // Any exception thrown while building this mapping moves control to the catch,
                // which either rethrows or expands a complex property into sub-mappings.
                try
                {
                    InputMappingHolder inputMapping = new InputMappingHolder();
                    Internal.InformationSchema.Column column = GetColumn(destinationName, Context.IsTransactional, MatchCase, false);

                    inputMapping.Row = new ColumnMapping2
                    {
                        SourceExpression = Context.Provider.GetValueExpression(expressionInfo),
                        Column = column,
                        Direction = ColumnMappingDirectionType.Input
                    };

                    // The escaped source name is set to the column's escaped name, so source and
                    // destination share one escaped identifier.
                    inputMapping.Row.EscapedDestinationName = inputMapping.Row.Column.EscapedName;
                    inputMapping.Row.EscapedSourceName = inputMapping.Row.EscapedDestinationName;
                    inputMapping.Row.DestinationName = inputMapping.Row.Column.Name;
                    inputMapping.Row.DestinationType = inputMapping.Row.Column.ProviderTypeName;

                    // Duplicates are checked only against Procedures. A row whose identity already
                    // appears there is added to neither Cells nor Procedures.
                    if (Context.Procedures.Any(inputMapping.MatchesRowIdentity) == false)
                    {
                        Context.Cells.Add(inputMapping.Row);
                        Context.Procedures.Add(inputMapping.Row);
                    }
                }
                catch
                {
                    // Last property must be a PropertyInfo
                    if (AllowComplexTypeMapping == false ||
                        expressionInfo.Members == null || expressionInfo.Members.Length == 0 ||
                        !(expressionInfo.Members.Last() is PropertyInfo) || ((PropertyInfo)expressionInfo.Members.Last()).PropertyType.IsClassCore() == false ||
                        ((PropertyInfo)expressionInfo.Members.Last()).PropertyType == typeof(string))
                        throw;

                    // Create the mapping using the member path
                    foreach (PropertyInfo subPropertyInfo in ((PropertyInfo)expressionInfo.Members.Last()).PropertyType.GetProperties())
                    {
                        // A new holder is created for each public property of the complex type,
                        // and each one goes through its own lookup.
                        InputColumnHolder subInputMapping = new InputColumnHolder();

                        // Sub-properties for which HasExactlyOneAttribute returns true are skipped
                        // without creating a mapping.
                        if (HasExactlyOneAttribute(subPropertyInfo) == false)
                        {
                            string subSourceName = "";

                            // In this branch destinationName holds the dotted member path and
                            // subSourceName holds the column name. For accessor "Address" and
                            // property "City", the key is "Address.City". A mapped name is used if
                            // present; otherwise an attribute-derived name that matches an
                            // existing column. If neither applies, the column "Address.City" is
                            // tried.
                            destinationName = expressionInfo + "." + subPropertyInfo.Name;
                            if (_columnMappingNames != null && _columnMappingNames.ContainsKey(destinationName))
                                subSourceName = _columnMappingNames[destinationName];
                            else if (TryGetColumnName(subPropertyInfo, out subSourceName) == false || TryGetColumn(subSourceName, Context.IsTransactional, MatchCase, false) == false)
                            {
                                subSourceName = expressionInfo + "." + subPropertyInfo.Name;

                                // Unlike top-level members, a sub-property with no matching column
                                // is dropped without an error.
                                if (TryGetColumn(subSourceName, Context.IsTransactional, MatchCase, false) == false)
                                    continue;
                            }

                            // The source expression is built from the dotted path string, not from
                            // a member accessor.
                            subInputMapping.Row = new ColumnMapping2
                            {
                                SourceExpression = Context.Provider.GetValueExpression(destinationName),
                                Column = GetColumn(subSourceName, Context.IsTransactional, MatchCase, false),
                                Direction = ColumnMappingDirectionType.Input
                            };

                            subInputMapping.Row.EscapedDestinationName = subInputMapping.Row.Column.EscapedName;
                            subInputMapping.Row.EscapedSourceName = subInputMapping.Row.EscapedDestinationName;
                            subInputMapping.Row.DestinationName = subInputMapping.Row.Column.Name;
                            subInputMapping.Row.DestinationType = subInputMapping.Row.Column.ProviderTypeName;

                            // The same dedupe rule as the top-level case applies, still checked
                            // against Procedures.
                            if (Context.Procedures.Any(subInputMapping.MatchesRowIdentity) == false)
                            {
                                Context.Cells.Add(subInputMapping.Row);
                                Context.Procedures.Add(subInputMapping.Row);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Mirrors AddInputColumnMappings but marks rows as Output and checks duplicates in, and
        /// appends to, Parameters instead of Procedures. Cells receives both input and output rows.
        /// It also always returns true.
        /// </summary>
        private bool AddOutputColumnMappings(IEnumerable<MemberAccessor> expressionInfos)
        {
            foreach (MemberAccessor expressionInfo in expressionInfos)
            {
                MemberInfo memberInfo = expressionInfo.Members.Last();
                string sourceName = expressionInfo.ToString();
                string destinationName = null;

                // Check mapping to name
                if (_columnMappingNames != null && _columnMappingNames.ContainsKey(sourceName))
                    destinationName = _columnMappingNames[sourceName];
                else if (TryGetColumnName(memberInfo, out destinationName) == false || TryGetColumn(destinationName, Context.IsTransactional, MatchCase, false) == false)
                {
                    // Use the source as the name
                    destinationName = sourceName;
                }

                // Any exception here falls to the catch, which rethrows unless complex-type
                // expansion applies.
                try
                {
                    OutputMappingHolder outputMapping = new OutputMappingHolder();
                    Internal.InformationSchema.Column column = GetColumn(destinationName, Context.IsTransactional, MatchCase, false);

                    outputMapping.Row = new ColumnMapping2
                    {
                        SourceExpression = Context.Provider.GetValueExpression(expressionInfo),
                        Column = column,
                        Direction = ColumnMappingDirectionType.Output
                    };

                    outputMapping.Row.EscapedDestinationName = outputMapping.Row.Column.EscapedName;
                    outputMapping.Row.EscapedSourceName = outputMapping.Row.EscapedDestinationName;
                    outputMapping.Row.DestinationName = outputMapping.Row.Column.Name;
                    outputMapping.Row.DestinationType = outputMapping.Row.Column.ProviderTypeName;

                    // Rows already matched in Parameters are not added again to either Cells or
                    // Parameters.
                    if (Context.Parameters.Any(outputMapping.MatchesRowIdentity) == false)
                    {
                        Context.Cells.Add(outputMapping.Row);
                        Context.Parameters.Add(outputMapping.Row);
                    }
                }
                catch
                {
                    // Last property must be a PropertyInfo
                    if (AllowComplexTypeMapping == false ||
                        expressionInfo.Members == null || expressionInfo.Members.Length == 0 ||
                        !(expressionInfo.Members.Last() is PropertyInfo) || ((PropertyInfo)expressionInfo.Members.Last()).PropertyType.IsClassCore() == false ||
                        ((PropertyInfo)expressionInfo.Members.Last()).PropertyType == typeof(string))
                        throw;

                    // Create the mapping using the member path
                    foreach (PropertyInfo subPropertyInfo in ((PropertyInfo)expressionInfo.Members.Last()).PropertyType.GetProperties())
                    {
                        // One holder is created per public property of the complex output type.
                        OutputColumnHolder subOutputMapping = new OutputColumnHolder();

                        // Sub-properties for which HasExactlyOneAttribute returns true produce no
                        // output mapping.
                        if (HasExactlyOneAttribute(subPropertyInfo) == false)
                        {
                            string subSourceName = "";

                            destinationName = expressionInfo + "." + subPropertyInfo.Name;
                            if (_columnMappingNames != null && _columnMappingNames.ContainsKey(destinationName))
                                subSourceName = _columnMappingNames[destinationName];
                            else if (TryGetColumnName(subPropertyInfo, out subSourceName) == false || TryGetColumn(subSourceName, Context.IsTransactional, MatchCase, false) == false)
                            {
                                subSourceName = expressionInfo + "." + subPropertyInfo.Name;

                                // Sub-properties with no matching column are skipped without an
                                // error.
                                if (TryGetColumn(subSourceName, Context.IsTransactional, MatchCase, false) == false)
                                    continue;
                            }

                            subOutputMapping.Row = new ColumnMapping2
                            {
                                SourceExpression = Context.Provider.GetValueExpression(destinationName),
                                Column = GetColumn(subSourceName, Context.IsTransactional, MatchCase, false),
                                Direction = ColumnMappingDirectionType.Output
                            };

                            subOutputMapping.Row.EscapedDestinationName = subOutputMapping.Row.Column.EscapedName;
                            subOutputMapping.Row.EscapedSourceName = subOutputMapping.Row.EscapedDestinationName;
                            subOutputMapping.Row.DestinationName = subOutputMapping.Row.Column.Name;
                            subOutputMapping.Row.DestinationType = subOutputMapping.Row.Column.ProviderTypeName;

                            // Dedupe uses Parameters, the same list the row is appended to.
                            if (Context.Parameters.Any(subOutputMapping.MatchesRowIdentity) == false)
                            {
                                Context.Cells.Add(subOutputMapping.Row);
                                Context.Parameters.Add(subOutputMapping.Row);
                            }
                        }
                    }
                }
            }

            return true;
        }

        #endregion

        #region Method

        /// <summary>
        /// Returns false only when all of these are absent or empty: ColumnMappings,
        /// ColumnInputExpression, ColumnInputNames, ColumnInputOutputExpression and
        /// ColumnInputOutputNames. Any non-empty ColumnMappings returns true immediately. With no
        /// mappings, a set input expression, input names or input-output expression also falls
        /// through to true.
        /// </summary>
        internal virtual bool HasNoColumnConfiguration()
        {
            if (ColumnMappings.Count <= 0)
                if (ColumnInputExpression == null && (ColumnInputNames == null || ColumnInputNames.Count <= 0) &&
                    ColumnInputOutputExpression == null)
                    return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;

            return true;
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, each action type is paired with its own flag.
        /// Insert with InsertKeepIdentity returns true, while Insert with only MergeKeepIdentity
        /// set returns false. Action types other than these three always return false.
        /// </summary>
        internal bool ShouldKeepIdentity(BulkOperationActionType type)
        {
            if (type == BulkOperationActionType.Insert && InsertKeepIdentity ||
                type == BulkOperationActionType.Merge && MergeKeepIdentity ||
                type == BulkOperationActionType.Synchronize && SynchronizeKeepidentity)
                return true;

            return false;
        }

        /// <summary>
        /// Returns whether a cached schema exists under the key that later reads will use. With the
        /// cache disabled it returns false and leaves Context untouched. On a miss for an escaped
        /// target, it computes a quoted subset name into Alias. Only if that key is cached does it
        /// keep IsQuoted true and replace TargetName with it.
        /// </summary>
        private bool TryUseCachedSchema()
        {
            bool success = DisableInformationSchemaCache == false && InformationSchemaManager.InformationSchemaDictionary.ContainsKey(Context.TargetName);

            if (DisableInformationSchemaCache == false && success == false && Context.IsEscaped)
            {
                bool keyRetrieved = false;
                try
                {
                    // IsQuoted is raised only while GetSubsetTableName runs and is cleared in
                    // finally, so a failed attempt leaves Context unquoted. Alias is assigned only
                    // when the call does not throw.
                    Context.IsQuoted = true;
                    Context.Alias = Escaper.GetSubsetTableName();
                    keyRetrieved = true;
                }
                catch (Exception)
                {
                }
                finally
                {
                    Context.IsQuoted = false;
                }

                // A swallowed failure leaves keyRetrieved false, so the result stays a plain cache
                // miss.
                if (keyRetrieved)
                {
                    // Find the key in the memory dictionary
                    success = InformationSchemaManager.InformationSchemaDictionary.ContainsKey(Context.Alias);
                    if (success)
                    {
                        Context.IsQuoted = true;
                        Context.TargetName = Context.Alias;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Not storing anything still counts as success. This happens when caching is disabled, no
        /// table is loaded, or the table is marked incomplete. GetOrAdd keeps whichever table was
        /// first stored under TargetName, so a later call does not replace it. Only an exception
        /// from the dictionary makes this method throw, wrapped with the original as inner
        /// exception.
        /// </summary>
        private void CacheInformationSchemaTable()
        {
            bool success = false;
            Exception oldException = null;
            try
            {
                if (DisableInformationSchemaCache == false && Context.Table != null &&
                    Context.Table.IsIncomplete == false)
                    InformationSchemaManager.InformationSchemaDictionary.GetOrAdd(Context.TargetName,
                                                                              Context.Table);
                success = true;
            }
            catch (Exception exception)
            {
                oldException = exception;
            }

            if (success == false)
                throw new Exception("An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", oldException);
        }

        /// <summary>
        /// Loads the schema table for the current target. If the first attempt fails on an escaped
        /// target, it retries once with IsQuoted set. When the retry succeeds, the quoted form is
        /// kept and TargetName is changed to Alias. If Alias is empty, TargetName is computed
        /// through RetrieveInformationSchemaKey instead. If no retry succeeds, the first exception
        /// is reported and the retry's exception is discarded.
        /// </summary>
        private void RetrieveInformationSchemaTable()
        {
            bool success = false;
            Exception oldException = null;
            try
            {
                Context.Table = Escaper.GetInformationSchemaTable();
                success = true;
            }
            catch (Exception exception)
            {
                oldException = exception;
            }

            if (success == false)
            {
                if (Context.IsEscaped)
                {
                    bool retried = false;
                    try
                    {
                        Context.IsQuoted = true;
                        Context.Table = Escaper.GetInformationSchemaTable();
                        retried = true;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The quoted flag is reset here so a failed retry cannot leave Context
                        // half-switched. It is set again below only after success.
                        Context.IsQuoted = false;
                    }

                    if (retried)
                    {
                        // The table was loaded in quoted form, so later name lookups must also
                        // stay quoted.
                        Context.IsQuoted = true;

                        if (string.IsNullOrEmpty(Context.Alias))
                        {
                            RetrieveInformationSchemaKey();
                            return;
                        }

                        Context.TargetName = Context.Alias;
                        return;
                    }
                }

                throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", oldException);
            }
        }

        /// <summary>
        /// Reads the table stored under TargetName, so TargetName must already be the key that
        /// TryUseCachedSchema confirmed. A missing key or any other failure is rethrown as
        /// InvalidOperationException.
        /// </summary>
        private void GetCachedInformationSchemaTable()
        {
            bool success = false;
            Exception oldException = null;
            try
            {
                Context.Table = InformationSchemaManager.InformationSchemaDictionary[Context.TargetName];
                success = true;
            }
            catch (Exception exception)
            {
                oldException = exception;
            }
            if (success == false)
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", oldException);
        }

        /// <summary>
        /// Replaces TargetName with the escaper's subset table name and leaves IsQuoted as the
        /// caller set it. RetrieveInformationSchemaTable calls this with IsQuoted already true.
        /// </summary>
        private void RetrieveInformationSchemaKey()
        {
            bool success = false;
            Exception oldException = null;
            try
            {
                Context.TargetName = Escaper.GetSubsetTableName();
                success = true;
            }
            catch (Exception exception)
            {
                oldException = exception;
            }
            if (success == false)
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", oldException);
        }

        /// <summary>
        /// Replaces Context with a fresh instance on every call, so Table, TargetName, Alias and
        /// the mapping lists from a previous run are dropped. Only CatalogName, SkipProvider and
        /// AllowSchemaLookup carry over from the old context, and only when one existed.
        /// </summary>
        private void InitializeOperationState()
        {
            BulkOperationContext tempContext = Context;
            Context = new BulkOperationContext()
            {
                SchemaName = ConnectionStringValue,
                Label = ObjectPrefix,
            };

            if (tempContext != null)
            {
                Context.CatalogName = tempContext.CatalogName;
                Context.SkipProvider = tempContext.SkipProvider;
                Context.AllowSchemaLookup = tempContext.AllowSchemaLookup;
            }

            // Default sets both flags. SourceInsensitive sets only IsTransactional, and
            // DestinationInsensitive sets only IsLoaded. IsTransactional is the flag that the
            // column lookups in the mapping methods receive.
            Context.IsLoaded = CaseSensitivity == CaseSensitiveType.Default || CaseSensitivity == CaseSensitiveType.DestinationInsensitive;
            Context.IsTransactional = CaseSensitivity == CaseSensitiveType.Default || CaseSensitivity == CaseSensitiveType.SourceInsensitive;
        }

        /// <summary>
        /// Returns true when at least one of four hooks is active: an error writer, buffering, a
        /// log writer, or stopwatch timing of SQL execution.
        /// </summary>
        internal bool HasActionCallbacks()
        {
            if (ErrorWriter == null && IsBuffering == false && LogWriter == null && UseStopwatchForSqlExecutingTime == false)
                return false;

            return true;
        }

        #endregion
    }
}
