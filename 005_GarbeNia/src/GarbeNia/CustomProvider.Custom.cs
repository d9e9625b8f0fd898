/*
 * Carries a ProviderType plus three optional delegate hooks that act on a DbCommand and that
 * callers assign after construction. Each property is a plain accessor over its backing field, so
 * a hook that was never set reads as null and must be checked before it is invoked.
 */
using System.Data.Common;

namespace GarbeNia
{
    public class CustomProvider
    {
        /// <summary>
        /// Assigned only by the constructor in this class; internal, so only code in the same
        /// assembly can read or change it.
        /// </summary>
        internal ProviderType Provider;

        public CustomProvider(ProviderType provider)
        {
            Provider = provider;
        }


        private System.Action<System.Data.Common.DbCommand, bool> setBindByName;
        public System.Action<System.Data.Common.DbCommand, bool> SetBindByName
        {
            get
            {
                return setBindByName;
            }
            set
            {
                setBindByName = value;
            }
        }

        private System.Func<System.Data.Common.DbCommand, int, int> executeArray;

        /// <summary>
        /// Takes a command and an int and returns an int; what those values mean is up to the
        /// delegate assigned.
        /// </summary>
        public System.Func<System.Data.Common.DbCommand, int, int> ExecuteArray
        {
            get
            {
                return executeArray;
            }
            set
            {
                executeArray = value;
            }
        }


        private System.Action<System.Data.Common.DbCommand, int> setArrayBindCount;

        public System.Action<System.Data.Common.DbCommand, int> SetArrayBindCount
        {
            get
            {
                return setArrayBindCount;
            }
            set
            {
                setArrayBindCount = value;
            }
        }
    }
}
