/*
 * Stores exception message texts for the EF Core extensions as public static fields. Entries
 * containing {0} or {1} are format templates that callers fill in. Two of the entries also take
 * text from GarbeNia.ExceptionMessage when the class initializes.
 */
using System;

namespace Z.EntityFramework.Extensions.EFCore
{
    public static class ExceptionMessageCore
    {
        #region EF Core

        public static string Unsupported_InMemory = "This options is not yet available for InMemory provider.";
        public static string Unsupported_Provider = "The provider is not supported yet: '{0}." + GarbeNia.ExceptionMessage.PleaseReportTheIssue30();
        /// <summary>
        /// Expects two format arguments; the direct-type variant below takes only one.
        /// </summary>
        public static string Unexpected_EntityType = "Oops! The Entity Type could not be found for the type '{0}' or '{1}'.";
        public static string Unexpected_EntityTypeDirectType = "Oops! The Entity Type could not be found for the type '{0}'.";
        public static string Unexpected_ClientSideEvaluation = "Oops! The current query contains a client-side evaluation. The query must contain an expression that can be converted on server-side (into a SQL).";

        /// <summary>
        /// Template taking one SourceName argument.
        /// </summary>
        public static string Unexpected_FoundMoreThanOneProperty = "Oops! More than one column has been found with the SourceName '{0}' for the ColumnAddOrUpdate options.";

        public static string AppendPleaseReportError = GarbeNia.ExceptionMessage.PleaseReportTheIssue23();

        #endregion
    }
}
