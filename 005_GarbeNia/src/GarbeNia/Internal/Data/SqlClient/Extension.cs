/*
 * Copies a DbParameter into a new parameter created by the given command, using a non-public copy
 * method found by reflection.
 */
using System.Data.Common;
using System.Reflection;

namespace GarbeNia.Internal.Data.SqlClient
{
    public static class Extension
    {
        public static DbParameter Clone(this DbParameter @this, DbCommand command)
        {
            var parameter = command.CreateParameter();
            var method = CoreExtensions.GetMethodCore(parameter.GetType(), "CopyTo",
                BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DbParameter) }, null);
            if (method != null)
            {
                // The method is looked up on the new parameter's type but invoked on the source,
                // so the source must be of that provider type. If neither CopyTo nor CloneHelper
                // exists, the Invoke on null throws.
                method.Invoke(@this, new object[] { parameter });
            }
            else
            {
                method = CoreExtensions.GetMethodCore(parameter.GetType(), "CloneHelper",
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { parameter.GetType() }, null);
                method.Invoke(@this, new object[] { parameter });
            }

            return parameter;
        }
    }
}
