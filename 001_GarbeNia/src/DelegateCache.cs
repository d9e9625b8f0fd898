using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Z.EntityFramework.Extensions;

/// <summary>
/// The column selectors the SQL Server command builder passes to LINQ, kept as methods of one
/// shared instance. (The bulk save's own lambdas stand in BulkOperationDispatcher.DelegateCache.)
/// </summary>
internal sealed class DelegateCache
{
    /// <summary>The column selectors of the SQL Server command builder.</summary>
    public static readonly Selectors SelectorFactory = new Selectors();

    internal sealed class Selectors
    {
        internal string DeletedColumnDeclaration(ColumnMapping2 column) => column.StagingName + " " + column.Column.SqlType + " NULL";

        internal string InsertedSchemaColumnDeclaration(Column column) => "[" + column.Name + "] " + column.SqlType + " NULL";

        internal string InsertedColumnDeclaration(ColumnMapping2 column) => column.StagingName + " " + column.Column.SqlType + " NULL";

        internal string InsertKeyEquality(ColumnMapping2 column) => KeyEquality(column);

        internal string UpdateKeyEquality(ColumnMapping2 column) => KeyEquality(column);

        internal string DeleteKeyEquality(ColumnMapping2 column) => KeyEquality(column);

        internal string MergeKeyEquality(ColumnMapping2 column) => KeyEquality(column);

        internal string SynchronizeKeyEquality(ColumnMapping2 column) => KeyEquality(column);

        internal string SubsetKeyEquality(ColumnMapping2 column) => KeyEquality(column);

        internal string DeleteColumnName(ColumnMapping2 column) => column.StagingName;

        internal string InsertColumnName(ColumnMapping2 column) => column.StagingName;

        internal string DeleteColumnNameForCopy(ColumnMapping2 column) => column.StagingName;

        internal string InsertColumnNameForCopy(ColumnMapping2 column) => column.StagingName;

        internal string InsertKeyIsNull(ColumnMapping2 column) => KeyIsNull(column);

        internal string MergeKeyIsNull(ColumnMapping2 column) => KeyIsNull(column);

        internal string SynchronizeKeyIsNull(ColumnMapping2 column) => KeyIsNull(column);

        /// <summary>The text a placeholder replaces, longest first.</summary>
        internal int GetValueLength(KeyValuePair<string, string> pair) => pair.Key.Length;

        internal string GetColumnName(ColumnMapping2 column) => column.StagingName;

        private static string KeyEquality(ColumnMapping2 column) => "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;

        private static string KeyIsNull(ColumnMapping2 column) => "StagingTable." + column.StagingName + " IS NULL";
    }
}
