using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    /// <summary>A hook run with the command of a hooked query just before it executes.</summary>
    public interface IQueryHook
    {
        void Execute(DbCommand command, DbContext context);
    }
}
