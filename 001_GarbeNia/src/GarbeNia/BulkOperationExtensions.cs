/*
 * Turns the column-name option lists declared here into per-column flags and into the derived
 * column lists kept on Context, for one bulk operation. Every step works on the shared Context:
 * names are matched against Context.AllColumns, and the matching ColumnMapping2 objects are
 * flagged or copied into InputColumns, UpdateColumns, DeleteColumns, MergeColumns, InsertColumns
 * or the delete-condition lists. The Flag...Coalesce... methods match a whole name,
 * case-insensitively. The delete-condition collectors, RemoveIgnoredColumnOutputs and
 * FlagIgnoreOnInsert match any column whose name contains the given text. Some steps read lists
 * that others fill, so the calls must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// The query filter primary key names
        /// </summary>
        public List<string> QueryFilterPrimaryKeyNames { get; set; }
        /// <summary>
        /// The ignore on insert names
        /// </summary>
        public List<string> IgnoreOnInsertNames { get; set; }

        /// <summary>
        /// The delete matched and condition names
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The delete matched and one not condition names
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The ignore delete matched and condition names
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames { get; set; }

        /// <summary>
        /// The ignore delete matched and one not condition names
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames { get; set; }

        /// <summary>
        /// The coalesce on merge update names
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames { get; set; }

        /// <summary>
        /// The coalesce destination on merge update names
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames { get; set; }
        /// <summary>
        /// The coalesce on synchronize update names
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames { get; set; }

        /// <summary>
        /// The coalesce destination on synchronize update names
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames { get; set; }

        /// <summary>
        /// The coalesce on update names
        /// </summary>
        public List<string> CoalesceOnUpdateNames { get; set; }

        /// <summary>
        /// The coalesce destination on update names
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames { get; set; }

        /// <summary>
        /// The on merge update input names
        /// </summary>
        public List<string> OnMergeUpdateInputNames { get; set; }
        /// <summary>
        /// The on merge insert input names
        /// </summary>
        public List<string> OnMergeInsertInputNames { get; set; }

        /// <summary>
        /// The on synchronize update input names
        /// </summary>
        public List<string> OnSynchronizeUpdateInputNames { get; set; }

        /// <summary>
        /// The on synchronize insert input names
        /// </summary>
        public List<string> OnSynchronizeInsertInputNames { get; set; }

        /// <summary>
        /// The column staging table formula names
        /// </summary>
        public List<string> ColumnStagingTableFormulaNames { get; set; }

        /// <summary>
        /// The ignore column output names
        /// </summary>
        public List<string> IgnoreColumnOutputNames { get; set; }
        /// <summary>
        /// The column mappings
        /// </summary>
        public List<ColumnMapping> ColumnMappings { get; set; } = new List<ColumnMapping>();
        /// <summary>
        /// The delete staging table filter formula
        /// </summary>
        public string DeleteStagingTableFilterFormula { get; set; }

        /// <summary>
        /// The delete matched and formula
        /// </summary>
        public string DeleteMatchedAndFormula { get; set; }

        /// <summary>
        /// The delete primary key and formula
        /// </summary>
        public string DeletePrimaryKeyAndFormula { get; set; }

        /// <summary>
        /// automatically truncate a column based on its database size.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic truncate]; otherwise, <c>false</c>.
        /// </value>
        public bool? AutoTruncate { get; set; }

        /// <summary>
        /// define the unsafe mode
        /// </summary>
        /// <value>
        ///   <c>true</c> if [unsafe mode]; otherwise, <c>false</c>.
        /// </value>
        public bool UnsafeMode { get; set; }

        /// <summary>
        /// Makes every name in ColumnStagingTableFormulaNames an input column. A name that matches
        /// no known column is looked up in the schema and added to both AllColumns and
        /// InputColumns. A name already known only has its existing mappings added to InputColumns.
        /// Iterating a null list throws, and that error is wrapped by the outer catch like any
        /// other.
        /// </summary>
        private void ResolveStagingTableFormulaColumnNames()
        {
            try
            {
                foreach (string columnName in ColumnStagingTableFormulaNames)
                {
                    // Matches on Name or EscapedName with an ordinal case-insensitive comparison,
                    // so "price", "Price" and an escaped form of the name all count as known.
                    if (!Context.AllColumns.Any(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string defaultColumnName = columnName;

                        // ColumnNameMappings only redirects the schema lookup. The Member below is
                        // still resolved from the name as given.
                        if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(defaultColumnName))
                        {
                            defaultColumnName = ColumnNameMappings[defaultColumnName];
                        }

                        try
                        {
                            // The schema lookup uses the mapped name, but the data-source binding
                            // below still uses the name as the caller gave it. With a mapping
                            // "Alias" -> "Price", the schema column is Price and the binding reads
                            // "Alias".
                            Column columnInformation = FindColumn(defaultColumnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                            var columnInput = new ColumnMapping2
                            {
                                Binding = Context.DataSource.CreateBinding(columnName),
                                Column = columnInformation,
                                Direction = ColumnMappingDirectionType.Input
                            };

                            // Name, escaped name, staging name and type are copied from the schema
                            // column, so the staging table refers to the database column, not the
                            // caller's name.
                            columnInput.Name = columnInput.Column.Name;
                            columnInput.EscapedName = columnInput.Column.EscapedName;
                            columnInput.StagingName = columnInput.EscapedName;
                            columnInput.TypeDeclaration = columnInput.Column.TypeDeclaration;

                            // Two entries can resolve to the same database column, for example
                            // through ColumnNameMappings. The second one is then not registered
                            // again.
                            if (!Context.AllColumns.Any(column => column.Name == columnInput.Name))
                            {
                                Context.AllColumns.Add(columnInput);
                                Context.InputColumns.Add(columnInput);
                            }
                        }
                        catch
                        {
                            if (!ThrowOnError)
                            {
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // A name can match several mappings, for example one by Name and another
                        // by EscapedName. Each match is added to InputColumns without a
                        // containment check.
                        foreach (ColumnMapping2 columnInput in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                        {
                            Context.InputColumns.Add(columnInput);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the loop, including one rethrown from the inner catch, reaches
                // the caller as a generic Exception with the original as its inner exception.
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", e);
            }
        }

        /// <summary>
        /// Each Has... check treats a null list and an empty list alike. It returns true only when
        /// there is at least one entry, which the loops below need, since they iterate the lists
        /// without a null check.
        /// </summary>
        private bool HasCoalesceDestinationOnSynchronizeUpdateNames()
        {
            return CoalesceDestinationOnSynchronizeUpdateNames != null && CoalesceDestinationOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasCoalesceOnSynchronizeUpdateNames()
        {
            return CoalesceOnSynchronizeUpdateNames != null && CoalesceOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasIgnoreColumnOutputNames()
        {
            return IgnoreColumnOutputNames != null && IgnoreColumnOutputNames.Count > 0;
        }

        private bool HasRetainedNames()
        {
            return RetainedNames != null && RetainedNames.Count > 0;
        }

        private bool HasRetainedAlternateNames()
        {
            return RetainedAlternateNames != null && RetainedAlternateNames.Count > 0;
        }

        private bool HasRetainedSecondaryNames()
        {
            return RetainedSecondaryNames != null && RetainedSecondaryNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [has query filter primary key names].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [has query filter primary key names]; otherwise, <c>false</c>.
        /// </returns>
        internal bool HasQueryFilterPrimaryKeyNames()
        {
            return QueryFilterPrimaryKeyNames != null && QueryFilterPrimaryKeyNames.Count > 0;
        }

        private bool HasColumnStagingTableFormulaNames()
        {
            return ColumnStagingTableFormulaNames != null && ColumnStagingTableFormulaNames.Count > 0;
        }

        private bool HasIgnoreOnDeleteMatchedAndConditionNames()
        {
            return IgnoreOnDeleteMatchedAndConditionNames != null && IgnoreOnDeleteMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnDeleteMatchedAndOneNotConditionNames()
        {
            return IgnoreOnDeleteMatchedAndOneNotConditionNames != null && IgnoreOnDeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Sets CoalesceDestinationOnSynchronizeUpdate on every mapping whose Name or EscapedName
        /// equals a listed name, ignoring case. A name that matches nothing is skipped silently.
        /// </summary>
        private void FlagSynchronizeCoalesceDestinations()
        {
            foreach (string columnName in CoalesceDestinationOnSynchronizeUpdateNames)
            {
                foreach (ColumnMapping2 columnMapping in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    columnMapping.CoalesceDestinationOnSynchronizeUpdate = true;
                }
            }
        }

        private bool HasOnMergeInsertInputNames()
        {
            return OnMergeInsertInputNames != null && OnMergeInsertInputNames.Count > 0;
        }

        private bool HasOnSynchronizeUpdateInputNames()
        {
            return OnSynchronizeUpdateInputNames != null && OnSynchronizeUpdateInputNames.Count > 0;
        }

        private bool HasOnSynchronizeInsertInputNames()
        {
            return OnSynchronizeInsertInputNames != null && OnSynchronizeInsertInputNames.Count > 0;
        }

        private bool HasOnMergeUpdateInputNames()
        {
            return OnMergeUpdateInputNames != null && OnMergeUpdateInputNames.Count > 0;
        }

        /// <summary>
        /// Same whole-name, case-insensitive matching as the synchronize variant, but it sets
        /// CoalesceDestinationOnMergeUpdate.
        /// </summary>
        private void FlagMergeCoalesceDestinations()
        {
            foreach (string columnName in CoalesceDestinationOnMergeUpdateNames)
            {
                foreach (ColumnMapping2 columnMapping in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    columnMapping.CoalesceDestinationOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Sets CoalesceDestinationOnUpdate on exact, case-insensitive matches. Flags are only ever
        /// set to true here, never cleared.
        /// </summary>
        private void FlagUpdateCoalesceDestinations()
        {
            foreach (string columnName in CoalesceDestinationOnUpdateNames)
            {
                foreach (ColumnMapping2 columnMapping in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    columnMapping.CoalesceDestinationOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Sets CoalesceOnSynchronizeUpdate on each mapping whose Name or EscapedName equals a
        /// listed name, ignoring case.
        /// </summary>
        private void FlagSynchronizeCoalesces()
        {
            foreach (string columnName in CoalesceOnSynchronizeUpdateNames)
            {
                foreach (ColumnMapping2 columnMapping in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    columnMapping.CoalesceOnSynchronizeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Sets CoalesceOnMergeUpdate on each whole-name, case-insensitive match.
        /// </summary>
        private void FlagMergeCoalesces()
        {
            foreach (string columnName in CoalesceOnMergeUpdateNames)
            {
                foreach (ColumnMapping2 columnMapping in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    columnMapping.CoalesceOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Sets CoalesceOnUpdate on each whole-name, case-insensitive match.
        /// </summary>
        private void FlagUpdateCoalesces()
        {
            foreach (string columnName in CoalesceOnUpdateNames)
            {
                foreach (ColumnMapping2 columnMapping in Context.AllColumns.Where(column => column.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase) || column.EscapedName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    columnMapping.CoalesceOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Fills DeleteMatchedAndColumns by substring matching. The name "Id" selects "Id",
        /// "OrderId" and "Identifier" alike. No duplicate check is made, so a column matched by two
        /// listed names is added twice.
        /// </summary>
        private void CollectDeleteMatchedAndConditions()
        {
            foreach (string columnName in DeleteMatchedAndConditionNames)
            {
                // IndexOf >= 0 is a contains test. An empty listed name would therefore match
                // every column.
                IEnumerator<ColumnMapping2> enumerator = Context.AllColumns.Where(column => column.Name.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0 || column.EscapedName.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ColumnMapping2 columnMapping = enumerator.Current;
                        Context.DeleteMatchedAndColumns.Add(columnMapping);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        // Disposing in finally releases the LINQ enumerator even if Add throws.
                        // The foreach loops elsewhere in this class do the same implicitly.
                        enumerator.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Fills DeleteMatchedOrColumns using the same contains-style matching, so one short name
        /// can select many columns.
        /// </summary>
        private void CollectDeleteMatchedAndOneNotConditions()
        {
            foreach (string columnName in DeleteMatchedAndOneNotConditionNames)
            {
                IEnumerator<ColumnMapping2> enumerator = Context.AllColumns.Where(column => column.Name.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0 || column.EscapedName.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ColumnMapping2 columnMapping = enumerator.Current;
                        Context.DeleteMatchedOrColumns.Add(columnMapping);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Removes from OutputColumns every mapping whose name contains a listed text, ignoring
        /// case. List.Remove does nothing when the mapping is not present, so repeated or
        /// overlapping names are harmless.
        /// </summary>
        private void RemoveIgnoredColumnOutputs()
        {
            foreach (string columnName in IgnoreColumnOutputNames)
            {
                IEnumerator<ColumnMapping2> enumerator = Context.AllColumns.Where(column => column.Name.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0 || column.EscapedName.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ColumnMapping2 columnMapping = enumerator.Current;
                        Context.OutputColumns.Remove(columnMapping);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Sets IgnoreOnInsert on each column whose Name or EscapedName contains a listed text.
        /// Ignoring "Date" also flags "UpdatedDate" and "DateCreated".
        /// </summary>
        private void FlagIgnoreOnInsert()
        {
            foreach (string columnName in IgnoreOnInsertNames)
            {
                IEnumerator<ColumnMapping2> enumerator = Context.AllColumns.Where(column => column.Name.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0 || column.EscapedName.IndexOf(columnName, StringComparison.OrdinalIgnoreCase) >= 0).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.IgnoreOnInsert = true;
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Read by ResolveDeleteColumns. It is separate from the public UnsafeMode property, which
        /// ApplyAutoTruncate reads instead.
        /// </summary>
        internal bool IsUnsafeMode;
        /// <summary>
        /// Read by CollectInsertColumns2 when deciding whether identity primary keys are skipped.
        /// </summary>
        internal bool SkipIdentityColumns;
        /// <summary>
        /// A bulk-level Null setting here makes ResolveNullDefaults report null defaults without
        /// checking the individual mappings.
        /// </summary>
        internal DefaultValueResolutionType DefaultValueResolution;

        /// <summary>
        /// Builds MergeColumns in a fixed order: all columns, then primary keys, then auto-mapped
        /// columns, then input columns.
        /// </summary>
        private void CollectMergeColumns()
        {
            foreach (ColumnMapping2 columnMapped in Context.AllColumns)
            {
                Context.MergeColumns.Add(columnMapped);
            }

            // Primary keys are added only when the same mapping object is not already present, so
            // a key that is also in AllColumns is not repeated.
            foreach (ColumnMapping2 columnKey in Context.PrimaryKeyColumns)
            {
                if (!Context.MergeColumns.Contains(columnKey))
                {
                    Context.MergeColumns.Add(columnKey);
                }
            }

            foreach (ColumnMapping2 columnAutomapped in Context.AutoMappedColumns)
            {
                if (!Context.MergeColumns.Contains(columnAutomapped))
                {
                    // Auto-mapped columns are also skipped when another mapping has the same Name,
                    // compared case-sensitively. This stops two mappings for one database column
                    // from appearing.
                    if (!Context.MergeColumns.Any(__self => columnAutomapped.Name == __self.Name))
                    {
                        Context.MergeColumns.Add(columnAutomapped);
                    }
                }
            }

            // Input columns are appended without a containment check, so a mapping held in both
            // AllColumns and InputColumns appears in MergeColumns twice.
            foreach (ColumnMapping2 columnInput in Context.InputColumns)
            {
                Context.MergeColumns.Add(columnInput);
            }
        }

        /// <summary>
        /// Reads UpdateColumns, the delete-condition lists and InputColumns, so it must run after
        /// CollectUpdateColumns, both delete-condition collectors and ResolveStagingTableFormulaColumnNames.
        /// </summary>
        private void ResolveDeleteColumns()
        {
            // Delete columns are built when any delete-condition list or any input column exists.
            // They start as a copy of UpdateColumns and are extended with those lists, skipping
            // mappings already present.
            if (Context.DeleteMatchedAndColumns.Count > 0 || Context.DeleteMatchedOrColumns.Count > 0 || Context.InputColumns.Count > 0)
            {
                // Copying into a new list keeps UpdateColumns itself unchanged by the additions
                // below.
                Context.DeleteColumns = new List<ColumnMapping2>(Context.UpdateColumns);

                foreach (ColumnMapping2 input in Context.DeleteMatchedAndColumns)
                {
                    if (!Context.DeleteColumns.Contains(input))
                    {
                        Context.DeleteColumns.Add(input);
                    }
                }

                foreach (ColumnMapping2 columnOneNot in Context.DeleteMatchedOrColumns)
                {
                    if (!Context.DeleteColumns.Contains(columnOneNot))
                    {
                        Context.DeleteColumns.Add(columnOneNot);
                    }
                }

                foreach (ColumnMapping2 columnInput in Context.InputColumns)
                {
                    if (!Context.DeleteColumns.Contains(columnInput))
                    {
                        Context.DeleteColumns.Add(columnInput);
                    }
                }
            }
            else if (!(string.IsNullOrEmpty(DeleteMatchedAndFormula) && string.IsNullOrEmpty(DeleteStagingTableFilterFormula) && string.IsNullOrEmpty(DeletePrimaryKeyAndFormula) && (!IsUnsafeMode || string.IsNullOrEmpty(DeleteStagingTableFilterFormula))))
            {
                Context.DeleteColumns = new List<ColumnMapping2>(Context.UpdateColumns);
                // A formula can refer to any column, so every mapping in AllColumns is added after
                // the update columns, skipping ones already present.
                foreach (ColumnMapping2 input in Context.AllColumns)
                {
                    if (!Context.DeleteColumns.Contains(input))
                    {
                        Context.DeleteColumns.Add(input);
                    }
                }
            }
        }

        /// <summary>
        /// Primary keys come first, then input/output columns. Nothing is deduplicated, so a key
        /// that is also an input/output column appears twice.
        /// </summary>
        private void CollectUpdateColumns()
        {
            foreach (ColumnMapping2 columnKey in Context.PrimaryKeyColumns)
            {
                Context.UpdateColumns.Add(columnKey);
            }

            foreach (ColumnMapping2 columnInputOutput in Context.InputOutputColumns)
            {
                Context.UpdateColumns.Add(columnInputOutput);
            }
        }

        private void ApplyAutoTruncate()
        {
            // A null AutoTruncate is treated the same as false, and nothing changes.
            if (AutoTruncate == null || AutoTruncate == false)
            {
                return;
            }

            foreach (ColumnMapping2 column in Context.AllColumns)
            {
                // Every column is marked for truncation, even one without a binding or schema
                // information. Only the max length below depends on those.
                column.IsAutoTruncate = true;

                if (column.Binding != null && column.Column != null)
                {
                    // PostgreSql keeps DbType as an object that may be null or an int code. Other
                    // providers treat it as a SqlDbType.
                    if (Provider == ProviderType.PostgreSql)
                    {
                        object dbType = column.Column.DbType;
                        if (column.Column.Size != 0)
                        {
                            if (dbType is int)
                            {
                                int num = (int)dbType;
                                // Only these two type codes get a max length, and only when the
                                // schema size is non-zero.
                                if (num == 6 || num == 19)
                                {
                                    column.Binding.HasMaxLength = true;
                                    column.Binding.MaxLength = column.Column.Size;
                                }
                            }
                        }

                        // A sized column with no DbType cannot be checked for truncation. It fails
                        // here unless the public UnsafeMode property is true.
                        if (dbType == null && column.Column.Size > 0 && !UnsafeMode)
                        {
                            throw new Exception("Oops! The option 'AutoTruncate = true' has been enabled but a column with a size and no 'DbType' has been found. You can use the 'UnsafeMode = true' option to skip this error. " + ExceptionMessage.ContactUsForMoreInformation());
                        }
                    }
                    else
                    {
                        // The stored DbType is unboxed as SqlDbType. Only the char and varchar
                        // families below receive a max length; any other type keeps its binding
                        // unchanged.
                        var sqlDbType = (SqlDbType)column.Column.DbType;
                        switch (sqlDbType)
                        {
                            case SqlDbType.Char:
                            case SqlDbType.VarChar:
                                // Size is copied as it is. A VarChar(50) column gets MaxLength 50.
                                column.Binding.HasMaxLength = true;
                                column.Binding.MaxLength = column.Column.Size;
                                break;
                            case SqlDbType.NChar:
                            case SqlDbType.NVarChar:
                                // NChar and NVarChar also take Size directly as MaxLength, the
                                // same as the non-Unicode types.
                                column.Binding.HasMaxLength = true;
                                column.Binding.MaxLength = column.Column.Size;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// HasNullDefaultValue is true when the bulk-level setting is Null, or when any
        /// user-defined mapping asks for Null. Otherwise it is set to false, overwriting any
        /// earlier value.
        /// </summary>
        private void ResolveNullDefaults()
        {
            bool flag = DefaultValueResolution == DefaultValueResolutionType.Null;
            if (!flag)
            {
                flag = Context.ColumnMappingUserDefined.Any(columnMapping => columnMapping.DefaultValueResolution == DefaultValueResolutionType.Null);
            }
            Context.HasNullDefaultValue = flag;
        }

        /// <summary>
        /// Identity columns never reach InsertColumns. An identity primary key is skipped by the
        /// first check when SkipIdentityColumns is false, and fails the IsIdentity == false test
        /// when it is true. Computed columns are excluded too. Column is read without a null check,
        /// so every mapping in AllColumns needs schema information by this point.
        /// </summary>
        private void CollectInsertColumns2()
        {
            foreach (ColumnMapping2 column in Context.AllColumns)
            {
                if (column.IsPrimaryKey && column.Column.IsIdentity && !SkipIdentityColumns)
                {
                    continue;
                }

                if (column.Column.IsIdentity == false)
                {
                    if (!column.IsComputed)
                    {
                        Context.InsertColumns.Add(column);
                    }
                }
            }
        }
    }
}
