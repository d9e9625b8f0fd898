/*
 * Declares a flat enumeration of 310 named outcomes. Each member joins a check or resolution step,
 * named after an area prefix such as AccessorIterator, ColumnMapping, Connection, PrimaryKey or
 * DbActionFactory, with an IsTrue or IsFalse result. No member has an explicit value, so each
 * takes its place in declaration order counting from zero, and the blank lines between groups add
 * nothing to that count. Every pair is listed true first and every group holds an even number of
 * members. As a result, each IsTrue member has an even value and its IsFalse partner the next odd
 * one, so value & 1 separates the two results while that layout holds.
 */
namespace GarbeNia
{
    /// <summary>
    /// Values that represent DebugLogType.
    /// </summary>
    public enum DebugLogType
    {
        /// <summary>
        /// This first member has value 0. That is also what default(DebugLogType) yields, so an
        /// unassigned field or a freshly allocated array of this type reads as this member and not
        /// as a separate empty state.
        /// </summary>
        AccessorIterator_IsEmpty_IsTrue,
        AccessorIterator_IsEmpty_IsFalse,
        AccessorIterator_IsEnumerable_IsTrue,
        AccessorIterator_IsEnumerable_IsFalse,
        AccessorIterator_IsStreaming_IsTrue,
        AccessorIterator_IsStreaming_IsFalse,
        AccessorIterator_IsStreamingAllowed_IsTrue,
        AccessorIterator_IsStreamingAllowed_IsFalse,
        AccessorIterator_ResolveEnumerableToList_IsTrue,
        AccessorIterator_ResolveEnumerableToList_IsFalse,
        AccessorIterator_ResolveToMemory_IsTrue,
        AccessorIterator_ResolveToMemory_IsFalse,

        /// <summary>
        /// The AutoMap pairs start at value 12, right after the twelve AccessorIterator members.
        /// Adding, removing or reordering any member above this point shifts this value and every
        /// value after it, so stored or compared numbers stay valid only if new members are
        /// appended after the last one.
        /// </summary>
        AutoMap_HasColumnMapping_IsTrue,
        AutoMap_HasColumnMapping_IsFalse,
        AutoMap_IsByIndexerName_IsTrue,
        AutoMap_IsByIndexerName_IsFalse,
        AutoMap_IsByName_IsTrue,
        AutoMap_IsByName_IsFalse,
        AutoMap_IsByOrdinal_IsTrue,
        AutoMap_IsByOrdinal_IsFalse,
        AutoMap_ResolveSetByIndexerName_IsTrue,
        AutoMap_ResolveSetByIndexerName_IsFalse,
        AutoMap_ResolveSetByName_IsTrue,
        AutoMap_ResolveSetByName_IsFalse,
        AutoMap_ResolveSetByOrdinal_IsTrue,
        AutoMap_ResolveSetByOrdinal_IsFalse,

        /// <summary>
        /// The six Batch range checks take values 26 to 31, with IsTrue at 26, 28 and 30.
        /// </summary>
        Batch_ValidateIsBatchDelayIntervalInRange_IsTrue,
        Batch_ValidateIsBatchDelayIntervalInRange_IsFalse,
        Batch_ValidateIsBatchSizeInRange_IsTrue,
        Batch_ValidateIsBatchSizeInRange_IsFalse,
        Batch_ValidateIsBatchTimeoutInRange_IsTrue,
        Batch_ValidateIsBatchTimeoutInRange_IsFalse,

