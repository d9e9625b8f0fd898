using System;
using System.Data.Common;

// ReSharper disable once CheckNamespace
namespace Z.EntityFramework.Plus
{
    /// <summary>An interceptor command executing class builder.</summary>
    /// <seealso cref="BaseQueryHookAction" />
    public abstract class InterceptorCommandExecutingBuilder : BaseQueryHookAction
    {
        /// <summary>Gets or sets the action.</summary>
        /// <value>The action.</value>
        public Action<DbCommand> Action { get; set; }
    }

    /// <summary>An interceptor command executing class builder.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <seealso cref="InterceptorCommandExecutingBuilder" />
    public class InterceptorCommandExecutingBuilder<T> : InterceptorCommandExecutingBuilder
    {
        /// <summary>Gets the key.</summary>
        /// <returns>The key.</returns>
        public override string GetKey()
        {
            // The key combines T with the hash of the delegate's method. Two builders for the same
            // type and method share a key, even when their closures capture different state. A
            // null Action throws here.
            return $"InterceptorCommandExecuting;{typeof(T)};{Action.Method.GetHashCode()}";
        }

        /// <summary>Determines whether the object is of the associated type.</summary>
        /// <param name="type">The type.</param>
        /// <returns>true if of, false if not.</returns>
        public override bool IsOf(Type type)
        {
            // True when T is the given type or derives from or implements it, so a hook for a base
            // type covers T.
            return type.IsAssignableFrom(typeof(T));
        }
    }
}
