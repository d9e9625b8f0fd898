// Stand-in for Entity Framework 5's DbEntityValidationResult: the data-annotation errors of one entity.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace System.Data.Entity.Validation
{
    public class DbEntityValidationResult
    {
        public DbEntityValidationResult(DbEntityEntry entry, IEnumerable<ValidationResult> validationErrors)
        {
            Entry = entry;
            ValidationErrors = validationErrors.ToList();
        }

        public DbEntityEntry Entry { get; private set; }

        public ICollection<ValidationResult> ValidationErrors { get; private set; }

        public bool IsValid
        {
            get { return ValidationErrors.Count == 0; }
        }

        internal static DbEntityValidationResult Validate(DbEntityEntry entry)
        {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(entry.Entity, new ValidationContext(entry.Entity, null, null), results, true);
            return new DbEntityValidationResult(entry, results);
        }
    }
}
