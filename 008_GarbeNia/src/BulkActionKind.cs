/*
 * Ten ordered levels, Level0 through Level9, with default underlying values 0 to 9.
 */
using GarbeNia;
using System.Data.Common;

using Expression = System.Linq.Expressions.Expression;

internal enum BulkActionKind {
    Level0,
    Level1,
    Level2,
    Level3,
    Level4,
    Level5,
    Level6,
    Level7,
    Level8,
    Level9,
}
