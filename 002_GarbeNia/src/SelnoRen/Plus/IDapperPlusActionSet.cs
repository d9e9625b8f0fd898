namespace SelnoRen.Plus;

/// <summary>
/// Interface DapperPlusActionSet
/// </summary>
/// <typeparam name="TEntity">The type of the entity.</typeparam>
/// <seealso cref="BaseDapperPlusActionSet" />
public interface IDapperPlusActionSet<out TEntity>
{
    /// <summary>
    /// Creates the dapper action.
    /// </summary>
    /// <typeparam name="T1">The type of the t1.</typeparam>
    /// <typeparam name="T2">The type of the t2.</typeparam>
    /// <param name="mapperKey">The mapper key.</param>
    /// <param name="actionKind">Kind of the action.</param>
    /// <param name="selectors">The selectors.</param>
    /// <returns>SelnoRen.Plus.DapperPlusActionSet&lt;T2&gt;.</returns>
    DapperPlusActionSet<T2> CreateDapperAction<T1, T2>(string mapperKey, DapperPlusActionKind actionKind,
        params System.Func<T1, T2>[] selectors);

    /// <summary>
    /// Creates the dapper action.
    /// </summary>
    /// <typeparam name="T1">The type of the 1.</typeparam>
    /// <param name="actionKind">Kind of the action.</param>
    /// <param name="action">The action.</param>
    /// <returns>IDapperPlusActionSet&lt;IEnumerable&lt;T1&gt;&gt;.</returns>
    IDapperPlusActionSet<System.Collections.Generic.IEnumerable<T1>> CreateDapperAction<T1>(
        DapperPlusActionKind actionKind, System.Action<T1> action);

    /// <summary>
    /// Creates the dapper for one to one action but with only one entity instead of a list.
    /// </summary>
    /// <typeparam name="T1">The type of the 1.</typeparam>
    /// <param name="actionKind">Kind of the action.</param>
    /// <param name="action">The action.</param>
    /// <returns>IDapperPlusActionSet&lt;T1&gt;.</returns>
    IDapperPlusActionSet<T1> CreateDapperActionOneToOne<T1>(DapperPlusActionKind actionKind, System.Action<T1> action);

    /// <summary>
    /// Adds the action.
    /// </summary>
    /// <typeparam name="T">The type used by the selectors.</typeparam>
    /// <param name="mapperKey">The mapper key.</param>
    /// <param name="actionKind">Kind of the action.</param>
    /// <param name="selectors">The selectors.</param>
    void AddAction<T>(string mapperKey, DapperPlusActionKind actionKind, params System.Func<T, object>[] selectors);

    /// <summary>
    /// Adds the action.
    /// </summary>
    /// <typeparam name="T">The type of the entities.</typeparam>
    /// <param name="actionKind">Kind of the action.</param>
    /// <param name="entities">The entities.</param>
    /// <param name="forEachAction">For each action.</param>
    void AddAction<T>(DapperPlusActionKind actionKind, System.Collections.Generic.IEnumerable<T> entities,
        System.Action<T> forEachAction);
}
