/*
 * Lazily attaches one ContextSettings object to each DbContext without keeping the context alive,
 * as the table holds its keys weakly.
 */
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

#nullable disable

internal static class ContextSettingsStore
{
  internal static ConditionalWeakTable<DbContext, ContextSettings> ContextTable { get; set; } = new ConditionalWeakTable<DbContext, ContextSettings>();

  internal static ContextSettings GetOrCreateSettings(this DbContext context)
  {
    ContextSettings dataContext;
    // A context seen before gets its existing settings, so repeated calls share one instance.
    if (!ContextTable.TryGetValue(context, out dataContext))
    {
      dataContext = new ContextSettings();
      ContextTable.Add(context, dataContext);
    }
    return dataContext;
  }
}
