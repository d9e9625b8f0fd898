// Stand-in for Entity Framework 5's DbContextConfiguration: the two switches SaveChanges reads.
namespace System.Data.Entity.Infrastructure
{
    public class DbContextConfiguration
    {
        internal DbContextConfiguration()
        {
            AutoDetectChangesEnabled = true;
            ValidateOnSaveEnabled = true;
        }

        public bool AutoDetectChangesEnabled { get; set; }

        public bool ValidateOnSaveEnabled { get; set; }
    }
}
