// Stand-in for Entity Framework 5's internal InternalContext: the object 009_GarbeNia reaches through
// DbContext._internalContext and Database._internalContext by reflection. It holds the owner in _owner
// (read from the base type) and offers WrapUpdateException and GetObjectContextWithoutDatabaseInitialization.
using System.Configuration;
using System.Data.Entity.Infrastructure;
using System.Data.Objects;

namespace System.Data.Entity.Internal
{
    internal abstract class InternalContext : IDisposable
    {
        private readonly DbContext _owner;

        protected InternalContext(DbContext owner)
        {
            _owner = owner;
        }

        public DbContext Owner
        {
            get { return _owner; }
        }

        public abstract ObjectContext ObjectContext { get; }

        public ObjectContext GetObjectContextWithoutDatabaseInitialization()
        {
            return ObjectContext;
        }

        /// <summary>The exception SaveChanges raises for a store update failure.</summary>
        public Exception WrapUpdateException(UpdateException updateException)
        {
            if (updateException is OptimisticConcurrencyException)
            {
                return new DbUpdateConcurrencyException(updateException.Message, updateException);
            }
            return new DbUpdateException(updateException.Message, updateException);
        }

        public int SaveChanges(bool detectChanges)
        {
            try
            {
                return ObjectContext.SaveChanges(detectChanges ? SaveOptions.DetectChangesBeforeSave | SaveOptions.AcceptAllChangesAfterSave : SaveOptions.AcceptAllChangesAfterSave);
            }
            catch (UpdateException ex)
            {
                throw WrapUpdateException(ex);
            }
        }

        public abstract void Dispose();

        /// <summary>"name=X" is read from the configuration file; anything else is an entity connection string.</summary>
        internal static string ResolveConnectionString(string nameOrConnectionString)
        {
            var name = nameOrConnectionString.StartsWith("name=", StringComparison.OrdinalIgnoreCase) ? nameOrConnectionString.Substring(5).Trim() : null;
            if (name == null)
            {
                return nameOrConnectionString;
            }
            var setting = ConfigurationManager.ConnectionStrings[name];
            if (setting == null)
            {
                throw new InvalidOperationException("No connection string named '" + name + "' could be found in the application config file.");
            }
            return setting.ConnectionString;
        }
    }
}