        /// <summary>
        /// This block runs from 32 to 63 and mixes ColumnExpression pairs with ColumnName pairs.
        /// Numbering follows line order, not prefix, so members sharing a prefix are not contiguous
        /// here.
        /// </summary>
        ColumnExpression_HasConcurrency_IsTrue,
        ColumnExpression_HasConcurrency_IsFalse,
        ColumnExpression_HasInput_IsTrue,
        ColumnExpression_HasInput_IsFalse,
        /// <summary>
        /// ColumnName_HasInput_IsTrue comes out as 36 because it follows the two
        /// ColumnExpression_HasInput members at 34 and 35. Likewise ColumnName_HasOutput_IsTrue is
        /// 40, after ColumnExpression_HasOutput at 38 and 39.
        /// </summary>
        ColumnName_HasInput_IsTrue,
        ColumnName_HasInput_IsFalse,
        ColumnExpression_HasOutput_IsTrue,
        ColumnExpression_HasOutput_IsFalse,
        ColumnName_HasOutput_IsTrue,
        ColumnName_HasOutput_IsFalse,
        ColumnExpression_HasPrimaryKey_IsTrue,
        ColumnExpression_HasPrimaryKey_IsFalse,
        ColumnExpression_HasQueryFilterPrimaryKey_IsTrue,
        ColumnExpression_HasQueryFilterPrimaryKey_IsFalse,
        ColumnName_HasPrimaryKey_IsTrue,
        ColumnName_HasPrimaryKey_IsFalse,
        ColumnName_HasQueryFilterPrimaryKey_IsTrue,
        ColumnName_HasQueryFilterPrimaryKey_IsFalse,
        ColumnExpression_HasSynchronizeDeleteKey_IsTrue,
        ColumnExpression_HasSynchronizeDeleteKey_IsFalse,
        ColumnExpression_ResolveSetConcurrency_IsTrue,
        ColumnExpression_ResolveSetConcurrency_IsFalse,
        ColumnExpression_ResolveSetInput_IsTrue,
        ColumnExpression_ResolveSetInput_IsFalse,
        /// <summary>
        /// This pair has no step segment between its prefix and result, unlike its neighbours. It
        /// still takes the next two positions, 56 and 57, and name-based lookups such as Enum.Parse
        /// must spell it exactly as declared.
        /// </summary>
        ColumnStagingTableFormulaExpression_IsTrue,
        ColumnStagingTableFormulaExpression_IsFalse,
        ColumnExpression_ResolveSetOutput_IsTrue,
        ColumnExpression_ResolveSetOutput_IsFalse,
        ColumnExpression_ResolveSetPrimaryKey_IsTrue,
        ColumnExpression_ResolveSetPrimaryKey_IsFalse,
        ColumnExpression_ResolveSetSynchronizeDeleteKey_IsTrue,
        ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse,

        /// <summary>
        /// The ColumnMapping pairs take values 64 to 85. The first pair, ColumnMapping_HasColumn,
        /// holds 64 and 65, and the last, ResolveSetUpdateColumn, holds 84 and 85.
        /// </summary>
        ColumnMapping_HasColumn_IsTrue,
        ColumnMapping_HasColumn_IsFalse,
        ColumnMapping_IsStagingColumnRequired_IsTrue,
        ColumnMapping_IsStagingColumnRequired_IsFalse,
        ColumnMapping_ResolveAddStagingColumn_IsTrue,
        ColumnMapping_ResolveAddStagingColumn_IsFalse,
        ColumnMapping_ResolveCombineColumnMappings_IsTrue,
        ColumnMapping_ResolveCombineColumnMappings_IsFalse,
        ColumnMapping_ResolveSetInsertColumn_IsTrue,
        ColumnMapping_ResolveSetInsertColumn_IsFalse,
        ColumnMapping_ResolveSetMapping_IsTrue,
        ColumnMapping_ResolveSetMapping_IsFalse,
        ColumnMapping_ResolveSetOutputDeletedColumn_IsTrue,
        ColumnMapping_ResolveSetOutputDeletedColumn_IsFalse,
        ColumnMapping_ResolveSetOutputInsertedColumn_IsTrue,
        ColumnMapping_ResolveSetOutputInsertedColumn_IsFalse,
        ColumnMapping_ResolveSetStagingColumn_IsTrue,
        ColumnMapping_ResolveSetStagingColumn_IsFalse,
        ColumnMapping_ResolveSetStagingPKColumn_IsTrue,
        ColumnMapping_ResolveSetStagingPKColumn_IsFalse,
        ColumnMapping_ResolveSetUpdateColumn_IsTrue,
        ColumnMapping_ResolveSetUpdateColumn_IsFalse,

