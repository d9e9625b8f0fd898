using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// Allow to set custom database provider specific methods.
    /// </summary>
    public class CustomProvider
    {
        /// <summary>
        /// The vendor this instance was created for. It is set once in the constructor and is never
        /// changed by the shown code.
        /// </summary>
        internal ProviderType Provider;

        /// <summary>
        /// The three delegates stay null until the caller assigns them. Code that reads them must
        /// handle an unset hook.
        /// </summary>
        private System.Action<DbCommand, bool> setBindByName;
        /// <summary>
        /// Takes the prepared command and an int, and returns an int. The meaning of both ints is
        /// left to the caller-supplied function.
        /// </summary>
        private System.Func<DbCommand, int, int> executeArray;
        private System.Action<DbCommand, int> setArrayBindCount;

        /// <summary>
        /// Initiate instance
        /// </summary>
        public CustomProvider(ProviderType provider)
        {
            Provider = provider;
        }

        /// <summary>
        /// Action that set the bind by name property of the database command instance.
        /// </summary>
        public System.Action<DbCommand, bool> SetBindByName
        {
            get { return setBindByName; }
            set { setBindByName = value; }
        }

        /// <summary>
        /// Function that executes the prepared database command for Array Bulk Copy.
        /// </summary>
        public System.Func<DbCommand, int, int> ExecuteArray
        {
            get { return executeArray; }
            set { executeArray = value; }
        }

        /// <summary>
        /// Action that set the array bind count property of the database command instance for Array Bulk Copy.
        /// </summary>
        public System.Action<DbCommand, int> SetArrayBindCount
        {
            get { return setArrayBindCount; }
            set { setArrayBindCount = value; }
        }
    }
}
