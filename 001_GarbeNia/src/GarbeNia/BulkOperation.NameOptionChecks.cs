/*
 * Turns the configured column-name lists into column mappings stored on Context, and answers
 * whether each optional list is set. The Validate methods call the mapping helpers and turn a
 * false result or a thrown exception into one Exception with a fixed message. The Add methods copy
 * mappings from Context.AllColumns into the matched-condition lists, and the Resolve methods reuse
 * or create mappings for primary-key and delete-subset names. Each of these reads
 * Context.AllColumns as it stands at call time, so the mappings must be built before the condition
 * and key lists are resolved. The last helpers report connection settings and read named entries
 * from ConfigurationManager.ConnectionStrings.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using GarbeNia.Internal.InformationSchema;
namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
    /// <summary>
    /// Copies every mapping in Context.AllColumns whose Name equals a listed name into
    /// Context.MergeMatchedOrColumns. The comparison uses string ==, so it is ordinal and
    /// case-sensitive. A name with no match adds nothing and raises no error. A name listed twice
    /// adds the same mapping twice: for example, names {"Id", "Id"} against one mapping named Id
    /// give two entries.
    /// </summary>
    private void AddMergeMatchedOrColumns()
    {
        foreach (string name in MergeMatchedAndOneNotConditionNames)
        {
            // The Where lambda captures this local, and the query is enumerated within the same
            // iteration, so each pass filters on its own name.
            string columnName = name;
            foreach (ColumnMapping2 column in Context.AllColumns.Where(e => e.Name == columnName))
                Context.MergeMatchedOrColumns.Add(column);
        }
    }

    /// <summary>
    /// resolved starts false, so the method throws in two cases: AddColumnMappings returns false,
    /// or it throws. In the first case the inner exception is null; in the second the original
    /// exception becomes the inner one.
    /// </summary>
    private void ValidateAddOrUpdateInput()
    {
        bool resolved = false;
        Exception error = null;
        try
        {
            resolved = AddColumnMappings(_addOrUpdateInputNames);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!resolved)
            throw new Exception("An error occured while resolving ColumnAddOrUpdateInput expression or name (Bulk). See the inner exception for details.", error);
    }

    private void ValidateColumnInput()
    {
        bool resolved = false;
        Exception error = null;
        try
        {
            resolved = AddColumnMappings(ColumnInputNames);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!resolved)
            throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", error);
    }

    /// <summary>
    /// Runs in two phases over the same name list. Output mapping is attempted only after input
    /// mapping has succeeded, so a failure in the first phase stops the method before
    /// MapOutputNamesToColumns is called.
    /// </summary>
    private void ValidateAddOrUpdateInputOutput()
    {
        bool inputResolved = false;
        Exception inputError = null;
        try
        {
            inputResolved = MapInputNames(_addOrUpdateInputOutputNames);
        }
        catch (Exception ex)
        {
            inputError = ex;
        }
        if (!inputResolved)
            throw new Exception("An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.", inputError);

        // A separate flag and error are used here so that the first phase's result cannot hide a
        // failure in this phase.
        bool outputResolved = false;
        Exception outputError = null;
        try
        {
            outputResolved = MapOutputNamesToColumns(_addOrUpdateInputOutputNames);
        }
        catch (Exception ex)
        {
            outputError = ex;
        }
        if (!outputResolved)
            throw new Exception("An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.", outputError);
    }

    /// <summary>
    /// Follows the same two-phase order as ValidateAddOrUpdateInputOutput, but reads
    /// ColumnInputOutputNames and uses messages without the Bulk suffix.
    /// </summary>
    private void ValidateInputOutput()
    {
        bool inputResolved = false;
        Exception inputError = null;
        try
        {
            inputResolved = MapInputNames(ColumnInputOutputNames);
        }
        catch (Exception ex)
        {
            inputError = ex;
        }
        if (!inputResolved)
            throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", inputError);

        bool outputResolved = false;
        Exception outputError = null;
        try
        {
            outputResolved = MapOutputNamesToColumns(ColumnInputOutputNames);
        }
        catch (Exception ex)
        {
            outputError = ex;
        }
        if (!outputResolved)
            throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", outputError);
    }

    /// <summary>
    /// Wraps MapOutputNames for the add-or-update output list. A false return and a thrown
    /// exception both end in the same Exception.
    /// </summary>
    private void ValidateAddOrUpdateOutput()
    {
        bool resolved = false;
        Exception error = null;
        try
        {
            resolved = MapOutputNames(_addOrUpdateOutputNames);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!resolved)
            throw new Exception("An error occured while resolving ColumnAddOrUpdateOutput expression or name (EFE). See the inner exception for details.", error);
    }

    private void ValidateOutput()
    {
        bool resolved = false;
        Exception error = null;
        try
        {
            resolved = MapOutputNames(ColumnOutputNames);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!resolved)
            throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", error);
    }

    /// <summary>
    /// Follows the same matching rules as AddMergeMatchedOrColumns, applied to the
    /// synchronize matched-and-condition list.
    /// </summary>
    private void AddSynchronizeMatchedAndColumns()
    {
        foreach (string name in SynchronizeMatchedAndConditionNames)
        {
            string columnName = name;
            foreach (ColumnMapping2 column in Context.AllColumns.Where(e => e.Name == columnName))
                Context.SynchronizeMatchedAndColumns.Add(column);
        }
    }

    /// <summary>
    /// Follows the same matching rules as AddMergeMatchedOrColumns. It reads the
    /// matched-and-one-not list and fills SynchronizeMatchedOrColumns.
    /// </summary>
    private void AddSynchronizeMatchedOrColumns()
    {
        foreach (string name in SynchronizeMatchedAndOneNotConditionNames)
        {
            string columnName = name;
            foreach (ColumnMapping2 column in Context.AllColumns.Where(e => e.Name == columnName))
                Context.SynchronizeMatchedOrColumns.Add(column);
        }
    }

    /// <summary>
    /// Follows the same matching rules as AddMergeMatchedOrColumns, filling UpdateMatchedAndColumns
    /// from the update matched-and-condition list.
    /// </summary>
    private void AddUpdateMatchedAndColumns()
    {
        foreach (string name in UpdateMatchedAndConditionNames)
        {
            string columnName = name;
            foreach (ColumnMapping2 column in Context.AllColumns.Where(e => e.Name == columnName))
                Context.UpdateMatchedAndColumns.Add(column);
        }
    }

    private void AddUpdateMatchedOrColumns()
    {
        foreach (string name in UpdateMatchedAndOneNotConditionNames)
        {
            string columnName = name;
            foreach (ColumnMapping2 column in Context.AllColumns.Where(e => e.Name == columnName))
                Context.UpdateMatchedOrColumns.Add(column);
        }
    }

    /// <summary>
    /// Treats a null list and an empty list alike, returning false for both.
    /// ResolvePrimaryKeyColumns enumerates ColumnPrimaryKeyNames without a null check, so a null
    /// list reaching it ends in the wrapped exception.
    /// </summary>
    internal bool HasPrimaryKeyNames()
    {
        return ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0;
    }

    /// <summary>
    /// This and each Has check below follow one pattern: true only when the list is non-null and
    /// holds at least one name.
    /// </summary>
    private bool HasCoalesceDestinationOnMergeUpdateNames()
    {
        return CoalesceDestinationOnMergeUpdateNames != null && CoalesceDestinationOnMergeUpdateNames.Count > 0;
    }

    private bool HasCoalesceDestinationOnUpdateNames()
    {
        return CoalesceDestinationOnUpdateNames != null && CoalesceDestinationOnUpdateNames.Count > 0;
    }

    private bool HasCoalesceOnMergeUpdateNames()
    {
        return CoalesceOnMergeUpdateNames != null && CoalesceOnMergeUpdateNames.Count > 0;
    }

    private bool HasCoalesceOnUpdateNames()
    {
        return CoalesceOnUpdateNames != null && CoalesceOnUpdateNames.Count > 0;
    }

    private bool HasDeleteMatchedAndConditionNames()
    {
        return DeleteMatchedAndConditionNames != null && DeleteMatchedAndConditionNames.Count > 0;
    }

    private bool HasDeleteMatchedAndOneNotConditionNames()
    {
        return DeleteMatchedAndOneNotConditionNames != null && DeleteMatchedAndOneNotConditionNames.Count > 0;
    }

    private bool HasIgnoreOnInsertNames()
    {
        return IgnoreOnInsertNames != null && IgnoreOnInsertNames.Count > 0;
    }

    private bool HasIgnoreOnMergeInsertNames()
    {
        return IgnoreOnMergeInsertNames != null && IgnoreOnMergeInsertNames.Count > 0;
    }

    private bool HasIgnoreOnMergeMatchedAndConditionNames()
    {
        return IgnoreOnMergeMatchedAndConditionNames != null && IgnoreOnMergeMatchedAndConditionNames.Count > 0;
    }

    private bool HasIgnoreOnMergeMatchedAndOneNotConditionNames()
    {
        return IgnoreOnMergeMatchedAndOneNotConditionNames != null && IgnoreOnMergeMatchedAndOneNotConditionNames.Count > 0;
    }

    private bool HasIgnoreOnMergeUpdateNames()
    {
        return IgnoreOnMergeUpdateNames != null && IgnoreOnMergeUpdateNames.Count > 0;
    }

    private bool HasIgnoreOnSynchronizeInsertNames()
    {
        return IgnoreOnSynchronizeInsertNames != null && IgnoreOnSynchronizeInsertNames.Count > 0;
    }

    private bool HasIgnoreOnSynchronizeMatchedAndConditionNames()
    {
        return IgnoreOnSynchronizeMatchedAndConditionNames != null && IgnoreOnSynchronizeMatchedAndConditionNames.Count > 0;
    }

    private bool HasIgnoreOnSynchronizeMatchedAndOneNotConditionNames()
    {
        return IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null && IgnoreOnSynchronizeMatchedAndOneNotConditionNames.Count > 0;
    }

    private bool HasIgnoreOnSynchronizeUpdateNames()
    {
        return IgnoreOnSynchronizeUpdateNames != null && IgnoreOnSynchronizeUpdateNames.Count > 0;
    }

    private bool HasIgnoreOnUpdateNames()
    {
        return IgnoreOnUpdateNames != null && IgnoreOnUpdateNames.Count > 0;
    }

    private bool HasIgnoreOnUpdateMatchedAndConditionNames()
    {
        return IgnoreOnUpdateMatchedAndConditionNames != null && IgnoreOnUpdateMatchedAndConditionNames.Count > 0;
    }

    private bool HasIgnoreOnUpdateMatchedAndOneNotConditionNames()
    {
        return IgnoreOnUpdateMatchedAndOneNotConditionNames != null && IgnoreOnUpdateMatchedAndOneNotConditionNames.Count > 0;
    }

    private bool HasColumnInputNames()
    {
        return ColumnInputNames != null && ColumnInputNames.Count > 0;
    }

    private bool HasColumnInputOutputNames()
    {
        return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
    }

    private bool HasMergeMatchedAndConditionNames()
    {
        return MergeMatchedAndConditionNames != null && MergeMatchedAndConditionNames.Count > 0;
    }

    private bool HasMergeMatchedAndOneNotConditionNames()
    {
        return MergeMatchedAndOneNotConditionNames != null && MergeMatchedAndOneNotConditionNames.Count > 0;
    }

    private bool HasColumnOutputNames()
    {
        return ColumnOutputNames != null && ColumnOutputNames.Count > 0;
    }

    private bool HasSynchronizeMatchedAndConditionNames()
    {
        return SynchronizeMatchedAndConditionNames != null && SynchronizeMatchedAndConditionNames.Count > 0;
    }

    private bool HasSynchronizeMatchedAndOneNotConditionNames()
    {
        return SynchronizeMatchedAndOneNotConditionNames != null && SynchronizeMatchedAndOneNotConditionNames.Count > 0;
    }

    private bool HasUpdateMatchedAndConditionNames()
    {
        return UpdateMatchedAndConditionNames != null && UpdateMatchedAndConditionNames.Count > 0;
    }

    private bool HasUpdateMatchedAndOneNotConditionNames()
    {
        return UpdateMatchedAndOneNotConditionNames != null && UpdateMatchedAndOneNotConditionNames.Count > 0;
    }

    /// <summary>
    /// For each primary-key name, finds the destination column and looks for an existing mapping
    /// with the same column and binding. An existing mapping is flagged as a key. If none exists, a
    /// new mapping is created and recorded as a key. Any exception in the loop is wrapped in one
    /// Exception.
    /// </summary>
    private void ResolvePrimaryKeyColumns()
    {
        bool resolved = false;
        Exception error = null;
        try
        {
            foreach (string name in ColumnPrimaryKeyNames)
            {
                string columnName = name;
                // The binding uses the name as given, while the column lookup uses the mapped
                // name. For example, with the mapping "CustId" to "CustomerID", the binding is
                // built from "CustId" and the column is looked up as "CustomerID".
                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(columnName))
                    columnName = ColumnNameMappings[columnName];

                ColumnBinding binding = Context.DataSource.CreateBinding(name);
                // Passes the destination's case sensitivity and the fallback flag to the lookup.
                // If the lookup throws, the catch below turns that into the wrapped exception.
                Column column = FindColumn(columnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);
                bool found = false;

                foreach (ColumnMapping2 mapping in Context.AllColumns)
                {
                    // A match needs the same Column reference and the same binding text. Bindings
                    // are compared by ToString because a new binding object is created for every
                    // name.
                    if (mapping.Column == column && mapping.Binding.ToString() == binding.ToString())
                    {
                        found = true;
                        // A mapping already flagged as a key is left alone. This way a name listed
                        // twice is added to PrimaryKeyColumns only once.
                        if (mapping.IsPrimaryKey)
                            break;
                        mapping.IsPrimaryKey = true;
                        Context.PrimaryKeyColumns.Add(mapping);
                        AddSelfHierarchyKey(columnName, false, false);
                        break;
                    }
                }

                // When no mapping matches, a new one is built with Direction None. It copies the
                // name, escaped name and type declaration from the column, and its StagingName is
                // the escaped name.
                if (!found)
                {
                    ColumnMapping2 newMapping = new ColumnMapping2 { Binding = binding, Column = column, Direction = ColumnMappingDirectionType.None };
                    newMapping.Name = newMapping.Column.Name;
                    newMapping.EscapedName = newMapping.Column.EscapedName;
                    newMapping.StagingName = newMapping.EscapedName;
                    newMapping.TypeDeclaration = newMapping.Column.TypeDeclaration;
                    Context.AllColumns.Add(newMapping);
                    AddSelfHierarchyKey(columnName, false, true);

                    if (!ExcludeComputedColumns && !ExcludeIdentityColumns)
                        Context.AllColumns.Add(newMapping);
                    Context.PrimaryKeyColumns.Add(newMapping);
                }
            }
            // Set only after every name has been processed without an exception. Anything thrown
            // earlier leaves it false and causes the throw below.
            resolved = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!resolved)
            throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", error);
    }

    private bool HasColumnSynchronizeDeleteKeySubsetNames()
    {
        return ColumnSynchronizeDeleteKeySubsetNames != null && ColumnSynchronizeDeleteKeySubsetNames.Count > 0;
    }

    /// <summary>
    /// Follows the same lookup and matching as ResolvePrimaryKeyColumns, but collects mappings into
    /// SubsetColumns and sets no key flag.
    /// </summary>
    private void ResolveSynchronizeDeleteKeySubsetColumns()
    {
        bool resolved = false;
        Exception error = null;
        try
        {
            foreach (string name in ColumnSynchronizeDeleteKeySubsetNames)
            {
                string columnName = name;
                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(columnName))
                    columnName = ColumnNameMappings[columnName];

                ColumnBinding binding = Context.DataSource.CreateBinding(name);
                Column column = FindColumn(columnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);
                bool found = false;

                foreach (ColumnMapping2 mapping in Context.AllColumns)
                {
                    if (mapping.Column == column && mapping.Binding.ToString() == binding.ToString())
                    {
                        found = true;
                        // The Contains check keeps a name that is listed twice, or a mapping
                        // already in SubsetColumns, from being added again.
                        if (!Context.SubsetColumns.Contains(mapping))
                            Context.SubsetColumns.Add(mapping);
                        break;
                    }
                }

                // Builds the new mapping the same way as in ResolvePrimaryKeyColumns, with
                // Direction None and values copied from the column.
                if (!found)
                {
                    ColumnMapping2 newMapping = new ColumnMapping2 { Binding = binding, Column = column, Direction = ColumnMappingDirectionType.None };
                    newMapping.Name = newMapping.Column.Name;
                    newMapping.EscapedName = newMapping.Column.EscapedName;
                    newMapping.StagingName = newMapping.EscapedName;
                    newMapping.TypeDeclaration = newMapping.Column.TypeDeclaration;
                    Context.AllColumns.Add(newMapping);

                    if (!ExcludeIdentityColumns)
                        Context.AllColumns.Add(newMapping);
                    Context.SubsetColumns.Add(newMapping);
                }
            }
            resolved = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (!resolved)
            throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", error);
    }

    private bool IsTransactionEnabled()
    {
        return IsTransactional;
    }

    private bool IsDisabled()
    {
        return false;
    }

    /// <summary>
    /// A null connection string and an empty one both count as missing.
    /// </summary>
    private bool HasConnectionStringValue()
    {
        return !string.IsNullOrEmpty(Context.ConnectionString);
    }

    private bool IsAmbientTransactionEnabled()
    {
        return SkipValidation;
    }

    private bool HasDbConnection()
    {
        return Connection != null;
    }

    /// <summary>
    /// A null name and an empty name both count as missing, so HasConnectionProviderName and
    /// LoadConnectionString should only be called after this returns true.
    /// </summary>
    private bool HasConnectionName()
    {
        return !string.IsNullOrEmpty(ConnectionName);
    }

    /// <summary>
    /// Precondition: an entry named ConnectionName must exist. ConnectionStrings returns null for
    /// an unknown name, so ProviderName would then be read from null.
    /// </summary>
    private bool HasConnectionProviderName()
    {
        return !string.IsNullOrEmpty(ConfigurationManager.ConnectionStrings[ConnectionName].ProviderName);
    }

    /// <summary>
    /// Any value other than default(ProviderType) counts as a provider that has been set.
    /// </summary>
    private bool HasProvider()
    {
        return Provider != default(ProviderType);
    }

    /// <summary>
    /// Needs the same precondition as HasConnectionProviderName, because an unknown ConnectionName
    /// gives a null entry. The method overwrites any connection string already stored on Context.
    /// </summary>
    private void LoadConnectionString()
    {
        Context.ConnectionString = ConfigurationManager.ConnectionStrings[ConnectionName].ConnectionString;
    }
}
