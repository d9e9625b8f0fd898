using System;
using System.Collections.Generic;

namespace Z.Expressions.CodeCompiler
{
    /// <summary>Represents the fake anonymous type.</summary>
    public class FakeAnonymousType
    {
        /// <summary>Gets the value.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="name">The name.</param>
        /// <returns>The value.</returns>
        public T GetValue<T>(String name)
        {
            // This throws KeyNotFoundException for an unknown name and InvalidCastException when
            // the stored value is not a T.
            return (T)this.Properties[name];
        }

        /// <summary>Adds a.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public void Add<T>(String name, T value)
        {
            // Dictionary.Add throws on a duplicate name, so each property can be added only once.
            this.Properties.Add(name, value);
        }

        /// <summary>The properties.</summary>
        public Dictionary<String, Object> Properties = new Dictionary<String, Object>();
    }
}
