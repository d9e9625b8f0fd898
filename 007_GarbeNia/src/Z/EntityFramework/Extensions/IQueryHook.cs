using System.Data.Common;
using System.Data.Entity;

namespace Z.EntityFramework.Extensions
{
    /// <summary>A hook run on the command of a query just before the command executes.</summary>
    public interface IQueryHook
    {
        void Execute(DbCommand command, DbContext context);
    }
}
