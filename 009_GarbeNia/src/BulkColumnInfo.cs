/*
 * Holds per-column settings for a bulk operation as plain mutable fields: source and target names,
 * type, collation, key and computed flags, skip flags for insert, update and delete, and a
 * converter. The class has no logic of its own.
 */
using System;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

internal class BulkColumnInfo
{
    public BulkColumnInfo()
    {
        // Ordinal starts at -1 rather than the int default of 0. Every other field keeps its type
        // default (false or null) until a caller sets it.
        Ordinal = -1;
    }

    internal ColumnMapping Mapping;
    internal bool CalculateType;
    internal string SourceName;
    internal string TargetName;
    internal string DataType;
    internal Column SchemaColumn;
    internal string Collation;
    internal string DefaultExpression;
    internal ColumnMappingDirectionType Direction;
    internal bool IsPrimaryKey;
    internal bool IsComputed;
    internal bool IsNullableOverride;
    internal bool IsIgnored;
    internal Accessor Converter;
    internal bool SkipOnInsert;
    internal bool SkipOnUpdate;
    internal bool SkipOnDelete;
    internal bool IsReadOnly;
    internal bool IsUnique;
    internal bool IsIndexed;
    internal bool IsForeignKey;
    internal bool IsAutoNumber;
    internal bool UseDefault;
    internal bool IsEncrypted;
    internal bool IsVersion;
    internal bool IsNaturalKey;
    internal bool IsOutput;
    internal bool IsInput;
    internal bool IsMatched;
    internal bool IsTracked;
    internal bool IsAutoMapped;
    public int Ordinal;
}
