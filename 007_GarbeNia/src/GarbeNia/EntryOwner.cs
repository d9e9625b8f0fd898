/// <summary>
/// With a single zero member, default(EntryOwner) and any unassigned field equal Default. Casting
/// another integer still compiles and yields an unnamed value.
/// </summary>
internal enum EntryOwner
{
    Default = 0
}

namespace GarbeNia
{

        /// <summary>
        /// Describes the type of action the bulk-operation will perform
        /// </summary>
        internal enum BulkOperationActionType
        {
            /// <summary>
            /// Uses a INSERT operation
            /// </summary>
            Insert = 0,
            /// <summary>
            /// Uses a DELETE operation
            /// </summary>
            Delete = 1,
            /// <summary>
            /// Uses a UPDATE operation
            /// </summary>
            Update = 2,
            /// <summary>
            /// Uses a MERGE operation
            /// </summary>
            Merge = 3,
            /// <summary>
            /// Uses a DELETE FROM SELECT operation
            /// </summary>
            DeleteFromQuery = 4,
            /// <summary>
            /// Uses a UPDATE FROM SELECT operation
            /// </summary>
            UpdateFromQuery = 5,
            /// <summary>
            /// Uses a SAVE CHANGES operation
            /// </summary>
            SaveChanges = 6,
            /// <summary>
            /// Uses a SYNCHRONIZE operation
            /// </summary>
            Synchronize = 7
        }
}
