/*
 * Holds mutable option flags and one StringBuilder; three public properties simply read and write
 * internal fields, so internal code can set the same state directly.
 */
using System.Text;

namespace GarbeNia
{
    public class InternalOptions
    {
        public bool DoNotUse_IsBulkUpdate = false;

        internal bool skipInsertFlag = false;

        public bool SkipInsertForInternalFeatures
        {
            get { return this.skipInsertFlag; }
            set { this.skipInsertFlag = value; }
        }
        /// <summary>
        /// Exposed publicly through AutoMapOutputIdentity further down; false unless set.
        /// </summary>
        internal bool autoMapIdentityFlag = false;

        /// <summary>
        /// Starts null; ToCopyTableName hands out this same builder, so every caller shares and can
        /// mutate it.
        /// </summary>
        internal StringBuilder copyTableNameBuilder;

        public StringBuilder ToCopyTableName
        {
            get { return this.copyTableNameBuilder; }
            set { this.copyTableNameBuilder = value; }
        }

        private bool _IsBulkUpdateFromSynchronizeSoftDelete = false;

        public bool IsBulkUpdateFromSynchronizeSoftDelete
        {
            get { return this._IsBulkUpdateFromSynchronizeSoftDelete; }
            set { this._IsBulkUpdateFromSynchronizeSoftDelete = value; }
        }

        public bool AutoMapOutputIdentity
        {
            get { return this.autoMapIdentityFlag; }
            set { this.autoMapIdentityFlag = value; }
        }
    }
}
