// Stand-in for Entity Framework 5's DbEntityValidationException.
using System.Collections.Generic;
using System.Linq;

namespace System.Data.Entity.Validation
{
    public class DbEntityValidationException : DataException
    {
        public DbEntityValidationException(string message, IEnumerable<DbEntityValidationResult> entityValidationResults)
            : base(message)
        {
            EntityValidationErrors = entityValidationResults.ToList();
        }

        public IEnumerable<DbEntityValidationResult> EntityValidationErrors { get; private set; }
    }
}
