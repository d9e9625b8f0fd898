// Stand-in behind the plain SqlServer add-on of CAP (not served): there is no database
// to prepare, so the tables it names are never made.
using System.Threading;
using System.Threading.Tasks;

namespace DotNetCore.CAP.Persistence
{
    public class PlainStorageInitializer : IStorageInitializer
    {
        public Task InitializeAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public string GetPublishedTableName()
        {
            return "cap.published";
        }

        public string GetReceivedTableName()
        {
            return "cap.received";
        }

        public string GetLockTableName()
        {
            return "cap.lock";
        }
    }
}
