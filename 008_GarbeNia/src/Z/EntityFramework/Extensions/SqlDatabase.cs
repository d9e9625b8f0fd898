/*
 * Binds an EntityDatabase to a DbContext, exposes its connection and transaction as SQL Server
 * types, and creates a new EntityConnectionContainer per call.
 */
using System.Data.Entity;
using System.Data.SqlClient;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Database modifications
/// </summary>
/// <seealso cref="Z.EntityFramework.Extensions.EntityDatabase" />
public class SqlDatabase : EntityDatabase
{
  public SqlDatabase(DbContext context)
  {
    this.Context = context;
  }

  /// <summary>
  /// The cast throws InvalidCastException when the context's connection is not a SqlConnection.
  /// </summary>
  public SqlConnection Connection => (SqlConnection)this.Context.Database.Connection;

  public SqlTransaction Transaction => DatabaseExtensions.GetTransaction<SqlTransaction>(this.Context.Database);

  public EntityConnectionContainer CreateConnectionContainer()
  {
    return new EntityConnectionContainer(this.Context);
  }
}
