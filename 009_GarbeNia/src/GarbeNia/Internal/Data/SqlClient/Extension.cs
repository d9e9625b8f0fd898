/*
 * Clones a parameter for the given command. It creates a new parameter from that command, looks up
 * a non-public CopyTo(DbParameter) method on the new parameter's type, or else a non-public
 * CloneHelper taking that type, and invokes it on the source parameter to copy its settings
 * across.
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
            var paramClone = command.CreateParameter();
            var copyTo = paramClone.GetType().GetMethodCore("CopyTo", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DbParameter) }, null);
            if (copyTo != null)
                copyTo.Invoke(@this, new object[] { paramClone });
            else
            {
                copyTo = paramClone.GetType().GetMethodCore("CloneHelper", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { paramClone.GetType() }, null);
                copyTo.Invoke(@this, new object[] { paramClone });
            }

            return paramClone;
        }
    }
}
