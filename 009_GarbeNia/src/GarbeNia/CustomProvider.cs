/*
 * Stores a ProviderType together with three optional delegates that act on a DbCommand: one takes
 * a bool, one takes an int and returns an int, and one takes an int. The class only holds and
 * exposes these delegates and never calls them. Each delegate stays null until a caller assigns
 * it, so any code that invokes one must check for null first.
 */
using System;
using System.Data.Common;

namespace GarbeNia
{
    using System;

    public class CustomProvider
    {
        internal ProviderType Provider;
        private Action<DbCommand, bool> _SetBindByName;
        private Func<DbCommand, int, int> _ExecuteArray;
        private Action<DbCommand, int> _SetArrayBindCount;

        public CustomProvider(ProviderType provider)
        {
            Provider = provider;
        }

        public Action<DbCommand, bool> SetBindByName
        {
            get
            {
                return _SetBindByName;
            }
            set
            {
                _SetBindByName = value;
            }
        }

        public Func<DbCommand, int, int> ExecuteArray
        {
            get
            {
                return _ExecuteArray;
            }
            set
            {
                _ExecuteArray = value;
            }
        }

        public Action<DbCommand, int> SetArrayBindCount
        {
            get
            {
                return _SetArrayBindCount;
            }
            set
            {
                _SetArrayBindCount = value;
            }
        }
    }
}
