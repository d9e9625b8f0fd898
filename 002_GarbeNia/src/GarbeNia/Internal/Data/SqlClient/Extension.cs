/*
 * Copies a provider parameter into a new one created by the command, through the provider's
 * non-public CloneHelper method.
 */
using System.Data.Common;
using System.Reflection;
using GarbeNia.Internal;

namespace GarbeNia.Internal.Data.SqlClient
{
    public static class Extension
    {
        public static DbParameter Clone(this DbParameter @this, DbCommand command)
        {
            var destination = command.CreateParameter();

            var type = destination.GetType();

            var methodInfo = type.GetMethodCore("CloneHelper", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] {type}, null);

            // Runs CloneHelper on the source with the destination as argument; a null methodInfo
            // throws here.
            methodInfo.Invoke(@this, new[] { destination });

            return destination;
        }
    }
}
