namespace SelnoRen.Plus;

// IDapperPlusActionSet allow to describe the object action for a specific action type.

/// <summary>
/// Interface DapperPlusActionSetForAsync
/// </summary>
/// <typeparam name="TEntity">The type of the entity.</typeparam>
/// <seealso cref="BaseDapperPlusActionSet" />
public interface IDapperPlusActionSetForAsync<out TEntity>
{
    /// <summary>
    /// Creates an action with the defined selectors for the asynchronous chain.
    /// </summary>
    /// <typeparam name="T1">The type used by the selectors.</typeparam>
    /// <typeparam name="T2">The type of action.</typeparam>
    /// <param name="mapperKey">The configuration name to use in the action.</param>
    /// <param name="actionKind">The action to execute.</param>
    /// <param name="selectors">The selectors to use to get data to execute the action.</param>
    /// <returns>DapperPlusActionSetForAsync&lt;T2&gt;.</returns>
    DapperPlusActionSetForAsync<T2> CreateDapperAction<T1, T2>(string mapperKey, DapperPlusActionKind actionKind,
        params System.Func<T1, T2>[] selectors);

    /// <summary>
    /// Creates an action for the asynchronous chain.
    /// </summary>
    /// <typeparam name="T1">The type used for the action.</typeparam>
    /// <param name="actionKind">The action to execute.</param>
    /// <param name="action">The action to use to get data to execute the action.</param>
    /// <returns>IDapperPlusActionSetForAsync&lt;IEnumerable&lt;T1&gt;&gt;.</returns>
    IDapperPlusActionSetForAsync<System.Collections.Generic.IEnumerable<T1>> CreateDapperAction<T1>(
        DapperPlusActionKind actionKind, System.Action<T1> action);

    /// <summary>
    /// Creates an action using one to one objects for the asynchronous chain.
    /// </summary>
    /// <typeparam name="T1">The type used for the action.</typeparam>
    /// <param name="actionKind">The action to execute.</param>
    /// <param name="action">The action to use to get data to execute the action.</param>
    /// <returns>IDapperPlusActionSetForAsync&lt;T1&gt;.</returns>
    IDapperPlusActionSetForAsync<T1> CreateDapperActionOneToOne<T1>(DapperPlusActionKind actionKind,
        System.Action<T1> action);

    /// <summary>
    /// Adds a new action to this set
    /// using the specified selectors and action name.
    /// </summary>
    /// <typeparam name="T">The type used for the selectors.</typeparam>
    /// <param name="mapperKey">The configuration name to use in the action.</param>
    /// <param name="actionKind">The action to execute.</param>
    /// <param name="selectors">The selectors to use to get data for the action.</param>
    void AddAction<T>(string mapperKey, DapperPlusActionKind actionKind, params System.Func<T, object>[] selectors);

    /// <summary>
    /// Adds a new action to this set
    /// using the specified entities.
    /// </summary>
    /// <typeparam name="T">The type of the entities to use in the action.</typeparam>
    /// <param name="actionKind">The action to execute.</param>
    /// <param name="entities">The entities used for the action.</param>
    /// <param name="forEachAction">For each action.</param>
    void AddAction<T>(DapperPlusActionKind actionKind, System.Collections.Generic.IEnumerable<T> entities,
        System.Action<T> forEachAction);

    /// <summary>
    /// Gets the internal BaseDapperPlusActionSet
    /// </summary>
    /// <returns>BaseDapperPlusActionSet.</returns>
    BaseDapperPlusActionSet GetInternalBaseDapperPlusActionSet();
}