        /// <summary>
        /// The ColumnMappingDestination pairs span 86 to 109, twelve pairs in all. Its ordinal
        /// range check sits at the end, at 108 and 109.
        /// </summary>
        ColumnMappingDestination_HasExpression_IsTrue,
        ColumnMappingDestination_HasExpression_IsFalse,
        ColumnMappingDestination_HasName_IsTrue,
        ColumnMappingDestination_HasName_IsFalse,
        ColumnMappingDestination_HasOrdinal_IsTrue,
        ColumnMappingDestination_HasOrdinal_IsFalse,
        ColumnMappingDestination_IsCaseSensitive_IsTrue,
        ColumnMappingDestination_IsCaseSensitive_IsFalse,
        ColumnMappingDestination_ResolveDestination_IsTrue,
        ColumnMappingDestination_ResolveDestination_IsFalse,
        ColumnMappingDestination_ResolveDestinationCaseSensitive_IsTrue,
        ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse,
        ColumnMappingDestination_ResolveSetFromExpression_IsTrue,
        ColumnMappingDestination_ResolveSetFromExpression_IsFalse,
        ColumnMappingDestination_ResolveSetFromName_IsTrue,
        ColumnMappingDestination_ResolveSetFromName_IsFalse,
        ColumnMappingDestination_ResolveSetFromOrdinal_IsTrue,
        ColumnMappingDestination_ResolveSetFromOrdinal_IsFalse,
        ColumnMappingDestination_ValidateIsAllMappingSingle_IsTrue,
        ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse,
        ColumnMappingDestination_ValidateIsAllSetted_IsTrue,
        ColumnMappingDestination_ValidateIsAllSetted_IsFalse,
        ColumnMappingDestination_ValidateIsOrdinalInRange_IsTrue,
        ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse,

        /// <summary>
        /// The four Column guid identity members take 110 to 113. They sit between the destination
        /// and source groups, so the ColumnMappingSource members do not follow straight after the
        /// destination ones in value.
        /// </summary>
        Column_HasGuidIdentity_IsTrue,
        Column_HasGuidIdentity_IsFalse,
        Column_ResolveGuidIdentity_IsTrue,
        Column_ResolveGuidIdentity_IsFalse,

        /// <summary>
        /// The ColumnMappingSource pairs span 114 to 139. Its ValidateIsOrdinalInRange pair ends
        /// the group at 138 and 139, matching the destination group's layout.
        /// </summary>
        ColumnMappingSource_HasExpression_IsTrue,
        ColumnMappingSource_HasExpression_IsFalse,
        ColumnMappingSource_HasName_IsTrue,
        ColumnMappingSource_HasName_IsFalse,
        ColumnMappingSource_HasOrdinal_IsTrue,
        ColumnMappingSource_HasOrdinal_IsFalse,
        ColumnMappingSource_HasSourceValue_IsTrue,
        ColumnMappingSource_HasSourceValue_IsFalse,
        ColumnMappingSource_HasSourceValueFactory_IsTrue,
        ColumnMappingSource_HasSourceValueFactory_IsFalse,
        ColumnMappingSource_IsOrdinalImplicitSupported_IsTrue,
        ColumnMappingSource_IsOrdinalImplicitSupported_IsFalse,
        ColumnMappingSource_ResolveSetFromExpression_IsTrue,
        ColumnMappingSource_ResolveSetFromExpression_IsFalse,
        ColumnMappingSource_ResolveSetFromName_IsTrue,
        ColumnMappingSource_ResolveSetFromName_IsFalse,
        ColumnMappingSource_ResolveSetFromOrdinal_IsTrue,
        ColumnMappingSource_ResolveSetFromOrdinal_IsFalse,
        ColumnMappingSource_ResolveSetFromValue_IsTrue,
        ColumnMappingSource_ResolveSetFromValue_IsFalse,
        ColumnMappingSource_ResolveSetFromValueFactory_IsTrue,
        ColumnMappingSource_ResolveSetFromValueFactory_IsFalse,
        ColumnMappingSource_ValidateIsAllSetted_IsTrue,
        ColumnMappingSource_ValidateIsAllSetted_IsFalse,
        ColumnMappingSource_ValidateIsOrdinalInRange_IsTrue,
        ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse,

        /// <summary>
        /// The Connection block is the largest group, with fifteen pairs from 140 to 169.
        /// ValidateIsStateOpen_IsFalse is its last member, at 169.
        /// </summary>
        Connection_IsConnectionString_IsTrue,
        Connection_IsConnectionString_IsFalse,
        Connection_IsDynamicRequired_IsTrue,
        Connection_IsDynamicRequired_IsFalse,
        Connection_IsInstance_IsTrue,
        Connection_IsInstance_IsFalse,
        Connection_IsNameSetted_IsTrue,
        Connection_IsNameSetted_IsFalse,
        Connection_IsProviderNameSetted_IsTrue,
        Connection_IsProviderNameSetted_IsFalse,
        Connection_IsTypeSetted_IsTrue,
        Connection_IsTypeSetted_IsFalse,
        Connection_ResolveSetConnectionStringFromKey_IsTrue,
        Connection_ResolveSetConnectionStringFromKey_IsFalse,
        Connection_ResolveSetTypeByConnection_IsTrue,
        Connection_ResolveSetTypeByConnection_IsFalse,
        Connection_ResolveSetTypeFromAssembly_IsTrue,
        Connection_ResolveSetTypeFromAssembly_IsFalse,
        Connection_TryResolveSetTypeByProviderName_IsTrue,
        Connection_TryResolveSetTypeByProviderName_IsFalse,
        Connection_ValidateIsDynamic_IsTrue,
        Connection_ValidateIsDynamic_IsFalse,
        Connection_ValidateIsExclusive_IsTrue,
        Connection_ValidateIsExclusive_IsFalse,
        Connection_ValidateIsNameExists_IsTrue,
        Connection_ValidateIsNameExists_IsFalse,
        Connection_ValidateIsSetted_IsTrue,
        Connection_ValidateIsSetted_IsFalse,
        Connection_ValidateIsStateOpen_IsTrue,
        Connection_ValidateIsStateOpen_IsFalse,

