/*
 * Decides whether a bulk operation needs a staging table, resolves its key mappings, picks the
 * provider-specific writer, and rejects option combinations that cannot work together. The helpers
 * share the operation's context. MapPrimaryKeys or TryMarkIdentityColumn append to
 * context.KeyMappings and set IsPrimaryKey. ThrowIfNoPrimaryKey, SelectUniqueIndex and
 * SetIndexOrdinals then read those mappings. SelectUniqueIndex stores its choice in
 * DestinationTable.PrimaryKeyIndex, which SetIndexOrdinals reads, so the index has to be selected
 * before ordinals are set. Each validation failure is thrown as a plain Exception whose message
 * names the offending option.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia.Internal;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// A staging table is needed for Update, UpdateFromQuery, Synchronize, Merge, Delete and
        /// DeleteFromQuery, and for Insert when InsertIfNotExists or IsReadOnly is set; any other
        /// insert needs one only through the MySQL check below.
        /// </summary>
        bool RequiresTemporaryTable()
        {
            var requiresTemporaryTable = (ActionType == BulkOperationActionType.Insert && (InsertIfNotExists || IsReadOnly)) ||
                ActionType == BulkOperationActionType.Update || ActionType == BulkOperationActionType.UpdateFromQuery ||
                ActionType == BulkOperationActionType.Synchronize || ActionType == BulkOperationActionType.Merge ||
                ActionType == BulkOperationActionType.Delete || ActionType == BulkOperationActionType.DeleteFromQuery;

            // MySQL, MySqlDevArt and MySqlConnector inserts that would otherwise go straight to
            // the table are checked again, because values may have to be read back.
            if (!requiresTemporaryTable &&
                (Provider == ProviderType.MySql || Provider == ProviderType.MySqlDevArt || Provider == ProviderType.MySqlConnector) &&
                ActionType == BulkOperationActionType.Insert)
            {
                var hasOutput = UseAudit || context.OutputMappings.Count > 0;
                var primaryKeyJoin = BulkCommandBuilder2.BuildPrimaryKeyJoin(this);
                var isSingleKeyMatch = BulkCommandBuilder2.IsSingleKeyMatchCandidate(this, primaryKeyJoin);

                // All three parts must hold: output or audit is requested, there is either no
                // identity column or a single-key match, and the key join text is empty. For
                // example, a MySQL insert with one output mapping into a table without an identity
                // column and with an empty join gets a staging table. With an identity column and
                // no single-key match, it does not.
                if (hasOutput && (context.DestinationTable.IdentityColumn == null | isSingleKeyMatch) && string.IsNullOrEmpty(primaryKeyJoin))
                {
                    requiresTemporaryTable = true;
                }
            }

            return requiresTemporaryTable;
        }

        bool HasPrimaryKeyColumns()
        {
            return context.KeyMappings.Count > 0;
        }

        /// <summary>
        /// All or nothing: each destination primary key must be the DestinationColumn of some
        /// column mapping, and the first such mapping is taken. For keys (A, B) with only A mapped,
        /// the loop stops at B, nothing is flagged, and false is returned. A table with no primary
        /// keys also returns false, because the list stays empty.
        /// </summary>
        bool MapPrimaryKeys()
        {
            var primaryKeyList = new List<ColumnMapping2>();
            var invalidPrimaryKeys = false;

            foreach (var primaryKey in context.DestinationTable.PrimaryKeys)
            {
                var found = false;
                foreach (var mapping in context.ColumnMappings)
                {
                    if (mapping.DestinationColumn == primaryKey)
                    {
                        primaryKeyList.Add(mapping);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    invalidPrimaryKeys = true;
                    break;
                }
            }

            if (!invalidPrimaryKeys && primaryKeyList.Count > 0)
            {
                // Flags and KeyMappings change only after every key matched, so a failed attempt
                // leaves the context untouched for a later fallback.
                primaryKeyList.ForEach(m => m.IsPrimaryKey = true);
                context.KeyMappings.AddRange(primaryKeyList);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fallback key resolution: the first mapping that targets the table's identity column or
        /// is itself flagged IsIdentity becomes the single key mapping. The method returns false
        /// when there is no identity information at all, or when no mapping qualifies.
        /// </summary>
        bool TryMarkIdentityColumn()
        {
            var identityColumn = context.DestinationTable.IdentityColumn;

            if (identityColumn == null && !context.ColumnMappings.Exists(m => m.IsIdentity))
            {
                return false;
            }

            foreach (var mapping in context.ColumnMappings)
            {
                if (mapping.DestinationColumn == identityColumn || mapping.IsIdentity)
                {
                    mapping.IsPrimaryKey = true;
                    context.KeyMappings.Add(mapping);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Guard used after key resolution; it throws when neither primary keys nor an identity
        /// column produced any key mapping.
        /// </summary>
        void ThrowIfNoPrimaryKey()
        {
            if (context.KeyMappings.Count <= 0)
            {
                throw new Exception("An error occured, no primary key could be found or resolved.");
            }
        }


        /// <summary>
        /// Each ProviderType selects exactly one writer, which gets a back-reference to this
        /// operation through Operation, and the first matching branch returns. OptionsProvider
        /// serves both HibernatingRhinosAppenderOracle and HibernatingRhinosAppenderOracleDevArt.
        /// </summary>
        void SetProviderWriter()
        {
            if (Provider == ProviderType.SqlServer)
            {
                BulkWriter = new SchemaLoader { Operation = this };
                return;
            }

            if (Provider == ProviderType.SqlServerCompact)
            {
                BulkWriter = new SqlServerSchemaProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.MySql)
            {
                BulkWriter = new MySqlSchemaProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.MySqlDevArt)
            {
                BulkWriter = new PlainSchemaProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.MySqlConnector)
            {
                BulkWriter = new MySqlProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.SQLite)
            {
                BulkWriter = new SchemaProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.SQLiteMicrosoft)
            {
                BulkWriter = new TableSchemaBuilder { Operation = this };
                return;
            }

            if (Provider == ProviderType.SQLiteDevArt)
            {
                BulkWriter = new ConnectionProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.GlimpseSqlServer)
            {
                BulkWriter = new BulkExecutorProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.MiniProfilerSqlServer)
            {
                BulkWriter = new DefaultExecutorFactory { Operation = this };
                return;
            }

            if (Provider == ProviderType.HibernatingRhinosAppenderSqlServer)
            {
                BulkWriter = new OleDbExecutorProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.HibernatingRhinosAppenderOracle)
            {
                BulkWriter = new OptionsProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                BulkWriter = new OleDbOptionsProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                BulkWriter = new OptionsProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.PostgreSql)
            {
                BulkWriter = new PostgreSqlSchemaReader { Operation = this };
                return;
            }

            if (Provider == ProviderType.PostgreSqlDevArt)
            {
                BulkWriter = new PostgreSqlDevArtWriter { Operation = this };
                return;
            }

            if (Provider == ProviderType.Firebird)
            {
                BulkWriter = new QuotedSchemaProvider { Operation = this };
                return;
            }

            if (Provider == ProviderType.Oracle)
            {
                // BulkOperationManager.UseOracleArray is static and read only here, so changing it
                // later does not swap the writer already assigned to this operation.
                if (BulkOperationManager.UseOracleArray)
                {
                    BulkWriter = new OracleSchemaProvider { Operation = this };
                }
                else
                {
                    BulkWriter = new InformationSchemaReader { Operation = this };
                }

                return;
            }

            if (Provider == ProviderType.OracleManaged)
            {
                BulkWriter = new BulkSchemaReader { Operation = this };
                return;
            }

            if (Provider == ProviderType.OracleDevArt)
            {
                if (BulkOperationManager.UseOracleArray)
                {
                    BulkWriter = new SchemaReader { Operation = this };
                }
                else
                {
                    BulkWriter = new SchemaReader2 { Operation = this };
                }

                return;
            }

            if (Provider == ProviderType.Effort)
            {
                BulkWriter = new MemoryDatabaseSchemaProvider { Operation = this };
                return;
            }

            // Reached for any provider value without a branch above.
            throw new Exception("A general error occured. Unsupported Provider.");
        }       
        

        bool HasSqlBulkCopyOptions()
        {
            return SqlBulkCopyOptionsValue.HasValue;
        }

        /// <summary>
        /// Unless cpu is set, SqlBulkCopyOptions are refused as soon as any output mapping exists
        /// or auditing is on.
        /// </summary>
        void ValidateSqlBulkCopyOptions()
        {
            if (!cpu && (context.OutputMappings.Count != 0 || UseAudit))
            {
                throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.");
            }
        }        

        /// <summary>
        /// The position of each label in PrimaryKeyIndex.Labels becomes the OrdinalIndex of the key
        /// mapping with the same DestinationName. For labels [Id, Code], the Id mapping gets 0 and
        /// the Code mapping gets 1. A label with no key mapping throws immediately.
        /// </summary>
        void SetIndexOrdinals()
        {
            var uniqueIndex = context.DestinationTable.PrimaryKeyIndex;

            for (int i = 0; i < uniqueIndex.Labels.Count; i++)
            {
                var label = uniqueIndex.Labels[i];
                // Find returns the first key mapping whose DestinationName equals the label, so
                // duplicate names leave later mappings unassigned.
                var keyMapping = context.KeyMappings.Find(m => m.DestinationName == label);

                if (keyMapping == null)
                {
                    throw new Exception(string.Format("An error occured while setting index ordinal to column mapping. The index column '{0}' has no matching key mapping.", label));
                }

                keyMapping.OrdinalIndex = i;
            }

            // Each column must be ordered
            if (!context.KeyMappings.All(m => m.OrdinalIndex >= 0))
            {
                // A key mapping absent from the index labels keeps whatever OrdinalIndex it had,
                // and this throws if that value is negative.
                throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
            }
        }

        /// <summary>
        /// A visible index qualifies when every key mapping's DestinationName is among its labels.
        /// With no key mappings, foundInIndex stays true and every visible index qualifies.
        /// </summary>
        void SelectUniqueIndex()
        {
            bool found = false;

            foreach (var index in context.DestinationTable.Indexes)
            {
                // Hidden indexes are never candidates, even if they cover all key columns.
                if (!index.Visible)
                    continue;

                bool foundInIndex = true;
                foreach (var keyMapping in context.KeyMappings)
                {
                    foundInIndex = index.Labels.Contains(keyMapping.DestinationName);

                    if (!foundInIndex)
                        break;
                }

                // The loop does not stop here, so a later qualifying index replaces an earlier
                // one. The last match in DestinationTable.Indexes order is the one kept.
                if (foundInIndex)
                {
                    context.DestinationTable.PrimaryKeyIndex = index;
                    found = true;
                }
            }

            // Thrown only when no visible index covers all key mappings; the message is written
            // for SQL Compact.
            if (!found)
            {
                throw new Exception("No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.");
            }
        }       

        /// <summary>
        /// Parallel execution combined with the Synchronize action is rejected outright.
        /// </summary>
        void ValidateParallelSynchronize()
        {
            if (IsParallel && ActionType == BulkOperationActionType.Synchronize)
            {
                throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
            }
        }

        private static bool IsPrimaryMapping(ColumnMapping2 mapping) => mapping.IsPrimaryKey;

        /// <summary>
        /// InputOutput counts as output as well, so such a column is both written and read back.
        /// </summary>
        private static bool IsOutputMapping(ColumnMapping2 mapping) => mapping.Direction == ColumnMappingDirectionType.Output || mapping.Direction == ColumnMappingDirectionType.InputOutput;

        /// <summary>
        /// Where is deferred, so each enumeration reflects the IsPrimaryKey flags as they stand at
        /// that moment, including flags set later by MapPrimaryKeys or TryMarkIdentityColumn.
        /// </summary>
        internal IEnumerable<ColumnMapping2> GetPrimaryMappings()
        {
            return context.ColumnMappings.Where(IsPrimaryMapping);
        }

        internal IEnumerable<ColumnMapping2> GetOutputMappings()
        {
            return context.ColumnMappings.Where(IsOutputMapping);
        }

        /// <summary>
        /// Zero is accepted; only negative sizes are rejected.
        /// </summary>
        void ValidateTempBatchByTable()
        {
            if (TempBatchByTableSize < 0)
            {
                throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
            }
        }
        /// <summary>
        /// Zero is accepted; only negative sizes are rejected.
        /// </summary>
        void ValidateTempInsertBatchSize()
        {
            if (TempInsertBatchSize < 0)
            {
                throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
            }
        }
        /// <summary>
        /// Zero is accepted; only negative counts are rejected.
        /// </summary>
        void ValidateTempMinRecord()
        {
            if (TempMinRecord < 0)
            {
                throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        bool HasInternalTransaction()
        {
            return InternalTransaction != InternalTransactionType.None;
        }

        /// <summary>
        /// An external Transaction and any InternalTransaction other than None are mutually
        /// exclusive.
        /// </summary>
        void ValidateTransactionExclusive()
        {
            if (Transaction != null && InternalTransaction != InternalTransactionType.None)
            {
                throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
            }
        }
        /// <summary>
        /// Any external transaction is refused when the operation runs in parallel.
        /// </summary>
        void ValidateExternalTransactionParallel()
        {
            if (IsParallel && Transaction != null)
            {
                throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
            }
        }
        /// <summary>
        /// Parallel runs may use an internal transaction, but not the ByOperation kind.
        /// </summary>
        void ValidateByOperationParallel()
        {
            if (IsParallel && InternalTransaction == InternalTransactionType.ByOperation)
            {
                throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
            }
        }

        /// <summary>
        /// The name comes from the first persisted context in the first list; First throws
        /// InvalidOperationException if none is persisted. Every context in the second list with
        /// that name must be persisted and must not be marked created.
        /// </summary>
        internal static void ValidateTempTableNames(List<OperationContext> temporaryTables1, List<OperationContext> temporaryTables2)
        {
            var tableName = temporaryTables1.Where(t => t.IsPersisted).First().TemporaryTableName;
            
            // This query is deferred and is run again by each Any below.
            var all = temporaryTables2.Where(t => t.TemporaryTableName == tableName);
            
            if (all.Any(t => !t.IsPersisted))
            {
                throw new Exception("Oops! The same temporary table name is being used for different operations. You cannot use the `TemporaryTablePersist` option when this happens.");
            }
            
            if (all.Any(t => t.IsCreated))
            {
                throw new Exception("Oops! The same temporary table name is being used for different operations. When you use the `TemporaryTableCreate` option, you also need to use the `TemporaryTableDrop` option in this situation.");
            }
        }

        /// <summary>
        /// Does nothing unless ValidateAllSourceMapped is set. All offending members are collected
        /// before a single exception lists them, comma separated.
        /// </summary>
        internal void ValidateSourceMapped()
        {
            if (ValidateAllSourceMapped)
            {
                bool valid = true;
                var invalidSourceMapping = new List<string>();
                // A source name is reported when no destination column has that name ignoring
                // case, or when it resolves to a column that no mapping targets. For example, take
                // source members Id, Name and Extra, destination columns Id and Name, and a
                // mapping for Id only. Extra fails the name lookup, Name resolves but is unmapped,
                // and the message lists "Name,Extra" in GetColumnNames order.
                var sourceMappings = GetColumnNames();
                var destinationColumns = context.DestinationTable.GetColumnsByNameIgnoreCase(this);

                foreach (var sourceMapping in sourceMappings)
                {
                    if (!destinationColumns.ContainsKey(sourceMapping))
                    {
                        valid = false;
                        invalidSourceMapping.Add(sourceMapping);
                    }
                    else
                    {
                        // The case-insensitive dictionary only proves a column exists; FindColumn
                        // then applies the context's own case rule to get the actual column object
                        // compared below.
                        var column = FindColumn(sourceMapping, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);

                        // Checked with != against each mapping's DestinationColumn, so a column
                        // counts only if some mapping targets that same column.
                        if (context.ColumnMappings.All(m => m.DestinationColumn != column))
                        {
                            valid = false;
                            invalidSourceMapping.Add(sourceMapping);
                        }
                    }
                }

                if (!valid)
                {
                    throw new Exception(string.Format("One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.", string.Join(",", invalidSourceMapping)));
                }
            }
        }
        /// <summary>
        /// Does nothing unless ValidateAllDestinationMapped is set. Columns are compared by name, and
        /// every unmapped destination column is listed in one exception.
        /// </summary>
        void ValidateDestinationMapped()
        {
            if (ValidateAllDestinationMapped)
            {
                bool valid = true;
                var missing = new List<string>();
                foreach (var column in context.DestinationTable.Columns)
                {
                    // Unlike the source check, this one compares destination columns by Name
                    // rather than by column object.
                    if (context.ColumnMappings.All(m => m.DestinationColumn.Name != column.Name))
                    {
                        valid = false;
                        missing.Add(column.Name);
                    }
                }

                if (!valid)
                {
                    throw new Exception(string.Format("One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.", string.Join(",", missing)));
                }
            }
        }
    }
}
