using System.Data.Entity;

namespace Z.EntityFramework.Extensions
{
    /// <summary>The database of a context, as a provider-specific wrapper sees it.</summary>
    public abstract class EntityDatabase
    {
        public DbContext Context { get; protected set; }
    }
}
