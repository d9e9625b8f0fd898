#nullable enable
namespace Z.EntityFramework.Plus
{
  /// <summary>A temporal table manager.</summary>
  public static class TemporalTableManager
  {
    /// <summary>
    /// Process-wide flag shared by every context and thread, with no locking, so set it once at
    /// startup before queries are built.
    /// </summary>
    private static bool disableDateTimeParameter;

    /// <summary>
    /// Gets or sets a value indicating whether the date parameter should be applied at the query
    /// data or at the query level.
    /// </summary>
    /// <value>true if disable date time parameter, false if not.</value>
    public static bool DisableDateTimeParameter
    {
      get => TemporalTableManager.disableDateTimeParameter;
      set => TemporalTableManager.disableDateTimeParameter = value;
    }
  }
}
