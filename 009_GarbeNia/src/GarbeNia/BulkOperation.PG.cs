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
            // The value is kept in UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting.
            get { return UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting; }
            set { UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetting = value; }
        }

        /// <summary>
        /// Use PostgreSql TIMESTAMP to have the same column behavior in SQL Server.
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            // Kept in UsePostgreSqlTimeZoneSetting.
            get { return UsePostgreSqlTimeZoneSetting; }
            set { UsePostgreSqlTimeZoneSetting = value; }
        }

        /// <summary>
        /// Remove the specialized cast for identity when using Identity type.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            // Kept in DisablePostgreSqlSpecializedCastForIdentitySetting.
            get { return DisablePostgreSqlSpecializedCastForIdentitySetting; }
            set { DisablePostgreSqlSpecializedCastForIdentitySetting = value; }
        }

        /// <summary>
        /// Helper to resolve an occasional query bug, when default value is like literal with extended format
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            // Kept in UsePostgreSqlGetInformationSchema2Setting.
            get { return UsePostgreSqlGetInformationSchema2Setting; }
            set { UsePostgreSqlGetInformationSchema2Setting = value; }
        }

        /// <summary>
        /// Helper to resolve an occasional problem of mapping or derivePrameters for some type command.
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            // Kept in UsePostgreSqlUnprepareSetting.
            get { return UsePostgreSqlUnprepareSetting; }
            set { UsePostgreSqlUnprepareSetting = value; }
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
