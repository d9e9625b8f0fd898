/*
 * Binds an EntityDatabase to a DbContext; each CreateConnectionContainer call returns a new
 * EntityConnectionContainer over that context's connection and transaction.
 */
using System.Data.Entity;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Database modifications
/// </summary>
/// <seealso cref="Z.EntityFramework.Extensions.EntityDatabase" />
public class SqlCeDatabase : EntityDatabase
{
  public SqlCeDatabase(DbContext context)
  {
    this.Context = context;
  }

  public EntityConnectionContainer CreateConnectionContainer()
  {
    return new EntityConnectionContainer(this.Context);
  }
}
