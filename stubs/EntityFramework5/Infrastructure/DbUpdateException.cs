// Stand-in for Entity Framework 5's DbUpdateException, raised by SaveChanges for a store update failure.
namespace System.Data.Entity.Infrastructure
{
    public class DbUpdateException : DataException
    {
        public DbUpdateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
