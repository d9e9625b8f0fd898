using System;

namespace Z.EntityFramework.Plus
{
  /// <summary>A temporal table builder.</summary>
  /// <typeparam name="T">Entity type.</typeparam>
  public class TemporalTableBuilder<T> : TemporalTableBuilder
  {
    /// <summary>Gets the key.</summary>
    /// <returns>The key.</returns>
    public override string GetKey()
    {
      // The key joins the entity type, filter kind and both bounds, so builders differing in any
      // of them never share a cached entry.
      return $"TemporalTableBuilder;{typeof (T)};{this.FilterKind};{this.StartDateTime};{this.EndDateTime}";
    }

    /// <summary>Query if this object is of.</summary>
    /// <param name="type">The type.</param>
    /// <returns>true if of, false if not.</returns>
    public override bool IsOf(Type type) => type.IsAssignableFrom(typeof (T));
  }
}