        /// <summary>
        /// DataSource takes 170 to 173 and DestinationTableName 174 to 179. Each group is named and
        /// counted independently, so the two sit back to back with no gap.
        /// </summary>
        DataSource_ResolveToAccessorIterator_IsTrue,
        DataSource_ResolveToAccessorIterator_IsFalse,
        DataSource_ValidateIsSetted_IsTrue,
        DataSource_ValidateIsSetted_IsFalse,

        DestinationTableName_IsSetted_IsTrue,
        DestinationTableName_IsSetted_IsFalse,
        DestinationTableName_TryResolveFromDataSource_IsTrue,
        DestinationTableName_TryResolveFromDataSource_IsFalse,
        DestinationTableName_ValidateIsSetted_IsTrue,
        DestinationTableName_ValidateIsSetted_IsFalse,

        /// <summary>
        /// The InformationSchemaTable pairs take 180 to 189. The single Internal and Notification
        /// pairs then take 190 to 193.
        /// </summary>
        InformationSchemaTable_IsInMemory_IsTrue,
        InformationSchemaTable_IsInMemory_IsFalse,
        InformationSchemaTable_ResolveAddToMemory_IsTrue,
        InformationSchemaTable_ResolveAddToMemory_IsFalse,
        InformationSchemaTable_ResolveSetFromDatabase_IsTrue,
        InformationSchemaTable_ResolveSetFromDatabase_IsFalse,
        InformationSchemaTable_ResolveSetFromMemory_IsTrue,
        InformationSchemaTable_ResolveSetFromMemory_IsFalse,
        InformationSchemaTable_ResolveSetKey_IsTrue,
        InformationSchemaTable_ResolveSetKey_IsFalse,

        Internal_ResolveSetInternal_IsTrue,
        Internal_ResolveSetInternal_IsFalse,

        Notification_ValidateIsInRange_IsTrue,
        Notification_ValidateIsInRange_IsFalse,

        /// <summary>
        /// The Parallel validation pairs span 194 to 201. They are separate from the
        /// DbActionFactory_Parallel pairs further down, which carry their own values starting at
        /// 252.
        /// </summary>
        Parallel_IsEnabled_IsTrue,
        Parallel_IsEnabled_IsFalse,
        Parallel_ValidateIsBatchByTaskInRange_IsTrue,
        Parallel_ValidateIsBatchByTaskInRange_IsFalse,
        Parallel_ValidateIsMinBatchInRange_IsTrue,
        Parallel_ValidateIsMinBatchInRange_IsFalse,
        Parallel_ValidateIsMinRecordInRange_IsTrue,
        Parallel_ValidateIsMinRecordInRange_IsFalse,

        /// <summary>
        /// The PrimaryKey pairs take 202 to 213. They are followed by Provider at 214 and 215, then
        /// SqlBulkCopy at 216 to 219.
        /// </summary>
        PrimaryKey_IsOperationRequired_IsTrue,
        PrimaryKey_IsOperationRequired_IsFalse,
        PrimaryKey_IsRequired_IsTrue,
        PrimaryKey_IsRequired_IsFalse,
        PrimaryKey_IsSetted_IsTrue,
        PrimaryKey_IsSetted_IsFalse,
        PrimaryKey_TryResolveSetFromDatabase_IsTrue,
        PrimaryKey_TryResolveSetFromDatabase_IsFalse,
        PrimaryKey_TryResolveSetFromIdentity_IsTrue,
        PrimaryKey_TryResolveSetFromIdentity_IsFalse,
        PrimaryKey_ValidateIsSetted_IsTrue,
        PrimaryKey_ValidateIsSetted_IsFalse,

