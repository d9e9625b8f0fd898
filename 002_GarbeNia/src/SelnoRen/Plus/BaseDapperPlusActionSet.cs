using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

namespace SelnoRen.Plus;

/// <summary>
/// What every action set shares: where its operations run (context, connection, transaction),
/// the bulk options each operation gets, and the token that cancels them. Run turns one action
/// on a list of entities into a BulkOperation and executes it.
/// </summary>
public class BaseDapperPlusActionSet
{
    public DapperPlusContext Context { get; set; }

    public IDbConnection Connection { get; set; }

    public IDbTransaction Transaction { get; set; }

    public Action<BulkOperation> BulkOptionsBuilder { get; set; }

    public CancellationToken CancellationToken { get; set; }

    /// <summary>Set once the single-item options builder has wrapped BulkOptionsBuilder.</summary>
    internal bool IsBulkOptionsBuilderWrapped;

    internal BaseDapperPlusActionSet(DapperPlusContext context, IDbConnection connection, IDbTransaction transaction)
    {
        Context = context;
        Transaction = transaction;
        Connection = connection ?? transaction?.Connection;
    }

    internal BaseDapperPlusActionSet(BaseDapperPlusActionSet actionSet)
        : this(actionSet.Context, actionSet.Connection, actionSet.Transaction)
    {
        BulkOptionsBuilder = actionSet.BulkOptionsBuilder;
        CancellationToken = actionSet.CancellationToken;
        IsBulkOptionsBuilderWrapped = actionSet.IsBulkOptionsBuilderWrapped;
    }

    /// <summary>
    /// Runs the action on the items, then on what each selector returns for them (an entity, or
    /// a list of entities), grouped by entity type. A closed connection is opened for the run.
    /// </summary>
    internal void Run<T>(string mapperKey, DapperPlusActionKind actionKind, IEnumerable<T> items, Func<T, object>[] selectors)
    {
        var list = items.ToList();

        using (new ConnectionScope(Connection))
        {
            // A list given where one item is expected (the single-item overloads bind a List<T>
            // that way) stands for its elements.
            foreach (var group in Flatten(list.Cast<object>()).GroupBy(x => x.GetType()))
            {
                RunOperation(group.Key, mapperKey, actionKind, group.ToList());
            }

            if (selectors == null)
                return;

            foreach (var selector in selectors)
            {
                var selected = new List<object>();

                foreach (var item in list)
                {
                    selected.Add(selector(item));
                }

                foreach (var group in Flatten(selected).GroupBy(x => x.GetType()))
                {
                    RunOperation(group.Key, mapperKey, actionKind, group.ToList());
                }
            }
        }
    }

    private static IEnumerable<object> Flatten(IEnumerable<object> values)
    {
        foreach (var value in values)
        {
            if (value is IEnumerable elements && !(value is string))
            {
                foreach (var element in elements)
                {
                    if (element != null)
                        yield return element;
                }
            }
            else if (value != null)
            {
                yield return value;
            }
        }
    }

    private void RunOperation<T>(Type entityType, string mapperKey, DapperPlusActionKind actionKind, List<T> items)
    {
        var dbConnection = Connection as DbConnection ?? throw new Exception("Oops! The current InnerConnection is not a DbConnection.");
        var dbTransaction = Transaction as DbTransaction;

        if (Transaction != null && dbTransaction == null)
            throw new Exception("Oops! The current transaction is not a DbTransaction.");

        // The items go in as a list of their own type, so the operation reads the entity type from it.
        var dataSource = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entityType));
        foreach (var item in items)
            dataSource.Add(item);

        var mapper = Context.Entity(entityType, mapperKey);

        using (var bulkOperation = (BulkOperation)Activator.CreateInstance(typeof(BulkOperation<>).MakeGenericType(entityType)))
        {
            bulkOperation._isDapperPlus = true;
            bulkOperation.Connection = dbConnection;
            bulkOperation.Transaction = dbTransaction;
            bulkOperation.DataSource = dataSource;
            bulkOperation.CancellationToken = CancellationToken;

            var tableName = mapper.GetTable();
            if (!string.IsNullOrEmpty(tableName))
                bulkOperation.DestinationTableName = tableName;

            BulkOptionsBuilder?.Invoke(bulkOperation);

            // The first destination table given for a type under a key defines that mapping; the
            // type's default mapping (no key) keeps no table.
            if (mapperKey != null && mapper.TableName == null && !string.IsNullOrEmpty(bulkOperation.DestinationTableName))
                mapper.TableName = bulkOperation.DestinationTableName;

            switch (actionKind)
            {
                case DapperPlusActionKind.Insert:
                    bulkOperation.BulkInsert();
                    break;
                case DapperPlusActionKind.Update:
                    bulkOperation.BulkUpdate();
                    break;
                case DapperPlusActionKind.Delete:
                    bulkOperation.BulkDelete();
                    break;
                case DapperPlusActionKind.Merge:
                    bulkOperation.BulkMerge();
                    break;
                case DapperPlusActionKind.Synchronize:
                    bulkOperation.BulkSynchronize();
                    break;
            }
        }
    }
}
