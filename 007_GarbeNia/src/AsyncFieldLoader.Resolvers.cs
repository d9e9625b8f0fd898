/*
 * Holds small helper classes for bulk saving, each pairing a few fields with one method. Some
 * resolve EdmProperty objects by name, some filter properties whose names differ, and some add
 * casted values to a sorted set. InsertContext and StoreGeneratedRowMaterializer copy values from
 * a DataTable of returned rows onto items taken from a matching list of commands. Spatial and
 * hierarchy values in those rows can be turned from text into objects on the way.
 * BulkOperationExecutor prepares a bulk operation to run on the DbContext's connection, in a fixed
 * order: options, timeout, connection, opening, then transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using System.Data.SqlClient;
using System.Transactions;
using Z.EntityFramework.Extensions;
using Type = System.Type;

internal partial class AsyncFieldLoader
{
    private sealed partial class CommandSelector<TVertex>
    {
        /// <summary>
        /// Projects a BulkCommand to the object in its Command field, with no cast or check, so a
        /// null Command comes back as null.
        /// </summary>
        internal object SelectCommand(BulkCommand command)
        {
            return command.Command;
        }
    }

    /// <summary>
    /// AddValue casts each object to T0 before adding it. A value of another type throws
    /// InvalidCastException, and a value the set's comparer already holds is not added again.
    /// </summary>
    private sealed class SortState<T0>
    {
        public SortedSet<T0> Values;
        public Action<object> Adder;

        internal void AddValue(object value)
        {
            Values.Add((T0)value);
        }
    }

    /// <summary>
    /// Maps a name/value pair to the property registered under the pair's key in Source. The value
    /// half of the pair is ignored.
    /// </summary>
    private sealed class ColumnPropertyResolver
    {
        public BulkCommand Source;
        public Func<KeyValuePair<string, object>, EdmProperty> KeySelector;

        internal EdmProperty ResolveProperty(KeyValuePair<string, object> pair)
        {
            return Source.PropertiesByName[pair.Key];
        }
    }

    /// <summary>
    /// Resolves properties of Source either from a modification clause or from a name/value pair,
    /// using the same PropertiesByName lookup for both.
    /// </summary>
    private sealed class ClauseColumnResolver
    {
        public BulkCommand Source;
        public Func<DbModificationClause, EdmProperty> ClauseSelector;

        /// <summary>
        /// Expects a DbSetClause whose Property is a DbPropertyExpression. Other clause shapes
        /// throw InvalidCastException, and an unknown name throws from the PropertiesByName lookup.
        /// </summary>
        internal EdmProperty ResolveClauseProperty(DbModificationClause clause)
        {
            return Source.PropertiesByName[((DbPropertyExpression)((DbSetClause)clause).Property).Property.Name];
        }

        /// <summary>
        /// Only the key of the pair is used, exactly as in ColumnPropertyResolver.ResolveProperty.
        /// </summary>
        internal EdmProperty ResolveKeyProperty(KeyValuePair<string, object> pair)
        {
            return Source.PropertiesByName[pair.Key];
        }
    }

    /// <summary>
    /// IsDifferentName is true for every property whose Name differs from the stored Property's
    /// Name, so as a filter it keeps all but same-named properties. The string comparison is
    /// ordinal and case-sensitive, so "Id" and "ID" count as different.
    /// </summary>
    private sealed class ColumnCandidate
    {
        public EdmProperty Property;

        internal bool IsDifferentName(EdmProperty property)
        {
            return property.Name != Property.Name;
        }
    }

    /// <summary>
    /// Same lookup as ColumnPropertyResolver: the pair's key selects the property in Source and the
    /// value is ignored.
    /// </summary>
    private sealed class KeyedPropertyResolver
    {
        public BulkCommand Source;
        public Func<KeyValuePair<string, object>, EdmProperty> KeySelector;

        internal EdmProperty ResolveProperty(KeyValuePair<string, object> pair)
        {
            return Source.PropertiesByName[pair.Key];
        }
    }

    /// <summary>
    /// Row i of Table belongs to Commands[i], so Commands needs at least as many entries as Table
    /// has rows, or the list indexer throws ArgumentOutOfRangeException. Results must implement
    /// IList, because each pair is added through that cast.
    /// </summary>
    private sealed class InsertContext
    {
        public Dictionary<string, int> ColumnOrdinals;
        public DataTable Table;
        public List<BulkCommand> Commands;
        public bool SkipConversion;
        public Dictionary<string, Type> ColumnTypes;
        public object Results;
        public Dictionary<int, object> ResultsByKey;

        /// <summary>
        /// Walks columns in the outer loop and rows in the inner one, so Results is filled column
        /// by column. With 2 columns and 3 rows the order is column A rows 0, 1, 2, then column B
        /// rows 0, 1, 2. For each cell, getUnmodifiedMemberValue picks the item from the command by
        /// the column's ordinal, and createGeneratedValuePair joins that item with the row value.
        /// </summary>
        internal void ReadRows()
        {
            foreach (KeyValuePair<string, int> column in ColumnOrdinals)
            {
                for (int rowIndex = 0; rowIndex < Table.Rows.Count; rowIndex++)
                {
                    DataRow row = Table.Rows[rowIndex];
                    BulkCommand command = Commands[rowIndex];
                    object item = AsyncFieldLoader.getUnmodifiedMemberValue.Invoke(command.Command, column.Value);
                    // The row is read by column name, so every key of ColumnOrdinals must name a
                    // column of Table. DBNull values pass through unchanged.
                    object value = row[column.Key];

                    // Conversion applies only to non-null values whose column has a recorded type.
                    // Any recorded type other than DbGeometry and HierarchyIdType.Value is parsed as
                    // DbGeography, so ColumnTypes must list only spatial columns.
                    if (SkipConversion && value != DBNull.Value)
                    {
                        Type columnType;
                        if (ColumnTypes.TryGetValue(column.Key, out columnType))
                        {
                            if (columnType == typeof(DbGeometry))
                            {
                                value = DbGeometry.FromText(value.ToString());
                            }
                            else if (columnType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                value = EntityFrameworkManager.ParseHierarchyId.Value.Invoke(value.ToString());
                            }
                            else
                            {
                                value = DbGeography.FromText(value.ToString());
                            }
                        }
                    }

                    object result = AsyncFieldLoader.createGeneratedValuePair.Invoke(item, value);
                    ((IList)Results).Add(result);

                    // Any index other than -1 is recorded. Dictionary.Add runs here without a
                    // ContainsKey check, so a second item reporting the same index throws
                    // ArgumentException.
                    int index = AsyncFieldLoader.getIndexFunc.Invoke(item);
                    if (index != -1)
                    {
                        ResultsByKey.Add(index, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Takes the same inputs as InsertContext plus Source and KeyOrdinals. Its ReadRows copies
    /// values in two passes, computed columns first and key columns after. The resolve methods
    /// repeat ClauseColumnResolver's lookups against Source.
    /// </summary>
    private sealed class StoreGeneratedRowMaterializer
    {
        public BulkCommand Source;
        public Dictionary<string, int> ColumnOrdinals;
        public DataTable Table;
        public List<BulkCommand> Commands;
        public bool SkipConversion;
        public Dictionary<string, Type> ColumnTypes;
        public object Results;
        public Dictionary<int, object> ResultsByKey;
        public Dictionary<string, int> KeyOrdinals;
        public Func<DbModificationClause, EdmProperty> ClauseSelector;

        internal EdmProperty ResolveClauseProperty(DbModificationClause clause)
        {
            return Source.PropertiesByName[((DbPropertyExpression)((DbSetClause)clause).Property).Property.Name];
        }

        internal EdmProperty ResolveKeyProperty(KeyValuePair<string, object> pair)
        {
            return Source.PropertiesByName[pair.Key];
        }

        /// <summary>
        /// Results gets one entry per row for every column visited in either pass. A computed
        /// column that is also listed in KeyOrdinals is therefore added twice. Example: 3 rows, one
        /// computed column and one key column give 6 entries, the 3 computed ones first.
        /// </summary>
        internal void ReadRows()
        {
            foreach (KeyValuePair<string, int> column in ColumnOrdinals)
            {
                // Source.Properties is indexed by the same ordinal as ColumnOrdinals. Only computed columns are
                // copied in this pass, and key columns follow in the second loop.
                if (!Source.Properties[column.Value].IsStoreGeneratedComputed)
                {
                    continue;
                }

                for (int rowIndex = 0; rowIndex < Table.Rows.Count; rowIndex++)
                {
                    DataRow row = Table.Rows[rowIndex];
                    BulkCommand command = Commands[rowIndex];
                    object item = AsyncFieldLoader.getUnmodifiedMemberValue.Invoke(command.Command, column.Value);
                    object value = row[column.Key];

                    // Same conversion rule as InsertContext.ReadRows: it applies only when
                    // SkipConversion is true, the value is not DBNull and ColumnTypes holds the
                    // column.
                    if (SkipConversion && value != DBNull.Value)
                    {
                        Type columnType;
                        if (ColumnTypes.TryGetValue(column.Key, out columnType))
                        {
                            if (columnType == typeof(DbGeometry))
                            {
                                value = DbGeometry.FromText(value.ToString());
                            }
                            else if (columnType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                value = EntityFrameworkManager.ParseHierarchyId.Value.Invoke(value.ToString());
                            }
                            else
                            {
                                value = DbGeography.FromText(value.ToString());
                            }
                        }
                    }

                    object result = AsyncFieldLoader.createGeneratedValuePair.Invoke(item, value);
                    ((IList)Results).Add(result);

                    int index = AsyncFieldLoader.getIndexFunc.Invoke(item);
                    if (index != -1 && !ResultsByKey.ContainsKey(index))
                    {
                        ResultsByKey.Add(index, value);
                    }
                }
            }

            // Key columns are copied whether or not they are store-generated computed. Every entry
            // of KeyOrdinals is visited.
            foreach (KeyValuePair<string, int> column in KeyOrdinals)
            {
                for (int rowIndex = 0; rowIndex < Table.Rows.Count; rowIndex++)
                {
                    DataRow row = Table.Rows[rowIndex];
                    BulkCommand command = Commands[rowIndex];
                    object item = AsyncFieldLoader.getUnmodifiedMemberValue.Invoke(command.Command, column.Value);
                    object value = row[column.Key];

                    if (SkipConversion && value != DBNull.Value)
                    {
                        Type columnType;
                        if (ColumnTypes.TryGetValue(column.Key, out columnType))
                        {
                            if (columnType == typeof(DbGeometry))
                            {
                                value = DbGeometry.FromText(value.ToString());
                            }
                            else if (columnType == EntityFrameworkManager.HierarchyIdType.Value)
                            {
                                value = EntityFrameworkManager.ParseHierarchyId.Value.Invoke(value.ToString());
                            }
                            else
                            {
                                value = DbGeography.FromText(value.ToString());
                            }
                        }
                    }

                    object result = AsyncFieldLoader.createGeneratedValuePair.Invoke(item, value);
                    ((IList)Results).Add(result);

                    // As in the computed pass, an index that pass already recorded keeps its
                    // first value.
                    int index = AsyncFieldLoader.getIndexFunc.Invoke(item);
                    if (index != -1 && !ResultsByKey.ContainsKey(index))
                    {
                        ResultsByKey.Add(index, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same predicate as ColumnCandidate.IsDifferentName: true for every property whose Name is not
    /// ordinally equal to the stored one.
    /// </summary>
    private sealed class ExcludedPropertyMatcher
    {
        public EdmProperty Property;

        internal bool IsDifferentName(EdmProperty property)
        {
            return property.Name != Property.Name;
        }
    }

    /// <summary>
    /// AddCommand casts each command's Command object to T0 before adding it. A mismatched type
    /// throws InvalidCastException, and an object the comparer already holds leaves the set
    /// unchanged.
    /// </summary>
    private sealed class ResultCommandCollector<T0>
    {
        public SortedSet<T0> Values;
        public Action<BulkCommand> Adder;

        internal void AddCommand(BulkCommand command)
        {
            Values.Add((T0)command.Command);
        }
    }

    /// <summary>
    /// ConnectionOpened records that this executor opened the connection. ScopeTransaction holds a
    /// transaction begun here. Both keep their defaults when the connection was already open or no
    /// transaction was started.
    /// </summary>
    private sealed class BulkOperationExecutor
    {
        public AsyncFieldLoader Owner;
        public bool ConnectionOpened;
        public DbContextTransaction ScopeTransaction;

        /// <summary>
        /// Options are layered first, then the timeout is filled in, then the connection is chosen
        /// and opened, and a transaction is attached last. A Connection set by any options source
        /// ends the call early, so that connection is neither opened nor enlisted here.
        /// </summary>
        internal void ConfigureOperation(GarbeNia.BulkOperation operation)
        {
            // Connection and Transaction are cleared first so that a non-null Connection at the
            // check below can only come from ApplyBulkOperationOptions, the global builder or the per-call callback. The
            // callback runs last, so its settings win.
            operation.Connection = null;
            operation.Transaction = null;
            DbContextExtensions.ApplyBulkOperationOptions(operation, Owner.dbContext);

            if (EntityFrameworkManager.BulkOperationBuilder != null)
            {
                EntityFrameworkManager.BulkOperationBuilder.Invoke(operation);
            }

            if (Owner.bulkOperationCallback != null)
            {
                Owner.bulkOperationCallback.Invoke(operation);
            }

            // Only an unset BatchTimeout is filled in, from the larger of 120, the context
            // CommandTimeout and the connection's ConnectionTimeout. Example: CommandTimeout 30
            // and ConnectionTimeout 15 give 120, while CommandTimeout 300 gives 300.
            if (operation.BatchTimeout == 0)
            {
                int? commandTimeout = Owner.dbContext.Database.CommandTimeout;
                if (commandTimeout.HasValue)
                {
                    if (commandTimeout.Value != 0)
                    {
                        operation.BatchTimeout = Math.Max(120, commandTimeout.Value);
                        operation.BatchTimeout = Math.Max(operation.BatchTimeout, Owner.dbContext.Database.Connection.ConnectionTimeout);
                    }
                    else
                    {
                        // A context CommandTimeout of 0 leaves BatchTimeout at 0 and sets
                        // ResetTimeout instead. A null CommandTimeout changes neither.
                        operation.ResetTimeout = true;
                    }
                }
            }

            if (operation.Connection != null)
            {
                return;
            }

            // The context connection may be a wrapper recognized by its type name. Each recognized
            // wrapper is replaced by the connection it wraps, but only when that inner connection
            // is a SqlConnection, checked by type or by type name.
            DbConnection contextConnection = Owner.dbContext.Database.Connection;
            string connectionTypeName = contextConnection.GetType().FullName;

            bool isGlimpse = contextConnection.GetType().Name == "GlimpseDbConnection"
                && ConnectionUnwrapper2.UnwrapConnection(contextConnection) is SqlConnection;

            bool isMiniProfiler = false;
            if (connectionTypeName.Contains("StackExchange.Profiling.Data.ProfiledDbConnection"))
            {
                DbConnection wrappedConnection = ConnectionUnwrapper2.UnwrapConnection(contextConnection);
                string wrappedTypeName = wrappedConnection == null ? null : wrappedConnection.GetType().Name;
                isMiniProfiler = wrappedTypeName == "SqlConnection";
            }

            bool isHibernatingProfiler = connectionTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture)
                && ConnectionUnwrapper2.UnwrapConnection(contextConnection) is SqlConnection;

            // The checks are exclusive and tried in this order. Each wrapper pairs its unwrapped
            // connection with its matching transaction unwrapper, and a connection that matched
            // none is used as it is, with the context's transaction.
            if (isGlimpse)
            {
                operation.Connection = ConnectionUnwrapper2.UnwrapConnection(contextConnection);
                if (Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database) != null)
                {
                    operation.Transaction = TransactionHelper.UnwrapGlimpseTransaction(Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database));
                }
            }
            else if (isHibernatingProfiler)
            {
                operation.Connection = ConnectionUnwrapper2.UnwrapConnection(contextConnection);
                if (Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database) != null)
                {
                    operation.Transaction = TransactionHelper.UnwrapProfiledTransaction(Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database));
                }
            }
            else if (isMiniProfiler)
            {
                operation.Connection = ConnectionUnwrapper2.UnwrapConnection(contextConnection);
                if (Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database) != null)
                {
                    operation.Transaction = TransactionHelper.GetWrappedTransaction(Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database));
                }
            }
            else
            {
                operation.Connection = contextConnection;
                operation.Transaction = Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database);
            }

            // ConnectionOpened is set before OpenConnection is called, so it is already true if
            // opening throws.
            if (operation.Connection.State == ConnectionState.Closed)
            {
                ConnectionOpened = true;
                DbContextExtensions.OpenConnection(operation.Connection, Owner.dbContext);
            }

            // A transaction is set up here only when none was found and UseInternalTransaction is
            // true. This branch always returns, so the ambient enlistment at the end of the method
            // is skipped.
            if (operation.Transaction == null)
            {
                if (operation.UseInternalTransaction)
                {
                    Transaction currentTransaction = Transaction.Current;
                    if (currentTransaction != null)
                    {
                        // An enlistment failure of any kind is swallowed, and the code falls back
                        // to DatabaseExtensions.BeginTransaction, the same call used when there is no ambient transaction.
                        try
                        {
                            operation.Connection.EnlistTransaction(currentTransaction);
                        }
                        catch
                        {
                            ScopeTransaction = Z.EntityFramework.Extensions.DatabaseExtensions.BeginTransaction(Owner.dbContext.Database, operation.TransactionIsolationLevel);
                        }
                    }
                    else
                    {
                        // Opens a transaction at the operation's isolation level. The lines below
                        // take it from the context through GetDbTransaction and unwrap it the same
                        // way as an existing one.
                        ScopeTransaction = Z.EntityFramework.Extensions.DatabaseExtensions.BeginTransaction(Owner.dbContext.Database, operation.TransactionIsolationLevel);
                    }

                    if (isGlimpse)
                    {
                        operation.Transaction = TransactionHelper.UnwrapGlimpseTransaction(Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database));
                        return;
                    }

                    if (isHibernatingProfiler)
                    {
                        operation.Transaction = TransactionHelper.UnwrapProfiledTransaction(Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database));
                        return;
                    }

                    if (isMiniProfiler)
                    {
                        operation.Transaction = TransactionHelper.GetWrappedTransaction(Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database));
                        return;
                    }

                    // After a successful enlistment, ScopeTransaction stays null and Transaction
                    // is whatever the context reports.
                    operation.Transaction = Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(Owner.dbContext.Database);
                    return;
                }
            }

            // Reached when a transaction was already found or UseInternalTransaction is false. A
            // current ambient transaction is enlisted here with no fallback, so a failure to
            // enlist propagates to the caller.
            Transaction ambientTransaction = Transaction.Current;
            if (ambientTransaction != null)
            {
                operation.Connection.EnlistTransaction(ambientTransaction);
            }
        }
    }

    /// <summary>
    /// Groups an owner with a result object and an index-to-value map, the same field types that
    /// InsertContext and StoreGeneratedRowMaterializer write to.
    /// </summary>
    private sealed class BatchSaveState
    {
        public AsyncFieldLoader Owner;
        public object Results;
        public Dictionary<int, object> ResultsByKey;
    }

    private sealed partial class CommandContextPair
    {
        /// <summary>
        /// Pairs an untyped key and item type with the BatchSaveState they belong to.
        /// </summary>
        public object Key;
        public object ItemType;
        public BatchSaveState Context;
    }
}
