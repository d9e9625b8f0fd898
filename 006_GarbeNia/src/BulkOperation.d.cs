/// <summary>
/// Turns one bulk operation into a list of BulkOperationContext actions. BuildActions starts from a
/// single group holding the operation's data source and may split it into parallel groups. It then
/// picks a builder by ActionType. For each source, a builder emits either one action (DirectInsert
/// or SingleCommand) or a create, bulk-insert, execute and drop sequence over a generated temporary
/// table name. Results can be wrapped in BatchGroup and ParallelGroup contexts. Every choice reads
/// the Operation field and the three enable flags, which must be set before BuildActions, and table
/// names draw on a static counter shared by all instances.
/// </summary>
internal class BulkActionPlanner {
    /// <summary>
    /// Static, so every planner shares one counter; in this class it changes only through
    /// Interlocked.Increment in GenerateTemporaryTableName, which hands each sequence name a
    /// distinct number even when planners run on several threads.
    /// </summary>
    public static int SequenceCounter;
    /// <summary>
    /// Gate for CanInsertDirectly: while false, inserts never take the DirectInsert path.
    /// </summary>
    internal bool IsDirectInsertEnabled;
    /// <summary>
    /// Gate for ShouldRunInParallel: while false, the data source is never split into parallel
    /// groups.
    /// </summary>
    internal bool IsParallelEnabled;
    /// <summary>
    /// While false, each ShouldUseWorkingTableFor method returns true at once, so the builders emit
    /// one SingleCommand action per source instead of the four-step temporary-table sequence.
    /// </summary>
    internal bool IsWorkingTableEnabled;
    /// <summary>
    /// Read by every decision and builder here; it must be assigned before any of them is called,
    /// or the first member access throws NullReferenceException.
    /// </summary>
    internal GarbeNia.BulkOperation Operation;
    public bool IsDelete() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.Delete;
    }
    public bool IsDeleteFromQuery() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.DeleteFromQuery;
    }
    public bool IsInsert() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.Insert;
    }
    public bool IsMerge() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.Merge;
    }
    public bool IsSynchronize() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize;
    }
    public bool IsUpdate() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.Update;
    }
    public bool IsUpdateFromQuery() {
      return Operation.ActionType == GarbeNia.BulkOperationActionType.UpdateFromQuery;
    }
    /// <summary>
    /// Returns a flat list whose entries are plain actions, a BatchGroup holding a group's actions,
    /// or a ParallelGroup holding them; without a parallel split it is the builder's output,
    /// wrapped at most once.
    /// </summary>
    public System.Collections.Generic.List<BulkOperationContext> BuildActions() {
      var actions = new System.Collections.Generic.List<BulkOperationContext>();
      // Starts from one group holding the operation's own data source; every later split works
      // from this single source.
      var sources = new System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>>()
      {
        new System.Collections.Generic.List<IDataSource>() { Operation.ExecutionInfo.DataSource }
      };

      // The is var pattern always matches, so this only names the result: either the starting
      // group unchanged or one group per parallel batch.
      if (SplitForParallelExecution(sources) is var groups)
        foreach (var group in groups) {
          System.Collections.Generic.List<BulkOperationContext> groupActions = null;
          // Dispatch on ActionType; each builder turns this group's sources into actions, often
          // several per source.
          if (IsInsert())
            groupActions = BuildInsertActions(group);
          else if (IsUpdate())
            groupActions = BuildUpdateActions(group);
          else if (IsDelete())
            groupActions = BuildDeleteActions(group);
          else if (IsMerge())
            groupActions = BuildMergeActions(group);
          else if (IsSynchronize())
            groupActions = BuildSynchronizeActions(group);
          else if (IsDeleteFromQuery())
            groupActions = BuildDeleteFromQueryActions(group);
          else if (IsUpdateFromQuery())
            groupActions = BuildUpdateFromQueryActions(group);

          // An ActionType matching none of the seven checks leaves groupActions null and aborts
          // the whole build with an exception.
          if (groupActions == null)
            throw new System.Exception("Actions could not been resolved.");

          // With a multiplier above 1 and more than one action for this group, the actions are
          // wrapped in a single BatchGroup. The wrapper then becomes the group's action list.
          if (UsesMultipleBatches() && groupActions.Count > 1) {
            // Position starts at the plain BatchSize so it keeps that value if the product
            // overflows; BatchSize 500 with BatchMultiplier 4 gives Position 2000.
            var position = Operation.ExecutionInfo.BatchSize;

            try {
              // checked makes an overflowing product throw; the empty catch swallows it, leaving
              // Position at the unmultiplied BatchSize.
              position = checked(Operation.ExecutionInfo.BatchSize * Operation.BatchMultiplier);
            } catch (System.Exception) {
            }

            // The wrapper's Entities is the whole operation data source, not the source of this
            // group.
            BulkOperationContext batchAction = new BulkOperationContext() {
             Provider = DatabaseKind.BatchGroup, ChildOperations = groupActions, Entities = Operation.ExecutionInfo.DataSource, Position = position
            };
            groupActions = new System.Collections.Generic.List<BulkOperationContext>()
            {
             batchAction
            };
          }

          // A single group means no parallel split took place or it yielded one batch, so actions
          // go straight into the result; otherwise each group's actions get their own
          // ParallelGroup, one per batch.
          if (groups.Count == 1) {
            actions.AddRange(groupActions);
          } else {
            BulkOperationContext parallelAction = new BulkOperationContext() {
              Provider = DatabaseKind.ParallelGroup, ChildOperations = groupActions
            };
            actions.Add(parallelAction);
          }
        }
      return actions;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildDeleteFromQueryActions(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      // One SingleCommand action per source, with no temporary table name.
      foreach (IDataSource source in sources) {
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });
      }
      return actions;
    }
    /// <summary>
    /// Shared rule set for the delete, insert, merge and update variants: disabled working tables
    /// or a WorkingTable resolution give true, any other non-Smart resolution gives false, and
    /// under Smart a Count of -1 gives false, otherwise true only below
    /// ResolvedTemporaryTableMinRecord. With Smart and a minimum of 20, Count 5 gives true and
    /// Count 500 gives false.
    /// </summary>
    public bool ShouldUseWorkingTableForDelete() {
      if (!IsWorkingTableEnabled)
        return true;
      if (Operation.Resolution != GarbeNia.ResolutionType.Smart)
        return Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
      if (Operation.ExecutionInfo.DataSource.Count == -1)
        return false;
      return Operation.ExecutionInfo.DataSource.Count < Operation.ResolvedTemporaryTableMinRecord;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildDeleteActions(System.Collections.Generic.List<IDataSource> sources) {
      // True yields one SingleCommand action per source; false yields the four-step
      // temporary-table sequence per source.
      return ShouldUseWorkingTableForDelete() ? BuildDeleteActionsWithTempTable(sources) : BuildDeleteActionsFallback(sources);
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildDeleteActionsWithTempTable(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // A fresh name is generated for each source, carried by its single command.
        string tableName = GenerateTemporaryTableName(Operation);
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source, BaseTableName = tableName
        });
      }
      return actions;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildDeleteActionsFallback(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // One name per source, shared by all four actions below so they address the same table.
        string tableName = GenerateTemporaryTableName(Operation);

        // Order matters: the table must exist before the bulk insert fills it, the execute step
        // reads from it, and the drop comes last; reordering makes later steps refer to a missing
        // or removed table.
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.CreateTemporaryTable, Operation = Operation, BaseTableName = tableName
        });

        // Only this step and the execute step carry the entities; create and drop need just the
        // table name.
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.BulkInsertTemporaryTable, Operation = Operation, BaseTableName = tableName, Entities = source
        });

        // Position carries BatchSize only on the step that runs against the destination.
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.ExecuteFromTemporaryTable, Operation = Operation, BaseTableName = tableName, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.DropTemporaryTable, Operation = Operation, BaseTableName = tableName
        });
      }
      return actions;
    }
    /// <summary>
    /// Checks run in order and the first one that matches decides the result.
    /// </summary>
    public bool CanInsertDirectly() {
      if (!IsDirectInsertEnabled)
        return false;
      // Unless insert checks are forced, the mere presence of a value in DirectInsertOverride
      // returns true before the resolution, output, identity, retry and default checks are
      // reached.
      if (!Operation.ForceInsertChecks && Operation.DirectInsertOverride.HasValue)
        return true;
      // Any non-Smart resolution rules direct insert out; under Smart a known Count below
      // ResolvedTemporaryTableMinRecord does too, while a Count of -1 passes on. With a minimum of
      // 20, Count 5 returns false and Count 50 continues.
      if (Operation.Resolution != GarbeNia.ResolutionType.Smart || (Operation.ExecutionInfo.DataSource.Count != -1 && Operation.ExecutionInfo.DataSource.Count < Operation.ResolvedTemporaryTableMinRecord))
        return false;
      // Requested output columns, an identity, a nonzero retry count or defaults on the
      // destination table each return false.
      if (Operation.ExecutionInfo.OutputColumns.Count != 0)
        return false;
      if (Operation.HasIdentity)
        return false;
      if (Operation.RetryCount != 0)
        return false;
      return !Operation.ExecutionInfo.DestinationTable.HasDefaults;
    }
    /// <summary>
    /// Same rules as the delete variant; consulted only after CanInsertDirectly has returned false.
    /// </summary>
    public bool ShouldUseWorkingTableForInsert() {
      if (!IsWorkingTableEnabled)
        return true;
      if (Operation.Resolution != GarbeNia.ResolutionType.Smart)
        return Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
      if (Operation.ExecutionInfo.DataSource.Count == -1)
        return false;
      return Operation.ExecutionInfo.DataSource.Count < Operation.ResolvedTemporaryTableMinRecord;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildInsertActions(System.Collections.Generic.List<IDataSource> sources) {
      // Three-way choice: DirectInsert per source when allowed, else one SingleCommand per source
      // when the working-table test passes, else the four-step temporary-table sequence.
      return CanInsertDirectly() ? BuildSimpleInsertActions(sources) : ShouldUseWorkingTableForInsert() ? BuildInsertActionsWithTempTable(sources) : BuildInsertActionsFallback(sources);
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildSimpleInsertActions(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // No temporary table name is set; DirectInsert actions carry only the entities and
        // BatchSize.
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.DirectInsert, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });
      }
      return actions;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildInsertActionsWithTempTable(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        string tableName = GenerateTemporaryTableName(Operation);
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source, BaseTableName = tableName
        });
      }
      return actions;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildInsertActionsFallback(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // Same four-step sequence as for delete, with one generated table name per source.
        string tableName = GenerateTemporaryTableName(Operation);

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.CreateTemporaryTable, Operation = Operation, BaseTableName = tableName
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.BulkInsertTemporaryTable, Operation = Operation, BaseTableName = tableName, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.ExecuteFromTemporaryTable, Operation = Operation, BaseTableName = tableName, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.DropTemporaryTable, Operation = Operation, BaseTableName = tableName
        });
      }
      return actions;
    }
    /// <summary>
    /// Same rules as the delete and insert variants, applied to merge.
    /// </summary>
    public bool ShouldUseWorkingTableForMerge() {
      if (!IsWorkingTableEnabled)
        return true;
      if (Operation.Resolution != GarbeNia.ResolutionType.Smart)
        return Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
      if (Operation.ExecutionInfo.DataSource.Count == -1)
        return false;
      return Operation.ExecutionInfo.DataSource.Count < Operation.ResolvedTemporaryTableMinRecord;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildMergeActions(System.Collections.Generic.List<IDataSource> sources) {
      // True gives SingleCommand actions, each with its own temporary table name; false gives
      // create, bulk insert, execute and drop per source.
      return ShouldUseWorkingTableForMerge() ? BuildMergeActionsWithTempTable(sources) : BuildMergeActionsFallback(sources);
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildMergeActionsWithTempTable(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        string tableName = GenerateTemporaryTableName(Operation);
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source, BaseTableName = tableName
        });
      }
      return actions;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildMergeActionsFallback(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // Each source gets a fresh name, so several sources or parallel batches never share a
        // temporary table.
        string tableName = GenerateTemporaryTableName(Operation);

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.CreateTemporaryTable, Operation = Operation, BaseTableName = tableName
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.BulkInsertTemporaryTable, Operation = Operation, BaseTableName = tableName, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.ExecuteFromTemporaryTable, Operation = Operation, BaseTableName = tableName, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.DropTemporaryTable, Operation = Operation, BaseTableName = tableName
        });
      }
      return actions;
    }
    /// <summary>
    /// True only when both enable flags are set, both thresholds are passed and the action is not
    /// Synchronize.
    /// </summary>
    public bool ShouldRunInParallel() {
      if (!IsParallelEnabled)
        return false;
      if (!Operation.UseParallel)
        return false;
      // A ParallelMinRecord of 0 turns this check off; otherwise Count must exceed it, so a
      // minimum of 10000 with Count 10000 returns false.
      if (Operation.ParallelMinRecord != 0 && Operation.ExecutionInfo.DataSource.Count <= Operation.ParallelMinRecord)
        return false;
      // Ceiling division counts batches: Count 2500 with BatchSize 1000 gives (2500 + 999) / 1000
      // = 3, so a ParallelMinBatch of 3 returns false. The check is skipped when
      // ParallelBatchByTask is 0.
      if (Operation.ParallelBatchByTask != 0 && (Operation.ExecutionInfo.DataSource.Count + Operation.ExecutionInfo.BatchSize - 1) / Operation.ExecutionInfo.BatchSize <= Operation.ParallelMinBatch)
        return false;
      // Synchronize never runs in parallel, whatever the other settings.
      return Operation.ActionType != GarbeNia.BulkOperationActionType.Synchronize;
    }
    public System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> SplitForParallelExecution(System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> groups) {
      // Without parallel execution the input groups come back unchanged, which BuildActions sees
      // as a single group.
      return ShouldRunInParallel() ? SplitIntoParallelBatches(groups) : groups;
    }
    /// <summary>
    /// Every batch cut from a large source, and every small source, becomes a group of its own, so
    /// BuildActions later gives each one a ParallelGroup.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> SplitIntoParallelBatches(System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> groups) {
      var result = new System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>>();

      // Falls back to the plain BatchSize when the multiplied value overflows; BatchSize 1000 with
      // ParallelBatchMultiplier 5 cuts batches of 5000.
      var batchSize = Operation.ExecutionInfo.BatchSize;
      try {
        batchSize = checked(Operation.ExecutionInfo.BatchSize * Operation.ParallelBatchMultiplier);
      } catch (System.Exception) {
      }

      foreach (var group in groups) {
        foreach (var source in group) {
          // Only sources larger than the batch size are cut; a source of exactly batchSize records
          // stays whole.
          if (source.Count > batchSize) {
            // The loop ends only once GetNextBatch has advanced Position to at least Count - 1, so
            // each call must move the source forward.
            while (source.Position < source.Count - 1) {
              result.Add(new System.Collections.Generic.List<IDataSource>()
              {
                source.GetNextBatch(batchSize)
              });
            }
          } else {
            result.Add(new System.Collections.Generic.List<IDataSource>()
            {
              source
            });
          }
        }
      }
      return result;
    }
    /// <summary>
    /// Builds synchronize actions per source; the parallel split and BatchGroup wrapping both
    /// exclude Synchronize, so they never reach it.
    /// </summary>
    public System.Collections.Generic.List<BulkOperationContext> BuildSynchronizeActions(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        string tableName = GenerateTemporaryTableName(Operation);

        // MySql and MySqlDevArt get one SingleCommand action carrying the generated table name;
        // every other provider gets the four-step temporary-table sequence below.
        if (Operation.Provider == GarbeNia.ProviderType.MySql || Operation.Provider == GarbeNia.ProviderType.MySqlDevArt) {
          actions.Add(new BulkOperationContext() {
            Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source, BaseTableName = tableName
          });
          continue;
        }

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.CreateTemporaryTable, Operation = Operation, BaseTableName = tableName
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.BulkInsertTemporaryTable, Operation = Operation, BaseTableName = tableName, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.ExecuteFromTemporaryTable, Operation = Operation, BaseTableName = tableName, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.DropTemporaryTable, Operation = Operation, BaseTableName = tableName
        });
      }
      return actions;
    }
    /// <summary>
    /// Only for a BatchMultiplier above 1 and an action other than Synchronize; BuildActions uses
    /// it to decide on BatchGroup wrapping.
    /// </summary>
    public bool UsesMultipleBatches() {
      return Operation.BatchMultiplier > 1 && Operation.ActionType != GarbeNia.BulkOperationActionType.Synchronize;
    }
    /// <summary>
    /// Cuts sources into batches only when UsesMultipleBatches holds; otherwise the groups come
    /// back as given.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> SplitIntoGroups(System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> groups) {
      return UsesMultipleBatches() ? SplitIntoBatches(groups) : groups;
    }

    /// <summary>
    /// Defaults to Sequence, so names come from the shared counter unless the mode is changed.
    /// </summary>
    internal GarbeNia.TemporaryTableNameGenerationType TemporaryTableNameMode = GarbeNia.TemporaryTableNameGenerationType.Sequence;
    public string GenerateTemporaryTableName(GarbeNia.BulkOperation operation) {
      var name = "";
      switch (TemporaryTableNameMode) {
        case GarbeNia.TemporaryTableNameGenerationType.Guid:
          // Hyphens in the GUID text become underscores, leaving letters, digits and underscores
          // in the name.
          name = "QuaroRix_" + System.Guid.NewGuid().ToString().Replace("-", "_");
          break;
        case GarbeNia.TemporaryTableNameGenerationType.GuidWithPrefix:
          // The same GUID-based name with a leading #.
          name = "#QuaroRix_" + System.Guid.NewGuid().ToString().Replace("-", "_");
          break;
        case GarbeNia.TemporaryTableNameGenerationType.Sequence:
          // The counter part always survives the 30-character cut: 9 prefix characters plus at
          // most 11 for the counter, sign included, plus one underscore make at most 21.
          var random = new System.Random();
          name = "QUARORIX_" + System.Threading.Interlocked.Increment(ref SequenceCounter) + "_" + random.Next(0, int.MaxValue);
          // The sequence name is cut to at most 30 characters. For example, "QUARORIX_" (9
          // characters) plus "12_" (3) plus a ten-digit random value gives 22 and is kept whole. A
          // very large counter value can push the end of the random suffix past the limit, and
          // then that part is cut off.
          name = name.Substring(0, System.Math.Min(name.Length, 30));
          break;
      }
      // A set TemporaryTableSchemaName is joined with a dot, so schema tmp gives tmp.QUARORIX_12_
      // followed by the random part; the schema is added after the 30-character cut and does not
      // count toward it.
      name = !string.IsNullOrEmpty(Operation.TemporaryTableSchemaName) ? Operation.TemporaryTableSchemaName + "." + name : name;
      return name;
    }
    /// <summary>
    /// Unlike SplitIntoParallelBatches, keeps one list per input group and puts all batches of that
    /// group's sources into it.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> SplitIntoBatches(System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>> groups) {
      var result = new System.Collections.Generic.List<System.Collections.Generic.List<IDataSource>>();

      // Starts at 1000000 rather than BatchSize, so an overflowing product leaves batches of
      // 1000000 records.
      var batchSize = 1000000;
      try {
        batchSize = checked(Operation.ExecutionInfo.BatchSize * Operation.BatchMultiplier);
      } catch (System.Exception) {
      }

      foreach (var group in groups) {
        var batches = new System.Collections.Generic.List<IDataSource>();
        result.Add(batches);
        foreach (var source in group) {
          if (source.Count > batchSize) {
            // Relies on GetNextBatch advancing Position, as in the parallel split; a source of
            // batchSize records or fewer is added whole.
            while (source.Position < source.Count - 1) {
              batches.Add(source.GetNextBatch(batchSize));
            }
          } else {
            batches.Add(source);
          }
        }
      }
      return result;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildUpdateFromQueryActions(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // One SingleCommand action per source, with no temporary table name.
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });
      }
      return actions;
    }
    /// <summary>
    /// Same rules as the other working-table tests, applied to update.
    /// </summary>
    public bool ShouldUseWorkingTableForUpdate() {
      if (!IsWorkingTableEnabled)
        return true;
      if (Operation.Resolution != GarbeNia.ResolutionType.Smart)
        return Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
      if (Operation.ExecutionInfo.DataSource.Count == -1)
        return false;
      return Operation.ExecutionInfo.DataSource.Count < Operation.ResolvedTemporaryTableMinRecord;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildUpdateActions(System.Collections.Generic.List<IDataSource> sources) {
      // True gives one SingleCommand per source with its own table name; false gives the four-step
      // temporary-table sequence.
      return ShouldUseWorkingTableForUpdate() ? BuildUpdateActionsWithTempTable(sources) : BuildUpdateActionsFallback(sources);
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildUpdateActionsWithTempTable(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        string tableName = GenerateTemporaryTableName(Operation);
        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.SingleCommand, Operation = Operation, Position = Operation.ExecutionInfo.BatchSize, Entities = source, BaseTableName = tableName
        });
      }
      return actions;
    }
    public System.Collections.Generic.List<BulkOperationContext> BuildUpdateActionsFallback(System.Collections.Generic.List<IDataSource> sources) {
      System.Collections.Generic.List<BulkOperationContext> actions = new System.Collections.Generic.List<BulkOperationContext>();
      foreach (IDataSource source in sources) {
        // One generated name shared by the four actions below, so all of them address the same
        // table.
        string tableName = GenerateTemporaryTableName(Operation);

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.CreateTemporaryTable, Operation = Operation, BaseTableName = tableName
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.BulkInsertTemporaryTable, Operation = Operation, BaseTableName = tableName, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.ExecuteFromTemporaryTable, Operation = Operation, BaseTableName = tableName, Position = Operation.ExecutionInfo.BatchSize, Entities = source
        });

        actions.Add(new BulkOperationContext() {
          Provider = DatabaseKind.DropTemporaryTable, Operation = Operation, BaseTableName = tableName
        });
      }
      return actions;
    }
  }
/// <summary>
/// Abstract base bound to one Operation; subclasses supply name escaping, schema table lookup, and
/// the building and running of actions.
/// </summary>
internal abstract class BulkActionHandler {
    internal GarbeNia.BulkOperation Operation;
    internal abstract BaseActionExecutor BaseActionExecutor { get; }
    internal abstract TableDescriptor GetInformationSchemaTable();
    internal abstract string GetInformationSchemaTableKey();
    /// <summary>
    /// Returns the same list type that BuildActions produces and that ExecuteActionExecutor takes.
    /// </summary>
    internal abstract System.Collections.Generic.List<BulkOperationContext> ExecuteActionFactory();
    internal abstract void ExecuteActionExecutor(System.Collections.Generic.List<BulkOperationContext> actions);
    internal abstract string EscapeColumnName(string columnName);
    internal abstract string EscapeTableName(string tableName);
    internal abstract void ResolveSetMaxTemporaryTableMinRecord();
    protected BulkActionHandler() { }
  }
