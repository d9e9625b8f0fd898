/*
 * Contract exposing one read-only InternalAdvanced value typed only as object.
 */
using GarbeNia;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

internal interface PendingItem {
    object InternalAdvanced {
        get;
    }
}
