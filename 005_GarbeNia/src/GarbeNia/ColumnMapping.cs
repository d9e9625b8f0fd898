using System;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
    /// <summary>Represents a column mapping describing the behavior of the column used in the bulk operation</summary>
    public class ColumnMapping
    {
        /// <summary>Value defining if the value of the destination column should be kept during the merge update</summary>
        public bool CoalesceOnMergeUpdate
        {
            get
            {
                return coalesceOnMergeUpdate;
            }
            set
            {
                coalesceOnMergeUpdate = value;
            }
        }

        internal bool coalesceOnMergeUpdate;

        /// <summary>Value defining if the value of the destination column should be used during the merge update</summary>
        public bool CoalesceDestinationOnMergeUpdate
        {
            get
            {
                return coalesceDestinationOnMergeUpdate;
            }
            set
            {
                coalesceDestinationOnMergeUpdate = value;
            }
        }

        internal bool coalesceDestinationOnMergeUpdate;

        /// <summary>Value defining if the value of the column is optional</summary>
        public bool IsOptional
        {
            get
            {
                return isOptional;
            }
            set
            {
                isOptional = value;
            }
        }

        internal bool isOptional;

        /// <summary>Value defining if the column should also be stored in the audit column name. This required the BulkOperationManager.AuditColumnName set</summary>
        public ColumnMappingAuditModeType AuditMode
        {
            get
            {
                return auditMode;
            }
            set
            {
                auditMode = value;
            }
        }

        internal ColumnMappingAuditModeType auditMode;

        /// <summary>Value defining if the column name is case sensitive. Case sensitivity depends of the database used.</summary>
        public ColumnMappingCaseSensitiveType CaseSensitive
        {
            get
            {
                return caseSensitive;
            }
            set
            {
                caseSensitive = value;
            }
        }

        internal ColumnMappingCaseSensitiveType caseSensitive;

        /// <summary>Value defining if the column is a concurrency column</summary>
        public bool IsConcurrencyColumn
        {
            get
            {
                return isConcurrencyColumn;
            }
            set
            {
                isConcurrencyColumn = value;
            }
        }

        internal bool isConcurrencyColumn;

        /// <summary>
        /// Internal-only flag with no behavior here. It is kept with a private backing field,
        /// unlike the public options.
        /// </summary>
        internal bool IsLocked
        {
            get
            {
                return isLocked;
            }
            set
            {
                isLocked = value;
            }
        }

        private bool isLocked;

        /// <summary>Alias name used by the SQL query during methods like Select. Do no specify this value if the most recent value calculation is required.</summary>
        public string DestinationAlias
        {
            get
            {
                return destinationAlias;
            }
            set
            {
                destinationAlias = value;
            }
        }

        internal string destinationAlias;

        /// <summary>Value defining the destination expression using in EF to build the SQL query. This expression is not validated. Build property = else it will be ignored.</summary>
        public Expression<Func<dynamic, dynamic>> DestinationExpression
        {
            get
            {
                // The backing field is typed as LambdaExpression, so this cast succeeds only while
                // the field holds an Expression<Func<dynamic, dynamic>> or null. Internal code
                // that assigns another lambda type directly to the field makes this getter throw.
                return (Expression<Func<dynamic, dynamic>>)destinationExpression;
            }
            set
            {
                // The value is stored before the other selectors are cleared. There is no
                // validation, so a null expression leaves the mapping with no destination at all.
                destinationExpression = value;
                destinationName = null;
                destinationOrdinal = -1;
            }
        }

        internal LambdaExpression destinationExpression;

        /// <summary>Name of the destination column. <c>null</c> to default with <c>DestinationOrdinal</c></summary>
        public string DestinationName
        {
            get
            {
                return destinationName;
            }
            set
            {
                destinationExpression = null;
                destinationOrdinal = -1;
                destinationName = value;
            }
        }

        internal string destinationName;

        /// <summary>Ordinal of the destination column. Value <c>-1</c> to default with name using <c>DestinationName</c></summary>
        public int DestinationOrdinal
        {
            get
            {
                return destinationOrdinal;
            }
            set
            {
                destinationExpression = null;
                destinationName = null;
                destinationOrdinal = value;
            }
        }

        /// <summary>
        /// -1 is the "not set" marker shared with the name and expression setters. It must stay the
        /// initializer so a fresh mapping reports no ordinal.
        /// </summary>
        internal int destinationOrdinal = -1;

        /// <summary>Value defining the column mapping direction: input, output or input and output.</summary>
        public ColumnMappingDirectionType Direction
        {
            get
            {
                return direction;
            }
            set
            {
                direction = value;
            }
        }

        /// <summary>
        /// Input is the default, so a mapping only takes part in output when Direction is changed
        /// explicitly.
        /// </summary>
        internal ColumnMappingDirectionType direction = ColumnMappingDirectionType.Input;

        /// <summary>
        /// FormulaInsert with its StagingTable references replaced by bind parameters, built by
        /// the Oracle array-binding command builder.
        /// </summary>
        internal string FormulaInsertResolved
        {
            get
            {
                return formulaInsertResolved;
            }
            set
            {
                formulaInsertResolved = value;
            }
        }

        private string formulaInsertResolved;

        /// <summary>
        /// FormulaUpdate with its StagingTable and DestinationTable references resolved, built by
        /// the Oracle array-binding command builder.
        /// </summary>
        internal string FormulaUpdateResolved
        {
            get
            {
                return formulaUpdateResolved;
            }
            set
            {
                formulaUpdateResolved = value;
            }
        }

        private string formulaUpdateResolved;

        /// <summary>SQL expression used to insert this column. The expression can use {0} to reference the destination column name.</summary>
        public string FormulaInsert
        {
            get
            {
                return formulaInsert;
            }
            set
            {
                formulaInsert = value;
            }
        }

        internal string formulaInsert;

        /// <summary>Value defining how the formula is used for the operation. Default is for <c>every operations</c>.</summary>
        public ColumnMappingFormulaType FormulaType
        {
            get
            {
                return formulaType;
            }
            set
            {
                formulaType = value;
            }
        }

        internal ColumnMappingFormulaType formulaType;

        /// <summary>SQL expression used to update this column. The expression can use {0} to reference the destination column name.</summary>
        public string FormulaUpdate
        {
            get
            {
                return formulaUpdate;
            }
            set
            {
                formulaUpdate = value;
            }
        }

        internal string formulaUpdate;

        /// <summary>SQL expression used to compare the value during the delete. The expression can use {0} to reference the destination column name.</summary>
        public string FormulaPrimaryKeyDelete
        {
            get
            {
                return formulaPrimaryKeyDelete;
            }
            set
            {
                formulaPrimaryKeyDelete = value;
            }
        }

        internal string formulaPrimaryKeyDelete;

        /// <summary>SQL expression used to compare the value during the merge. The expression can use {0} to reference the destination column name.</summary>
        public string FormulaPrimaryKeyMerge
        {
            get
            {
                return formulaPrimaryKeyMerge;
            }
            set
            {
                formulaPrimaryKeyMerge = value;
            }
        }

        internal string formulaPrimaryKeyMerge;

        /// <summary>SQL expression used to compare the value during the synchronize. The expression can use {0} to reference the destination column name.</summary>
        public string FormulaPrimaryKeySynchronize
        {
            get
            {
                return formulaPrimaryKeySynchronize;
            }
            set
            {
                formulaPrimaryKeySynchronize = value;
            }
        }

        internal string formulaPrimaryKeySynchronize;

        /// <summary>SQL expression used to compare the value during the update. The expression can use {0} to reference the destination column name.</summary>
        public string FormulaPrimaryKeyUpdate
        {
            get
            {
                return formulaPrimaryKeyUpdate;
            }
            set
            {
                formulaPrimaryKeyUpdate = value;
            }
        }

        internal string formulaPrimaryKeyUpdate;

        /// <summary>Value defining is the column is an identity or auto-increment</summary>
        public bool IsIdentity
        {
            get
            {
                return isIdentity;
            }
            set
            {
                isIdentity = value;
            }
        }

        internal bool isIdentity;

        /// <summary>
        /// Internal-only, yet its backing field is internal, so assembly code may bypass this
        /// property.
        /// </summary>
        internal string TypeName
        {
            get
            {
                return typeName;
            }
            set
            {
                typeName = value;
            }
        }

        internal string typeName;

        /// <summary>Value defining if the column is ignored during the insert</summary>
        public bool IgnoreOnInsert
        {
            get
            {
                return ignoreOnInsert;
            }
            set
            {
                ignoreOnInsert = value;
            }
        }

        internal bool ignoreOnInsert;

        /// <summary>Value defining if the column is ignored during the update</summary>
        public bool IgnoreOnUpdate
        {
            get
            {
                return ignoreOnUpdate;
            }
            set
            {
                ignoreOnUpdate = value;
            }
        }

        internal bool ignoreOnUpdate;

        /// <summary>Value defining if the column is ignored during the merge insert</summary>
        public bool IgnoreOnMergeInsert
        {
            get
            {
                return ignoreOnMergeInsert;
            }
            set
            {
                ignoreOnMergeInsert = value;
            }
        }

        internal bool ignoreOnMergeInsert;

        /// <summary>Value defining if the column is ignored during the merge update</summary>
        public bool IgnoreOnMergeUpdate
        {
            get
            {
                return ignoreOnMergeUpdate;
            }
            set
            {
                ignoreOnMergeUpdate = value;
            }
        }

        internal bool ignoreOnMergeUpdate;

        /// <summary>Value defining if the column is ignored during the synchronize insert</summary>
        public bool IgnoreOnSynchronizeInsert
        {
            get
            {
                return ignoreOnSynchronizeInsert;
            }
            set
            {
                ignoreOnSynchronizeInsert = value;
            }
        }

        internal bool ignoreOnSynchronizeInsert;

        /// <summary>Value defining if the column is ignored during the synchronize update</summary>
        public bool IgnoreOnSynchronizeUpdate
        {
            get
            {
                return ignoreOnSynchronizeUpdate;
            }
            set
            {
                ignoreOnSynchronizeUpdate = value;
            }
        }

        internal bool ignoreOnSynchronizeUpdate;

        /// <summary>Value defining if the column is a primary key</summary>
        public bool IsPrimaryKey
        {
            get
            {
                return isPrimaryKey;
            }
            set
            {
                isPrimaryKey = value;
            }
        }

        internal bool isPrimaryKey;

        /// <summary>Source name of the column. <c>null</c> to default with <c>SourceOrdinal</c></summary>
        public string SourceName
        {
            get
            {
                return sourceName;
            }
            set
            {
                sourceExpression = null;
                sourceOrdinal = -1;
                sourceName = value;
            }
        }

        internal string sourceName;

        /// <summary>Source ordinal for the column. Value <c>-1</c> to default with name using <c>SourceName</c></summary>
        public int SourceOrdinal
        {
            get
            {
                return sourceOrdinal;
            }
            set
            {
                sourceName = null;
                sourceExpression = null;
                sourceOrdinal = value;
            }
        }

        /// <summary>
        /// -1 marks "no ordinal". Keep it consistent with the resets performed by the name and
        /// expression setters.
        /// </summary>
        internal int sourceOrdinal = -1;

        /// <summary>Value defining the source expression. This expression is not validated. Build property = else it will be ignored</summary>
        public Expression<Func<dynamic, dynamic>> SourceExpression
        {
            get
            {
                // The getter relies on the same cast as DestinationExpression and carries the same
                // requirement on what the internal field holds.
                return (Expression<Func<dynamic, dynamic>>)sourceExpression;
            }
            set
            {
                sourceExpression = value;
                sourceName = null;
                sourceOrdinal = -1;
            }
        }

        internal LambdaExpression sourceExpression;

        /// <summary>Value defining the source value FOR all rows. If no additional custom column are defined, this value is used</summary>
        public dynamic SourceValue
        {
            get
            {
                return sourceValue;
            }
            set
            {
                sourceValue = value;
            }
        }

        internal dynamic sourceValue;

        /// <summary>Value defining the source value. If no additional custom column are defined, this value is used</summary>
        /// <remarks>This operation can't be generated as SQL code</remarks>
        public Func<dynamic, dynamic> SourceValueFactory
        {
            get
            {
                return sourceValueFactory;
            }
            set
            {
                sourceValueFactory = value;
            }
        }

        internal Func<dynamic, dynamic> sourceValueFactory;

        /// <summary>Value defining the behavior in case the value is empty</summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get
            {
                return defaultValueResolution;
            }
            set
            {
                defaultValueResolution = value;
            }
        }

        internal DefaultValueResolutionType defaultValueResolution;

        /// <summary>Default value used the DefaultValueResolution equal ValueIfNewOrEmpty</summary>
        public dynamic DefaultValue
        {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }

        internal dynamic defaultValue;

        /// <summary>Default value used the DefaultValueResolution equal FromDataSource</summary>
        public string DefaultValueSql
        {
            get
            {
                return defaultValueSql;
            }
            set
            {
                defaultValueSql = value;
            }
        }

        internal string defaultValueSql;

        /// <summary>Create a new instance of ColumnMapping</summary>
        public ColumnMapping()
        {
            // The builder is optional. When it is null, the constructor leaves every field at its
            // initializer, with ordinals at -1 and Direction set to Input.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name</summary>
        public ColumnMapping(string columnName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // DestinationName and SourceName each clear only their own side's ordinal and
            // expression, so the order of these two calls does not matter.
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and primary key indicator</summary>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The primary key flag is independent of the name setters, so its position among these
            // assignments does not affect the result.
            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and the column mapping direction</summary>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Direction replaces any value the builder chose, including the Input default.
            DestinationName = columnName;
            Direction = direction;
            SourceName = columnName;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and the column mapping direction</summary>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
            SourceName = columnName;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a source and destination column name</summary>
        public ColumnMapping(string sourceName, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Source and destination may differ here. Each name independently replaces that side's
            // expression and ordinal.
            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a source and destination column name</summary>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Ordinals are not range-checked. Any int is stored, including -1, which reads as "not
            // set".
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a source column name and destination ordinal</summary>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // This mixes selector kinds: the destination is chosen by name and the source by
            // ordinal. Each side keeps a single selector.
            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a source column name and destination ordinal</summary>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The destination is chosen by ordinal and the source by name. The setters keep each
            // side to a single selector.
            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and primary key indicator</summary>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The builder's selector choices are discarded on both sides, because each setter
            // clears the other selectors of its side.
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and primary key indicator</summary>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Passing -1 for an ordinal leaves that side without any selector, since the setter
            // has already cleared the name and expression.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and the column mapping direction</summary>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // After this constructor runs, Direction, the names and the key flag all reflect the
            // arguments, never the builder.
            DestinationName = destinationName;
            SourceName = sourceName;
            Direction = direction;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and the column mapping direction</summary>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The ordinal overloads follow the same precedence as the name overloads: arguments
            // always override the builder.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and the column mapping direction</summary>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // This is the fullest name-based overload. Every argument set here overrides the
            // builder.
            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>Create a new instance of ColumnMapping with defined a destination column name and the column mapping direction</summary>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // This is the fullest ordinal-based overload. The ordinals are stored unchecked, and
            // the key and direction values override the builder.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        /// <summary>
        /// Internal-only, with a private backing field. Nothing in this class reads or sets it
        /// apart from this property.
        /// </summary>
        internal bool IsTemporary
        {
            get
            {
                return isTemporary;
            }
            set
            {
                isTemporary = value;
            }
        }

        private bool isTemporary;

        /// <summary>A copy used for one run, so that run's changes never reach the caller's mapping.</summary>
        internal ColumnMapping Clone()
        {
            return (ColumnMapping)MemberwiseClone();
        }
    }
}
