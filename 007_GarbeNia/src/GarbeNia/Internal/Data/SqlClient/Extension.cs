using System.Data.Common;
using System.Reflection;
using GarbeNia.Internal;

namespace GarbeNia.Internal.Data.SqlClient
{
    public static class Extension
    {
        /// <summary>
        /// Copies the settings of this parameter into a new one created by the command's provider.
        /// This relies on a private CloneHelper instance method that takes the concrete parameter
        /// type.
        /// </summary>
        public static DbParameter Clone(this DbParameter @this, DbCommand command)
        {
            DbParameter parameter = command.CreateParameter();

            MethodInfo cloneHelper =
                parameter.GetType()
                 .GetMethodCore(
                    "CloneHelper",
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { parameter.GetType() },
                    null);

            // The method is looked up on the new parameter's type but invoked on the source, so
            // the source must be compatible with that type. A provider without it gets the
            // common parameter settings copied.
            if (cloneHelper != null)
            {
                cloneHelper.Invoke(@this, new object[] { parameter });
            }
            else
            {
                InterceptionContextFactory.Clone(parameter, @this);
            }

            return parameter;
        }
    }
}
