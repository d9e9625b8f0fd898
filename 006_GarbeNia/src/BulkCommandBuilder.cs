/*
 * Builds SQL text and parameters for array-bound delete, insert, update and upsert commands, then
 * fills those parameters with one array per column. Each Build*Command method renames the
 * parameter columns and fills its cached text field on first use. It then adds the input and
 * output parameters and substitutes the table name. The matching Bind*Arrays method must run
 * afterwards on the same command, because it looks parameters up by the names Build created. It
 * reads rows from Keys, sets each parameter's Value to an array and stores the row count in
 * Metadata.ArrayBindCount, which the executor and BindArrayOutputs both read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkCommandBuilder
{
    // Constants

    /// <summary>
    /// Define the delete command used to remove rows from the destination table that match the primary key parameters.
    /// </summary>
    internal const string DeleteTemplate = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";

    /// <summary>
    /// Define the insert into command used to insert the parameter values into the destination table.
    /// </summary>
    internal const string InsertTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    /// <summary>
    /// Define the insert into command with returning format.
    /// </summary>
    internal const string InsertReturningTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Define the insert into command used when no column is inserted.
    /// </summary>
    internal const string InsertDefaultTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    /// <summary>
    /// Define the insert into command used when no column is inserted, with returning format.
    /// </summary>
    internal const string InsertDefaultReturningTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Define the update command used to update the destination table with the parameter values.
    /// </summary>
    internal const string UpdateTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";

    /// <summary>
    /// Define update with returning
    /// </summary>
    internal const string UpdateReturningTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";

    internal const string UpdateReturningWithInsertTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
    internal const string UpdateReturningWithInsertReturningTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    // Fields
    public Action<System.Data.Common.DbParameter, object> bindParameterValue;
    /// <summary>
    /// Each text field is filled by the first Build call that finds it null or empty, then reused
    /// as is. Only the table name is substituted per call, so one builder instance serves one
    /// operation's metadata.
    /// </summary>
    public string deleteCommandText;
    public string insertCommandText;
    public string upsertCommandText;
    public string updateCommandText;
    public string mergeCommandText;
    public string selectCommandText;
    public string truncateCommandText;
    public string customCommandText;
    /// <summary>
    /// Parameter names in the collection are this prefix plus a name. The SQL helpers below write a
    /// literal ":", so names in the SQL text and in the collection match only while this stays ":".
    /// </summary>
    public string parameterPrefix = ":";
    public int outputTypeCode = 112;
    /// <summary>
    /// An output parameter's name is this prefix plus the output column's position. For example,
    /// the third output column is bound as ":ZZZOUTPUT_2".
    /// </summary>
    public string outputParameterPrefix = "ZZZOUTPUT_";
    /// <summary>
    /// Name of the extra output parameter that the upsert's RETURNING clause fills with the
    /// constant 1. Its array entries start as DBNull in BindArrayOutputs.
    /// </summary>
    public string isUpdatedColumnName = "ZZZ_IS_UPDATED";

    // Constructors
    public BulkCommandBuilder()
    {
        this.bindParameterValue = new Action<DbParameter, Object>(ProviderParameterSetters.SetOracleDbType);
    }

    // Methods
    public void AddInputParameters(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command, List<ColumnDescriptor> fastLoadColumnMetadatas)
    {
        ProviderType provider = bulkOperationPattern.Operation.Provider;
        // For these three provider types, parameters go onto the unwrapped inner command. The
        // reassignment is local, so the caller still holds the wrapper.
        if (provider == ProviderType.HibernatingRhinosAppenderOracle
            || provider == ProviderType.HibernatingRhinosAppenderOracleManaged
            || provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
        {
            command = SqlCeCommandHelper.UnwrapCommand(command);
        }

        // Name binding is switched on so that the order in which parameters are added does not
        // need to match the placeholder order in the SQL text.
        if (bulkOperationPattern.Operation.CustomProvider != null && bulkOperationPattern.Operation.CustomProvider.SetBindByName != null)
        {
            bulkOperationPattern.Operation.CustomProvider.SetBindByName(command, true);
        }
        else
        {
            // If the command type has no BindByName, PassParametersByName is tried. The command
            // type must expose one of the two, or SetValue is called on null.
            var propertyBindByName = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "BindByName");
            if (propertyBindByName == null)
            {
                propertyBindByName = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "PassParametersByName");
            }
            propertyBindByName.SetValue(command, true, null);
        }

        // The ZZZ_INDEX entry is skipped; every other column gets its parameter.
        foreach (ColumnDescriptor fastLoadColumnMetadata in fastLoadColumnMetadatas)
        {
            if (fastLoadColumnMetadata.SourceName == "ZZZ_INDEX")
            {
                continue;
            }

            string parameterName = fastLoadColumnMetadata.SourceName;
            DbParameter parameter = command.CreateParameter();
            // After Build renames the columns, this produces names such as ":P_3", matching the
            // ":" + SourceName placeholders in the SQL text.
            parameter.ParameterName = this.parameterPrefix + parameterName;
            parameter.Size = fastLoadColumnMetadata.Column.Scale;

            // The column's DefaultValue, not a row value, goes to bindParameterValue. Row values
            // arrive later as arrays in BindArrayValues.
            bindParameterValue(parameter, fastLoadColumnMetadata.Column.DefaultValue);
            command.Parameters.Add(parameter);
        }
    }

    public void AddOutputParameters(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command, bool isUpdateReturnCommand = false)
    {
        // Parameters output
        for (int i = 0; i < bulkOperationPattern.Operation.Metadata.OutputColumns.Count; i++)
        {
            ColumnDescriptor fastLoadColumnMetadata = bulkOperationPattern.Operation.Metadata.OutputColumns[i];
            string parameterName = this.outputParameterPrefix + i.ToString();

            var parameter = command.CreateParameter();
            parameter.ParameterName = this.parameterPrefix + parameterName;
            parameter.Size = fastLoadColumnMetadata.Column.Scale;
            parameter.Direction = ParameterDirection.Output;
            if (Convert.ToInt32(fastLoadColumnMetadata.Column.DefaultValue) == 107)
                bindParameterValue(parameter, fastLoadColumnMetadata.Column.DefaultValue);
            else
                bindParameterValue(parameter, fastLoadColumnMetadata.Column.DefaultValue);

            command.Parameters.Add(parameter);
        }

        // Only BuildUpsertCommand passes true. That adds the ZZZ_IS_UPDATED output, whose type
        // comes from outputTypeCode rather than from a column.
        if (isUpdateReturnCommand)
        {
            string isInsertedOutput = this.isUpdatedColumnName;
            var parameter = command.CreateParameter();
            parameter.ParameterName = parameterPrefix + isInsertedOutput;
            parameter.Direction = ParameterDirection.Output;
            bindParameterValue(parameter, outputTypeCode);
            command.Parameters.Add(parameter);
        }
    }

    public void BuildDeleteCommand(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // Rename every column but ZZZ_INDEX to its parameter name
        for (int i = 0; i < bulkOperationPattern.Operation.Metadata.ParameterColumns.Count; i++)
        {
            if (bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName != "ZZZ_INDEX")
            {
                string parameterName = "P_" + i;
                bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName = parameterName;
            }
        }

        if (String.IsNullOrEmpty(this.deleteCommandText))
        {
            string sqlCommandDelete = DeleteTemplate;
            // The WHERE clause becomes "Expression = :SourceName" terms joined by AND. The table
            // placeholder is left in place so that it can be substituted on every call.
            sqlCommandDelete = sqlCommandDelete.Replace("@(Model.PrimaryKeyStagingJoin)", this.BuildPrimaryKeyJoin(bulkOperationPattern));

            this.deleteCommandText = sqlCommandDelete;
        }

        // A delete binds only key parameters and has no output parameters.
        this.AddInputParameters(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns);

        // Only the command text carries the table name. The cached text keeps the placeholder.
        command.CommandText = this.deleteCommandText.Replace("@(Model.DestinationTableName)", bulkOperationPattern.Operation.Metadata.TableName);
    }

    public void BuildInsertCommand(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // Rename every column but ZZZ_INDEX to its parameter name
        for (int i = 0; i < bulkOperationPattern.Operation.Metadata.ParameterColumns.Count; i++)
        {
            if (bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName != "ZZZ_INDEX")
            {
                string parameterName = "P_" + i;
                bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName = parameterName;
            }
        }

        if (String.IsNullOrEmpty(this.insertCommandText))
        {
            // Insert
            bool isReturning = (bulkOperationPattern.Operation.OutputIdentity
                || bulkOperationPattern.Operation.Metadata.OutputColumns.Count > 0);
            string sqlCommandInsert;
            // With no insert columns, a template inserting DEFAULT into a single column is used
            // instead.
            if (bulkOperationPattern.Operation.Metadata.InsertColumns.Count > 0)
            {
                sqlCommandInsert = (isReturning)
                    ? InsertReturningTemplate
                    : InsertTemplate;
            }
            else
            {
                sqlCommandInsert = (isReturning)
                    ? InsertDefaultReturningTemplate
                    : InsertDefaultTemplate;

                // The identity column is chosen for the placeholder. If there is none, the first
                // destination column is used.
                MappedColumn sampleFastLoadColumnMetadata = bulkOperationPattern.Operation.Metadata.DestinationTable.IdentityColumn ?? bulkOperationPattern.Operation.Metadata.DestinationTable.Columns[0];
                sqlCommandInsert = sqlCommandInsert.Replace("@(Model.FirstColumn)", sampleFastLoadColumnMetadata.DataTypeName);
            }

            // The default templates contain neither placeholder, so these replacements change
            // nothing when there are no insert columns.
            sqlCommandInsert = sqlCommandInsert.Replace("@(Model.InsertColumnNames)", this.BuildInsertColumnNames(bulkOperationPattern))
                .Replace("@(Model.ParameterNames)", this.BuildParameterNames(bulkOperationPattern));
            if (isReturning)
            {
                // For example, output expressions ID and CREATED give "ID, CREATED INTO
                // :ZZZOUTPUT_0, :ZZZOUTPUT_1".
                sqlCommandInsert = sqlCommandInsert
                    .Replace("@(Model.ReturningName)", this.BuildReturningClause(bulkOperationPattern, false));
            }

            this.insertCommandText = sqlCommandInsert;
        }

        this.AddInputParameters(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.InsertColumns);

        // Output parameters are added whether or not RETURNING was chosen. With zero output
        // columns this adds nothing.
        this.AddOutputParameters(bulkOperationPattern, command, false);

        command.CommandText = this.insertCommandText.Replace("@(Model.DestinationTableName)", bulkOperationPattern.Operation.Metadata.TableName);
    }

    public void BuildUpsertCommand(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // Rename every column but ZZZ_INDEX to its parameter name
        for (int i = 0; i < bulkOperationPattern.Operation.Metadata.ParameterColumns.Count; i++)
        {
            if (bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName != "ZZZ_INDEX")
            {
                string parameterName = "P_" + i;
                bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName = parameterName;
            }
        }

        if (String.IsNullOrEmpty(this.upsertCommandText))
        {
            bool isInsertReturning = (bulkOperationPattern.Operation.OutputIdentity
                || bulkOperationPattern.Operation.Metadata.OutputColumns.Count > 0);
            string sqlCommandUpdateReturning;
            {
                string sqlReturning = isInsertReturning
                    ? UpdateReturningWithInsertReturningTemplate
                    : UpdateReturningWithInsertTemplate;

                // The SET clause, key join, insert column list and parameter list are substituted
                // into the chosen text in this order.
                sqlCommandUpdateReturning = sqlReturning.Replace("@(Model.PrimaryKeyStagingJoin)", this.BuildPrimaryKeyJoin(bulkOperationPattern))
                    .Replace("@(Model.UpdateSetNameAndParameter)", this.BuildUpdateSetClause(bulkOperationPattern))
                    .Replace("@(Model.InsertColumnNames)", this.BuildInsertColumnNames(bulkOperationPattern))
                    .Replace("@(Model.ParameterNames)", this.BuildParameterNames(bulkOperationPattern));
                if (isInsertReturning)
                    sqlCommandUpdateReturning = sqlCommandUpdateReturning.Replace("@(Model.ReturningName)", this.BuildReturningClause(bulkOperationPattern, true))
                        .Replace("@(Model.ArrayBindingInitialize)", this.BuildArrayBindInitialize(bulkOperationPattern));
                else
                    sqlCommandUpdateReturning = sqlCommandUpdateReturning.Replace("@(Model.ReturningName)", this.BuildReturningClause(bulkOperationPattern, true));
            }

            this.upsertCommandText = sqlCommandUpdateReturning;
        }

        // Set parameters are added before key parameters. BindMergeArrays later assigns values to
        // both groups by name.
        this.AddInputParameters(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.SetColumns);
        this.AddInputParameters(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns);

        // True adds the ZZZ_IS_UPDATED output parameter that the upsert's RETURNING clause
        // targets.
        this.AddOutputParameters(bulkOperationPattern, command, true);

        command.CommandText = this.upsertCommandText.Replace("@(Model.DestinationTableName)", bulkOperationPattern.Operation.Metadata.TableName);
    }

    public void BuildUpdateCommand(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // Rename every column but ZZZ_INDEX to its parameter name
        for (int i = 0; i < bulkOperationPattern.Operation.Metadata.ParameterColumns.Count; i++)
        {
            if (bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName != "ZZZ_INDEX")
            {
                string parameterName = "P_" + i;
                bulkOperationPattern.Operation.Metadata.ParameterColumns[i].SourceName = parameterName;
            }
        }

        if (String.IsNullOrEmpty(this.updateCommandText))
        {
            // Update
            bool isReturning = (bulkOperationPattern.Operation.OutputIdentity
                || bulkOperationPattern.Operation.Metadata.OutputColumns.Count > 0);
            string sqlCommandUpdate;
            {
                string sqlReturning = isReturning
                    ? UpdateReturningTemplate
                    : UpdateTemplate;

                // For example, set columns NAME and QTY with key ID give "SET NAME = :P_1, QTY =
                // :P_2 WHERE ID = :P_0" when those are the renamed positions.
                sqlCommandUpdate = sqlReturning.Replace("@(Model.PrimaryKeyStagingJoin)", this.BuildPrimaryKeyJoin(bulkOperationPattern))
                    .Replace("@(Model.UpdateSetNameAndParameter)", this.BuildUpdateSetClause(bulkOperationPattern));
                if (isReturning)
                    sqlCommandUpdate = sqlCommandUpdate.Replace("@(Model.ReturningName)", this.BuildReturningClause(bulkOperationPattern, false))
                        .Replace("@(Model.ArrayBindingInitialize)", this.BuildArrayBindInitialize(bulkOperationPattern));
            }

            this.updateCommandText = sqlCommandUpdate;
        }

        this.AddInputParameters(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.SetColumns);
        this.AddInputParameters(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns);

        // A plain update passes false, so ZZZ_IS_UPDATED is neither added to the parameters nor
        // included in the RETURNING list.
        this.AddOutputParameters(bulkOperationPattern, command, false);

        command.CommandText = this.updateCommandText.Replace("@(Model.DestinationTableName)", bulkOperationPattern.Operation.Metadata.TableName);
    }

    public void BindArrayValues(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command, List<ColumnDescriptor> lastFastLoadColumnInserted)
    {
        // ZZZ_INDEX is dropped because AddInputParameters created no parameter for it.
        lastFastLoadColumnInserted = lastFastLoadColumnInserted.Where(x => x.SourceName != "ZZZ_INDEX").ToList();

        // Each remaining column gets its own list, which grows by one value per row.
        var lastFastLoadColumnInservtedDictionnary = new Dictionary<ColumnDescriptor, List<object>>();

        foreach (var kv in lastFastLoadColumnInserted)
        {
            lastFastLoadColumnInservtedDictionnary.Add(kv, new List<object>());
        }

        int count = 0;
        // The loop runs StartIndex - EndIndex + 1 times. EndIndex 10 and StartIndex 14 bind five
        // rows. If EndIndex is greater, nothing is bound and count stays 0.
        for (Int32 i = bulkOperationPattern.EndIndex; i <= bulkOperationPattern.StartIndex; i++)
        {
            // The cursor is advanced before each read, and the MoveNext result is not checked.
            // Keys must therefore hold at least as many rows as the loop runs.
            bulkOperationPattern.Keys.MoveNext();
            foreach (var kv in lastFastLoadColumnInserted)
            {
                Object value = bulkOperationPattern.Keys.GetValue(kv.Accessor);
                // DBNull is stored as null so that the object[] arrays carry null for missing
                // values.
                if (value == DBNull.Value)
                {
                    lastFastLoadColumnInservtedDictionnary[kv].Add(null);
                }
                else
                {
                    lastFastLoadColumnInservtedDictionnary[kv].Add(value);
                }

            }
            count++;
        }

        foreach (var kv in lastFastLoadColumnInserted)
        {
            string parameterName = parameterPrefix + kv.SourceName;
            // Each parameter's Value becomes an object[] with one entry per row. The lookup by
            // prefix + SourceName requires the matching Build call to have added the parameter.
            command.Parameters[parameterName].Value = lastFastLoadColumnInservtedDictionnary[kv].ToArray();
        }

        // BindArrayOutputs sizes its arrays from this count, so it must run after this method. The
        // executor also reads it to choose array execution.
        bulkOperationPattern.Operation.Metadata.ArrayBindCount = count;
    }

    public void BindArrayOutputs(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command, bool isUpdateReturnCommand = false)
    {
        for (int i = 0; i < bulkOperationPattern.Operation.Metadata.OutputColumns.Count; i++)
        {
            string parameterName = outputParameterPrefix + i;
            var parameter = command.Parameters[parameterPrefix + parameterName];

            // One DBNull slot per bound row is reserved for the values that RETURNING writes back.
            var valueOutput = new object[bulkOperationPattern.Operation.Metadata.ArrayBindCount];
            for (int v = 0; v < valueOutput.Length; v++)
            {
                valueOutput[v] = DBNull.Value;
            }

            // ArrayBindSize is set only when the parameter type exposes it. Each row gets the
            // column's Scale, so Scale 20 with 3 rows gives [20, 20, 20].
            var propertyMethodInfo = ReflectionHelpers.CoreExtensions.GetPropertyCore(parameter.GetType(), "ArrayBindSize");
            if (propertyMethodInfo != null)
            {
                int columnIndex = i;
                var bindSize = Enumerable.Range(0, bulkOperationPattern.Operation.Metadata.ArrayBindCount)
                    .Select(x => bulkOperationPattern.Operation.Metadata.OutputColumns[columnIndex].Column.Scale)
                    .ToArray();
                propertyMethodInfo.SetValue(parameter, bindSize, null);
            }

            // The direction set to Output in AddOutputParameters is switched to InputOutput here.
            // The DBNull array is then assigned as the parameter's value.
            parameter.Direction = ParameterDirection.InputOutput;
            command.Parameters[parameterPrefix + outputParameterPrefix + i].Value = valueOutput;
        }

        if (isUpdateReturnCommand)
        {
            var parameter = command.Parameters[parameterPrefix + isUpdatedColumnName];
            parameter.Direction = ParameterDirection.InputOutput;

            // The ZZZ_IS_UPDATED array is sized and initialized the same way, with one DBNull slot
            // per bound row.
            var valueOutput = new object[bulkOperationPattern.Operation.Metadata.ArrayBindCount];
            for (int v = 0; v < valueOutput.Length; v++)
            {
                valueOutput[v] = DBNull.Value;
            }

            parameter.Value = valueOutput;
        }
    }

    public void BindDeleteArrays(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // A delete binds only key values and has no outputs.
        this.BindArrayValues(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns);
    }

    public void BindInsertArrays(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // Input arrays go first, because they set the ArrayBindCount that the output arrays use.
        this.BindArrayValues(bulkOperationPattern, command, bulkOperationPattern.Operation.Metadata.InsertColumns);
        this.BindArrayOutputs(bulkOperationPattern, command, false);
    }

    public void BindMergeArrays(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // Union drops descriptors that appear in both lists, so each parameter is assigned once,
        // with set columns first. This pairs with BuildUpsertCommand, so true adds the
        // ZZZ_IS_UPDATED array.
        List<ColumnDescriptor> columns = bulkOperationPattern.Operation.Metadata.SetColumns
            .Union(bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns)
            .ToList();
        this.BindArrayValues(bulkOperationPattern, command, columns);
        this.BindArrayOutputs(bulkOperationPattern, command, true);
    }

    public void BindUpdateArrays(BulkOperationContext bulkOperationPattern, System.Data.Common.DbCommand command)
    {
        // The same column union as the merge. False pairs with BuildUpdateCommand, which added no
        // ZZZ_IS_UPDATED parameter.
        List<ColumnDescriptor> columns = bulkOperationPattern.Operation.Metadata.SetColumns
            .Union(bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns)
            .ToList();
        this.BindArrayValues(bulkOperationPattern, command, columns);
        this.BindArrayOutputs(bulkOperationPattern, command, false);
    }

    /// <summary>
    /// Builds "expressions INTO :parameters" from OutputColumns, with the parameters numbered by
    /// position. With isUpdateReturnCommand it appends the literal 1 and ":ZZZ_IS_UPDATED". For
    /// example, one output column ID gives "ID, 1 INTO :ZZZOUTPUT_0, :ZZZ_IS_UPDATED".
    /// </summary>
    public string BuildReturningClause(BulkOperationContext bulkOperationPattern, bool isUpdateReturnCommand = false)
    {
        List<ColumnDescriptor> columnsList = bulkOperationPattern.Operation.Metadata.OutputColumns;
        List<string> columnNames = columnsList.Select(x => x.Expression).ToList();
        var columnParameters = columnsList.Select((x, i) => ":" + this.outputParameterPrefix + i).ToList();
        if (isUpdateReturnCommand)
        {
            columnNames.Add("1");
            columnParameters.Add(":" + isUpdatedColumnName);
        }

        return String.Join(", ", columnNames) + " INTO " + String.Join(", ", columnParameters);
    }

    /// <summary>
    /// Produces one line per output column, joined by Environment.NewLine. Lines for most columns
    /// are empty strings.
    /// </summary>
    public string BuildArrayBindInitialize(BulkOperationContext bulkOperationPattern)
    {
        List<ColumnDescriptor> columnsList = bulkOperationPattern.Operation.Metadata.OutputColumns;
        List<string> columnNames = columnsList.Select((x, i) => this.BuildArrayBindInitializeLine(x, i)).ToList();


        return String.Join(Environment.NewLine, columnNames);
    }

    private string BuildArrayBindInitializeLine(ColumnDescriptor fastLoadColumnMetadata, int i)
    {
        // Only when the column's DefaultValue converts to 107 does this yield a line such as
        // ":ZZZOUTPUT_0 := 0;". Convert.ToInt32 throws if DefaultValue is not convertible.
        if (Convert.ToInt32(fastLoadColumnMetadata.Column.DefaultValue) == 107)
            return ":" + this.outputParameterPrefix + i + " := 0;";

        return "";
    }

    public string BuildInsertColumnNames(BulkOperationContext bulkOperationPattern)
    {
        // Column expressions are joined in InsertColumns order. BuildParameterNames uses the same
        // order, so column names and values line up.
        return String.Join(", ", bulkOperationPattern.Operation.Metadata.InsertColumns.Select(x => x.Expression));
    }

    public string BuildParameterNames(BulkOperationContext bulkOperationPattern)
    {
        // For example, insert columns renamed P_1 and P_2 give ":P_1, :P_2".
        return String.Join(", ", bulkOperationPattern.Operation.Metadata.InsertColumns.Select(x => ":" + x.SourceName));
    }

    public string BuildPrimaryKeyJoin(BulkOperationContext bulkOperationPattern)
    {
        // For example, keys ID and CODE renamed P_0 and P_1 give "ID = :P_0 AND CODE = :P_1". An
        // empty key list yields an empty string.
        return String.Join(" AND ", bulkOperationPattern.Operation.Metadata.PrimaryKeyColumns.Select(x => x.Expression + " = :" + x.SourceName));
    }

    public string BuildUpdateSetClause(BulkOperationContext bulkOperationPattern)
    {
        // Terms are "Expression = :SourceName" joined by commas. An empty SetColumns list yields
        // an empty string.
        return String.Join(", ", bulkOperationPattern.Operation.Metadata.SetColumns.Select(x => x.Expression + " = :" + x.SourceName));
    }
}
