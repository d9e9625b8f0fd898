using GarbeNia.Internal;

namespace GarbeNia {
    /// <summary>
    /// Specifies the type of action recorded in an audit entry.
    /// </summary>
    public enum AuditActionType {
        Delete,
        Insert,
        Update,
        /// <summary>
        /// Perform a soft delete
        /// </summary>
        SoftDelete,
    }
}

/// <summary>
/// Implicit values 0 to 3 follow declaration order; default(NodeKind) is First.
/// </summary>
internal enum NodeKind {
    First,
    Second,
    Third,
    Fourth,
}
