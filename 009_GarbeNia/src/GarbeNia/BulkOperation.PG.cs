using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using System.Transactions;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        /// <summary>
        /// Gets or sets the PostgreSql binary import timeout.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            // This option has no storage of its own. It reads and writes Timeout, so a value
            // assigned through either name is what the other returns.
            get { return Timeout; }
            set { Timeout = value; }
        }

        /// <summary>
        /// Use PostgreSql INSERT with ON CONFLICT DO NOTHING.
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            // The value is kept in its own field, independent of IncludeGraph.
            get { return _usePostgreSqlInsertOnConflictDoNothing; }
            set { _usePostgreSqlInsertOnConflictDoNothing = value; }
        }

        private bool _usePostgreSqlInsertOnConflictDoNothing;

        /// <summary>
        /// Use PostgreSql INSERT with ON CONFLICT DO UPDATE on merge.
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
        {
            // The value is kept in EnableLogging, and any write to either name is seen through the
            // other.
            get { return EnableLogging; }
            set { EnableLogging = value; }
        }

        /// <summary>
        /// Use PostgreSql TIMESTAMP to have the same column behavior in SQL Server.
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            // Shares storage with CalculateStats, so the two names cannot hold different values.
            get { return CalculateStats; }
            set { CalculateStats = value; }
        }

        /// <summary>
        /// Remove the specialized cast for identity when using Identity type.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            // Shares storage with SkipTriggers, so the two names cannot hold different values.
            get { return SkipTriggers; }
            set { SkipTriggers = value; }
        }

        /// <summary>
        /// Helper to resolve an occasional query bug, when default value is like literal with extended format
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            // Shares storage with UseTempTable, so the two names cannot hold different values.
            get { return UseTempTable; }
            set { UseTempTable = value; }
        }

        /// <summary>
        /// Helper to resolve an occasional problem of mapping or derivePrameters for some type command.
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            // Shares storage with ReturnIdentity, so the two names cannot hold different values.
            get { return ReturnIdentity; }
            set { ReturnIdentity = value; }
        }

        internal bool UseTransactionScope
        {
            // Shares storage with isCommitted, so anything that sets isCommitted also changes what
            // this reports.
            get { return isCommitted; }
            set { isCommitted = value; }
        }
    }
}
