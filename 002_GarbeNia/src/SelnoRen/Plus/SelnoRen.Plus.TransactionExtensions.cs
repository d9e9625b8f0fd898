using GarbeNia;
using System.Threading;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SelnoRen.Plus
{
    /// <summary>Represents extension for transaction with Dapper Plus.</summary>
    public static partial class DapperPlusExtensions
    {
        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="tableName">The table name which will be created.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable<T>(this System.Data.IDbConnection connection, string tableName) where T : class
        {
            // Only whitespace-free emptiness is rejected. A name made of spaces passes this check.
            // Overloads that omit the name pass null on purpose and skip this guard.
            if (string.IsNullOrEmpty(tableName))
                throw new System.Exception("Oops! The table name cannot be null or empty.");

            // The null binds to the items-collection overload, the one that also takes the name
            // and the CreateTableType. A null collection here means the
            // table comes from T alone.
            return CreateTable<T>(connection, null, tableName,
                CreateTableType.Permanent);
        }


        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="items">Items used to create the table based on items properties.</param>
        /// <param name="tableName">The table name which will be created.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable<T>(this System.Data.IDbConnection connection,
            System.Collections.Generic.IEnumerable<T> items, string tableName) where T : class
        {
            // This is the same guard as the items-less overload. Both public name-taking generic
            // methods must reject an empty name before forwarding.
            if (string.IsNullOrEmpty(tableName))
                throw new System.Exception("Oops! The table name cannot be null or empty.");

            // This call always creates a permanent table when a name is given. A temporary table
            // needs the overloads that take CreateTableType.
            return CreateTable<T>(connection, items, tableName, CreateTableType.Permanent);
        }

        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="createTableType">Type of the create table.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable<T>(this System.Data.IDbConnection connection,
            CreateTableType createTableType) where T : class
        {
            // Both nulls go to the four-argument overload, as its items and its name.
            // The table comes from T alone.
            return CreateTable<T>(connection, null, null,
                createTableType);
        }

        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="items">Items used to create the table based on items properties.</param>
        /// <param name="createTableType">Type of the create table.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable<T>(this System.Data.IDbConnection connection,
            System.Collections.Generic.IEnumerable<T> items, CreateTableType createTableType)
            where T : class
        {
            // A null name is deliberate here, since these overloads never require a table name.
            return CreateTable<T>(connection, items, null,
                createTableType);
        }

        #region Type

        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="type">Type of the create table.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable(this System.Data.IDbConnection connection, System.Type type)
        {
            // The runtime binder is used because T is known only at run time. An empty List of the
            // given type lets the dynamic call below infer T and reach the generic overload.
            // MakeGenericType throws if the type cannot be a List element, such as an open generic
            // or a pointer type.
            object? items = System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(type));

            // Because the argument is dynamic, overload resolution happens at run time against the
            // real List type. The string result is also converted at run time, so a binder error
            // shows up here rather than at compile time. The table name is null, so unlike the
            // generic name-taking overloads, no empty-name check applies on this path.
            return CreateTable(connection, (dynamic)items, null, CreateTableType.Permanent);
        }

        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="type">Type of the create table.</param>
        /// <param name="tableName">The table name which will be created.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable(this System.Data.IDbConnection connection, System.Type type,
            string tableName)
        {
            // This builds the same empty typed list as the other Type overloads, so only the
            // type's shape, never any rows, drives the table definition.
            object? items = System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(type));
            // The name is passed through unchecked. The empty-name guard exists only in the
            // generic overloads, so a null or empty name is not rejected here.
            return CreateTable(connection, (dynamic)items, tableName, CreateTableType.Permanent);
        }

        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="type">Type of the create table.</param>
        /// <param name="createTableType">Type of the create table.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable(this System.Data.IDbConnection connection, System.Type type,
            CreateTableType createTableType)
        {
            // An empty list is enough because only the element type is needed for resolution.
            object? items = System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(type));
            // A null name with an explicit table type matches the generic overload taking the type
            // but no name.
            return CreateTable(connection, (dynamic)items, null, createTableType);
        }

        /// <summary>A DbTransaction method used to create a database table.</summary>
        ///
        /// <param name="connection">The extended connection.</param>
        /// <param name="type">Type of the create table.</param>
        /// <param name="tableName">The table name which will be created.</param>
        /// <param name="createTableType">Type of the create table.</param>
        ///
        /// <returns>The script of create table that was executed.</returns>
        public static string CreateTable(this System.Data.IDbConnection connection, System.Type type,
            string tableName, CreateTableType createTableType)
        {
            // This is the same empty-list step as above. Every Type overload must keep building
            // List of the type, or the dynamic call loses the inferred T.
            object? items = System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(type));
            // Both the name and the table type flow straight into the generic overload, with no
            // validation at this level.
            return CreateTable(connection, (dynamic)items, tableName, createTableType);
        }

        #endregion Type

        /// <summary>A DbTransaction method used to execute asynchronously an action with the fonctionnality
        /// of Dapper Plus.</summary>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="asyncAction">The async action to execute.</param>
        /// <param name="cancellationToken">A token that allows to cancel the async operation.</param>
        ///
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static System.Threading.Tasks.Task BulkActionAsync(this System.Data.IDbTransaction transaction,
            System.Action<DapperPlusActionSet<object>> asyncAction,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Every set built here uses the shared default context and is typed to object, so the
            // action can mix entity types on the one transaction.
            var actionSet = new DapperPlusActionSet<object>(
                DapperPlusManager.DefaultContext,
                transaction, cancellationToken);
            // The action set is built on the caller's thread before Task.Run. A constructor
            // failure therefore throws synchronously rather than faulting the task. If the token
            // is already cancelled when the work would start, the action never runs and the task
            // ends cancelled. Exceptions thrown inside the action surface only when the returned
            // task is awaited.
            return Task.Run(() => asyncAction(actionSet), cancellationToken);
        }

        #region Delete

        /// <summary>A DbTransaction method used to execute asynchronously a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to delete.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // The cast to string? forces the mapper-key overload. Without it a null could bind as
            // the item of the selector overload, notably when T is string.
            return BulkDeleteAsync<T>(transaction, (string?)null, items);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // A null mapper key means the item type's default mapping is used by the overload that
            // takes a key.
            return BulkDeleteAsync<T>(transaction, (string?)null, item, selectors);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The collection form keeps the selectors, and the mapper key stays null.
            return BulkDeleteAsync<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to delete.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The asynchronous chain ends in an overload taking an explicit context. This method
            // supplies the shared default context.
            return BulkDeleteAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // The single-item variant also goes through the default context, so all asynchronous
            // deletes share one configuration.
            return BulkDeleteAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkDeleteAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The selectors are forwarded unchanged. An empty selectors array is passed through as
            // is.
            return BulkDeleteAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to delete.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // This is the same overload-pinning cast as in the asynchronous version, routing to
            // the mapper-key method.
            return BulkDelete<T>(transaction, (string?)null, items);
        }


        /// <summary>A DbTransaction method used to execute a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // This forwards with a null mapper key, keeping the item and selectors intact.
            return BulkDelete<T>(transaction, (string?)null, item, selectors);
        }


        /// <summary>A DbTransaction method used to execute a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The collection with selectors goes to the mapper-key overload, which builds the set.
            return BulkDelete<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to delete.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The array binds to the constructor that takes a collection, so each element is an
            // item; the single-item constructor does not apply to an array of T.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Delete, items);
        }

        /// <summary>A DbTransaction method used to execute a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // The single-item constructor keeps the item separate from the selectors.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Delete, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a delete operation. This operation use primary key to locate row.
        /// For Dapper, primary key is defined only by the ID convention or attribute [Key].</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to delete.</param>
        /// <param name="selectors">Columns to delete.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkDelete<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // All synchronous deletes build their set from the shared default context and the
            // given transaction.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Delete, items, selectors);
        }

        #endregion Delete

        #region Insert

        /// <summary>A DbTransaction method used to execute asynchronously a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to insert.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // The cast to string? forces the mapper-key insert overload and avoids binding null as
            // an item.
            return BulkInsertAsync<T>(transaction, (string?)null, items);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // A null mapper key means the default mapping for T.
            return BulkInsertAsync<T>(transaction, (string?)null, item, selectors);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkInsertAsync<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to insert.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The shared default context is supplied for the asynchronous insert chain.
            return BulkInsertAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // This single-item insert also runs through the default context.
            return BulkInsertAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkInsertAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The selectors are forwarded unchanged to the overload that takes a context.
            return BulkInsertAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items, selectors);
        }


        /// <summary>A DbTransaction method used to execute a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to insert.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // This pins the mapper-key overload with a null key.
            return BulkInsert<T>(transaction, (string?)null, items);
        }

        /// <summary>A DbTransaction method used to execute a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // This forwards the item and selectors with no mapper key.
            return BulkInsert<T>(transaction, (string?)null, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkInsert<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to insert.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The array binds to the collection constructor, so it is not taken as a single
            // item.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Insert, items);
        }

        /// <summary>A DbTransaction method used to execute a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // The single item is kept apart from its selectors.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Insert, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a insert operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to insert.</param>
        /// <param name="selectors">Columns to insert.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkInsert<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The set is built on the default context and the caller's transaction.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Insert, items, selectors);
        }

        #endregion Insert

        #region Merge

        /// <summary>A DbTransaction method used to execute asynchronously a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to merge.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // The cast to string? forces the mapper-key merge overload.
            return BulkMergeAsync<T>(transaction, (string?)null, items);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // A null mapper key means the default mapping for T.
            return BulkMergeAsync<T>(transaction, (string?)null, item, selectors);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkMergeAsync<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to merge.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The shared default context is supplied for the asynchronous merge chain.
            return BulkMergeAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // This single-item merge also runs through the default context.
            return BulkMergeAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkMergeAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The selectors are forwarded unchanged.
            return BulkMergeAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items, selectors);
        }


        /// <summary>A DbTransaction method used to execute a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to merge.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // This pins the mapper-key overload with a null key.
            return BulkMerge<T>(transaction, (string?)null, items);
        }

        /// <summary>A DbTransaction method used to execute a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // This forwards the item and selectors with no mapper key.
            return BulkMerge<T>(transaction, (string?)null, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkMerge<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to merge.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The array binds to the collection constructor rather than the single-item one.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Merge, items);
        }

        /// <summary>A DbTransaction method used to execute a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // The single item is kept apart from its selectors.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Merge, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a merge operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to merge.</param>
        /// <param name="selectors">Columns to merge.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkMerge<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The set is built on the default context and the caller's transaction.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Merge, items, selectors);
        }

        #endregion Merge

        #region Synchronize

        /// <summary>A DbTransaction method used to execute asynchronously a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // The cast to string? forces the mapper-key synchronize overload.
            return BulkSynchronizeAsync<T>(transaction, (string?)null, items);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // A null mapper key means the default mapping for T.
            return BulkSynchronizeAsync<T>(transaction, (string?)null, item, selectors);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkSynchronizeAsync<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The shared default context is supplied for the asynchronous synchronize chain.
            return BulkSynchronizeAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // This single-item synchronize also runs through the default context.
            return BulkSynchronizeAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The selectors are forwarded unchanged.
            return BulkSynchronizeAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items, selectors);
        }


        /// <summary>A DbTransaction method used to execute a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // This pins the mapper-key overload with a null key.
            return BulkSynchronize<T>(transaction, (string?)null, items);
        }

        /// <summary>A DbTransaction method used to execute a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // This forwards the item and selectors with no mapper key.
            return BulkSynchronize<T>(transaction, (string?)null, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkSynchronize<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The array binds to the collection constructor, so it is not taken as a single
            // item.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Synchronize, items);
        }

        /// <summary>A DbTransaction method used to execute a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="item">The items to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this System.Data.IDbTransaction transaction,
            string? mapperKey, T item, params System.Func<T, object?>[] selectors)
        {
            // The single item is kept apart from its selectors.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Synchronize, item, selectors);
        }

        /// <summary>A DbTransaction method used to execute a synchronize operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to synchronize.</param>
        /// <param name="selectors">Columns to synchronize.</param>
        ///
        /// <returns>DapperPlusActionSet.</returns>
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // The set is built on the default context and the caller's transaction.
            return new DapperPlusActionSet<T>(DapperPlusManager.DefaultContext,
                transaction, mapperKey, DapperPlusActionKind.Synchronize, items, selectors);
        }

        #endregion Synchronize

        #region Update

        /// <summary>A DbTransaction method used to execute asynchronously a update operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The items to update.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this System.Data.IDbTransaction transaction, params T[] items)
        {
            // The cast to string? forces the mapper-key update overload.
            return BulkUpdateAsync<T>(transaction, (string?)null, items);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a update operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="item">The item to update.</param>
        /// <param name="selectors">Columns to update.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this System.Data.IDbTransaction transaction,
            T item, params System.Func<T, object?>[] selectors)
        {
            // A null mapper key means the default mapping for T.
            return BulkUpdateAsync<T>(transaction, (string?)null, item, selectors);
        }


        /// <summary>A DbTransaction method used to execute asynchronously a update operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="items">The item to update.</param>
        /// <param name="selectors">Columns to update.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this System.Data.IDbTransaction transaction,
            System.Collections.Generic.IEnumerable<T> items, params System.Func<T, object?>[] selectors)
        {
            // This forwards the collection and selectors with no mapper key.
            return BulkUpdateAsync<T>(transaction, (string?)null, items, selectors);
        }

        /// <summary>A DbTransaction method used to execute asynchronously a update operation.</summary>
        ///
        /// <exception cref="ArgumentNullException"/>
        ///
        /// <param name="transaction">The transaction associated with the action.</param>
        /// <param name="mapperKey">The mapper key used to find the PropMapper associated with the item type.</param>
        /// <param name="items">The items to update.</param>
        ///
        /// <returns>DapperPlusActionSetForAsync.</returns>
        public static System.Threading.Tasks.Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this System.Data.IDbTransaction transaction, string? mapperKey,
            params T[] items)
        {
            // The shared default context is supplied for the asynchronous update chain.
            return BulkUpdateAsync<T>(transaction, DapperPlusManager.DefaultContext, mapperKey, items);
        }

        #endregion
    }
}
