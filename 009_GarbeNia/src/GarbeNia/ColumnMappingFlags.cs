/*
 * Defines the enumerations used for column mapping and bulk work. Bit flags for column roles sit
 * outside the namespace. Inside GarbeNia are public choices for auditing, automatic mapping, case
 * sensitivity, mapping direction and formulas, plus an internal list of bulk operation kinds.
 */
using System;

#region Enums

/// <summary>
/// Each value is a distinct power of two, so values combine with bitwise OR; for example, Key |
/// Identity is 12, and None (0) means no flag is set.
/// </summary>
[Flags]
internal enum ColumnMappingFlags
{
    None = 0,

    Input = 1,

    Output = 2,

    Key = 4,

    Identity = 8,

    Computed = 16,

    Nullable = 32,

    Default = 64
}

namespace GarbeNia
{
    public enum AuditActionType
    {
        Delete,

        Insert,

        Update,

        SoftDelete
    }

    public enum AuditModeType
    {
        IncludeAll,

        ExcludeAll
    }

    public enum AutoMapType
    {
        ByName,

        ByOrdinal,

        ByIndexerName
    }

    public enum CaseSensitiveType
    {
        Sensitive,

        Insensitive,

        SourceInsensitive,

        DestinationInsensitive
    }

    /// <summary>
    /// The column-level variants put Inherit at value 0, which is also what an unassigned field of
    /// this type holds.
    /// </summary>
    public enum ColumnMappingAuditModeType
    {
        Inherit,

        Include,

        Exclude
    }

    public enum ColumnMappingCaseSensitiveType
    {
        Inherit,

        Sensitive,

        Insensitive,

        SourceInsensitive,

        DestinationInsensitive
    }

    public enum ColumnMappingDirectionType
    {
        None,

        Input,

        Output,

        InputOutput,

        Formula,

        FormulaOutput
    }

    public enum ColumnMappingFormulaType
    {
        None,

        UpdateIfNotNull
    }

    internal enum BulkOperationActionType
    {
        Insert,

        Delete,

        Update,

        Merge,

        DeleteFromQuery,

        UpdateFromQuery,

        SaveChanges,

        Synchronize
    }
}
#endregion
