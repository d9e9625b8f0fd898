using System.Collections.Concurrent;
using System.Data.Common;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// Represents the base class for a query hook action.
    /// </summary>
    public abstract class BaseQueryHookAction
    {
        /// <summary>
        /// Gets the hook key.
        /// </summary>
        /// <returns>The hook key.</returns>
        public abstract string GetKey();

        /// <summary>
        /// Gets the type of query object type to hook.
        /// </summary>
        /// <returns>The type of query object type to hook.</returns>
        public abstract System.Type GetTypeOf();
    }

    /// <summary>
    /// Represents the base class for a command executing action.
    /// </summary>
    public abstract class InterceptorCommandExecutingBuilder : BaseQueryHookAction
    {
        /// <summary>
        /// Gets or sets a delegate to call when a command is executing.
        /// </summary>
        /// <value>A delegate called when a command is executing.</value>
        public System.Action<DbCommand>? Action { get; set; }
    }

    /// <summary>
    /// Represents a command executing action for the specified context type.
    /// </summary>
    /// <typeparam name="T">The context type concerned by the action.</typeparam>
    public class InterceptorCommandExecutingBuilder<T> : InterceptorCommandExecutingBuilder
    {
        /// <summary>
        /// Gets the hook key.
        /// </summary>
        /// <returns>The hook key.</returns>
        public override string GetKey()
        {
            // The key combines the context type with the hash of the delegate's method, so two
            // hooks bound to the same method on one context type share a key. Action must be set
            // before this is called, or it throws.
            return $"InterceptorCommandExecuting;{typeof(T)};{Action!.Method.GetHashCode()}";
        }

        /// <summary>
        /// Gets the type of query object type to hook.
        /// </summary>
        /// <returns>The type of query object type to hook.</returns>
        public override System.Type GetTypeOf()
        {
            // The context type this hook applies to, taken from T.
            return typeof(T);
        }
    }
}
