using System;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// CustomProvider object
    /// </summary>
    public class CustomProvider
    {
        /// <summary>
        /// Engine this provider targets; set once by the constructor and read only inside the
        /// library.
        /// </summary>
        internal ProviderType Provider;
        private Action<DbCommand, bool> mSetBindByName;
        private Func<DbCommand, int, int> mExecuteArray;
        private Action<DbCommand, int> mSetArrayBindCount;

        /// <summary>
        /// CustomProvider construcor
        /// </summary>
        /// <param name="provider">A provider type value from GarbeNia.ProviderType</param>
        public CustomProvider(ProviderType provider)
        {
            Provider = provider;
        }

        /// <summary>
        /// Action to SetBindByName
        /// </summary>
        public Action<DbCommand, bool> SetBindByName
        {
            get
            {
                return mSetBindByName;
            }
            set
            {
                mSetBindByName = value;
            }
        }

        /// <summary>
        /// Func to ExecuteArray
        /// </summary>
        public Func<DbCommand, int, int> ExecuteArray
        {
            get
            {
                return mExecuteArray;
            }
            set
            {
                mExecuteArray = value;
            }
        }

        /// <summary>
        /// Action to SetArrayBindCount
        /// </summary>
        public Action<DbCommand, int> SetArrayBindCount
        {
            get
            {
                return mSetArrayBindCount;
            }
            set
            {
                mSetArrayBindCount = value;
            }
        }
    }
}
