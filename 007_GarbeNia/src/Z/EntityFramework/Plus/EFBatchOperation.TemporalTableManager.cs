using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity;

namespace Z.EntityFramework.Plus
{
    /// <summary>(Only available in EF6) A manager for temporal tables.</summary>
    /// <remarks>2016-07-01.</remarks>
    public static class TemporalTableManager
    {
        /// <summary>
        /// Static, so the switch applies to every context and thread in the process. It defaults to
        /// false.
        /// </summary>
        private static bool _disableDateTimeParameter = false;

        /// <summary>Gets or sets a value indicating whether the disable date time parameter.</summary>
        /// <remarks>2016-07-01.</remarks>
        public static bool DisableDateTimeParameter
        {
            get
            {
                return _disableDateTimeParameter;
            }
            // The setter has no lock, so a change made while other threads run batch operations
            // may be seen late by them.
            set
            {
                _disableDateTimeParameter = value;
            }
        }
    }
}
