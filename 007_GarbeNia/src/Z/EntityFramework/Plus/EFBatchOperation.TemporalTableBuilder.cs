using System;

namespace Z.EntityFramework.Plus
{
    /// <summary>A temporal table builder.</summary>
    /// <remarks>2016-07-05.</remarks>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    public class TemporalTableBuilder<T> : TemporalTableBuilder
    {
        /// <summary>Gets a key.</summary>
        /// <remarks>2016-07-05.</remarks>
        /// <returns>The key.</returns>
        public override string GetKey()
        {
            // The key holds the filter kind and both dates, so a change to any of them gives a
            // different key. The dates use the current culture's default text form, so equal
            // values only give equal keys under the same culture.
            return $"TemporalTableBuilder;{typeof(T)};{FilterKind};{StartDateTime};{EndDateTime}";
        }

        /// <summary>Gets a type of.</summary>
        /// <remarks>2016-07-05.</remarks>
        /// <returns>The type of.</returns>
        public override Type GetTypeOf()
        {
            return typeof(T);
        }
    }
}
