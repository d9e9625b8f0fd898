/// <summary>
/// Members carry explicit numbers, so reordering or inserting members leaves existing integer
/// values unchanged.
/// </summary>
internal enum ActionKind
{
    Execute = 0,
    ExecuteFromTemporaryTable = 1,
    BulkCopy = 2,
    CreateTemporaryTable = 3,
    InsertTemporaryTable = 4,
    ValidateDuplicateKey = 5,
    DropTemporaryTable = 6,
    Batch = 7,
    Group = 8
}

namespace GarbeNia
{
    /// <summary>
    /// Provides a list of audit actions a user can perform on the data
    /// </summary>
     public enum AuditActionType
    {
        /// <summary>
        /// The delete audit action
        /// </summary>
        Delete = 0,
        /// <summary>
        /// The insert audit action
        /// </summary>
        Insert = 1,
        /// <summary>
        /// The update audit action
        /// </summary>
        Update = 2,
        /// <summary>
        /// The soft delete audit action
        /// </summary>
        SoftDelete = 3
    }
}
