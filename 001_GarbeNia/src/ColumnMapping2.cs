using System;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// One resolved column of a bulk operation: the destination column, the names it takes in the
/// generated SQL, where its value is read from in the source, and the per-action options.
/// </summary>
internal class ColumnMapping2
{
    /// <summary>The user's mapping this column came from, or null for an automatic one.</summary>
    internal ColumnMapping Mapping;

    /// <summary>The destination column as the database describes it.</summary>
    internal Column Column;

    /// <summary>How the value is read from, or written back to, the source row.</summary>
    internal ColumnBinding Binding;

    /// <summary>The binding as a member path, for a source of objects.</summary>
    internal PropertyAccessor PropertyInfo
    {
        get { return Binding as PropertyAccessor; }
        set { Binding = value; }
    }

    internal ColumnMappingDirectionType Direction;

    /// <summary>The source member the column was mapped from.</summary>
    internal string PropertyName;

    /// <summary>The CLR type of the destination column.</summary>
    internal Type DataType;

    /// <summary>The default the database applies when the column is left out of an insert.</summary>
    internal string DefaultValueSql;

    /// <summary>The source member name the column is mapped from, or its binding's name.</summary>
    internal string GetMappingName()
    {
        return PropertyName ?? Binding?.ToString();
    }

    /// <summary>The destination column name, unescaped.</summary>
    internal string Name;

    /// <summary>The destination column name, escaped for the provider.</summary>
    internal string EscapedName;

    /// <summary>The name the column takes in the staging table and in output aliases.</summary>
    internal string StagingName;

    /// <summary>The name the column takes in a staging table, when it is not the schema column's alias.</summary>
    internal string CustomTemporaryName;

    /// <summary>The column type as written in a CREATE TABLE of the staging table.</summary>
    internal string TypeDeclaration;

    internal bool IsPrimaryKey;

    internal bool CoalesceOnSynchronizeUpdateByExpression;

    internal bool CoalesceOnUpdateByExpression;

    /// <summary>Set on the columns CoalesceDestinationOnUpdateExpression names.</summary>
    internal bool CoalesceDestinationOnUpdateByExpression;

    /// <summary>Set on the columns CoalesceDestinationOnSynchronizeUpdateExpression names.</summary>
    internal bool CoalesceDestinationOnSynchronizeUpdateByExpression;

    /// <summary>Set on the columns IgnoreOnInsertExpression names.</summary>
    internal bool IgnoreOnInsertByExpression;

    internal bool ExcludeFromMergeMatchedAnd;

    internal bool ExcludeFromSynchronizeMatchedAnd;

    /// <summary>A destination column that cannot be found is left out instead of failing.</summary>
    internal bool IgnoreMappingErrors;

    /// <summary>The position of the column among the key columns.</summary>
    internal int KeyIndex;

    /// <summary>The database generates the value; it is only read back.</summary>
    internal bool IsReadOnly => IsIdentityColumn || IsComputed || (Column != null && Column.IsIdentity);

    internal bool IsAutoTruncate;

    internal bool IsComputed;

    internal bool IsIdentityColumn;

    /// <summary>Mapped automatically by name or ordinal rather than by the user.</summary>
    internal bool IsAutoMap;

    internal bool IsOptional;

    /// <summary>The column is part of every column list, the staging index column for example.</summary>
    internal bool IncludeInAll;

    internal bool IsInputColumn;

    /// <summary>The value is read back into the source after the action.</summary>
    internal bool IsOutput;

    /// <summary>Every row takes null, or the column's default, for this column.</summary>
    internal bool IsColumnNull;
    internal bool IsColumnDefault;

    internal bool CaseSensitiveSource;
    internal bool CaseSensitiveDestination;

    internal bool IgnoreOnInsert;
    internal bool IgnoreOnMergeInsert;
    internal bool IgnoreOnSynchronizeInsert;
    internal bool IgnoreOnUpdate;
    internal bool IgnoreOnMergeUpdate;
    internal bool IgnoreOnSynchronizeUpdate;

    /// <summary>Keeps the destination value when the incoming one is null.</summary>
    internal bool CoalesceOnUpdate;
    internal bool CoalesceOnMergeUpdate;
    internal bool CoalesceOnSynchronizeUpdate;

    /// <summary>Writes the incoming value only where the destination is null.</summary>
    internal bool CoalesceDestinationOnUpdate;
    internal bool CoalesceDestinationOnMergeUpdate;
    internal bool CoalesceDestinationOnSynchronizeUpdate;
}
