/*
 * A subclass of BulkOperationRunner that adds only an empty constructor.
 */
using System.Data.Common;
using GarbeNia;

namespace GarbeNia {
    internal class OracleConnectionHelper : BulkOperationRunner {
        public OracleConnectionHelper()
        {
            
        }
    }
}
