/*
 * Builds the input and output column mappings of a bulk operation and resolves the destination
 * table schema, caching it in memory. The mapping helpers take member accessors, pick a
 * destination column name, look that column up in the schema, and append one mapping per column to
 * Context.Chunks and to a list that prevents duplicates. The schema helpers share
 * Context.SchemaOverride as the cache key, Context.TableAlias as a second candidate key, and the
 * Context.UseDestinationName flag, which they switch on around Compiler calls. InitializeSettings
 * replaces Context, so it resets all of this per-operation state except three carried-over flags.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.SqlServer.Server;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Runtime.Caching;
using GarbeNia;
using System.Security.Cryptography;
using System.Linq;
using System.Transactions;
using System.Data.Entity;
using System.Collections;
using System.Collections.Concurrent;
using System.Data.Objects.DataClasses;

namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{
        /// <summary>
        /// Maps each accessor to an input column. The name is chosen in this order: a
        /// ColumnNameOverrides entry, then the member's schema attribute if that column exists,
        /// then the accessor text. Mappings are added to both Chunks and ParentTables. If the
        /// column lookup throws, SuppressErrors is set, and the last member is a class-typed
        /// property other than string, the property's own properties are mapped instead as
        /// "parent.child" paths. Any other lookup failure is rethrown. When the loop completes, the
        /// result is true.
        /// </summary>
        private bool AddInputMappings2(IEnumerable<MemberAccessor> accessors)
        {
            foreach (MemberAccessor accessor in accessors)
            {
                string sourceName = accessor.ToString();
                MemberInfo memberInfo = accessor.Members.Last();
                string destinationName;

                // An override is used even if it names no column; the FindColumn call below then
                // fails and control moves to the catch path.
                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(sourceName)) destinationName = ColumnNameOverrides[sourceName];
                else if (!TryGetSchemaAttribute(memberInfo, out destinationName) || !TryFindColumn(destinationName, Context.UseIdentity, CaseSensitiveLookup, false)) destinationName = sourceName;

                try
                {
                    Column column = FindColumn(destinationName, Context.UseIdentity, CaseSensitiveLookup, false);

                    var columnMapping = new BulkColumnInfo() { Converter = Context.Options.CreateAccessor(accessor),
                                                               SchemaColumn = column,
                                                               Direction = ColumnMappingDirectionType.Input };

                    // Fills the mapping from the schema column: DefaultExpression gets the column
                    // name, Collation and SourceName get the escaped name, and TargetName gets the
                    // CLR type name.
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    // Skips the mapping when ParentTables already holds one equal to it by
                    // BulkColumnInfo.Equals, so a repeated accessor or override adds nothing to
                    // Chunks.
                    if (Context.ParentTables.Any(p => p.Equals(columnMapping))) continue;

                    Context.Chunks.Add(columnMapping);
                    Context.ParentTables.Add(columnMapping);
                }
                catch
                {
                    MemberInfo lastMember = accessor.Members != null && accessor.Members.Length != 0 ? accessor.Members.Last() : null;

                    // Rethrows unless errors are suppressed and the member is a property whose
                    // type is a class other than string; fields and scalar properties never reach
                    // the expansion below.
                    if (!SuppressErrors || !(lastMember is PropertyInfo) || !((PropertyInfo)lastMember).PropertyType.IsClassCore() || ((PropertyInfo)lastMember).PropertyType == typeof(string)) throw;

                    PropertyInfo[] propertyInfos = ((PropertyInfo)lastMember).PropertyType.GetProperties();
                    foreach (PropertyInfo propertyInfo in propertyInfos)
                    {
                        // Properties for which HasUniqueAttribute is true are not expanded.
                        if (HasUniqueAttribute(propertyInfo)) continue;

                        string destinationName2 = "";
                        string sourceName2 = sourceName + "." + propertyInfo.Name;

                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(sourceName2)) destinationName2 = ColumnNameOverrides[sourceName2];
                        else if (!TryGetSchemaAttribute(propertyInfo, out destinationName2) || !TryFindColumn(destinationName2, Context.UseIdentity, CaseSensitiveLookup, false))
                        {
                            // Falls back to the dotted path; for example, accessor "Address" with
                            // property "City" looks up a column named "Address.City".
                            destinationName2 = sourceName + "." + propertyInfo.Name;
                            // A nested property with no matching column is skipped silently rather
                            // than failing the whole mapping.
                            if (!TryFindColumn(destinationName2, Context.UseIdentity, CaseSensitiveLookup, false)) continue;
                        }

                        var columnMapping2 = new BulkColumnInfo() { Converter = Context.Options.CreateAccessor(sourceName2),
                                                                    SchemaColumn = FindColumn(destinationName2, Context.UseIdentity, CaseSensitiveLookup, false),
                                                                    Direction = ColumnMappingDirectionType.Input };

                        columnMapping2.DefaultExpression = columnMapping2.SchemaColumn.Name;
                        columnMapping2.Collation = columnMapping2.SchemaColumn.EscapedName;
                        columnMapping2.SourceName = columnMapping2.Collation;
                        columnMapping2.TargetName = columnMapping2.SchemaColumn.clrTypeName;

                        if (Context.ParentTables.Any(p => p.Equals(columnMapping2))) continue;

                        Context.Chunks.Add(columnMapping2);
                        Context.ParentTables.Add(columnMapping2);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Output-direction counterpart of AddInputMappings2 with the same name resolution and
        /// nested-property fallback. It differs in two ways: mappings are marked Output, and
        /// duplicates are checked against and recorded in Context.Filters instead of ParentTables.
        /// Chunks therefore ends up holding both directions.
        /// </summary>
        private bool AddOutputMappings2(IEnumerable<MemberAccessor> accessors)
        {
            foreach (MemberAccessor accessor in accessors)
            {
                string sourceName = accessor.ToString();
                MemberInfo memberInfo = accessor.Members.Last();
                string destinationName;

                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(sourceName)) destinationName = ColumnNameOverrides[sourceName];
                else if (!TryGetSchemaAttribute(memberInfo, out destinationName) || !TryFindColumn(destinationName, Context.UseIdentity, CaseSensitiveLookup, false)) destinationName = sourceName;

                try
                {
                    Column column = FindColumn(destinationName, Context.UseIdentity, CaseSensitiveLookup, false);

                    var columnMapping = new BulkColumnInfo() { Converter = Context.Options.CreateAccessor(accessor),
                                                               SchemaColumn = column,
                                                               Direction = ColumnMappingDirectionType.Output };

                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    if (Context.Filters.Any(p => p.Equals(columnMapping))) continue;

                    Context.Chunks.Add(columnMapping);
                    Context.Filters.Add(columnMapping);
                }
                catch
                {
                    MemberInfo lastMember = accessor.Members != null && accessor.Members.Length != 0 ? accessor.Members.Last() : null;

                    if (!SuppressErrors || !(lastMember is PropertyInfo) || !((PropertyInfo)lastMember).PropertyType.IsClassCore() || ((PropertyInfo)lastMember).PropertyType == typeof(string)) throw;

                    PropertyInfo[] propertyInfos = ((PropertyInfo)lastMember).PropertyType.GetProperties();
                    foreach (PropertyInfo propertyInfo in propertyInfos)
                    {
                        if (HasUniqueAttribute(propertyInfo)) continue;

                        string destinationName2 = "";
                        string sourceName2 = sourceName + "." + propertyInfo.Name;

                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(sourceName2)) destinationName2 = ColumnNameOverrides[sourceName2];
                        else if (!TryGetSchemaAttribute(propertyInfo, out destinationName2) || !TryFindColumn(destinationName2, Context.UseIdentity, CaseSensitiveLookup, false))
                        {
                            destinationName2 = sourceName + "." + propertyInfo.Name;
                            if (!TryFindColumn(destinationName2, Context.UseIdentity, CaseSensitiveLookup, false)) continue;
                        }

                        var columnMapping2 = new BulkColumnInfo() { Converter = Context.Options.CreateAccessor(sourceName2),
                                                                    SchemaColumn = FindColumn(destinationName2, Context.UseIdentity, CaseSensitiveLookup, false),
                                                                    Direction = ColumnMappingDirectionType.Output };

                        columnMapping2.DefaultExpression = columnMapping2.SchemaColumn.Name;
                        columnMapping2.Collation = columnMapping2.SchemaColumn.EscapedName;
                        columnMapping2.SourceName = columnMapping2.Collation;
                        columnMapping2.TargetName = columnMapping2.SchemaColumn.clrTypeName;

                        if (Context.Filters.Any(p => p.Equals(columnMapping2))) continue;

                        Context.Chunks.Add(columnMapping2);
                        Context.Filters.Add(columnMapping2);
                    }
                }
            }

            return true;
        }

		internal virtual bool HasAnyColumnConfiguration()
		{
			// True when any explicit mapping, input expression, or input/output expression is
			// configured; name lists that are null or empty do not count.
			return ColumnMappings.Count > 0 || ColumnInputExpression != null || (ColumnInputNames != null && ColumnInputNames.Count > 0) || ColumnInputOutputExpression != null || (ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0);
		}

		internal bool ShouldKeepIdentity(BulkOperationActionType actionType)
		{
			// Each action type reads only its own KeepIdentity setting; any action type not listed
			// here returns false.
			if (actionType is BulkOperationActionType.Synchronize && SynchronizeKeepidentity) return true;
			if (actionType is BulkOperationActionType.Merge && MergeKeepIdentity) return true;
			if (actionType is BulkOperationActionType.Insert && InsertKeepIdentity) return true;

			return false;
		}

		/// <summary>
		/// Reports whether the schema is already cached under SchemaOverride. On a miss with
		/// ReplaceInNames set, it computes the schema name a second time with UseDestinationName on
		/// and stores it in TableAlias. If that alias is cached, the flag is turned back on and
		/// SchemaOverride becomes the alias, so later cache reads use it. Always false when the
		/// cache is disabled.
		/// </summary>
		private bool LoadSchemaFromCache()
		{
			bool isInInformationSchemaTableMemory = !DisableInformationSchemaCache && InformationSchemaManager.TableCache.ContainsKey(Context.SchemaOverride);

			if (!DisableInformationSchemaCache && !isInInformationSchemaTableMemory && Context.ReplaceInNames)
			{
				bool getNameSuccess = false;

				try
				{
					Context.UseDestinationName = true;
					// A failure to compute the alias is swallowed and simply leaves the result as
					// a cache miss.
					Context.TableAlias = Compiler.GetSchemaName();
					getNameSuccess = true;
				}
				catch (Exception)
				{
				}
				finally
				{
					// Turns the flag off after the alias attempt whether or not it succeeded; only
					// a cache hit turns it back on.
					Context.UseDestinationName = false;
				}

				if (getNameSuccess)
				{
					isInInformationSchemaTableMemory = InformationSchemaManager.TableCache.ContainsKey(Context.TableAlias);
					if (isInInformationSchemaTableMemory)
					{
						Context.UseDestinationName = true;
						Context.SchemaOverride = Context.TableAlias;
					}
				}
			}

			return isInInformationSchemaTableMemory;
		}

		/// <summary>
		/// Stores the fetched table under SchemaOverride. A null or temp table is not cached, and
		/// GetOrAdd keeps any entry already stored under that key. Any failure is rethrown wrapped
		/// in a general Exception.
		/// </summary>
		private void CacheSchemaTable()
		{
			bool success = false;
			Exception exception = null;
			try
			{
				if (!DisableInformationSchemaCache && Context.TargetTable != null && !Context.TargetTable.IsTempTable)
				{
					InformationSchemaManager.TableCache.GetOrAdd(Context.SchemaOverride, Context.TargetTable);
				}
				success = true;
			}
			catch (Exception exc)
			{
				exception = exc;
			}

			if (!success) throw new Exception("An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.", exception);
		}

		/// <summary>
		/// Loads the table from the database. If that fails and ReplaceInNames is set, it retries
		/// once with UseDestinationName on. If either attempt cannot succeed, the thrown exception
		/// wraps the first failure, and the retry's own exception is discarded.
		/// </summary>
		private void FetchSchemaTable()
		{
			bool success = false;
			Exception exception = null;
			try
			{
				Context.TargetTable = Compiler.GetTable();
				success = true;
			}
			catch (Exception exc)
			{
				exception = exc;
			}

			if (!success)
			{
				if (!Context.ReplaceInNames) throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", exception);

				bool retrySuccess = false;

				try
				{
					Context.UseDestinationName = true;
					Context.TargetTable = Compiler.GetTable();
					retrySuccess = true;
				}
				catch (Exception)
				{
				}
				finally
				{
					Context.UseDestinationName = false;
				}

				if (!retrySuccess) throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", exception);

				// Turns the flag back on after the finally block cleared it, so later Compiler
				// calls in this operation keep using the destination name that worked.
				Context.UseDestinationName = true;

				// With no alias from LoadSchemaFromCache, the cache key is recomputed under the
				// destination name; otherwise the alias becomes the key.
				if (string.IsNullOrEmpty(Context.TableAlias))
				{
					FetchSchemaKey();
					return;
				}

				Context.SchemaOverride = Context.TableAlias;
			}
		}

		/// <summary>
		/// Reads the table cached under SchemaOverride. A missing key or any other lookup failure
		/// is rethrown as InvalidOperationException with the original as the inner exception.
		/// </summary>
		private void RestoreCachedTable()
		{
			bool success = false;
			Exception exception = null;
			try
			{
				Context.TargetTable = InformationSchemaManager.TableCache[Context.SchemaOverride];
				success = true;
			}
			catch (Exception exc)
			{
				exception = exc;
			}

			if (!success) throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", exception);
		}

		/// <summary>
		/// Sets the cache key from Compiler.GetSchemaName, which takes the current
		/// UseDestinationName setting into account when called from FetchSchemaTable.
		/// </summary>
		private void FetchSchemaKey()
		{
			bool success = false;
			Exception exception = null;
			try
			{
				Context.SchemaOverride = Compiler.GetSchemaName();
				success = true;
			}
			catch (Exception exc)
			{
				exception = exc;
			}

			if (!success) throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", exception);
		}

		/// <summary>
		/// Starts a fresh Context from the connection-string and destination-table settings. Only
		/// IsComplete, IsReadOnly, and ResolveProviderFromSchema carry over from the previous
		/// Context.
		/// </summary>
		private void InitializeSettings()
		{
			BulkMappingState previousContext = Context;
			Context = new BulkMappingState() { SchemaName = ConnectionStringSetting, MappedName = DestinationTableNameSetting };

			if (previousContext != null)
			{
				Context.IsComplete = previousContext.IsComplete;
				Context.IsReadOnly = previousContext.IsReadOnly;
				Context.ResolveProviderFromSchema = previousContext.ResolveProviderFromSchema;
			}

			// Insensitive sets both ForceReload and UseIdentity. DestinationInsensitive sets only
			// ForceReload, SourceInsensitive sets only UseIdentity, and any other value leaves
			// both false. UseIdentity is the flag passed to every column lookup above.
			Context.ForceReload = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.DestinationInsensitive;
			Context.UseIdentity = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.SourceInsensitive;
		}

		internal bool IsSqlTimingEnabled()
		{
			// Timing is needed whenever any SQL output or logging consumer is set, or the
			// stopwatch option is on.
			return DebugWriter != null || CaptureSql || LogCallback != null || UseStopwatchForSqlExecutingTime;
		}
	}
}
