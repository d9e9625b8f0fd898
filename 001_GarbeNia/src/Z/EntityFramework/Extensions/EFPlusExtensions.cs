/*
 * Extension on any IQueryable that passes the source, the action and both out parameters to
 * QueryExtensions.CaptureRelationalCommand and returns its IRelationalCommand.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

namespace Z.EntityFramework.Extensions
{
    public static class EFPlusExtensions
    {
        public static IRelationalCommand EFPlusCreateCommand(this IQueryable source, Action<IQueryable> action, out RelationalQueryContext queryContext, out object compiledQuery)
        {
            // Nothing is checked here, so how a null source or action is handled depends on the
            // callee.
            return QueryExtensions.CaptureRelationalCommand(source, action, out queryContext, out compiledQuery);
        }
    }
}
