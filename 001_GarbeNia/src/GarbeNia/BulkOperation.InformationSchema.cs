/*
 * Loads the table schema for a bulk operation into the shared MappingContext, resets that context
 * for each operation, and writes log entries around bulk-copy calls. LoadInformationSchema asks
 * Mapper for the table. If that fails and no local temporary table is involved, it retries once as
 * a temporary table, then sets the cache key. When columns were added and the table reports
 * collations, it copies collations from the entity model into the added columns' declarations.
 * LoadInformationSchemaFromMemory reads a cached table by Context.InformationSchemaTableKey, so
 * that key must be set first. The two log methods bracket a bulk copy: the executing one starts
 * the stopwatch and the executed one stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a BulkOperation class.
    /// </summary>
    public partial class BulkOperation : System.IDisposable
    {
        private void LoadInformationSchema()
        {
            // The first failure is kept in ex so that either thrown error carries it as the inner
            // exception.
            var hasSuccessful = false;
            Exception ex = null;
            try
            {
                Context.InformationSchemaTable = Mapper.GetTable();
                hasSuccessful = true;
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!hasSuccessful)
            {
                // Only contexts without a local temporary table get the retry; the others throw at
                // once with the first error.
                if (!Context.HasLocalTemporary)
                {
                    var hasSuccessful5 = false;
                    try
                    {
                        // The flag changes how the retried Mapper.GetTable call runs. The finally
                        // block clears it, so a failed retry leaves it false.
                        Context.IsTempTableAlreadyRetrieved = true;
                        Context.InformationSchemaTable = Mapper.GetTable();
                        hasSuccessful5 = true;
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                    finally
                    {
                        Context.IsTempTableAlreadyRetrieved = false;
                    }

                    if (!hasSuccessful5)
                    {
                        // The inner exception comes from the first attempt; the retry's own
                        // exception is discarded.
                        throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", ex);
                    }

                    // The flag is set again only after a successful retry, so later steps treat
                    // the temporary table as already retrieved.
                    Context.IsTempTableAlreadyRetrieved = true;

                    // A non-empty global temporary alias becomes the cache key directly. Otherwise
                    // Mapper computes the key.
                    if (string.IsNullOrEmpty(Context.InformationSchemaTableGlobalTemporaryAlias))
                    {
                        LoadInformationSchemaKey();
                    }
                    else
                    {
                        Context.InformationSchemaTableKey = Context.InformationSchemaTableGlobalTemporaryAlias;
                    }
                }
                else
                {
                    throw new Exception("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", ex);
                }
            }

            // A column counts as collated when its Collation is non-empty and is not the text
            // "NULL" in any letter case, so "null" and "" do not count.
            var hasCollation = Context.InformationSchemaTable.Columns.Any(x => !string.IsNullOrEmpty(x.Collation) && !x.Collation.Equals("NULL", StringComparison.OrdinalIgnoreCase));

            if (hasCollation)
            {
                if (AddedColumns != null && AddedColumns.Count() > 0)
                {
                    if (OriginalContext != null)
                    {
                        var entityModel = OriginalContext.GetService<IDesignTimeModel>().Model;

                        var sqlDefaultNull = " NULL";

                        // Only columns whose Collation is null are visited, not those holding an
                        // empty string or "NULL".
                        foreach (var column in Context.InformationSchemaTable.Columns.Where(x => x.Collation == null))
                        {
                            if (column.TypeDeclaration != null)
                            {
                                // For example, with collation C, "nvarchar(50) NULL" becomes
                                // "nvarchar(50) COLLATE C NULL". The trailing " NULL" is cut off
                                // and appended again after the COLLATE clause.
                                if (column.TypeDeclaration.EndsWith(sqlDefaultNull))
                                {
                                    // Double quotes are stripped from the column name before
                                    // matching, so column "\"Name\"" matches the key "Owner.Name".
                                    // Exactly one match is required, because several matches are
                                    // ambiguous.
                                    var nav = AddedColumns.Where(x => x.Key.EndsWith("." + column.Name.Replace("\"", ""))).ToList();

                                    if (nav.Count == 1)
                                    {
                                        var info = nav.First();
                                        var navigation = PropertyResolvers[info.Key];
                                        // The collation is read from the entity type that owns the
                                        // inner property in the design-time model, found by its
                                        // CLR type.
                                        var owningType = BulkOperationExtensions2.GetOwningEntityType(navigation.Property.InnerProperty);
                                        IEntityType entity = entityModel.FindEntityType(owningType.ClrType);

                                        if (entity != null)
                                        {
                                            // The property is matched by name alone, and the
                                            // declaration is left unchanged unless exactly one
                                            // property matches.
                                            var columns = entity.GetProperties().Where(x => x.Name == navigation.Property.InnerProperty.Name).ToList();
                                            if (columns.Count() == 1)
                                            {
                                                var collation = columns.First().GetCollation();
                                                if (!string.IsNullOrEmpty(collation))
                                                {
                                                    var originalDefinition = column.TypeDeclaration.Substring(0, column.TypeDeclaration.Length - sqlDefaultNull.Length);
                                                    column.TypeDeclaration = originalDefinition + " COLLATE " + collation + sqlDefaultNull;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Every visited column is marked for creation, whether or not a
                            // collation was added.
                            column.IgnoreColumnToCreate = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the cache lookup is wrapped in an InvalidOperationException that
        /// keeps the original as its inner exception.
        /// </summary>
        private void LoadInformationSchemaFromMemory()
        {
            var hasSuccessful = false;
            Exception ex = null;
            try
            {
                Context.InformationSchemaTable = InformationSchemaManager.TableCache[Context.InformationSchemaTableKey];
                hasSuccessful = true;
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!hasSuccessful)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Sets the key that LoadInformationSchemaFromMemory later uses to look up the cached
        /// table. Failures from Mapper.GetSchemaCacheKey are wrapped with the original as the inner
        /// exception.
        /// </summary>
        private void LoadInformationSchemaKey()
        {
            var hasSuccessful = false;
            Exception ex = null;
            try
            {
                Context.InformationSchemaTableKey = Mapper.GetSchemaCacheKey();
                hasSuccessful = true;
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!hasSuccessful)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Replaces Context with a fresh MappingContext for each operation. Only the attribute
        /// allow/ignore lists and EntityAllow are carried over from the previous context; all other
        /// state starts over.
        /// </summary>
        private void InitializeSchemaState()
        {
            var previousContext = Context;
            Context = new MappingContext
            {
                ConnectionString = ConnectionString,
                SchemaName = DestinationSchemaName
            };

            if (previousContext != null)
            {
                Context.AttributeAllow = previousContext.AttributeAllow;
                Context.AttributeIgnore = previousContext.AttributeIgnore;
                Context.EntityAllow = previousContext.EntityAllow;
            }

            // Default makes both sides case-insensitive. DestinationInsensitive or
            // SourceInsensitive sets only its own side, and any other value leaves both sensitive.
            Context.IsDestinationCaseInsensitive = CaseSensitive == CaseSensitiveType.Default || CaseSensitive == CaseSensitiveType.DestinationInsensitive;
            Context.IsSourceCaseInsensitive = CaseSensitive == CaseSensitiveType.Default || CaseSensitive == CaseSensitiveType.SourceInsensitive;
        }

        /// <summary>
        /// Returns true if a log delegate, the log dump or the SQL stopwatch is enabled.
        /// </summary>
        internal bool IsLoggingRequired()
        {
            return Log != null || UseLogDump || UseStopwatchForSqlExecutingTime;
        }

        /// <summary>
        /// bulkCopy is dynamic, so DestinationTableName and BulkCopyTimeout are resolved at run
        /// time.
        /// </summary>
        internal void Log_AddLogExecutingBulkCopy(dynamic bulkCopy)
        {
            string info;

            if (UseLogDump)
            {
                if (LogDump == null)
                {
                    LogDump = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (StopwatchForSqlExecutingTime == null)
                {
                    StopwatchForSqlExecutingTime = new Stopwatch();
                }

                // Calling this twice without Log_AddLogExecutedBulkCopy in between throws here,
                // because the stopwatch is still running.
                if (StopwatchForSqlExecutingTime.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }
                else
                {
                    StopwatchForSqlExecutingTime.Start();
                }
            }

            var sb = new StringBuilder();
            if (AddLogExecuting != null)
            {
                // Custom text from the callback comes first, before the destination, timeout and
                // start time.
                AddLogExecuting(bulkCopy, sb);
            }

            sb.AppendLine("SqlBulkCopy: " + bulkCopy.DestinationTableName);

            sb.AppendLine("-- BulkCopyTimeout:" + bulkCopy.BulkCopyTimeout);

            sb.AppendLine("Executing at " + DateTime.Now);

            info = sb.ToString();

            // The same text goes to both the dump and the Log delegate, when each is enabled.
            if (UseLogDump)
            {
                LogDump.Append(info);
            }

            if (Log != null)
            {
                Log(info);
            }
        }

        internal void Log_AddLogExecutedBulkCopy(dynamic bulkCopy)
        {
            string info;

            if (UseStopwatchForSqlExecutingTime)
            {
                // Stopping here makes the stopwatch cover the time since the matching executing
                // call; time adds up across calls because it is never reset.
                StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();
            if (AddLogExecuted != null)
            {
                AddLogExecuted(bulkCopy, sb);
            }

            sb.AppendLine("Completed at " + DateTime.Now);
            // The two blank lines separate this bulk copy's entry from the next one in the dump.
            sb.AppendLine();
            sb.AppendLine();
            info = sb.ToString();

            if (UseLogDump)
            {
                LogDump.Append(info);
            }

            if (Log != null)
            {
                Log(info);
            }
        }
    }
}
