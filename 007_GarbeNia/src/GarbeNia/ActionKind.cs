/// <summary>
/// Members carry explicit numbers, so reordering or inserting members leaves existing integer
/// values unchanged.
/// </summary>
internal enum ActionKind
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3,
    Value4 = 4,
    Value5 = 5,
    Value6 = 6,
    Value7 = 7,
    Value8 = 8,
    Value9 = 9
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