        Provider_ResolveSetProvider_IsTrue,
        Provider_ResolveSetProvider_IsFalse,

        SqlBulkCopy_HasOptions_IsTrue,
        SqlBulkCopy_HasOptions_IsFalse,
        SqlBulkCopy_ValidateIsOptionsCompatible_IsTrue,
        SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse,

        /// <summary>
        /// TemporaryTable validation takes 220 to 225 and Transaction takes 226 to 233. These are
        /// the last groups before the action factory members.
        /// </summary>
        TemporaryTable_ValidateIsBatchByTableInRange_IsTrue,
        TemporaryTable_ValidateIsBatchByTableInRange_IsFalse,
        TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsTrue,
        TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse,
        TemporaryTable_ValidateIsMinRecordInRange_IsTrue,
        TemporaryTable_ValidateIsMinRecordInRange_IsFalse,

        Transaction_IsTypeSetted_IsTrue,
        Transaction_IsTypeSetted_IsFalse,
        Transaction_ValidateIsExclusive_IsTrue,
        Transaction_ValidateIsExclusive_IsFalse,
        Transaction_ValidateIsValid_IsTrue,
        Transaction_ValidateIsValid_IsFalse,
        Transaction_ValidateTypeIsValid_IsTrue,
        Transaction_ValidateTypeIsValid_IsFalse,

        /// <summary>
        /// From here the names carry three parts: factory prefix, operation, then step. The
        /// operations appear in the order Update, TemporaryTable, Synchronize with Parallel, Merge,
        /// Insert, Delete and DeleteFromQuery, starting at 234, so value order is neither
        /// alphabetical nor grouped by step.
        /// </summary>
        DbActionFactory_Update_ResolveSetTemporaryTableActions_IsTrue,
        DbActionFactory_Update_ResolveSetTemporaryTableActions_IsFalse,
        DbActionFactory_Update_ResolveSetSqlStatementActions_IsTrue,
        DbActionFactory_Update_ResolveSetSqlStatementActions_IsFalse,
        DbActionFactory_Update_Resolve_IsTrue,
        DbActionFactory_Update_Resolve_IsFalse,
        DbActionFactory_Update_IsSqlStatement_IsTrue,
        DbActionFactory_Update_IsSqlStatement_IsFalse,

        DbActionFactory_TemporaryTable_ResolveSplitByLimit_IsTrue,
        DbActionFactory_TemporaryTable_ResolveSplitByLimit_IsFalse,
        DbActionFactory_TemporaryTable_Resolve_IsTrue,
        DbActionFactory_TemporaryTable_Resolve_IsFalse,
        DbActionFactory_TemporaryTable_IsLimitEnabled_IsTrue,
        DbActionFactory_TemporaryTable_IsLimitEnabled_IsFalse,

        /// <summary>
        /// The Synchronize_Resolve pair takes 248 and 249, and the DbActionFactory_Parallel pairs
        /// follow from 250 to 255 inside the same block.
        /// </summary>
        DbActionFactory_Synchronize_Resolve_IsTrue,
        DbActionFactory_Synchronize_Resolve_IsFalse,
        DbActionFactory_Parallel_ResolveSplitByParallel_IsTrue,
        DbActionFactory_Parallel_ResolveSplitByParallel_IsFalse,
        DbActionFactory_Parallel_Resolve_IsTrue,
        DbActionFactory_Parallel_Resolve_IsFalse,
        DbActionFactory_Parallel_IsEnabled_IsTrue,
        DbActionFactory_Parallel_IsEnabled_IsFalse,

        DbActionFactory_Merge_ResolveSetTemporaryTableActions_IsTrue,
        DbActionFactory_Merge_ResolveSetTemporaryTableActions_IsFalse,
        DbActionFactory_Merge_ResolveSetSqlStatementActions_IsTrue,
        DbActionFactory_Merge_ResolveSetSqlStatementActions_IsFalse,
        DbActionFactory_Merge_IsSqlStatement_IsTrue,
        DbActionFactory_Merge_IsSqlStatement_IsFalse,

