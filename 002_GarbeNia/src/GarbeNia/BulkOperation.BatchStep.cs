/*
 * Declares an internal enum nested in the partial BulkOperation class, with five consecutive
 * steps.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using System.Transactions;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        internal enum BatchStep
        {
            /// <summary>
            /// Explicit values pin the numbering at zero through four, so reordering the members
            /// cannot change their numbers.
            /// </summary>
            First = 0,
            Second = 1,
            Third = 2,
            Fourth = 3,
            Fifth = 4
        }
    }
}
