/*
 * Exposes a single read-only untyped object, InternalAdvanced.
 */
using System.Data.Common;
using GarbeNia.Internal;

internal interface ColumnSource
{
    object InternalAdvanced { get; }
}
