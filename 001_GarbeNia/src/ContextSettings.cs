/*
 * Per-context settings: an on/off flag and a list of factories that each take a DbContext.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

#nullable disable

internal class ContextSettings
{
  public bool IsEnabled { get; set; }
  public List<Func<DbContext, object>> Providers { get; set; } = new List<Func<DbContext, object>>();
}
