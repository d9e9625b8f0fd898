/*
 * Builds ColumnMapping2 entries that link entity members or plain string keys to table columns
 * found through GetColumn, and tags each entry as Input or Output. Input mappings go to
 * Context.Cells and Context.Procedures; output mappings go to Context.Cells and
 * Context.Parameters. A column name is chosen in this order: ColumnNameMappings, then
 * TryGetColumnName checked by TryGetColumn, then the raw member path or key. When the lookup
 * throws and gpu is set, the member-based methods try again on each property of a class-typed
 * member. Otherwise ContinueOnError decides whether the error is rethrown, except in
 * MapOutputMembers, which always rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region AddColumns
        #region Entity
        /// <summary>
        /// Maps each accessor to an input column and always returns true. Entries that fail are
        /// skipped only when ContinueOnError is set or when the nested-property retry in the catch
        /// block takes over.
        /// </summary>
        private bool MapInputMembers(IEnumerable<MemberAccessor> accessors)
        {
            foreach (var accessor in accessors)
            {
                var propertyPath = accessor.ToString();
                // Last() needs a non-empty Members array. It runs before the try block, so an
                // exception here is not affected by ContinueOnError.
                var member = accessor.Members.Last();

                #region Get ColumnName
                // Example: for the path "Customer.Name", an entry in ColumnNameMappings wins
                // outright and is not checked with TryGetColumn. Otherwise the member's own column
                // name is used if TryGetColumn finds it. Failing both, the path "Customer.Name"
                // itself is tried, and GetColumn may then throw into the catch.
                string columnName = null;
                if (this.ColumnNameMappings != null && ColumnNameMappings.ContainsKey(propertyPath))
                {
                    columnName = ColumnNameMappings[propertyPath];
                }
                else if (!this.TryGetColumnName(member, out columnName) || !this.TryGetColumn(columnName, this.Context.IsTransactional, this.MatchCase, false))
                {
                    columnName = propertyPath;
                }
                #endregion

                try
                {
                    var state = new InputMappingState();

                    // The last argument false is passed the same way to every GetColumn and
                    // TryGetColumn call in this file, so all lookups behave alike.
                    var column = GetColumn(columnName, this.Context.IsTransactional, this.MatchCase, false);

                    state.Row = new ColumnMapping2
                    {
                        DestinationColumn = Context.Provider.CreateAccessor(accessor),
                        SourceColumn = column,

                        ColumnMappingDirectionTypes = ColumnMappingDirectionType.Input
                    };

                    // Copies the column's name, escaped name and provider type onto the mapping.
                    // The escaped source name also becomes the destination's actual name, so later
                    // steps can use it directly.
                    state.Row.SourceColumnName = state.Row.SourceColumn.Name;
                    state.Row.SourceColumnEscapedName = state.Row.SourceColumn.EscapedName;
                    state.Row.DestinationColumnActualName = state.Row.SourceColumnEscapedName;
                    state.Row.SourceDataType = state.Row.SourceColumn.ProviderTypeName;

                    // Adds the mapping only if no existing procedure entry satisfies
                    // MatchesRowIdentity. Cells and Procedures are added to together, so a
                    // duplicate never reaches either list.
                    if (!this.Context.Procedures.Any(state.MatchesRowIdentity))
                    {
                        Context.Cells.Add(state.Row);
                        Context.Procedures.Add(state.Row);
                    }
                }
                catch
                {
                    // The fallback below runs only when gpu is set. It retries the failed member
                    // by treating it as a container and mapping each of its properties instead.
                    if (this.gpu)
                    {
                        if (accessor.Members != null && accessor.Members.Length != 0)
                        {
                            // Only properties qualify; a field accessor falls through to the
                            // ContinueOnError check.
                            var lastProperty = accessor.Members.Last() as PropertyInfo;
                            if (lastProperty != null)
                            {
                                // Strings are excluded explicitly, so a string property is never
                                // expanded into its Length and Chars members.
                                if (CoreExtensions.IsClassCore(lastProperty.PropertyType))
                                {
                                    if (lastProperty.PropertyType != typeof(string))
                                    {
                                        // GetProperties with no arguments returns only public
                                        // instance properties.
                                        var properties = lastProperty.PropertyType.GetProperties();
                                        foreach (var property in properties)
                                        {
                                            var propertyState = new MemberMappingState();
                                            // Properties for which HasExactlyOneAttribute returns
                                            // true are skipped entirely.
                                            if (!HasExactlyOneAttribute(property))
                                            {
                                                var columnName2 = "";
                                                // The dotted path, for example "Address.City", is
                                                // both the ColumnNameMappings key and the accessor
                                                // name for the nested property.
                                                var memberName = accessor.ToString() + "." + property.Name;
                                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(memberName))
                                                {
                                                    columnName2 = ColumnNameMappings[memberName];
                                                }
                                                else if (!TryGetColumnName(property, out columnName2) || !TryGetColumn(columnName2, Context.IsTransactional, MatchCase, false))
                                                {
                                                    // The dotted path is the last resort. It is used
                                                    // when the property's own column name is missing or
                                                    // not found, and if no column with that path exists
                                                    // either, the property is silently skipped.
                                                    columnName2 = accessor.ToString() + "." + property.Name;
                                                    if (!TryGetColumn(columnName2, Context.IsTransactional, MatchCase, false))
                                                    {
                                                        continue;
                                                    }
                                                }

                                                propertyState.Row = new ColumnMapping2
                                                                        {
                                                                            DestinationColumn =
                                                                                Context.Provider.CreateAccessor(memberName),

                                                                            SourceColumn =
                                                                                GetColumn(columnName2,
                                                                                          Context.IsTransactional,
                                                                                          MatchCase,
                                                                                          false),
                                                                            ColumnMappingDirectionTypes =
                                                                                ColumnMappingDirectionType.Input
                                                                        };

                                                propertyState.Row.SourceColumnName = propertyState.Row.SourceColumn.Name;
                                                propertyState.Row.SourceColumnEscapedName = propertyState.Row.SourceColumn.EscapedName;
                                                propertyState.Row.DestinationColumnActualName = propertyState.Row.SourceColumnEscapedName;
                                                propertyState.Row.SourceDataType = propertyState.Row.SourceColumn.ProviderTypeName;

                                                // Nested mappings use the same identity check
                                                // against Procedures as top-level ones, so a nested
                                                // property that resolves to an already mapped entry
                                                // is not added twice.
                                                if (!Context.Procedures.Any(propertyState.MatchesRowIdentity))
                                                {
                                                    Context.Cells.Add(propertyState.Row);
                                                    Context.Procedures.Add(propertyState.Row);
                                                }
                                            }
                                        }
                                        // Moves to the next accessor, which bypasses the
                                        // ContinueOnError check below. The original exception is
                                        // therefore dropped whenever the member is a class-typed
                                        // property, even if none of its properties was mapped.
                                        continue;
                                    }
                                }
                            }
                        }
                    }

                    if (!this.ContinueOnError)
                    {
                        // A bare throw rethrows the original exception with its stack trace
                        // intact.
                        throw;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Maps raw key strings to input columns and always returns true. The key may be renamed
        /// through ColumnNameMappings for the column lookup only.
        /// </summary>
        private bool MapInputNames(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                var propertyName = key;
                if (this.ColumnNameMappings != null && ColumnNameMappings.ContainsKey(key))
                {
                    propertyName = ColumnNameMappings[key];
                }
                try
                {
                    // Example: the key "Zip" with the mapping "Zip"→"PostalCode" looks up the
                    // PostalCode column, but the destination accessor below is still built from
                    // "Zip".
                    var state = new InputNameState();

                    var column = this.GetColumn(propertyName, this.Context.IsTransactional, this.MatchCase, false);

                    state.Row = new ColumnMapping2
                    {
                        DestinationColumn = Context.Provider.CreateAccessor(key),
                        SourceColumn = column,
                        ColumnMappingDirectionTypes = ColumnMappingDirectionType.Input
                    };

                    state.Row.SourceColumnName = state.Row.SourceColumn.Name;
                    state.Row.SourceColumnEscapedName = state.Row.SourceColumn.EscapedName;
                    state.Row.DestinationColumnActualName = state.Row.SourceColumnEscapedName;
                    state.Row.SourceDataType = state.Row.SourceColumn.ProviderTypeName;

                    // Uses the same duplicate check against Procedures as MapInputMembers, so
                    // mapping the same key twice adds it only once.
                    if (!this.Context.Procedures.Any(state.MatchesRowIdentity))
                    {
                        this.Context.Cells.Add(state.Row);
                        this.Context.Procedures.Add(state.Row);
                    }
                }
                catch
                {
                    // There is no nested-property fallback for keys; a lookup failure is either
                    // swallowed or rethrown according to ContinueOnError.
                    if (!this.ContinueOnError)
                    {
                        throw;
                    }
                }
            }
            return true;
        }
        #endregion

        #region Insert
        /// <summary>
        /// Output counterpart of MapInputMembers. It uses the same column-name resolution and
        /// nested fallback but differs in two ways: it makes no duplicate check before adding, and
        /// its catch block never consults ContinueOnError.
        /// </summary>
        private bool MapOutputMembers(IEnumerable<MemberAccessor> accessors)
        {
            foreach (var accessor in accessors)
            {
                var propertyPath = accessor.ToString();
                var member = accessor.Members.Last();

                #region Get ColumnName
                // Same three-step resolution as the input path: explicit mapping, then the
                // member's own column name if it exists, then the property path itself.
                string columnName = null;
                if (this.ColumnNameMappings != null && ColumnNameMappings.ContainsKey(propertyPath))
                {
                    columnName = ColumnNameMappings[propertyPath];
                }
                else if (!this.TryGetColumnName(member, out columnName) || !this.TryGetColumn(columnName, this.Context.IsTransactional, this.MatchCase, false))
                {
                    columnName = propertyPath;
                }
                #endregion

                try
                {
                    var column = GetColumn(columnName, this.Context.IsTransactional, this.MatchCase, false);

                    var columnMapping = new ColumnMapping2();

                    columnMapping.DestinationColumn = Context.Provider.CreateAccessor(accessor);
                    columnMapping.SourceColumn = column;
                    // Marked Output, so unlike the input path the mapping goes to
                    // Context.Parameters rather than Context.Procedures.
                    columnMapping.ColumnMappingDirectionTypes = ColumnMappingDirectionType.Output;

                    columnMapping.SourceColumnName = columnMapping.SourceColumn.Name;
                    columnMapping.SourceColumnEscapedName = columnMapping.SourceColumn.EscapedName;
                    columnMapping.DestinationColumnActualName = columnMapping.SourceColumnEscapedName;
                    columnMapping.SourceDataType = columnMapping.SourceColumn.ProviderTypeName;

                    // Added unconditionally; calling this twice with the same accessor puts two
                    // entries in both Cells and Parameters.
                    Context.Cells.Add(columnMapping);
                    Context.Parameters.Add(columnMapping);
                }
                catch
                {
                    // Same gpu-gated expansion as in MapInputMembers: a class-typed, non-string
                    // property that has no column of its own is replaced by mappings for each of
                    // its public properties.
                    if (gpu)
                    {
                        if (accessor.Members != null && accessor.Members.Length != 0)
                        {
                            var lastProperty = accessor.Members.Last() as PropertyInfo;
                            if (lastProperty != null)
                            {
                                if (CoreExtensions.IsClassCore(lastProperty.PropertyType))
                                {
                                    if (lastProperty.PropertyType != typeof(string))
                                    {
                                        var properties = lastProperty.PropertyType.GetProperties();
                                        foreach (var property in properties)
                                        {
                                            if (!HasExactlyOneAttribute(property))
                                            {
                                                var columnName2 = "";
                                                var memberName = accessor.ToString() + "." + property.Name;
                                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(memberName))
                                                {
                                                    columnName2 = ColumnNameMappings[memberName];
                                                }
                                                else if (!TryGetColumnName(property, out columnName2) || !TryGetColumn(columnName2, Context.IsTransactional, MatchCase, false))
                                                {
                                                    columnName2 = accessor.ToString() + "." + property.Name;
                                                    if (!TryGetColumn(columnName2, Context.IsTransactional, MatchCase, false))
                                                    {
                                                        // A nested property whose column cannot be found
                                                        // under any name is skipped without an error.
                                                        continue;
                                                    }
                                                }

                                                var columnMapping = new ColumnMapping2
                                                {
                                                    DestinationColumn =
                                                        Context.Provider.CreateAccessor(memberName),

                                                    SourceColumn =
                                                        GetColumn(columnName2, Context.IsTransactional, MatchCase, false),
                                                    ColumnMappingDirectionTypes =
                                                        ColumnMappingDirectionType.Output
                                                };

                                                columnMapping.SourceColumnName = columnMapping.SourceColumn.Name;
                                                columnMapping.SourceColumnEscapedName = columnMapping.SourceColumn.EscapedName;
                                                columnMapping.DestinationColumnActualName = columnMapping.SourceColumnEscapedName;
                                                columnMapping.SourceDataType = columnMapping.SourceColumn.ProviderTypeName;

                                                Context.Cells.Add(columnMapping);
                                                // Nested output mappings are also added without a
                                                // duplicate check.
                                                Context.Parameters.Add(columnMapping);
                                            }
                                        }
                                        // Skips the rethrow below, so a successful or even empty
                                        // expansion swallows the original failure.
                                        continue;
                                    }
                                }
                            }
                        }
                    }

                    // Reached when the member could not be expanded. The exception is rethrown
                    // regardless of ContinueOnError.
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// Output counterpart of MapInputNames. It has no duplicate check, so repeated keys produce
        /// repeated entries in Cells and Parameters, and it always returns true.
        /// </summary>
        private bool MapOutputNames(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                var propertyName = key;
                if (this.ColumnNameMappings != null && ColumnNameMappings.ContainsKey(propertyName))
                {
                    propertyName = ColumnNameMappings[propertyName];
                }
                try
                {
                    // Only the lookup name goes through ColumnNameMappings; the accessor below
                    // keeps the original key.
                    Column column = GetColumn(propertyName, this.Context.IsTransactional, this.MatchCase, false);

                    var columnMapping = new ColumnMapping2
                    {
                        DestinationColumn = this.Context.Provider.CreateAccessor(key),
                        SourceColumn = column,
                        ColumnMappingDirectionTypes = ColumnMappingDirectionType.Output
                    };

                    columnMapping.SourceColumnName = columnMapping.SourceColumn.Name;
                    columnMapping.SourceColumnEscapedName = columnMapping.SourceColumn.EscapedName;
                    columnMapping.DestinationColumnActualName = columnMapping.SourceColumnEscapedName;
                    columnMapping.SourceDataType = columnMapping.SourceColumn.ProviderTypeName;

                    this.Context.Cells.Add(columnMapping);
                    this.Context.Parameters.Add(columnMapping);
                }
                catch
                {
                    // Lookup or accessor failures are dropped when ContinueOnError is set, so the
                    // key simply gets no output mapping.
                    if (!this.ContinueOnError)
                    {
                        throw;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Like MapOutputNames, except that it skips any key whose mapping already matches an entry
        /// in Parameters, so it can safely run over keys that may already be mapped.
        /// </summary>
        private bool MapOutputNameAliases(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                var propertyName = key;
                if (this.ColumnNameMappings != null && ColumnNameMappings.ContainsKey(propertyName))
                {
                    propertyName = ColumnNameMappings[propertyName];
                }
                try
                {
                    var state = new OutputNameState();

                    // Renaming through ColumnNameMappings affects only which column is found; the
                    // destination still uses the key.
                    var column = this.GetColumn(propertyName, this.Context.IsTransactional, this.MatchCase, false);

                    state.Row = new ColumnMapping2
                    {
                        DestinationColumn = this.Context.Provider.CreateAccessor(key),
                        SourceColumn = column,
                        ColumnMappingDirectionTypes = ColumnMappingDirectionType.Output
                    };

                    state.Row.SourceColumnName = state.Row.SourceColumn.Name;
                    state.Row.SourceColumnEscapedName = state.Row.SourceColumn.EscapedName;
                    state.Row.DestinationColumnActualName = state.Row.SourceColumnEscapedName;
                    state.Row.SourceDataType = state.Row.SourceColumn.ProviderTypeName;

                    // The identity check runs against Parameters, the output list, not against
                    // Procedures as in the input methods.
                    if (!this.Context.Parameters.Any(state.MatchesRowIdentity))
                    {
                        this.Context.Cells.Add(state.Row);
                        this.Context.Parameters.Add(state.Row);
                    }
                }
                catch
                {
                    // Same ContinueOnError rule as the other name-based methods: rethrow unless
                    // errors are meant to be skipped.
                    if (!this.ContinueOnError)
                    {
                        throw;
                    }
                }
            }
            return true;
        }
        #endregion
        #endregion
    }
}
