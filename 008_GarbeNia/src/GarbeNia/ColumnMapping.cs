using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a column mapping defined by received for the target bulk operation. The 2 properties are used to define the column mapping are the
    /// <see cref="P:GarbeNia.ColumnMapping.SourceOrdinal" /> or <see cref="P:GarbeNia.ColumnMapping.SourceName" /> and the
    /// <see cref="P:GarbeNia.ColumnMapping.DestinationOrdinal" /> or <see cref="P:GarbeNia.ColumnMapping.DestinationName" />. By specifying
    /// only the source, you will get an input bulk operation. By specifying only the destination, you will get an output bulk operation. By specifying both,
    /// you will get an input-output bulk operation.
    /// </summary>
    public class ColumnMapping
    {
        #region Fields

        internal bool CoalesceOnMergeUpdateValue;
        internal bool CoalesceDestinationOnMergeUpdateValue;
        internal bool IsOptionalValue;
        internal ColumnMappingAuditModeType AuditModeValue;
        internal ColumnMappingCaseSensitiveType CaseSensitiveValue;
        internal bool IsConcurrencyColumnValue;
        private bool isLocked;
        internal string DestinationAliasValue;
        internal LambdaExpression DestinationExpressionValue;
        internal string DestinationNameValue;
        /// <summary>
        /// -1 marks an unset ordinal; the name and expression setters reset the ordinal to this
        /// value.
        /// </summary>
        internal int DestinationOrdinalValue = -1;
        /// <summary>
        /// New mappings start as Input unless a constructor argument or the global builder changes
        /// them.
        /// </summary>
        internal ColumnMappingDirectionType DirectionValue = ColumnMappingDirectionType.Input;
        private string reservedInsertFormula;
        private string reservedUpdateFormula;
        internal string FormulaInsertValue;
        internal string FormulaPrimaryKeyDeleteValue;
        internal string FormulaPrimaryKeyMergeValue;
        internal string FormulaPrimaryKeySynchronizeValue;
        internal string FormulaPrimaryKeyUpdateValue;
        internal ColumnMappingFormulaType FormulaTypeValue;
        internal string FormulaUpdateValue;
        internal bool IsIdentityValue;
        internal string PrimaryKeyFlagValue;
        internal bool IgnoreOnInsertValue;
        internal bool IgnoreOnUpdateValue;
        internal bool IgnoreOnMergeInsertValue;
        internal bool IgnoreOnMergeUpdateValue;
        internal bool IgnoreOnSynchronizeInsertValue;
        internal bool IgnoreOnSynchronizeUpdateValue;
        internal bool IsPrimaryKeyValue;
        internal LambdaExpression SourceExpressionValue;
        internal string SourceNameValue;
        /// <summary>
        /// -1 marks an unset ordinal, for the same reason as the destination ordinal.
        /// </summary>
        internal int SourceOrdinalValue = -1;
        internal object SourceValueValue;
        internal Func<object, object> SourceValueFactoryValue;
        internal DefaultValueResolutionType DefaultValueResolutionValue;
        internal object DefaultValueValue;
        internal string DefaultValueSqlValue;
        private bool isBypassed;

        #endregion

        #region Methods

        /// <summary>
        /// Create instance of ColumnMapping class.
        /// </summary>
        public ColumnMapping()
        {
            // Every constructor runs the global builder first, so the values it sets act as
            // defaults and any values the constructor sets next override them.
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="columnName">name of column</param>
        /// <remarks>
        /// column.SourceName = columnName;
        /// column.DestinationName = columnName;
        /// </remarks>
        public ColumnMapping(string columnName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // The source and destination names are set after the builder runs, so a name or
            // ordinal the builder sets is replaced by these.
            DestinationName = columnName;
            SourceName = columnName;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="columnName">name of column</param>
        /// <param name="isPrimaryKey">is primary key</param>
        /// <remarks>
        /// column.SourceName = columnName;
        /// column.DestinationName = columnName;
        /// column.IsPrimaryKey= isPrimaryKey;
        /// </remarks>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;
            SourceName = columnName;
            // The primary key flag is set after the builder runs, so this argument always
            // overrides a builder default.
            IsPrimaryKey = isPrimaryKey;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="columnName">name of column</param>
        /// <param name="direction">direction of column</param>
        /// <remarks>
        /// column.SourceName = columnName;
        /// column.DestinationName = columnName;
        /// column.Direction= direction;
        /// </remarks>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;
            SourceName = columnName;
            // Direction is set after the builder runs, so this argument always overrides the Input
            // default or a builder value.
            Direction = direction;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="columnName">name of column</param>
        /// <param name="isPrimaryKey">is primary key</param>
        /// <param name="direction">direction of column</param>
        /// <remarks>
        /// column.SourceName = columnName;
        /// column.DestinationName = columnName;
        /// column.IsPrimaryKey= isPrimaryKey;
        /// column.Direction= direction;
        /// </remarks>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = columnName;
            SourceName = columnName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceName">name of source column</param>
        /// <param name="destinationName">name of destination column</param>
        /// <remarks>
        /// column.SourceName = sourceName;
        /// column.DestinationName = destinationName;
        /// </remarks>
        public ColumnMapping(string sourceName, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceName = sourceName;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceOrdinal">ordinal of source column</param>
        /// <param name="destinationOrdinal">ordinal of destination column</param>
        /// <remarks>
        /// column.SourceOrdinal = sourceOrdinal;
        /// column.DestinationOrdinal = destinationOrdinal;
        /// </remarks>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            // Setting an ordinal clears any name or expression on the same side, so the two
            // ordinals here are the only source and destination keys left.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceOrdinal">ordinal of source column</param>
        /// <param name="destinationName">name of destination column</param>
        /// <remarks>
        /// column.SourceOrdinal = sourceOrdinal;
        /// column.DestinationName = destinationName;
        /// </remarks>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceName">name of source column</param>
        /// <param name="destinationOrdinal">ordinal of destination column</param>
        /// <remarks>
        /// column.SourceName = sourceName;
        /// column.DestinationOrdinal = destinationOrdinal;
        /// </remarks>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceName">name of source column</param>
        /// <param name="destinationName">name of destination column</param>
        /// <param name="isPrimaryKey">is primary key</param>
        /// <remarks>
        /// column.SourceName = sourceName;
        /// column.DestinationName = destinationName;
        /// column.IsPrimaryKey= isPrimaryKey;
        /// </remarks>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceOrdinal">ordinal of source column</param>
        /// <param name="destinationOrdinal">ordinal of destination column</param>
        /// <param name="isPrimaryKey">is primary key</param>
        /// <remarks>
        /// column.SourceOrdinal = sourceOrdinal;
        /// column.DestinationOrdinal = destinationOrdinal;
        /// column.IsPrimaryKey= isPrimaryKey;
        /// </remarks>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceName">name of source column</param>
        /// <param name="destinationName">name of destination column</param>
        /// <param name="direction">direction of column</param>
        /// <remarks>
        /// column.SourceName = sourceName;
        /// column.DestinationName = destinationName;
        /// column.Direction= direction;
        /// </remarks>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceName = sourceName;
            Direction = direction;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceOrdinal">ordinal of source column</param>
        /// <param name="destinationOrdinal">ordinal of destination column</param>
        /// <param name="direction">direction of column</param>
        /// <remarks>
        /// column.SourceOrdinal = sourceOrdinal;
        /// column.DestinationOrdinal = destinationOrdinal;
        /// column.Direction= direction;
        /// </remarks>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            Direction = direction;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceName">name of source column</param>
        /// <param name="destinationName">name of destination column</param>
        /// <param name="isPrimaryKey">is primary key</param>
        /// <param name="direction">direction of column</param>
        /// <remarks>
        /// column.SourceName = sourceName;
        /// column.DestinationName = destinationName;
        /// column.IsPrimaryKey= isPrimaryKey;
        /// column.Direction= direction;
        /// </remarks>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey,
            ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationName = destinationName;
            SourceName = sourceName;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }


        /// <summary>
        /// Create instance of ColumnMapping class with specified column name
        /// </summary>
        /// <param name="sourceOrdinal">ordinal of source column</param>
        /// <param name="destinationOrdinal">ordinal of destination column</param>
        /// <param name="isPrimaryKey">is primary key</param>
        /// <param name="direction">direction of column</param>
        /// <remarks>
        /// column.SourceOrdinal = sourceOrdinal;
        /// column.DestinationOrdinal = destinationOrdinal;
        /// column.IsPrimaryKey= isPrimaryKey;
        /// column.Direction= direction;
        /// </remarks>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey,
            ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder(this);

            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
            IsPrimaryKey = isPrimaryKey;
            Direction = direction;
        }

        #endregion

        #region Internal

        /// <summary>
        /// An internal flag with no logic in this class; setting it does not stop the public
        /// setters from changing the mapping.
        /// </summary>
        internal bool IsLocked
        {
            get => isLocked;
            set => isLocked = value;
        }

        internal string ReservedInsertFormula
        {
            get => reservedInsertFormula;
            set => reservedInsertFormula = value;
        }

        internal string ReservedUpdateFormula
        {
            get => reservedUpdateFormula;
            set => reservedUpdateFormula = value;
        }

        /// <summary>
        /// Reads and writes the same field as PrimaryKeyFlagValue and is kept apart from the
        /// IsPrimaryKey bool.
        /// </summary>
        internal string PrimaryKeyFlag
        {
            get => PrimaryKeyFlagValue;
            set => PrimaryKeyFlagValue = value;
        }

        /// <summary>
        /// An internal flag with no logic in this class; no public setter reads it or clears it.
        /// </summary>
        internal bool IsBypassed
        {
            get => isBypassed;
            set => isBypassed = value;
        }

        #endregion

        #region Public

        /// <summary>
        /// Gets or sets a value indicating if the remote value is valid and must be coalesced with the destination value when the merge update value is not
        /// available. This version generates SQL code during execution while <see cref="P:GarbeNia.ColumnMapping.IgnoreOnMergeUpdate" />
        /// is evaluated at SQL generation.
        /// </summary>
        /// <value>
        /// true to coalesce the remote value with the destination value when the merge update value is not available; otherwise, false.
        /// </value>
        public bool CoalesceOnMergeUpdate
        {
            // Stores the flag only; the coalesce logic itself is built when the SQL is generated.
            get => CoalesceOnMergeUpdateValue;
            set => CoalesceOnMergeUpdateValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating if the destination value is valid and must be coalesced with the remote value when the merge update value is not
        /// available. This version generates SQL code during execution while <see cref="P:GarbeNia.ColumnMapping.IgnoreOnMergeUpdate" />
        /// is evaluated at SQL generation.
        /// </summary>
        /// <value>
        /// true to coalesce the remote value with the destination value when the merge update value is not available; otherwise, false.
        /// </value>
        public bool CoalesceDestinationOnMergeUpdate
        {
            // Stores the flag only, apart from CoalesceOnMergeUpdate; nothing here stops both from
            // being set together.
            get => CoalesceDestinationOnMergeUpdateValue;
            set => CoalesceDestinationOnMergeUpdateValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is optional and destination can be NULL even if DataColumn.AllowDbNull is true; otherwise, false.
        /// <br />
        /// True to ignore column during bulk operation. This can be used to skip IIDENTITY column for example.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  if a value is optional and destination can be NULL even if DataColumn.AllowDbNull is true; otherwise, false.
        /// </value>
        public bool IsOptional
        {
            get => IsOptionalValue;
            set => IsOptionalValue = value;
        }


        /// <summary>
        /// Gets or sets the audit mode.
        /// </summary>
        /// <value>
        /// The destination audit mode.
        /// </value>
        public ColumnMappingAuditModeType AuditMode
        {
            get => AuditModeValue;
            set => AuditModeValue = value;
        }


        /// <summary>
        /// Gets or sets the case sensitive to use while checking on specified value is <see cref="P:GarbeNia.ColumnMapping.IsOptional" /> column during insert.
        /// </summary>
        /// <value>
        /// The case sensitive.
        /// </value>
        public ColumnMappingCaseSensitiveType CaseSensitive
        {
            get => CaseSensitiveValue;
            set => CaseSensitiveValue = value;
        }


        /// <summary>
        /// Gets or sets a value indicating if a primary key is a concurrency
        ///  column to manage update and delete concurrency check.
        /// <br />
        /// True for a primary key column will be part of the WHERE clause to avoid DbBulkOperationConcurrencyException.
        /// </summary>
        /// <value>
        ///   <c>true</c> if primary key column is a concurrency column; otherwise, <c>false</c>.
        /// </value>
        public bool IsConcurrencyColumn
        {
            // Stored on any column, not only primary keys; this class does not check IsPrimaryKey.
            get => IsConcurrencyColumnValue;
            set => IsConcurrencyColumnValue = value;
        }


        /// <summary>
        /// Gets or sets a value indicating the destination alias.
        /// The destination alias is the alias as prefix of the <see cref="P:GarbeNia.ColumnMapping.DestinationName" /> or <see cref="P:GarbeNia.ColumnMapping.DestinationOrdinal" />.
        /// </summary>
        /// <value>
        /// The destination alias.
        /// </value>
        public string DestinationAlias
        {
            get => DestinationAliasValue;
            set => DestinationAliasValue = value;
        }


        /// <summary>
        /// Gets or sets the destination expression.
        /// </summary>
        /// <value>
        /// The destination expression.
        /// </value>
        public Expression<Func<object, object>> DestinationExpression
        {
            // The cast succeeds only when the stored expression is null or an Expression of Func
            // of object to object; the public setter only stores that type.
            get => (Expression<Func<object, object>>)DestinationExpressionValue;
            set
            {
                // Destination expression, name and ordinal are kept mutually exclusive: setting
                // one clears the other two, and the last setter called decides the destination.
                DestinationExpressionValue = value;

                DestinationNameValue = null;
                DestinationOrdinalValue = -1;
            }
        }


        /// <summary>
        /// Gets or sets the destination name.
        /// </summary>
        /// <value>
        /// The destination name.
        /// </value>
        public string DestinationName
        {
            set
            {
                // Clears the expression and ordinal so the name is the only destination key.
                // Assigning null leaves no destination key set at all.
                DestinationExpressionValue = null;

                DestinationNameValue = value;
                DestinationOrdinalValue = -1;
            }
            get => DestinationNameValue;
        }


        /// <summary>
        /// Gets or sets the destination ordinal.
        /// </summary>
        /// <value>
        /// The destination ordinal.
        /// </value>
        public int DestinationOrdinal
        {
            set
            {
                // Clears the expression and name so the ordinal is the only destination key; a -1
                // value leaves no destination key set.
                DestinationExpressionValue = null;

                DestinationNameValue = null;
                DestinationOrdinalValue = value;
            }
            get => DestinationOrdinalValue;
        }


        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public ColumnMappingDirectionType Direction
        {
            get => DirectionValue;
            set => DirectionValue = value;
        }


        /// <summary>
        /// Gets or sets the formula insert.
        /// </summary>
        /// <value>
        /// The formula insert.
        /// </value>
        public string FormulaInsert
        {
            get => FormulaInsertValue;
            set => FormulaInsertValue = value;
        }


        /// <summary>
        /// Gets or sets the type of the formula.
        /// </summary>
        /// <value>
        /// The type of the formula.
        /// </value>
        public ColumnMappingFormulaType FormulaType
        {
            get => FormulaTypeValue;
            set => FormulaTypeValue = value;
        }

        public string FormulaUpdate
        {
            get => FormulaUpdateValue;
            set => FormulaUpdateValue = value;
        }

        public string FormulaPrimaryKeyDelete
        {
            get => FormulaPrimaryKeyDeleteValue;
            set => FormulaPrimaryKeyDeleteValue = value;
        }

        public string FormulaPrimaryKeyMerge
        {
            get => FormulaPrimaryKeyMergeValue;
            set => FormulaPrimaryKeyMergeValue = value;
        }

        public string FormulaPrimaryKeySynchronize
        {
            get => FormulaPrimaryKeySynchronizeValue;
            set => FormulaPrimaryKeySynchronizeValue = value;
        }

        public string FormulaPrimaryKeyUpdate
        {
            get => FormulaPrimaryKeyUpdateValue;
            set => FormulaPrimaryKeyUpdateValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating if is identity.
        /// </summary>
        /// <value>
        /// The is identity.
        /// </value>
        public bool IsIdentity
        {
            get => IsIdentityValue;
            set => IsIdentityValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is not inserted in table.
        /// <br />
        /// True to ignore column during bulk operation. This can be used to skip column from the input data.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  is the value is not inserted in table; otherwise, false.
        /// </value>
        public bool IgnoreOnInsert
        {
            get => IgnoreOnInsertValue;
            set => IgnoreOnInsertValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is not updated in table.
        /// <br />
        /// True to ignore column during bulk operation. This can be used to skip column from the input data.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  is the value is not updated in table; otherwise, false.
        /// </value>
        public bool IgnoreOnUpdate
        {
            get => IgnoreOnUpdateValue;
            set => IgnoreOnUpdateValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is not inserted in table during merge insert.
        /// <br />
        /// True to ignore column during merge insert. This can be used to skip column from the input data.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  is the value is not inserted in table during merge insert; otherwise, false.
        /// </value>
        public bool IgnoreOnMergeInsert
        {
            get => IgnoreOnMergeInsertValue;
            set => IgnoreOnMergeInsertValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is not updated in table during merge update.
        /// <br />
        /// True to ignore column during merge update. This can be used to skip column from the input data.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  is the value is not updated in table during merge update; otherwise, false.
        /// </value>
        public bool IgnoreOnMergeUpdate
        {
            // This is the per-column flag; the operation also has its own IgnoreOnMergeUpdate,
            // which makes the filter return false for a whole merge.
            get => IgnoreOnMergeUpdateValue;
            set => IgnoreOnMergeUpdateValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is not inserted in table during synchronize insert.
        /// <br />
        /// True to ignore column during synchronize insert. This can be used to skip column from the input data.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  is the value is not inserted in table during synchronize insert; otherwise, false.
        /// </value>
        public bool IgnoreOnSynchronizeInsert
        {
            get => IgnoreOnSynchronizeInsertValue;
            set => IgnoreOnSynchronizeInsertValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating a value is not updated in table during synchronize update.
        /// <br />
        /// True to ignore column during synchronize update. This can be used to skip column from the input data.
        /// </summary>
        /// <value>
        /// 
        /// <c>true</c>
        ///  is the value is not updated in table during synchronize update; otherwise, false.
        /// </value>
        public bool IgnoreOnSynchronizeUpdate
        {
            // This is the per-column flag; the operation-level SynchronizeIgnoreUpdate is what
            // makes the filter return false for a whole synchronize.
            get => IgnoreOnSynchronizeUpdateValue;
            set => IgnoreOnSynchronizeUpdateValue = value;
        }

        /// <summary>
        /// Gets or sets a value indicating if the column is a primary key.
        /// </summary>
        /// <value>
        /// <c>true</c>
        ///  if the column is a primary key; otherwise, false.
        /// </value>
        public bool IsPrimaryKey
        {
            // A plain flag. Setting it does not change IsIdentity, IsConcurrencyColumn or
            // PrimaryKeyFlag.
            get => IsPrimaryKeyValue;
            set => IsPrimaryKeyValue = value;
        }

        /// <summary>
        /// Gets or sets the source column.
        /// </summary>
        /// <value>
        /// The source column.
        /// </value>
        public string SourceName
        {
            set
            {
                // Source expression, name and ordinal are kept mutually exclusive in the same way
                // as the destination: the last setter called wins.
                SourceExpressionValue = null;

                SourceOrdinalValue = -1;
                SourceNameValue = value;
            }
            get => SourceNameValue;
        }


        /// <summary>
        /// Gets or sets the source ordinal.
        /// </summary>
        /// <value>
        /// The source ordinal.
        /// </value>
        public int SourceOrdinal
        {
            set
            {
                // Clears the expression and name so the ordinal is the only source key; a -1 value
                // leaves no source key set.
                SourceExpressionValue = null;

                SourceNameValue = null;
                SourceOrdinalValue = value;
            }
            get => SourceOrdinalValue;
        }


        /// <summary>
        /// Gets or sets the source expression.
        /// </summary>
        /// <value>
        /// The source expression.
        /// </value>
        public Expression<Func<object, object>> SourceExpression
        {
            set
            {
                // Storing an expression drops any earlier source name or ordinal.
                SourceExpressionValue = value;

                SourceNameValue = null;
                SourceOrdinalValue = -1;
            }
            // The cast succeeds only when the stored expression is null or an Expression of Func
            // of object to object, which is the only type this setter stores.
            get => (Expression<Func<object, object>>)SourceExpressionValue;
        }


        /// <summary>
        /// Gets or sets the value of the column for all rows.
        /// </summary>
        /// <value>
        /// The value of the column for all rows.
        /// </value>
        public object SourceValue
        {
            // Stored apart from the source name, ordinal and expression; setting it does not clear
            // them.
            get => SourceValueValue;
            set => SourceValueValue = value;
        }


        /// <summary>
        /// Gets or sets the value factory of the column for all rows.
        /// </summary>
        /// <value>
        /// The value factory of the column for all rows.
        /// </value>
        public Func<object, object> SourceValueFactory
        {
            // Stored apart from SourceValue and the source keys; no setter here clears the others.
            get => SourceValueFactoryValue;
            set => SourceValueFactoryValue = value;
        }


        /// <summary>
        /// Gets or sets the default value resolution
        /// </summary>
        /// <value>
        /// The default value resolution
        /// </value>
        public DefaultValueResolutionType DefaultValueResolution
        {
            // The resolution mode, DefaultValue and DefaultValueSql are stored separately, and
            // nothing here checks that they agree.
            get => DefaultValueResolutionValue;
            set => DefaultValueResolutionValue = value;
        }


        /// <summary>
        /// Gets or sets the default value
        /// </summary>
        /// <value>
        /// The default value
        /// </value>
        public object DefaultValue
        {
            // Kept apart from DefaultValueSql; both can be set at once.
            get => DefaultValueValue;
            set => DefaultValueValue = value;
        }


        /// <summary>
        /// Gets or sets the default value SQL
        /// </summary>
        /// <value>
        /// The default value SQL
        /// </value>
        public string DefaultValueSql
        {
            get => DefaultValueSqlValue;
            set => DefaultValueSqlValue = value;
        }

        #endregion
    }
}
