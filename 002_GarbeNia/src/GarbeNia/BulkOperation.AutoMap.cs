/*
 * Builds column mappings automatically between a bulk operation's source and its destination
 * table, and checks batch settings. Three resolvers create ColumnMapping2 entries: by source
 * column name, by name with an index accessor, or by position. Each resolver records its entries
 * in shared lists on context, such as ColumnMappings, InputMappings and PrimaryKeyMappings, which
 * later stages read. When an AutoMapColumnBuilder callback is set, the by-name resolver passes
 * each mapping to ApplyColumnMapping, which files it into the key, source, destination, audit,
 * direction and case-sensitivity lists. Each resolver turns a failure, or a case it cannot
 * resolve, into an Exception that carries the cause.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
    /// <summary>
    ///     Gets the column names of the source.
    /// </summary>
    /// <returns>List of source columns name</returns>
    private List<string> GetSourceColumnNames()
    {
        // Three source kinds are recognised; any other source type yields an empty list rather
        // than an error.
        List<string> sourceColumns = new List<string>();
        AccessorIteratorBase source = context.Source;

        if (source is DataTableReader tableReader)
        {
            DataTable table = tableReader.Table;
            for (int index = 0; index < table.Columns.Count; index++)
                sourceColumns.Add(table.Columns[index].ColumnName);
        }
        else if (source is DataRowListReader rowListReader)
        {
            // A row list has no schema of its own, so the first row's table supplies the column
            // names; an empty list gives no names.
            DataRow firstRow = rowListReader.Rows.FirstOrDefault();
            if (firstRow != null)
            {
                DataTable table = firstRow.Table;
                for (int index = 0; index < table.Columns.Count; index++)
                    sourceColumns.Add(table.Columns[index].ColumnName);
            }
        }
        else if (source is DataReaderSource readerSource)
        {
            IDataReader reader = readerSource.Reader;
            for (int index = 0; index < reader.FieldCount; index++)
                sourceColumns.Add(reader.GetName(index));
        }

        return sourceColumns;
    }

    private void MarkFirstUnmappedColumn()
    {
        // Adds at most one mapping to OutputMappings: the first non-output mapping that is an
        // identity, either on the mapping itself or on its destination column.
        foreach (ColumnMapping2 mappings in context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection))
        {
            // Skips the entry unless the mapping or its destination column is an identity.
            if (!mappings.IsIdentity && (mappings.DestinationColumn == null || !mappings.DestinationColumn.IsIdentity)) continue;

            // If that first identity mapping is already an output, nothing is added and the later
            // mappings are not examined.
            if (context.OutputMappings.Contains(mappings)) break;
            context.OutputMappings.Add(mappings);

            return;
        }
    }

    private List<string> GetByNames()
    {
        List<string> list = new List<string>();

        // The string form wins over the selector. It is split on ';' with empty parts dropped, so
        // "A;;B;" gives [A, B]. The selector form takes the name of the last member in each path
        // that GetMembers returns.
        if (!string.IsNullOrEmpty(ByName)) list = ByName.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        else if (ByNameSelector != null) list = ExpressionMemberExtensions.GetMembers(ByNameSelector).Select((n) => n.Members.Last().Name).ToList();

        return list;
    }

    private void ResolveByIndexerName()
    {
        bool success = false;
        Exception exception = null;
        try
        {
            // Each name must also be a key of the destination column dictionary; names with no
            // matching column are skipped silently.
            List<string> columnNames = GetColumnNames();
            Dictionary<string, Internal.InformationSchema.Column> columns = context.DestinationTable.GetColumnsByName(this);

            if (columnNames.Count > 0)
            {
                foreach (string columnName in columnNames)
                {
                    if (columns.ContainsKey(columnName))
                    {
                        Internal.InformationSchema.Column column = FindColumn(columnName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);

                        // Unlike the by-name resolver, this one does not set IsAutoMapped, does
                        // not call ApplyColumnMapping, and puts every matched column into
                        // InputMappings.
                        ColumnMapping2 mapping = new ColumnMapping2
                        {
                            Accessor = context.Source.CreateIndexAccessor(columnName),
                            DestinationColumn = column,
                            Name = column.Name,
                            DestinationName = column.EscapedName,
                            StagingName = column.EscapedName,
                            DestinationNameEscapeType = column.EscapedName
                        };

                        context.ColumnMappings.Add(mapping);

                        context.InputMappings.Add(mapping);
                    }
                }

                success = true;
            }
        }
        catch (Exception e) { exception = e; }

        // This also throws when GetColumnNames returns no names. The inner exception is then null.
        if (success == false) throw new Exception("An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.", exception);
    }

    private List<string> GetByIndexerNames()
    {
        List<string> list = new List<string>();

        // Uses the same rules as GetByNames: the semicolon-separated string takes precedence over
        // the selector.
        if (!string.IsNullOrEmpty(ByIndexerName)) list = ByIndexerName.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        else if (ByIndexerNameSelector != null) list = ExpressionMemberExtensions.GetMembers(ByIndexerNameSelector).Select((n) => n.Members.Last().Name).ToList();

        return list;
    }

    private void ApplyColumnMapping(string columnName, ColumnMapping2 mapping)
    {
        ColumnMapping cm = new ColumnMapping(columnName);

        // The callback fills cm for this column; everything below only reads cm and copies its
        // settings onto mapping and into the context lists.
        AutoMapColumnBuilder(columnName, cm);

        mapping.ColumnMapping = cm;

        if (cm.IsKey)
        {
            // A key with Input direction also becomes a formula and, unless SkipOutput is set, an
            // output. A mapping already in FactoryMappings is kept out of OutputMappings; this
            // check runs before the factory branch below adds to that list.
            context.HasCustomKey = true;

            context.KeyMappings.Add(mapping);
            if (cm.Direction == ColumnMappingDirectionType.Input)
            {
                context.FormulaMappings.Add(mapping);

                if (!cm.SkipOutput)
                {
                    if (!context.FactoryMappings.Contains(mapping)) context.OutputMappings.Add(mapping);
                }
            }
        }

        // Only the first insert setting present is used, in this order: name, ordinal, expression,
        // constant, factory. An index of -1 means no index was set.
        if (!string.IsNullOrEmpty(cm.SourceName))
            context.NameMappings.Add(mapping);
        else if (cm.SourceOrdinal != -1)
            context.OrdinalMappings.Add(mapping);
        else if (cm.SourceExpression != null)
            context.ExpressionMappings.Add(mapping);
        else if (cm.SourceConstant != null)
            context.ConstantMappings.Add(mapping);
        else if (cm.SourceFactory != null)
        {
            if (!context.FactoryMappings.Contains(mapping)) context.FactoryMappings.Add(mapping);
        }

        // Destination settings follow the same first-present rule: name, then ordinal (-1 means
        // unset), then expression. With none set, the mapping joins no destination list.
        if (!string.IsNullOrEmpty(cm.DestinationName))
            context.DestinationNameMappings.Add(mapping);
        else if (cm.DestinationOrdinal != -1)
            context.DestinationOrdinalMappings.Add(mapping);
        else if (cm.DestinationExpression != null)
            context.DestinationMappings.Add(mapping);

        if (cm.AuditMode == ColumnMappingAuditModeType.Exclude)
            context.AuditExcludedMappings.Add(mapping);
        else if (cm.AuditMode == ColumnMappingAuditModeType.Include)
            context.AuditIncludedMappings.Add(mapping);

        // Input adds nothing here. Output and InputOutput add to OutputMappings once. Formula adds
        // to FormulaMappings. FormulaOutput does both.
        switch (cm.Direction)
        {
            case ColumnMappingDirectionType.Input:
                break;

            case ColumnMappingDirectionType.Output:
                if (context.OutputMappings.Contains(mapping) == false) context.OutputMappings.Add(mapping);

                break;

            case ColumnMappingDirectionType.InputOutput:
                if (context.OutputMappings.Contains(mapping) == false) context.OutputMappings.Add(mapping);

                break;
            case ColumnMappingDirectionType.Formula:
                context.FormulaMappings.Add(mapping);
                break;
            case ColumnMappingDirectionType.FormulaOutput:
                context.FormulaMappings.Add(mapping);

                if (context.OutputMappings.Contains(mapping) == false) context.OutputMappings.Add(mapping);
                break;
        }

        if (cm.IgnoreOnInsert) mapping.IgnoreOnInsert = true;
        if (cm.IgnoreOnUpdate) mapping.IgnoreOnUpdate = true;
        if (cm.IsPrimaryKey) context.PrimaryKeyMappings.Add(mapping);
        if (cm.IsIdentity) mapping.IsIdentity = true;

        var caseSensitiveSource = context.SourceCaseSensitive;
        var caseSensitiveDestination = context.DestinationCaseSensitive;
        // An explicit setting replaces both context defaults. Sensitive gives true/true,
        // DestinationInsensitive gives source true and destination false, and SourceInsensitive
        // gives source false and destination true. Any other non-Default value gives false/false.
        if (cm.CaseSensitive != ColumnMappingCaseSensitiveType.Default)
        {
            caseSensitiveSource = cm.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || cm.CaseSensitive == ColumnMappingCaseSensitiveType.DestinationInsensitive;
            caseSensitiveDestination = cm.CaseSensitive == ColumnMappingCaseSensitiveType.Sensitive || cm.CaseSensitive == ColumnMappingCaseSensitiveType.SourceInsensitive;
        }

        mapping.CaseSensitiveSource = caseSensitiveSource;
        mapping.CaseSensitiveDestination = caseSensitiveDestination;

        // Each mapping lands in exactly one source list and one destination list, according to the
        // flags just stored.
        if (caseSensitiveSource)
            context.SourceSensitiveMappings.Add(mapping);
        else
            context.SourceInsensitiveMappings.Add(mapping);

        if (caseSensitiveDestination)
            context.DestinationSensitiveMappings.Add(mapping);
        else
            context.DestinationInsensitiveMappings.Add(mapping);
    }

    private void ResolveByName()
    {
        bool success = false;
        Exception exception = null;
        try
        {
            List<string> sourceColumns = GetColumnNames();
            // Both lists are read once, before the loop, and matched against each source column
            // below.
            List<string> byIndexerNames = GetByIndexerNames();
            List<string> byNames = GetByNames();
            Dictionary<string, Internal.InformationSchema.Column> columns = context.DestinationTable.GetColumnsByName(this);

            if (sourceColumns.Count > 0)
            {
                foreach (string columnName in sourceColumns)
                {
                    if (columns.ContainsKey(columnName) == false) continue;

                    // The dictionary check above only decides whether a column takes part. The
                    // actual column object comes from FindColumn, using the destination case
                    // setting and the ignore-case fallback.
                    var column = FindColumn(columnName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);

                    ColumnMapping2 mapping = new ColumnMapping2
                    {
                        Accessor = context.Source.CreateAccessor(columnName),
                        DestinationColumn = column,
                        Name = column.Name,
                        DestinationName = column.EscapedName,
                        StagingName = column.EscapedName,
                        DestinationNameEscapeType = column.EscapedName,
                        IsAutoMapped = true
                    };

                    if (IndexerValueGetter != null)
                    {
                        // The getter wraps the original accessor, and the mapping is registered as
                        // a factory mapping. Because of that registration, ApplyColumnMapping
                        // later keeps a key of this mapping out of OutputMappings.
                        mapping.Accessor = new ConstantOrDelegateAccessor(columnName, IndexerValueGetter, mapping.Accessor);
                        context.FactoryMappings.Add(mapping);
                    }

                    if (byIndexerNames.Count > 0)
                    {
                        // A column matches when its source name is in the list. If the string form
                        // is used, it also matches when the destination column's name is in the
                        // list or equals the whole string. With the selector form, only the source
                        // name counts.
                        if (byIndexerNames.Contains(columnName) || (!string.IsNullOrEmpty(ByIndexerName) && (byIndexerNames.Contains(column.Name) || ByIndexerName == column.Name)))
                        {
                            mapping.IsPrimaryKey = true;
                        }
                    }

                    if (byNames.Count > 0)
                    {
                        // Matching works the same way as for the indexer names, but a match here
                        // sets IsIdentity instead of IsPrimaryKey.
                        if (byNames.Contains(columnName) || (!string.IsNullOrEmpty(ByName) && (byNames.Contains(column.Name) || ByName == column.Name)))
                        {
                            mapping.IsIdentity = true;
                        }
                    }

                    if (mapping.IsPrimaryKey)
                    {
                        context.PrimaryKeyMappings.Add(mapping);
                    }

                    // The mapping is kept in ColumnMappings, and in PrimaryKeyMappings if flagged,
                    // even when the checks below keep it out of InputMappings.
                    context.ColumnMappings.Add(mapping);

                    if (AutoMapColumnBuilder != null) ApplyColumnMapping(columnName, mapping);

                    // SQL Server timestamp (rowversion) columns cannot receive explicit values, so
                    // for SQL Server providers such a column is never added as an input.
                    if (column.DbType != null)
                    {
                        if (column.DbType.ToString() == "Timestamp")
                        {
                            switch (Provider)
                            {
                                case ProviderType.GlimpseSqlServer:
                                case ProviderType.MiniProfilerSqlServer:
                                case ProviderType.HibernatingRhinosAppenderSqlServer:
                                case ProviderType.SqlServer:
                                    continue;
                            }
                        }
                    }

                    // Mappings with Output or Formula direction are not supplied from the source,
                    // so they are left out of InputMappings.
                    switch (mapping.Direction)
                    {
                        case ColumnMappingDirectionType.Output:
                        case ColumnMappingDirectionType.Formula:
                            continue;
                    }

                    context.InputMappings.Add(mapping);
                }

                success = true;
            }
        }
        catch (Exception e) { exception = e; }

        // This also fails when GetColumnNames returns an empty list, not only when an
        // exception is caught.
        if (success == false) throw new Exception("An error occured while resolving AutoMap.ByName. See the inner exception for details.", exception);
    }

    private void ResolveByOrdinal()
    {
        bool success = false;
        Exception exception = null;
        try
        {
            AccessorIteratorBase source = context.Source;
            // The type checks run in this order. For a row list, First() throws when the list is
            // empty; the catch below wraps that. An unrecognised source gives -1.
            int fieldCount = source is DataTableReader tableReader ? tableReader.Table.Columns.Count
                : source is DataReaderSource readerSource ? readerSource.Reader.FieldCount
                : source is DataRowListReader rowListReader ? rowListReader.Rows.First().Table.Columns.Count
                : source is IDataReader dataReader ? dataReader.FieldCount
                : -1;

            // With -1 nothing is mapped, success stays false, and the throw below has a null inner
            // exception.
            if (fieldCount != -1)
            {
                int sourceIndex = 0;
                // Destination columns are paired in order with consecutive source positions until
                // the source fields run out. Example: for an insert with destination [Id
                // (identity), A, B] and 2 source fields, Id is skipped, A gets 0 and B gets 1.
                for (int index = 0; index < context.DestinationTable.Columns.Count; index++)
                {
                    if (sourceIndex == fieldCount) break;

                    Internal.InformationSchema.Column column = context.DestinationTable.Columns[index];
                    // Identity columns are skipped only for inserts; other action types map them
                    // like any other column.
                    if (ActionType != BulkOperationActionType.Insert || !column.IsIdentity)
                    {
                        ColumnMapping2 mapping = new ColumnMapping2
                        {
                            Accessor = source.CreateIndexAccessor(sourceIndex),
                            DestinationColumn = column,
                            Name = column.Name,
                            DestinationName = column.EscapedName,
                            StagingName = column.EscapedName,
                            DestinationNameEscapeType = column.EscapedName,
                            IsAutoMapped = true
                        };

                        context.ColumnMappings.Add(mapping);
                        context.InputMappings.Add(mapping);

                        // The source position advances only when a mapping is made, so a skipped
                        // identity column uses up no source field.
                        sourceIndex++;
                    }
                }

                success = true;
            }
        }
        catch (Exception e) { exception = e; }

        if (success == false) throw new Exception("An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.", exception);
    }

    /// <exception cref="Exception"></exception>
    private void ValidateBatchDelay()
    {
        if (BatchDelayInterval < 0) throw new Exception("Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.");
    }

    /// <exception cref="Exception"></exception>
    private void ValidateBatchSize()
    {
        // The range is inclusive: 0 and 1,000,000 are accepted, and -1 or 1,000,001 throw.
        if (BatchSize < 0 || BatchSize > 1000000) throw new Exception("Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.");
    }

    /// <exception cref="Exception"></exception>
    private void ValidateBatchTimeout()
    {
        if (BatchTimeout < 0) throw new Exception("Invalid BatchTimeout value. The value must be greater than or equal to Zero.");
    }

    private bool HasCustomFilter()
    {
        // True only when a lambda for ignoring output columns has been set.
        return IgnoreColumnOutputLambda != null;
    }
}
