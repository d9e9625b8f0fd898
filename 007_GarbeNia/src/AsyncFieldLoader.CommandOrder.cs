/*
 * Turns Entity Framework's pending modification commands into BulkCommand records and orders them
 * into batches. SortBatches flags every field of the modified entries, unless the bulk operation
 * opts out, and runs a fixed sequence of steps on bulkTarget. It then calls the generic
 * TryTopologicalSort through reflection on the resulting orderer. TryTopologicalSort wraps the
 * orderer's vertices with BuildCommandEntries and drains vertices with no remaining incoming edges
 * in comparer order. It splits each drained run into groups by GroupKey, giving a list of batches,
 * each a list of groups of commands. Vertices never drained come back with a false flag, and
 * SortBatches turns them into the exception it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
    /// <summary>
    ///     Flags every field of the modified entries.
    /// </summary>
    public void ProcessModifiedEntries()
    {
        // Returns early only when ForceUpdateUnmodifiedValues is explicitly false; a null
        // bulkOperation or an unset value lets the flagging go ahead.
        if (bulkOperation != null &&
            bulkOperation.ForceUpdateUnmodifiedValues.HasValue &&
            bulkOperation.ForceUpdateUnmodifiedValues.Value == false) return;

        // GET ALL MODIFIED
        var modified = stateManager.GetObjectStateEntries(System.Data.Entity.EntityState.Modified)
            .Where(t => t.IsRelationship == false).ToList();

        if(modified.Count > 0) {
            // The Select is lazy, so each entry's bit array is fetched as the loop reaches it, and
            // every bit of every array is then set to true.
            var bitArrays = modified.Select(LambdaCache.Instance.GetStateBitArray);

            // SET ALL FLAGS
            foreach(var bitArray in bitArrays)
            for (var i = 0;i < bitArray.Length;i++) bitArray[i] = true;
        }
    }

    /// <summary>
    ///     Convert the update commands into BulkCommand entries.
    /// </summary>
    /// <param name="commands">List of command.</param>
    /// <returns>A list of BulkCommand.</returns>
    public static List<BulkCommand> BuildCommandEntries(System.Collections.IEnumerable commands)
    {
        // Produces one BulkCommand per element of commands, in enumeration order.
        var result = new List<BulkCommand>();

        var enumerator = commands.GetEnumerator();
        while(enumerator.MoveNext())
        {
            var currentCommand = enumerator.Current;

            // Commands whose runtime type is exactly cachedType are wrapped as they are with
            // CommandType 3, and none of the metadata below is filled in for them.
            if (currentCommand.GetType() == cachedType)
            {
                var efDbManyCommand = new BulkCommand(){
                    Command= currentCommand,
                    CommandType = 3};
                result.Add(efDbManyCommand);

            }
            else
            {
                // Get information about the command
                var commandType = getOperator(currentCommand);
                var entitySet = getEntitySet(currentCommand);
                var dbCommandTree = getModificationTree(currentCommand);
                var setClauses = getInputIdentifiers(currentCommand);
                // A delete (type 1) takes the original values; every other type takes the current
                // values.
                var entity = commandType == 1 ? getOriginalValues(currentCommand) : getCurrentValues(currentCommand);
                var objectTableName = string.IsNullOrEmpty(entitySet.Table) ? entitySet.Name : entitySet.Table;

                var sql = "";
                // Examples: schema "a.b" with table "T" gives "[a.b].[T]"; no schema with table
                // "x.y" gives "[x.y]"; schema "dbo" with table "T" gives "dbo.T"; no schema with
                // table "T" gives "T".
                if (string.IsNullOrEmpty(entitySet.Schema) == false && entitySet.Schema.Contains("."))
                    sql = "[" + entitySet.Schema + "].[" + objectTableName +  "]";
                else if (objectTableName.Contains("."))
                    sql = "[" + objectTableName + "]";
                else
                    sql = string.IsNullOrEmpty(entitySet.Schema) ? objectTableName : entitySet.Schema + "." + objectTableName;

                // Extract schema name from DefiningQuery and Add Schema to table name to differentiate same name tables
                if (string.IsNullOrEmpty(entitySet.Schema) && !string.IsNullOrEmpty(entitySet.DefiningQuery))
                {
                    // For a DefiningQuery containing "FROM [sales].[Orders]", the match value is
                    // "FROM [sales].[", the split yields "sales", and a plain "Orders" becomes
                    // "[sales].Orders". When nothing matches, the value is empty, the split
                    // indexing throws, and the empty catch leaves sql unchanged.
                    var match = System.Text.RegularExpressions.Regex.Match(entitySet.DefiningQuery, @"FROM \[([^]]+)].\[");
                    if (match != null)
                    {
                        try
                        {
                            var schema = match.Value.Split('[')[1].Split(']')[0];
                            sql = "[" + schema + "]." + sql;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                var commandTableProperties = new List<System.Data.Entity.Core.Metadata.Edm.EdmProperty>();

                // Every member of the entity's structural type is cast to EdmProperty; a member of
                // any other kind would make the cast throw.
                var structuralType = getStructuralType(entity);
                foreach (var property in (System.Collections.IEnumerable) getMembers(structuralType))
                    commandTableProperties.Add((System.Data.Entity.Core.Metadata.Edm.EdmProperty) property);

                // Generate processQueryClauses
                List<System.Collections.Generic.KeyValuePair<string, object>> processQueryClauses = null;
                System.Collections.Generic.IList<System.Data.Entity.Core.Common.CommandTrees.DbModificationClause> columnQueryClauses = null;

                // 0 = Update, 1 = Delete, 2 = Insert
                if (commandType == 0)
                {
                    // An update contributes both its set columns and its predicate tests, a delete
                    // only its predicate, an insert only its set columns; any other type leaves
                    // both null, so both key parts stay empty.
                    columnQueryClauses = ((System.Data.Entity.Core.Common.CommandTrees.DbUpdateCommandTree) dbCommandTree).SetClauses;
                    processQueryClauses = GetProcessQueryClauses(((System.Data.Entity.Core.Common.CommandTrees.DbUpdateCommandTree) dbCommandTree).Predicate);
                }
                else if (commandType == 1)
                    processQueryClauses = GetProcessQueryClauses(((System.Data.Entity.Core.Common.CommandTrees.DbDeleteCommandTree) dbCommandTree).Predicate);
                else if (commandType == 2)
                    columnQueryClauses = ((System.Data.Entity.Core.Common.CommandTrees.DbInsertCommandTree) dbCommandTree).SetClauses;

                // Get Query Set Columns
                var columnQueryWhereLeftColumn = "";
                if (columnQueryClauses != null)
                {
                    // Each clause's text is cut at the first '=', the last dotted segment is kept,
                    // and spaces and brackets are trimmed; clause text "[T].[Name] = @p" would
                    // yield "Name".
                    var values = columnQueryClauses.Select(x => x.ToString().Split('=')[0].Split('.').Last().Trim(' ', '[', ']'));
                    columnQueryWhereLeftColumn = string.Join(";", values);
                }

                // Get Query Where Clause
                var processQueryWhereClause = "";
                if (processQueryClauses != null)
                {
                    // Only the tested column names enter the key, not their values, so commands
                    // that differ only in values share a group.
                    var values = processQueryClauses.Select(x => x.Key);
                    processQueryWhereClause = string.Join(";", values);
                }

                var efDbCommand = new BulkCommand();
                efDbCommand.Command = currentCommand;
                efDbCommand.TableName = sql;
                efDbCommand.CommandType = commandType;
                efDbCommand.Properties = commandTableProperties;
                efDbCommand.PropertiesByName =
                    commandTableProperties.ToDictionary(x => x.Name);
                efDbCommand.WhereClauses = processQueryClauses;
                // For example, an update on dbo.T setting Name with a predicate on Id gets
                // "dbo.T;0;Name;Id"; within one batch, commands with equal keys land in the same
                // inner list.
                efDbCommand.GroupKey = sql + ";" + commandType + ";" + columnQueryWhereLeftColumn + ";" + processQueryWhereClause;
                efDbCommand.CommandTree = dbCommandTree;
                efDbCommand.Entity = entity;
                efDbCommand.SetClauses = setClauses;

                result.Add(efDbCommand);
            }
        }
        return result;
    }

    /// <summary>
    ///     Get all the ordered commands.
    /// </summary>
    /// <returns>Returns ordered commands.</returns>
    public List<List<List<BulkCommand>>> SortBatches()
    {
        // ProcessModifiedEntries runs first so that the flags are already set when the bulkTarget
        // steps below run.
        ProcessModifiedEntries();

        pullModifiedEntries(bulkTarget);
        pullUnchangedEntries(bulkTarget);
        validateConstraints(bulkTarget);
        validateGraphAcyclic(bulkTarget);

        var entries = produceDynamicCommands(bulkTarget);
        var rows = produceFunctionCommands(bulkTarget);
        var orderer = combineEnumerables(bulkTarget, entries, rows);

        // Called through reflection; the tuple holds a success flag, the batches, and the vertices
        // left unsorted.
        var sorted = (Tuple<bool, List<List<List<BulkCommand>>>, System.Collections.IEnumerable>) tryTopologicalSortMethod.Invoke(this, new object[] { orderer });
        // On failure the exception is built from the leftover vertices in Item3.
        if (sorted.Item1 == false)
            throw buildException(bulkTarget, sorted.Item3);

        return sorted.Item2;
    }

    /// <summary>
    /// The orderer must supply a HashSet of vertices, a dictionary of remaining incoming-edge
    /// counts and a dictionary of outgoing edges; the casts throw otherwise. Both dictionaries are
    /// changed in place while sorting.
    /// </summary>
    public static Tuple<bool, List<List<List<BulkCommand>>>, System.Collections.IEnumerable> TryTopologicalSort<TVertex>(object orderer)
    {
                // Ready vertices leave in Comparer<TVertex>.Default order, so the emitted order
                // depends on how TVertex compares; vertices that compare equal are held only once.
                var queue = new SortedSet<TVertex>(Comparer<TVertex>.Default);

                var vertices = (HashSet<TVertex>) getVertexSet(orderer);

                var remainingEdgesPerVertex = (Dictionary<TVertex, int>) getInDegreeMap(orderer);

                var destinationVerticesPerOriginVertex = (Dictionary<TVertex, HashSet<TVertex>>) getEdgeMap(orderer);

                // Converting the ICommands instance to DbCommands instance and 
                // assign the vertices to the right table name.
                var commands = BuildCommandEntries(vertices);

                // Maps each vertex back to its BulkCommand for the lookups during the sort.
                var commandToEntityMap = commands.ToDictionary(t => t.Command);

                foreach(var command in commands){
                    int num;
                    // A vertex missing from the count map, or with a count of zero, has no pending
                    // predecessors and starts out ready.
                    bool flag = !remainingEdgesPerVertex.TryGetValue((TVertex) command.Command, out num);
                    if(flag || num == 0)
                        queue.Add((TVertex) command.Command);
                }

                List<List<List<BulkCommand>>> result = new List<List<List<BulkCommand>>>();
                // Each pass of this loop emits one batch.
                while(queue.Count > 0)
                {
                    List<BulkCommand> obj = new List<BulkCommand>();
                    List<BulkCommand> list = new List<BulkCommand>();
                    // Takes the smallest ready vertex and decrements each successor's count.
                    // Successors that reach zero are gathered in obj rather than queued, so they
                    // can only appear in a later batch.
                    while(queue.Count > 0){
                        TVertex index = queue.Min;
                        queue.Remove(index);

                        HashSet<TVertex> vertexHashSet;
                        if(destinationVerticesPerOriginVertex.TryGetValue(index, out vertexHashSet))
                        {
                            foreach(TVertex num in vertexHashSet)
                            {
                                int num1 = remainingEdgesPerVertex[num] - 1;
                                remainingEdgesPerVertex[num] = num1;
                                if(num1 == 0)
                                    obj.Add(commandToEntityMap[num]);
                            }

                            // Dropping the vertex's edge set keeps its successors from being
                            // decremented a second time.
                            destinationVerticesPerOriginVertex.Remove(index);
                        }

                        var objectToAdd = commandToEntityMap[index];

                        list.Add(objectToAdd);
                        // Removing each emitted command means whatever remains in commands at the
                        // end never reached zero remaining edges.
                        commands.Remove(objectToAdd);
                        // A batch closes when the next ready vertex has a different CommandType.
                        // With two inserts followed by an update in comparer order, the batch
                        // holds the two inserts, and the update stays queued for the next pass.
                        if (queue.Count > 0 && objectToAdd.CommandType != commandToEntityMap[queue.Min].CommandType)
                            break;
                    }

                    // Here only consecutive equal keys are merged, so keys A, B, A give three
                    // groups. GroupBy in the else branch gives two groups, A with two commands and
                    // then B, in first-appearance order.
                    if (EntityFrameworkManager.PreserveTopologicalSortOrder)
                    {
                        string str = "";
                        List<BulkCommand> efDbCommandList = null;
                        List<List<BulkCommand>> efDbCommandListList = new List<List<BulkCommand>>();

                        foreach (var command in list)
                        {
                            if (command.GroupKey != str)
                            {
                                str = command.GroupKey;
                                efDbCommandList = new List<BulkCommand>();
                                efDbCommandListList.Add(efDbCommandList);
                            }

                            efDbCommandList.Add(command);
                        }
                        result.Add(new List<List<BulkCommand>>(efDbCommandListList));
                    }
                    else
                    {
                        result.Add(new List<List<BulkCommand>>(list.GroupBy(t => t.GroupKey).Select(t => t.ToList())));
                    }

                    // Successors released during this pass join the queue only after the batch is
                    // closed.
                    if (obj.Count > 0)
                        obj.ForEach(t => queue.Add((TVertex) t.Command));
                }

                // When a log callback is set, it receives a text listing of every batch and group,
                // with each command's GroupKey between start and end markers.
                if (EntityFrameworkManager.LogUniqueIndexIssue != null){

                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine("-- TryTopologicalSort List Start");
                    stringBuilder.AppendLine();

                    for (int batch = 0; batch < result.Count; batch++)
                    {

                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine("-- Batch Start:" + batch);
                        stringBuilder.AppendLine();

                        var batchCommands = result[batch];

                        for (int table = 0; table < batchCommands.Count; table++)
                        {
                            stringBuilder.AppendLine();
                            stringBuilder.AppendLine("-- Batch:" + batch + ", Table:" + table);
                            stringBuilder.AppendLine();

                            var tableCommands = batchCommands[table];
                            for (int command = 0; command < tableCommands.Count; command++)
                            {
                                stringBuilder.AppendLine();
                                stringBuilder.AppendLine("-- Batch:" + batch + ", Table:" + table + ", Command:" + command);
                                stringBuilder.AppendLine();
                                var dbCommand = tableCommands[command];
                                stringBuilder.AppendLine(dbCommand.GroupKey);
                            }

                            stringBuilder.AppendLine();
                            stringBuilder.AppendLine("-- Batch End:" + batch + ", Table End:" + table);

                        }

                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine("-- Batch End:" + batch);
                        stringBuilder.AppendLine();
                    }

                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine("-- TryTopologicalSort List End");

                    EntityFrameworkManager.LogUniqueIndexIssue(stringBuilder.ToString());
                }

                // Every vertex was emitted, so the sort succeeds with an empty leftover sequence.
                if (commands.Count == 0)
                    return new Tuple<bool, List<List<List<BulkCommand>>>, System.Collections.IEnumerable>(true, ObjectExtensions.ToListOptimized(result, 0), System.Linq.Enumerable.Empty<TVertex>());
                // Otherwise the flag is false, and the batches built so far are returned with the
                // underlying command objects of the vertices that were never emitted.
                bool flag1 = false;
                var first = ObjectExtensions.ToListOptimized(result, 0);
                var efDbCommands = commands;
                var animals = efDbCommands.Select(x => x.Command);
                return new Tuple<bool, List<List<List<BulkCommand>>>, System.Collections.IEnumerable>(flag1, first, animals);
    }

    /// <summary>
    /// The column tests of a modification predicate, "A = value AND B IS NULL": each tested
    /// property with its value (DBNull for IS NULL), left to right.
    /// </summary>
    private static List<KeyValuePair<string, object>> GetProcessQueryClauses(System.Data.Entity.Core.Common.CommandTrees.DbExpression predicate)
    {
        var clauses = new List<KeyValuePair<string, object>>();
        CollectClauses(predicate, clauses);
        return clauses;
    }

    /// <summary>
    /// Recurses through AND nodes left side first. It records only a comparison with a property on
    /// the left and a constant on the right, or an IS NULL on a property; any other shape, such as
    /// OR or a comparison against a non-constant, is skipped.
    /// </summary>
    private static void CollectClauses(System.Data.Entity.Core.Common.CommandTrees.DbExpression expression, List<KeyValuePair<string, object>> clauses)
    {
        if (expression is System.Data.Entity.Core.Common.CommandTrees.DbAndExpression and)
        {
            CollectClauses(and.Left, clauses);
            CollectClauses(and.Right, clauses);
        }
        else if (expression is System.Data.Entity.Core.Common.CommandTrees.DbComparisonExpression comparison
                 && comparison.Left is System.Data.Entity.Core.Common.CommandTrees.DbPropertyExpression property
                 && comparison.Right is System.Data.Entity.Core.Common.CommandTrees.DbConstantExpression constant)
        {
            // A null constant is stored as DBNull.Value, the same as an IS NULL test.
            clauses.Add(new KeyValuePair<string, object>(property.Property.Name, constant.Value ?? DBNull.Value));
        }
        else if (expression is System.Data.Entity.Core.Common.CommandTrees.DbIsNullExpression isNull
                 && isNull.Argument is System.Data.Entity.Core.Common.CommandTrees.DbPropertyExpression nullProperty)
        {
            clauses.Add(new KeyValuePair<string, object>(nullProperty.Property.Name, DBNull.Value));
        }
    }
}
