/*
 * Declares a single enumeration of 288 named constants, organised as 144 consecutive pairs whose
 * names share a prefix and differ only in the suffix IsTrue or IsFalse. No type or member is
 * attached to the enumeration, so its values are plain integers assigned by declaration order.
 * Code that reads these values relies on that order staying stable.
 */
namespace GarbeNia
{
    /// <summary>
    /// No explicit underlying type or Flags attribute is given, so each member is a plain int
    /// starting at 0 and rising by one per member. Values are not meant to be combined bitwise.
    /// Inserting, removing or reordering a member renumbers every member after it, which matters
    /// wherever a value is stored or compared as a number rather than by name.
    /// </summary>
    public enum DebugLogType
    {
        /// <summary>
        /// First member, so its value is 0. Within every pair the IsTrue member comes first, giving
        /// it an even value, and its IsFalse partner follows with the next odd value.
        /// </summary>
        AccessorIterator_IsEmpty_IsTrue,
        /// <summary>
        /// Value 1, the odd half of the first pair. Any pair's IsFalse value can be found as its
        /// IsTrue value plus one, for example 0 and 1 here.
        /// </summary>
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
        /// Twelve members precede this one, so its value is 12. The AutoMap group runs through
        /// ResolveSetByOrdinal_IsFalse at 25, eight pairs in all.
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
        /// Value 26, which starts the three Batch pairs ending at 31. A new member added here would
        /// shift every later value, including all of the ColumnMapping and DbActionFactory members,
        /// up by one or two.
        /// </summary>
        Batch_ValidateIsBatchDelayIntervalInRange_IsTrue,
        Batch_ValidateIsBatchDelayIntervalInRange_IsFalse,
        Batch_ValidateIsBatchSizeInRange_IsTrue,
        Batch_ValidateIsBatchSizeInRange_IsFalse,
        Batch_ValidateIsBatchTimeoutInRange_IsTrue,
        Batch_ValidateIsBatchTimeoutInRange_IsFalse,
        /// <summary>
        /// Value 32. The ColumnExpression group holds ten pairs, one Has and one ResolveSet pair
        /// for each of five names, ending at value 51.
        /// </summary>
        ColumnExpression_HasConcurrency_IsTrue,
        ColumnExpression_HasConcurrency_IsFalse,
        ColumnExpression_HasInput_IsTrue,
        ColumnExpression_HasInput_IsFalse,
        ColumnExpression_HasOutput_IsTrue,
        ColumnExpression_HasOutput_IsFalse,
        ColumnExpression_HasPrimaryKey_IsTrue,
        ColumnExpression_HasPrimaryKey_IsFalse,
        ColumnExpression_HasSynchronizeDeleteKey_IsTrue,
        ColumnExpression_HasSynchronizeDeleteKey_IsFalse,
        ColumnExpression_ResolveSetConcurrency_IsTrue,
        ColumnExpression_ResolveSetConcurrency_IsFalse,
        ColumnExpression_ResolveSetInput_IsTrue,
        ColumnExpression_ResolveSetInput_IsFalse,
        ColumnExpression_ResolveSetOutput_IsTrue,
        ColumnExpression_ResolveSetOutput_IsFalse,
        ColumnExpression_ResolveSetPrimaryKey_IsTrue,
        ColumnExpression_ResolveSetPrimaryKey_IsFalse,
        ColumnExpression_ResolveSetSynchronizeDeleteKey_IsTrue,
        ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse,
        /// <summary>
        /// Value 52, opening the ColumnMapping group of thirteen pairs that ends at 77.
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
        /// Value 74, opening the ColumnMappingDestination group, whose last member
        /// ValidateIsOrdinalInRange_IsFalse has value 97.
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
        /// Value 98. The ColumnMappingSource group has thirteen pairs, running to 123, and mirrors
        /// several of the Destination names above, but the two groups remain separate constants
        /// with different values.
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
        /// Value 124, opening the Connection group. It is the largest group before DbActionFactory,
        /// with fifteen pairs that end at value 153.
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
        /// Value 154. DataSource has two pairs, 154 to 157, followed directly by the three
        /// DestinationTableName pairs.
        /// </summary>
        DataSource_ResolveToAccessorIterator_IsTrue,
        DataSource_ResolveToAccessorIterator_IsFalse,
        DataSource_ValidateIsSetted_IsTrue,
        DataSource_ValidateIsSetted_IsFalse,
        /// <summary>
        /// Value 158. The TryResolve pair at 160 and 161 sits between the IsSetted and
        /// ValidateIsSetted pairs, so the order is not purely alphabetical inside this group.
        /// </summary>
        DestinationTableName_IsSetted_IsTrue,
        DestinationTableName_IsSetted_IsFalse,
        DestinationTableName_TryResolveFromDataSource_IsTrue,
        DestinationTableName_TryResolveFromDataSource_IsFalse,
        DestinationTableName_ValidateIsSetted_IsTrue,
        DestinationTableName_ValidateIsSetted_IsFalse,
        /// <summary>
        /// Value 164, starting five InformationSchemaTable pairs, 164 to 173.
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
        /// <summary>
        /// Value 174. This is the only Internal pair, 174 and 175, and it is followed by the single
        /// Notification pair at 176 and 177.
        /// </summary>
        Internal_ResolveSetInternal_IsTrue,
        Internal_ResolveSetInternal_IsFalse,
        Notification_ValidateIsInRange_IsTrue,
        Notification_ValidateIsInRange_IsFalse,
        /// <summary>
        /// Value 178, opening four Parallel pairs, 178 to 185. Another pair named
        /// Parallel_IsEnabled appears later under the DbActionFactory prefix with different values,
        /// 238 and 239, so the two must not be confused.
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
        /// Value 186, starting six PrimaryKey pairs that end at 197.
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
        /// <summary>
        /// Value 198. Provider is one pair, 198 and 199; the two SqlBulkCopy pairs follow at 200 to
        /// 203.
        /// </summary>
        Provider_ResolveSetProvider_IsTrue,
        Provider_ResolveSetProvider_IsFalse,
        SqlBulkCopy_HasOptions_IsTrue,
        SqlBulkCopy_HasOptions_IsFalse,
        SqlBulkCopy_ValidateIsOptionsCompatible_IsTrue,
        SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse,
        /// <summary>
        /// Value 204, opening three TemporaryTable pairs, 204 to 209.
        /// </summary>
        TemporaryTable_ValidateIsBatchByTableInRange_IsTrue,
        TemporaryTable_ValidateIsBatchByTableInRange_IsFalse,
        TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsTrue,
        TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse,
        TemporaryTable_ValidateIsMinRecordInRange_IsTrue,
        TemporaryTable_ValidateIsMinRecordInRange_IsFalse,
        /// <summary>
        /// Value 210. The four Transaction pairs, 210 to 217, are the last block whose prefixes
        /// follow alphabetical order; the members after them do not.
        /// </summary>
        Transaction_IsTypeSetted_IsTrue,
        Transaction_IsTypeSetted_IsFalse,
        Transaction_ValidateIsExclusive_IsTrue,
        Transaction_ValidateIsExclusive_IsFalse,
        Transaction_ValidateIsValid_IsTrue,
        Transaction_ValidateIsValid_IsFalse,
        Transaction_ValidateTypeIsValid_IsTrue,
        Transaction_ValidateTypeIsValid_IsFalse,
        /// <summary>
        /// Value 218. From here the DbActionFactory members are grouped by an operation name after
        /// the prefix and are listed neither alphabetically nor in the order of the earlier groups,
        /// so a search by value range has to use the numbers rather than the names.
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
        /// Value 266. The five DbActionFactory_Action pairs, 266 to 275, cover Update, Synchronize,
        /// Merge, Insert and Delete in that order.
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
        /// <summary>
        /// Value 276. Unlike its neighbours this pair has no DbActionFactory prefix, although it
        /// sits between DbActionFactory members; code that matches members by name prefix will
        /// treat it differently from the pairs around it.
        /// </summary>
        Action_IsDeleteFromQuery_IsTrue,
        Action_IsDeleteFromQuery_IsFalse,
        /// <summary>
        /// Value 278. The Merge and Insert Resolve pairs, 278 to 281, sit apart from the other
        /// Merge and Insert members higher up, so those operations' constants are not contiguous.
        /// </summary>
        DbActionFactory_Merge_Resolve_IsTrue,
        DbActionFactory_Merge_Resolve_IsFalse,
        DbActionFactory_Insert_Resolve_IsTrue,
        DbActionFactory_Insert_Resolve_IsFalse,
        /// <summary>
        /// Value 282, opening the three SqlCe pairs, 282 to 287.
        /// </summary>
        SqlCe_ResolveColumnIndexOrdinal_IsTrue,
        SqlCe_ResolveColumnIndexOrdinal_IsFalse,
        SqlCe_ResolveUniqueIndex_IsTrue,
        SqlCe_ResolveUniqueIndex_IsFalse,
        SqlCe_ValidateHasAllSettingSupported_IsTrue,
        /// <summary>
        /// Last member, with value 287, one less than the total count of 288; the enumeration
        /// defines no separate count or sentinel member.
        /// </summary>
        SqlCe_ValidateHasAllSettingSupported_IsFalse
    }
}
