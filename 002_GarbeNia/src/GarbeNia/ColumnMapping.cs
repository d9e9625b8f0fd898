namespace GarbeNia
{
    /// <summary>
    /// A column mapping given by the user: where the value comes from (a source name, ordinal,
    /// expression, constant or factory), which destination column it goes to, and how each
    /// action treats that column.
    /// </summary>
    public class ColumnMapping
    {
        public ColumnMapping()
        {
        }

        public ColumnMapping(string destinationName)
        {
            SourceName = destinationName;
            DestinationName = destinationName;
        }

        public string SourceName;
        public int SourceOrdinal = -1;
        public LambdaExpression SourceExpression;
        public object SourceConstant;
        public Func<object, object> SourceFactory;
        public object sourceCustom;
        internal bool isObject;

        public string DestinationName;
        public int DestinationOrdinal = -1;
        public LambdaExpression DestinationExpression;
        public string DbParameterName;

        public ColumnMappingDirectionType Direction = ColumnMappingDirectionType.Input;
        public bool IsKey;
        public bool IsPrimaryKey;
        public bool IsIdentity;
        public bool IsOptional;
        public bool SkipOutput;

        public bool IgnoreOnInsert;
        public bool IgnoreOnUpdate;
        public bool IgnoreOnMergeInsert;
        public bool IgnoreOnMergeUpdate;
        public bool IgnoreOnSynchronizeInsert;
        public bool IgnoreOnSynchronizeUpdate;

        public string InsertFormula;
        public string UpdateFormula;
        public ColumnMappingFormulaType FormulaType;
        internal string ResolvedFormulaInsert;
        internal string ResolvedFormulaUpdate;

        public string DeleteKeyFormula;
        public string MergeKeyFormula;
        public string SynchronizeKeyFormula;
        public string UpdateKeyFormula;

        public DefaultValueResolutionType DefaultValueResolution;
        public string DefaultValueSql;
        public ColumnMappingCaseSensitiveType CaseSensitive;
        public ColumnMappingAuditModeType AuditMode;
    }
}
