using System;
using System.Data.Entity;
using System.Data.Objects;

//
// DbContext extension/helper methods.
//
public static partial class DbContextExtensions
{
    #region Public Extension Methods

    /// <summary>
    /// Gets the DbContext attached to an ObjectContext, or creates one that wraps it.
    /// </summary>
    /// <param name="this">The ObjectContext.</param>
    /// <returns>Returns the attached DbContext, or a new DbContext that does not own the ObjectContext.</returns>
    public static System.Data.Entity.DbContext GetOrCreateDbContext(this ObjectContext @this)
    {
        System.Data.Entity.DbContext dbContext;

        if (!TryGetDbContext(@this, out dbContext))
        {
            // Passing false leaves ownership with the caller, so disposing this wrapper does not
            // dispose the ObjectContext.
            dbContext = new System.Data.Entity.DbContext(@this, false);
        }

        return dbContext;
    }

    /// <summary>
    /// Walks the type hierarchy of the context up to ObjectContext.
    /// </summary>
    /// <param name="this">The ObjectContext.</param>
    /// <returns>Returns the ObjectContext type reached in the hierarchy.</returns>
    public static Type GetRealType(this ObjectContext @this)
    {
        var type = @this.GetType();

        // Every ObjectContext instance derives from ObjectContext, so the walk always ends before
        // BaseType becomes null. A null argument throws at GetType.
        while (type != typeof(ObjectContext))
        {
            // For example, a subclass of a subclass of ObjectContext takes two steps.
            type = type.BaseType;
        }

        return type;
    }

    #endregion
}
