using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Reflection;


namespace GarbeNia
{
    /// <summary>
    /// <see cref="BulkOperation"/> is used as the main object to perform Bulk Insert, Bulk Update, Bulk Delete, Bulk Merge or synchronize your data in a SQL Database.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {

        internal enum OperationKind
        {
            None,
            Inserted,
            Updated,
            Deleted,
            Total,
            SoftDeleted
        }

        /// <summary>
        /// Returns member names as a deferred sequence. Because source is dynamic, a null source
        /// makes the GetType call throw instead of returning null.
        /// </summary>
        private IEnumerable<string> GetProperties(dynamic source)
        {
            PropertyInfo[] sourceProperties = source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Properties win: fields are read only when the type has no public instance properties
            // at all. Inherited properties are included.
            if (sourceProperties.Length > 0)
            {
                return sourceProperties.Select(x => x.Name); ;
            }

            // DeclaredOnly limits this to fields declared on the type itself, so inherited public
            // fields are not listed.
            FieldInfo[] sourceFields = source.GetType().GetFields(
                BindingFlags.Instance |
                BindingFlags.DeclaredOnly |
                BindingFlags.Public
                );

            if (sourceFields.Length > 0)
            {
                return sourceFields.Select(x => x.Name); ;
            }


            // A type with neither public instance properties nor declared public fields yields
            // null, not an empty sequence.
            return null;
        }

    }


    #region InternalOptions

    /// <summary>
    /// Options exposed to let users configure Sql Bulk Operations when needed.
    /// </summary>
    public class InternalOptions
    {
        public bool DoNotUse_IsBulkUpdate;

        internal bool SkipInsertFlag;

        internal bool AutoMapOutputIdentityFlag;

        internal System.Text.StringBuilder CopyTableNameBuilder;

        private bool isBulkUpdateFromSynchronizeSoftDelete;

        /// <summary>
        /// Gets or sets a value indicating whether the insert is skipped for internal features.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if skip insert for internal features; otherwise, <c>false</c>.
        /// </value>
        public bool SkipInsertForInternalFeatures
        {
            get { return SkipInsertFlag; }
            set { SkipInsertFlag = value; }
        }


        /// <summary>
        /// Exposes the same StringBuilder instance, so appending through either side changes the
        /// shared name.
        /// </summary>
        public System.Text.StringBuilder ToCopyTableName
        {
            get { return CopyTableNameBuilder; }
            set { CopyTableNameBuilder = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether synchronize is using soft delete.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if is bulk update is from synchronize soft delete; otherwise, <c>false</c>.
        /// </value>
        public bool IsBulkUpdateFromSynchronizeSoftDelete
        {
            get { return isBulkUpdateFromSynchronizeSoftDelete; }
            set { isBulkUpdateFromSynchronizeSoftDelete = value; }
        }
    }

    #endregion
}
