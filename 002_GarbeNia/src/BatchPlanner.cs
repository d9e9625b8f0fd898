/*
 * Turns one bulk operation into an ordered list of OperationContext steps for an executor to run.
 * Execute starts from a single group holding the operation's whole source and may split it into
 * size-bounded chunks for parallel running. It then hands each group to the planner for the
 * operation's ActionType and wraps the steps as needed. Each planner emits either one streaming or
 * bulk-copy step per source, or a temp-table sequence of Insert, Copy, optional Identity, Batch
 * and optional Merge steps that all name the same table. Planning reads and writes the shared
 * Operation, for example CurrentTemporaryTableName and ToCopyTableName, so Operation must be set
 * before Execute is called. TempTableSequence is static and is shared by every planner in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarbeNia;

internal class BatchPlanner
{
    /// <summary>
    /// Token that GenerateTempTableName looks for in a table name and replaces with the operation's
    /// ActionType name in lower case.
    /// </summary>
    const string
      ActionPlaceholder =
      "{DRALAVEL_action}";

    /// <summary>
    /// Public and static, so all planners in the process share one counter. GenerateTempTableName
    /// bumps it with Interlocked.Increment, so concurrent calls get distinct numbers, and the first
    /// name generated carries 1.
    /// </summary>
    static public int TempTableSequence = 0;
    /// <summary>
    /// Read only by CanInsertWithBulkCopy, where it must be true before the bulk-copy insert path
    /// can be chosen.
    /// </summary>
    internal bool BulkCopyDisabled;
    /// <summary>
    /// Read only by CanRunInParallel, where it must be true, together with the operation's parallel
    /// settings, before the source is split into chunks.
    /// </summary>
    internal bool ParallelDisabled;
    /// <summary>
    /// When false, the staging checks leave useDirect at true and never consult
    /// Operation.Resolution.
    /// </summary>
    internal bool StagingEnabled;
    /// <summary>
    /// When true, every IsStagingRequired check returns false. It also stops CanInsertWithBulkCopy
    /// from treating a small known source count as a bar to a simple insert.
    /// </summary>
    internal bool SkipStaging;
    /// <summary>
    /// The operation being planned. Nearly every method dereferences it and its context without a
    /// null check.
    /// </summary>
    internal BulkOperation Operation;
    /// <summary>
    /// Consulted by GenerateTempTableName only when the operation gives no table name and does not
    /// ask for the same-name form.
    /// </summary>
    internal TemporaryTableNameGenerationType
      TableNameMode =
      TemporaryTableNameGenerationType.Sequence;

    /// <summary>
    /// Execute tests these predicates in a fixed order and plans with the first one that matches.
    /// </summary>
    public bool IsDelete() { return Operation.ActionType == BulkOperationActionType.Delete; }
    public bool IsDeleteFromQuery() { return Operation.ActionType == BulkOperationActionType.DeleteFromQuery; }
    public bool IsInsert() { return Operation.ActionType == BulkOperationActionType.Insert; }
    public bool IsMerge() { return Operation.ActionType == BulkOperationActionType.Merge; }
    public bool IsSynchronize() { return Operation.ActionType == BulkOperationActionType.Synchronize; }
    public bool IsUpdate() { return Operation.ActionType == BulkOperationActionType.Update; }
    public bool IsUpdateFromQuery() { return Operation.ActionType == BulkOperationActionType.UpdateFromQuery; }


    /// <summary>
    /// Returns the full plan for Operation. When only one group exists, the steps are added flat.
    /// When SplitForParallel yields several groups, each group's steps are wrapped in one Parallel
    /// context. For example, three chunks give a result of three Parallel entries.
    /// </summary>
    public List<OperationContext> Execute()
    {
        // The outer list holds groups and the inner list holds the sources planned together.
        // Starting with one group of one source means the unsplit case plans the whole source at
        // once.
        var groups = new List<List<AccessorIteratorBase>> { new List<AccessorIteratorBase> { Operation.context.Source } };
        var result = new List<OperationContext>();
        groups = SplitForParallel(groups);

        foreach (var group in groups)
        {
            // Stays null for an ActionType none of the seven predicates match, which reaches the
            // exception below.
            List<OperationContext> actions = null;
            if (IsInsert()) actions = PlanInsert(group);
            else if (IsUpdate()) actions = PlanUpdate(group);
            else if (IsDelete()) actions = PlanDelete(group);
            else if (IsMerge()) actions = PlanMerge(group);
            else if (IsSynchronize()) actions = PlanSynchronize(group);
            else if (IsDeleteFromQuery()) actions = PlanDeleteFromQuery(group);
            else if (IsUpdateFromQuery()) actions = PlanUpdateFromQuery(group);

            if (actions == null) throw new Exception("Actions could not been resolved.");

            // Applies only when TempBatchByTableSize is above 1 and the action is not Synchronize.
            // A group that planned more than one step is then folded into a single Chunked context
            // that carries those steps in GroupActions.
            if (HasMultipleTasks() == true && actions.Count > 1)
            {
                // The Chunked batch size is BatchSize times TempBatchByTableSize, for example 1000
                // * 5 = 5000. If the product overflows int, checked throws, the empty catch
                // swallows it, and plain BatchSize is kept.
                var batchSize = Operation.context.BatchSize;
                try
                {
                    batchSize = checked(Operation.context.BatchSize * Operation.TempBatchByTableSize);
                }
                catch { }
                // Source here is the operation's whole source, not the group's own sources, which
                // stay on the inner steps.
                var single = new OperationContext()
                {
                    Stage = StageKind.Chunked,
                    GroupActions = actions,
                    Source = Operation.context.Source,
                    BatchSize = batchSize
                };
                actions = new List<OperationContext> { single };
            }

            // A single group keeps its steps at top level. Several groups each become one Parallel
            // entry, so the result count equals the group count.
            if (groups.Count == 1) result.AddRange(actions);
            else
            {
                var groupAction = new OperationContext()
                {
                    Stage = StageKind.Parallel,
                    GroupActions = actions
                };
                result.Add(groupAction);
            }
        }

        return result;
    }

    /// <summary>
    /// Delete driven by a query: one Streaming step per source with the batch size, and no temp
    /// table name is generated.
    /// </summary>
    public List<OperationContext> PlanDeleteFromQuery(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              result.Add(new OperationContext()
              {
                  Stage = StageKind.Streaming,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
          }

          return result;
      }

    /// <summary>
    /// PlanDelete sends true to PlanDeleteDirect and false to PlanDeleteViaTempTable. Under
    /// StagingEnabled with Smart resolution, useDirect holds only for a known count (-1 means
    /// unknown) below TempMinRecord with no duplicate-key validation. For example, 50 rows with
    /// TempMinRecord 100 pass, while -1 or 500 rows fail. Other resolutions pass only when the
    /// resolution is WorkingTable.
    /// </summary>
    public bool IsStagingRequiredForDelete()
      {
          bool useDirect = true;
          if (StagingEnabled == true)
          {
              if (Operation.Resolution == ResolutionType.Smart)
              {
                  useDirect = (Operation.context.Source.Count != -1) &&
                              (Operation.context.Source.Count < Operation.TempMinRecord) &&
                              (Operation.ValidateNoDuplicateKey == false);
              }
              else
              {
                  useDirect = Operation.Resolution == ResolutionType.WorkingTable;
              }
          }

          if (useDirect == true && SkipStaging == false)
          {
              // With useDirect set and staging not skipped, the result is false only when the
              // operation has an encrypted column and the key is encrypted too.
              return Operation.HasColumnEncrypted == false || Operation.context.IsKeyEncrypted == false;
          }

          return false;
      }

    /// <summary>
    /// Picks between the temp-table sequence and one streaming step per source, using the check
    /// above.
    /// </summary>
    public List<OperationContext> PlanDelete(List<AccessorIteratorBase> items)
      {
          if (IsStagingRequiredForDelete() == false)
          {
              return PlanDeleteViaTempTable(items);
          }

          return PlanDeleteDirect(items);
      }

    /// <summary>
    /// One Streaming step per source, each with a freshly generated table name. Each call also
    /// overwrites Operation.CurrentTemporaryTableName.
    /// </summary>
    public List<OperationContext> PlanDeleteDirect(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              result.Add(new OperationContext()
              {
                  Stage = StageKind.Streaming,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item,
                  TemporaryTableName = tableName
              });
          }

          return result;
      }

    /// <summary>
    /// For each source, emits steps that all share one table name, in this order: Insert when the
    /// table must be created, Copy of the source into it, Identity when duplicate keys are
    /// validated, Batch with the source and batch size, and Merge unless the table persists. Later
    /// steps refer to the table, so this order must hold.
    /// </summary>
    public List<OperationContext> PlanDeleteViaTempTable(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              // With a user-given TemporaryTableName, every source gets that same name. Otherwise
              // each source gets its own name.
              var tableName = GenerateTempTableName(Operation);
              // A named table that is not flagged for creation gets no Insert step, so it must
              // already exist when the Copy step runs.
              if (Operation.TemporaryTableCreate == true || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Insert,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Copy,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  Source = item
              });
              // The Identity step sits between Copy and Batch, so it runs on the filled table
              // before the Batch step.
              if (Operation.ValidateNoDuplicateKey == true)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Identity,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Batch,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
              // When TemporaryTablePersist is true, the sequence ends at the Batch step.
              if (Operation.TemporaryTablePersist == false)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Merge,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }
          }

          return result;
      }

    /// <summary>
    /// The first test needs BulkCopyDisabled true, direct bulk copy still allowed, at least one
    /// insert column and no internal-features mode. If check constraints are disabled on one of the
    /// four SQL Server provider types, that first result is returned as is. Otherwise the insert
    /// must also have explicit bulk copy options or be simple, use ThrowException error mode, and
    /// have notifications off.
    /// </summary>
    public bool CanInsertWithBulkCopy()
      {
          // With IsKeepIdentity the identity column is part of the copy, so the column set checked
          // depends on it; no columns means nothing to bulk copy.
          bool hasColumns = ((Operation.IsKeepIdentity == true ? Operation.context.InsertColumnsWithIdentity : Operation.context.InsertColumns).Count > 0);
          bool canBulkCopy = BulkCopyDisabled == true && Operation.DisableSqlBulkCopyDirect == false && hasColumns
            && Operation.InternalOptions.SkipInsertForInternalFeatures == false;
          // True only for the four SQL Server provider types listed. On any other provider the
          // flag has no effect here.
          bool checkConstraintDisabled = Operation.IsCheckConstraintOnInsertDisabled == true &&
                             (Operation.Provider == ProviderType.SqlServer || Operation.Provider == ProviderType.GlimpseSqlServer ||
                              Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
                              Operation.Provider == ProviderType.MiniProfilerSqlServer);
          // Explicit bulk copy options count only when they are set and not marked to be ignored.
          bool hasBulkCopyOptions = Operation.IgnoreSqlBulkCopyOptions == false && Operation.SqlBulkCopyOptionsValue != null;

          // A count of -1 means the source size is unknown. The test below treats that like a
          // large source.
          var count = Operation.context.Source.Count;
          bool isSimpleInsert = false;
          // A simple insert needs Smart resolution and a source that is not a known size below
          // TempMinRecord (unless SkipStaging is set). It also needs none of the listed extras,
          // such as output mappings, audit, retries, formulas or duplicate-key handling. For
          // example, 5000 rows with TempMinRecord 20 and no extras pass, while 10 rows fail.
          if ((Operation.Resolution == ResolutionType.Smart) &&
              !((count != -1) && (count < Operation.TempMinRecord) && (SkipStaging == false)) &&
              (Operation.context.OutputMappings.Count == 0) &&
              (Operation.UseAudit == false) && (Operation.InsertIfNotExists == false) && (Operation.AllowDuplicateKeys == false) &&
              (Operation.UsePostgreSqlInsertOverridingSystemValue == false) &&
              (Operation.UsePostgreSqlInsertOverridingUserValue == false) && (Operation.context.HasInsertFormula == false) && (Operation.RetryCount == 0) &&
              string.IsNullOrEmpty(Operation.InsertPrimaryKeyAndFormula) &&
              string.IsNullOrEmpty(Operation.InsertStagingTableFilterFormula) &&
              string.IsNullOrEmpty(Operation.InsertNotMatchedAndFormula) && (Operation.ValidateNoDuplicateKey == false))
          {
              // Even when every other condition holds, a trigger on the destination table keeps
              // the insert from counting as simple.
              isSimpleInsert = Operation.context.DestinationTable.HasTrigger == false;
          }

          if (canBulkCopy == true && checkConstraintDisabled == false)
          {
              // hasBulkCopyOptions can stand in for isSimpleInsert, so explicit options allow bulk
              // copy even for small or complex inserts.
              canBulkCopy = (hasBulkCopyOptions || isSimpleInsert) &&
                            Operation.ErrorMode == ErrorModeType.ThrowException &&
                            Operation.NotificationsEnabled == false;
          }

          return canBulkCopy;
      }

    /// <summary>
    /// Same rule as the delete check, except internal-features mode also forces false, which sends
    /// PlanInsert to the temp-table path. PlanInsert treats true as the streaming path with a table
    /// name.
    /// </summary>
    public bool IsStagingRequiredForInsert()
      {
          bool useDirect = true;
          if (StagingEnabled == true)
          {
              if (Operation.Resolution == ResolutionType.Smart)
              {
                  useDirect = (Operation.context.Source.Count != -1) &&
                              (Operation.context.Source.Count < Operation.TempMinRecord) &&
                              (Operation.ValidateNoDuplicateKey == false);
              }
              else
              {
                  useDirect = Operation.Resolution == ResolutionType.WorkingTable;
              }
          }

          if (useDirect == true && (Operation.InternalOptions.SkipInsertForInternalFeatures == false) && (SkipStaging == false))
          {
              return Operation.HasColumnEncrypted == false || Operation.context.IsKeyEncrypted == false;
          }

          return false;
      }

    /// <summary>
    /// Bulk copy is tested first, so when it qualifies it wins regardless of the staging check.
    /// </summary>
    public List<OperationContext> PlanInsert(List<AccessorIteratorBase> items)
      {
          List<OperationContext> result;
          if (CanInsertWithBulkCopy() == true)
          {
              result = PlanInsertBulkCopy(items);
          }
          else if (IsStagingRequiredForInsert() == true)
          {
              result = PlanInsertWithName(items);
          }
          else
          {
              result = PlanInsertViaTempTable(items);
          }

          return result;
      }

    /// <summary>
    /// One step per source with stage None and no temp table name.
    /// </summary>
    public List<OperationContext> PlanInsertBulkCopy(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              result.Add(new OperationContext()
              {
                  Stage = StageKind.None,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
          }

          return result;
      }

    /// <summary>
    /// One Streaming step per source, each carrying a newly generated table name and the batch
    /// size.
    /// </summary>
    public List<OperationContext> PlanInsertWithName(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              result.Add(new OperationContext()
              {
                  Stage = StageKind.Streaming,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item,
                  TemporaryTableName = tableName
              });
          }

          return result;
      }

    /// <summary>
    /// Builds the same temp-table sequence as the other planners, with one difference. In
    /// internal-features mode only the Insert and Copy steps are emitted, and the table name is
    /// shared through Operation.InternalOptions.ToCopyTableName.
    /// </summary>
    public List<OperationContext> PlanInsertViaTempTable(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              if (Operation.TemporaryTableCreate == true || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
              {
                  if (Operation.InternalOptions.SkipInsertForInternalFeatures == true)
                  {
                      // ToCopyTableName is checked only inside the creation branch. With no
                      // buffer, the generated name is used unchanged.
                      var copyTableName = Operation.InternalOptions.ToCopyTableName;
                      if (copyTableName != null)
                      {
                          var tableNameToCopy = copyTableName.ToString();
                          // The first source to find the buffer empty records its generated name
                          // there. Any later source that reads the buffer then copies into that
                          // same table instead of its own.
                          if (string.IsNullOrEmpty(tableNameToCopy))
                          {
                              Operation.InternalOptions.ToCopyTableName.Append(tableName);
                          }
                          else
                          {
                              // The reused name goes into the steps, but
                              // Operation.CurrentTemporaryTableName keeps the name just generated
                              // by GenerateTempTableName.
                              tableName = tableNameToCopy;
                          }
                      }
                  }

                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Insert,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Copy,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  Source = item
              });

              // In internal-features mode the plan stops after Copy, so the filled table is left
              // for other code to use.
              if (Operation.InternalOptions.SkipInsertForInternalFeatures == false)
              {
                  if (Operation.ValidateNoDuplicateKey == true)
                  {
                      result.Add(new OperationContext()
                      {
                          Stage = StageKind.Identity,
                          BulkOperation = Operation,
                          TemporaryTableName = tableName
                      });
                  }

                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Batch,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName,
                      BatchSize = Operation.context.BatchSize,
                      Source = item
                  });
                  if (Operation.TemporaryTablePersist == false)
                  {
                      result.Add(new OperationContext()
                      {
                          Stage = StageKind.Merge,
                          BulkOperation = Operation,
                          TemporaryTableName = tableName
                      });
                  }
              }
          }

          return result;
      }

    /// <summary>
    /// Same rule as the delete and update checks. PlanMerge sends true to PlanMergeWithName and
    /// false to the temp-table sequence.
    /// </summary>
    public bool IsStagingRequiredForMerge()
      {
          bool useDirect = true;
          if (StagingEnabled == true)
          {
              if (Operation.Resolution == ResolutionType.Smart)
              {
                  useDirect = (Operation.context.Source.Count != -1) &&
                              (Operation.context.Source.Count < Operation.TempMinRecord) &&
                              (Operation.ValidateNoDuplicateKey == false);
              }
              else
              {
                  useDirect = Operation.Resolution == ResolutionType.WorkingTable;
              }
          }

          if (useDirect == true && SkipStaging == false)
          {
              return Operation.HasColumnEncrypted == false || Operation.context.IsKeyEncrypted == false;
          }

          return false;
      }

    /// <summary>
    /// Picks between one streaming step per source and the temp-table sequence, using the check
    /// above.
    /// </summary>
    public List<OperationContext> PlanMerge(List<AccessorIteratorBase> items)
      {
          if (IsStagingRequiredForMerge() == false)
          {
              return PlanMergeViaTempTable(items);
          }

          return PlanMergeWithName(items);
      }

    /// <summary>
    /// One Streaming step per source with its own generated table name and the batch size.
    /// </summary>
    public List<OperationContext> PlanMergeWithName(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              result.Add(new OperationContext()
              {
                  Stage = StageKind.Streaming,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item,
                  TemporaryTableName = tableName
              });
          }

          return result;
      }

    /// <summary>
    /// Temp-table sequence for a merge: optional Insert, Copy, optional Identity, Batch, and Merge
    /// unless the table persists, all sharing one name per source.
    /// </summary>
    public List<OperationContext> PlanMergeViaTempTable(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              if (Operation.TemporaryTableCreate == true || string.IsNullOrWhiteSpace(Operation.TemporaryTableName)
                 )
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Insert,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Copy,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  Source = item
              });
              if (Operation.ValidateNoDuplicateKey == true)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Identity,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName,
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Batch,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
              if (Operation.TemporaryTablePersist == false)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Merge,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                      ,
                  });
              }
          }

          return result;
      }

    /// <summary>
    /// All conditions must hold: BulkCopyDisabled is not involved, but ParallelDisabled and
    /// IsParallel must be true, and the action must not be Synchronize. The source count must
    /// exceed ParallelMinRecord unless that is 0. Unless ParallelBatchByTask is 0, the batch count
    /// must exceed ParallelBatchThreshold. The batch count uses ceiling division, for example (2500
    /// + 1000 - 1) / 1000 = 3 batches.
    /// </summary>
    public bool CanRunInParallel()
      {
          if (ParallelDisabled == true &&
             Operation.IsParallel == true &&
             (Operation.ParallelMinRecord == 0 || Operation.context.Source.Count > Operation.ParallelMinRecord) &&
             (Operation.ParallelBatchByTask == 0 || (Operation.context.Source.Count + Operation.context.BatchSize - 1) / Operation.context.BatchSize > Operation.ParallelBatchThreshold) &&
             Operation.ActionType != BulkOperationActionType.Synchronize
             )
          {
              return true;
          }

          return false;
      }

    /// <summary>
    /// Returns the groups unchanged when parallel running is not allowed.
    /// </summary>
    public List<List<AccessorIteratorBase>> SplitForParallel(List<List<AccessorIteratorBase>> groups)
      {
          if (CanRunInParallel()) groups = SplitIntoChunksBySize(groups);
          return groups;
      }

    /// <summary>
    /// Each chunk becomes its own one-source group, so Execute wraps each chunk in a Parallel
    /// context. The chunk size is BatchSize times ParallelBatchPerTask, for example 1000 * 2 =
    /// 2000. If that product overflows, the size falls back to BatchSize.
    /// </summary>
    public List<List<AccessorIteratorBase>> SplitIntoChunksBySize(List<List<AccessorIteratorBase>> groups)
      {
          var result = new List<List<AccessorIteratorBase>>();
          var chunkSize = Operation.context.BatchSize;
          try
          {
              chunkSize = checked(Operation.context.BatchSize * Operation.ParallelBatchPerTask);
          }
          catch { }
          foreach (var group in groups)
          {
              foreach (var item in group)
              {
                  // A source no larger than one chunk is kept whole instead of being copied
                  // through TakeBatch.
                  if (item.Count > chunkSize)
                  {
                      // TakeBatch must advance Position, otherwise this loop never ends. Example:
                      // 2500 rows with a chunk of 1000 yield chunks of 1000, 1000 and 500.
                      while (item.Position < item.Count - 1)
                      {
                          result.Add(new List<AccessorIteratorBase>() { item.TakeBatch(chunkSize) });
                      }
                  }
                  else
                  {
                      result.Add(new List<AccessorIteratorBase>() { item });
                  }
              }
          }

          return result;
      }

    /// <summary>
    /// MySQL and SQLite providers get one Streaming step per source. Every other provider gets the
    /// full temp-table sequence. A table name is generated for both kinds.
    /// </summary>
    public List<OperationContext> PlanSynchronize(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              string tableName = GenerateTempTableName(Operation);
              switch (Operation.Provider)
              {
                  case ProviderType.MySqlDevArt:
                  case ProviderType.MySql:
                  case ProviderType.MySqlConnector:
                  case ProviderType.SQLite:
                  case ProviderType.SQLiteDevArt:
                  case ProviderType.SQLiteMicrosoft:
                      result.Add(new OperationContext()
                      {
                          Stage = StageKind.Streaming,
                          BulkOperation = Operation,
                          BatchSize = Operation.context.BatchSize,
                          Source = item,
                          TemporaryTableName = tableName
                      });
                      // Skips the temp-table steps below for these providers and moves on to the
                      // next source.
                      continue;
              }

              // From here on, the steps match the other temp-table planners.
              if (Operation.TemporaryTableCreate == true || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Insert,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Copy,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  Source = item
              });
              if (Operation.ValidateNoDuplicateKey == true)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Identity,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Batch,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
              if (Operation.TemporaryTablePersist == false)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Merge,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }
          }

          return result;
      }

    /// <summary>
    /// True when TempBatchByTableSize is above 1, unless the action is Synchronize. Execute uses it
    /// to decide whether to fold a group into one Chunked context.
    /// </summary>
    public bool HasMultipleTasks()
      {
          return (Operation.TempBatchByTableSize > 1 && Operation.ActionType != BulkOperationActionType.Synchronize);
      }

    /// <summary>
    /// Unlike SplitForParallel, this keeps all chunks of a group together in that group rather than
    /// giving each chunk its own group.
    /// </summary>
    public List<List<AccessorIteratorBase>> SplitIntoTasks(List<List<AccessorIteratorBase>> groups)
      {
          if (HasMultipleTasks()) groups = SplitIntoTaskGroups(groups);
          return groups;
      }

    /// <summary>
    /// Precedence runs from a user-given name, to the same-name form, to a Guid name (no '#'), to a
    /// HashGuid name (leading '#'), to a Sequence name. The result is then given the schema prefix
    /// and placeholder replacement, and is stored in Operation.CurrentTemporaryTableName. If
    /// TableNameMode matches none of the three modes, the name before prefixing stays empty.
    /// </summary>
    public string GenerateTempTableName(BulkOperation operation)
    {
        int
          placeholderIndex = 0;
        string tableName = "";
        if (string.IsNullOrEmpty(operation.TemporaryTableName) == false)
        {
            tableName = operation.TemporaryTableName;
        }
        else if (operation.TemporaryTableUseSameName == true)
        {
            // Every character other than an ASCII letter or digit becomes an underscore, so the
            // destination name can be part of an identifier.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
            string destinationName = regex.Replace(operation.DestinationTableName, "_");
            tableName = "#DRALAVEL_{DRALAVEL_action}_" + destinationName;
        }
        else if (TableNameMode == TemporaryTableNameGenerationType.Guid)
        {
            // The hyphens of the standard 36-character Guid string become underscores.
            tableName = "QuaroRix_" + System.Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (TableNameMode == TemporaryTableNameGenerationType.HashGuid)
        {
            tableName = "#QuaroRix_" + System.Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (TableNameMode == TemporaryTableNameGenerationType.Sequence)
        {
            // The counter, bumped atomically, keeps names distinct within the process even when
            // Random returns the same value on two threads.
            var random = new Random();
            tableName = "QUARORIX_" + Interlocked.Increment(ref TempTableSequence) + "_" + random.Next(0, int.MaxValue);
            // Cut to 30 characters so the name fits short identifier limits; the prefix and
            // sequence number always survive and only the random tail is cut. Example:
            // "QUARORIX_12_" is 12 characters, so at most 18 digits of the random part remain,
            // enough for any int.
            tableName = tableName.Substring(0, Math.Min(tableName.Length, 30));
        }

        // The schema prefix comes from the planner's own Operation and is joined with a dot.
        tableName = string.IsNullOrEmpty(Operation.TemporaryTableSchemaName) ? tableName : Operation.TemporaryTableSchemaName + "." + tableName;

        // The action placeholder is swapped out after the schema prefix is applied, and the search
        // ignores case, so a user-given TemporaryTableName may also carry the token. Example:
        // destination "dbo.Orders" on a delete gives "#DRALAVEL_delete_dbo_Orders".
        placeholderIndex = tableName.IndexOf(ActionPlaceholder, StringComparison.OrdinalIgnoreCase);
        if (placeholderIndex > -1)
        {
            // Splits the name around the first match of the token. The parts outside the token
            // keep their original case.
            var
              part1 = tableName.Substring(0, placeholderIndex);
            var
              part2 =
              tableName.Substring(placeholderIndex + ActionPlaceholder.Length);
            tableName = part1 + operation.ActionType.ToString().ToLowerInvariant() + part2;
        }

        // Overwritten on every call, so it holds only the name from the most recent call.
        Operation.CurrentTemporaryTableName = tableName;
        return tableName;
    }

    /// <summary>
    /// Produces one task group per input group. Sources larger than BatchSize times
    /// TempBatchByTableSize are cut into batches of that size inside the same group, for example
    /// 4000 when BatchSize is 1000 and the factor is 4. If the product overflows, the size falls
    /// back to 1,000,000 rather than BatchSize.
    /// </summary>
    public List<List<AccessorIteratorBase>> SplitIntoTaskGroups(List<List<AccessorIteratorBase>> groups)
      {
          var result = new List<List<AccessorIteratorBase>>();
          var chunkSize = 1000000;
          try
          {
              chunkSize = checked(Operation.context.BatchSize * Operation.TempBatchByTableSize);
          }
          catch { }
          foreach (var group in groups)
          {
              var taskGroup = new List<AccessorIteratorBase>();
              result.Add(taskGroup);
              foreach (var item in group)
              {
                  if (item.Count > chunkSize)
                  {
                      // Relies on TakeBatch advancing Position, in the same way as the parallel
                      // split.
                      while (item.Position < item.Count - 1)
                      {
                          taskGroup.Add(item.TakeBatch(chunkSize));
                      }
                  }
                  else
                  {
                      taskGroup.Add(item);
                  }
              }
          }

          return result;
      }

    /// <summary>
    /// Update driven by a query: one Streaming step per source with the batch size, and no temp
    /// table name.
    /// </summary>
    public List<OperationContext> PlanUpdateFromQuery(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              result.Add(new OperationContext()
              {
                  Stage = StageKind.Streaming,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
          }

          return result;
      }

    /// <summary>
    /// Same rule as the delete and merge checks. PlanUpdate sends true to PlanUpdateDirect and
    /// false to the temp-table sequence.
    /// </summary>
    public bool IsStagingRequiredForUpdate()
      {
          bool useDirect = true;
          if (StagingEnabled == true)
          {
              if (Operation.Resolution == ResolutionType.Smart)
              {
                  useDirect = (Operation.context.Source.Count != -1) &&
                              (Operation.context.Source.Count < Operation.TempMinRecord) &&
                              (Operation.ValidateNoDuplicateKey == false);
              }
              else
              {
                  useDirect = Operation.Resolution == ResolutionType.WorkingTable;
              }
          }

          if (useDirect == true && SkipStaging == false)
          {
              return Operation.HasColumnEncrypted == false || Operation.context.IsKeyEncrypted == false;
          }

          return false;
      }

    /// <summary>
    /// Picks between one streaming step per source and the temp-table sequence, using the check
    /// above.
    /// </summary>
    public List<OperationContext> PlanUpdate(List<AccessorIteratorBase> items)
      {
          if (IsStagingRequiredForUpdate() == false)
          {
              return PlanUpdateViaTempTable(items);
          }

          return PlanUpdateDirect(items);
      }

    /// <summary>
    /// One Streaming step per source with its own generated table name and the batch size.
    /// </summary>
    public List<OperationContext> PlanUpdateDirect(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              result.Add(new OperationContext()
              {
                  Stage = StageKind.Streaming,
                  BulkOperation = Operation,
                  BatchSize = Operation.context.BatchSize,
                  Source = item,
                  TemporaryTableName = tableName
              });
          }

          return result;
      }

    /// <summary>
    /// Temp-table sequence for an update: optional Insert, Copy, optional Identity, Batch, and
    /// Merge unless the table persists, all sharing the name generated for that source.
    /// </summary>
    public List<OperationContext> PlanUpdateViaTempTable(List<AccessorIteratorBase> items)
      {
          var result = new List<OperationContext>();
          foreach (var item in items)
          {
              var tableName = GenerateTempTableName(Operation);
              if (Operation.TemporaryTableCreate == true || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Insert,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Copy,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  Source = item
              });
              if (Operation.ValidateNoDuplicateKey == true)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Identity,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName
                  });
              }

              result.Add(new OperationContext()
              {
                  Stage = StageKind.Batch,
                  BulkOperation = Operation,
                  TemporaryTableName = tableName,
                  BatchSize = Operation.context.BatchSize,
                  Source = item
              });
              if (Operation.TemporaryTablePersist == false)
              {
                  result.Add(new OperationContext()
                  {
                      Stage = StageKind.Merge,
                      BulkOperation = Operation,
                      TemporaryTableName = tableName,
                  });
              }
          }

          return result;
      }
}
