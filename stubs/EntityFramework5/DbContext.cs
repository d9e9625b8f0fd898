// Stand-in for Entity Framework 5's System.Data.Entity.DbContext (EntityFramework.dll 5 is not served here).
// A Database-First context over the real ObjectContext of System.Data.Entity: only the members that
// 009_GarbeNia calls, plus the private _internalContext field it reads by reflection.
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Internal;
using System.Data.Entity.Validation;
using System.Data.Objects;
using System.Linq;

namespace System.Data.Entity
{
    public class DbContext : IDisposable, IObjectContextAdapter
    {
        private readonly InternalContext _internalContext;
        private readonly Dictionary<Type, object> _sets = new Dictionary<Type, object>();

        static DbContext()
        {
            SchemaResources.Register();
        }

        /// <summary>A context on an entity connection string, or on "name=X" read from the configuration file.</summary>
        public DbContext(string nameOrConnectionString)
            : this(new ObjectContext(InternalContext.ResolveConnectionString(nameOrConnectionString)), true)
        {
        }

        public DbContext(ObjectContext objectContext, bool dbContextOwnsObjectContext)
        {
            _internalContext = new EagerInternalContext(this, objectContext, dbContextOwnsObjectContext);
            Database = new Database(_internalContext);
            ChangeTracker = new DbChangeTracker(_internalContext);
            Configuration = new DbContextConfiguration();
        }

        public Database Database { get; private set; }

        public DbChangeTracker ChangeTracker { get; private set; }

        public DbContextConfiguration Configuration { get; private set; }

        ObjectContext IObjectContextAdapter.ObjectContext
        {
            get { return _internalContext.ObjectContext; }
        }

        public virtual DbSet<TEntity> Set<TEntity>() where TEntity : class
        {
            object set;
            if (!_sets.TryGetValue(typeof(TEntity), out set))
            {
                set = new DbSet<TEntity>(_internalContext);
                _sets[typeof(TEntity)] = set;
            }
            return (DbSet<TEntity>)set;
        }

        public DbEntityEntry Entry(object entity)
        {
            ObjectStateEntry entry;
            _internalContext.ObjectContext.ObjectStateManager.TryGetObjectStateEntry(entity, out entry);
            return entry == null ? null : new DbEntityEntry(_internalContext, entity);
        }

        /// <summary>The data-annotation errors of the added and modified entities.</summary>
        public IEnumerable<DbEntityValidationResult> GetValidationErrors()
        {
            return _internalContext.ObjectContext.ObjectStateManager
                .GetObjectStateEntries(EntityState.Added | EntityState.Modified)
                .Where(x => !x.IsRelationship && x.Entity != null)
                .Select(x => DbEntityValidationResult.Validate(new DbEntityEntry(_internalContext, x.Entity)));
        }

        public virtual int SaveChanges()
        {
            return _internalContext.SaveChanges(Configuration.AutoDetectChangesEnabled);
        }

        public void Dispose()
        {
            _internalContext.Dispose();
        }
    }
}
