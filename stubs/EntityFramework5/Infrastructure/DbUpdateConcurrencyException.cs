// Stand-in for Entity Framework 5's DbUpdateConcurrencyException, raised for an optimistic concurrency failure.
namespace System.Data.Entity.Infrastructure
{
    public class DbUpdateConcurrencyException : DbUpdateException
    {
        public DbUpdateConcurrencyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