        /// <summary>
        /// Insert has five pairs, 262 to 271, one more than Update or Delete. The extra pair covers
        /// the bulk copy direct path, at 264 and 265 for the resolve step and 270 and 271 for the
        /// check.
        /// </summary>
        DbActionFactory_Insert_ResolveSetTemporaryTableActions_IsTrue,
        DbActionFactory_Insert_ResolveSetTemporaryTableActions_IsFalse,
        DbActionFactory_Insert_ResolveSetSqlStatementActions_IsTrue,
        DbActionFactory_Insert_ResolveSetSqlStatementActions_IsFalse,
        DbActionFactory_Insert_ResolveSetBulkCopyTableDirectActions_IsTrue,
        DbActionFactory_Insert_ResolveSetBulkCopyTableDirectActions_IsFalse,
        DbActionFactory_Insert_IsSqlStatement_IsTrue,
        DbActionFactory_Insert_IsSqlStatement_IsFalse,
        DbActionFactory_Insert_IsBulkCopyTableDirect_IsTrue,
        DbActionFactory_Insert_IsBulkCopyTableDirect_IsFalse,

        DbActionFactory_Delete_ResolveSetTemporaryTableActions_IsTrue,
        DbActionFactory_Delete_ResolveSetTemporaryTableActions_IsFalse,
        DbActionFactory_Delete_ResolveSetSqlStatementActions_IsTrue,
        DbActionFactory_Delete_ResolveSetSqlStatementActions_IsFalse,
        DbActionFactory_Delete_Resolve_IsTrue,
        DbActionFactory_Delete_Resolve_IsFalse,
        DbActionFactory_Delete_IsSqlStatement_IsTrue,
        DbActionFactory_Delete_IsSqlStatement_IsFalse,

        DbActionFactory_DeleteFromQuery_Resolve_IsTrue,
        DbActionFactory_DeleteFromQuery_Resolve_IsFalse,

        /// <summary>
        /// The action-kind checks span 282 to 293. The final pair in this block,
        /// Action_IsDeleteFromQuery at 292 and 293, lacks the DbActionFactory_ prefix of its
        /// neighbours, so code must refer to it by exactly that name.
        /// </summary>
        DbActionFactory_Action_IsUpdate_IsTrue,
        DbActionFactory_Action_IsUpdate_IsFalse,
        DbActionFactory_Action_IsSynchronize_IsTrue,
        DbActionFactory_Action_IsSynchronize_IsFalse,
        DbActionFactory_Action_IsMerge_IsTrue,
        DbActionFactory_Action_IsMerge_IsFalse,
        DbActionFactory_Action_IsInsert_IsTrue,
        DbActionFactory_Action_IsInsert_IsFalse,
        DbActionFactory_Action_IsDelete_IsTrue,
        DbActionFactory_Action_IsDelete_IsFalse,
        Action_IsDeleteFromQuery_IsTrue,
        Action_IsDeleteFromQuery_IsFalse,

        /// <summary>
        /// The Resolve pairs for Merge and Insert are placed here at 294 to 297, apart from the
        /// other Merge and Insert members at 256 and 262. Members of one operation are therefore
        /// not a contiguous value range.
        /// </summary>
        DbActionFactory_Merge_Resolve_IsTrue,
        DbActionFactory_Merge_Resolve_IsFalse,
        DbActionFactory_Insert_Resolve_IsTrue,
        DbActionFactory_Insert_Resolve_IsFalse,

        /// <summary>
        /// The SqlCe pairs take 298 to 303 and are the only group here named for a single provider.
        /// </summary>
        SqlCe_ResolveColumnIndexOrdinal_IsTrue,
        SqlCe_ResolveColumnIndexOrdinal_IsFalse,
        SqlCe_ResolveUniqueIndex_IsTrue,
        SqlCe_ResolveUniqueIndex_IsFalse,
        SqlCe_ValidateHasAllSettingSupported_IsTrue,
        SqlCe_ValidateHasAllSettingSupported_IsFalse,

        /// <summary>
        /// These ColumnName pairs take 304 to 309, far from the other ColumnName members between 36
        /// and 61. ColumnName_HasSynchronizeDeleteKey_IsFalse, at 309, is the highest defined
        /// value, so a cast integer outside 0 to 309 is not a named member and ToString prints it
        /// as a plain number.
        /// </summary>
        ColumnName_ResolveSetPrimaryKey_IsTrue,
        ColumnName_ResolveSetPrimaryKey_IsFalse,
        ColumnName_ResolveSetSynchronizeDeleteKey_IsTrue,
        ColumnName_ResolveSetSynchronizeDeleteKey_IsFalse,
        ColumnName_HasSynchronizeDeleteKey_IsTrue,
        ColumnName_HasSynchronizeDeleteKey_IsFalse
    }
}
