using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// The connection of a context for a raw command: opened when it is closed, and closed again
    /// on dispose only when this container opened it.
    /// </summary>
    public class EntityConnectionContainer : IDisposable
    {
        private bool isOpenedHere;

        public EntityConnectionContainer(DbContext context)
        {
            Context = context;
            Connection = context.Database.Connection;
        }

        public DbContext Context { get; private set; }

        public DbConnection Connection { get; private set; }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public DbCommand CreateCommand()
        {
            return Connection.CreateCommand();
        }

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            if (Connection.State == ConnectionState.Closed)
            {
                await Connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                isOpenedHere = true;
            }
        }

        public void Dispose()
        {
            if (isOpenedHere)
            {
                Connection.Close();
                isOpenedHere = false;
            }
        }
    }
}
