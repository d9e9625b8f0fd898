using System;

namespace Z.EntityFramework.Plus
{
    /// <summary>A table hint builder.</summary>
    /// <remarks>2016-05-01.</remarks>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    public class TableHintBuilder<T> : TableHintBuilder
    {
        /// <summary>Gets a key.</summary>
        /// <remarks>2016-05-01.</remarks>
        /// <returns>The key.</returns>
        public override string GetKey()
        {
            // The key joins the entity type with both hint settings, so builders for the same type
            // but different hints get different keys. typeof(T) prints its full type name, which
            // keeps types from different namespaces apart.
            return $"TableHint;{typeof(T)};{Hint};{SqlServerTableHint}";
        }

        /// <summary>Gets a type of.</summary>
        /// <remarks>2016-05-01.</remarks>
        /// <returns>The type of.</returns>
        public override Type GetTypeOf()
        {
            return typeof(T);
        }
    }
}
