using System;

// ReSharper disable once CheckNamespace
namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// BaseQueryHookAction.
    /// </summary>
    public abstract class BaseQueryHookAction
    {
        /// <summary>Gets the key.</summary>
        /// <returns>The key.</returns>
        public abstract string GetKey();

        /// <summary>Determines whether the object is of the associated type.</summary>
        /// <param name="type">The type.</param>
        /// <returns>true if of, false if not.</returns>
        public abstract bool IsOf(Type type);
    }
}
