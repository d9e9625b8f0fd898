using System;
using System.Linq.Expressions;

namespace GarbeNia;

/// <summary>Define a column mapping between a source and a destination.</summary>
public class ColumnMapping
{
    #region Fields

    /// <summary>
    /// Internal fields are reached directly by library code, so their values may be changed without
    /// going through the property setters.
    /// </summary>
    internal bool coalesceOnMergeUpdate;
    internal bool coalesceDestinationOnMergeUpdate;
    internal bool isOptional;
    internal ColumnMappingAuditModeType auditMode;
    internal ColumnMappingCaseSensitiveType caseSensitive;
    internal bool isConcurrencyColumn;
    private bool isFlagged;
    internal string destinationAlias;
    internal LambdaExpression destinationExpression;
    internal string destinationName;
    /// <summary>
    /// -1 means no destination ordinal, so the column is found by name or expression instead.
    /// </summary>
    internal int destinationOrdinal = -1;
    /// <summary>
    /// New mappings are input mappings unless a constructor or setter says otherwise.
    /// </summary>
    internal ColumnMappingDirectionType direction = ColumnMappingDirectionType.Input;
    private string destinationFormulaText;
    private string sourceFormulaText;
    internal string formulaInsert;
    internal string formulaPrimaryKeyDelete;
    internal string formulaPrimaryKeyMerge;
    internal string formulaPrimaryKeySynchronize;
    internal string formulaPrimaryKeyUpdate;
    internal ColumnMappingFormulaType formulaType;
    internal string formulaUpdate;
    internal bool isIdentity;
    internal string internalSql;
    internal bool ignoreOnInsert;
    internal bool ignoreOnUpdate;
    internal bool ignoreOnMergeInsert;
    internal bool ignoreOnMergeUpdate;
    internal bool ignoreOnSynchronizeInsert;
    internal bool ignoreOnSynchronizeUpdate;
    internal bool isPrimaryKey;
    internal LambdaExpression sourceExpression;
    internal string sourceName;
    /// <summary>
    /// -1 means no source ordinal, so the value is read by name or expression instead.
    /// </summary>
    internal int sourceOrdinal = -1;
    internal object sourceValue;
    internal Func<object, object> sourceValueFactory;
    internal DefaultValueResolutionType defaultValueResolution;
    internal object defaultValue;
    internal string defaultValueSql;
    private bool isMarked;

    #endregion

    #region Constructors

    /// <summary>Create a new instance of ColumnMapping.</summary>
    public ColumnMapping()
    {
        // The global builder runs before any constructor argument is applied, so it can set
        // defaults that explicit arguments then override.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
    }

    /// <summary>Create a new instance of ColumnMapping from a column name.</summary>
    /// <param name="columnName">An expression identifying the column application.</param>
    public ColumnMapping(string columnName)
    {
        // The builder runs first; the name, key and direction given here replace whatever it set.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        // One name serves both sides: the source member and destination column share the same
        // name.
        DestinationName = columnName;
        SourceName = columnName;
    }

    /// <summary>Create a new instance of ColumnMapping from a column name.</summary>
    /// <param name="columnName">An expression identifying the column application.</param>
    /// <param name="isPrimaryKey">Indicate if the column is a primary key column.</param>
    public ColumnMapping(string columnName, bool isPrimaryKey)
    {
        // The builder runs first, so IsPrimaryKey here overrides any key flag it set.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = columnName;
        SourceName = columnName;
        IsPrimaryKey = isPrimaryKey;
    }

    /// <summary>Create a new instance of ColumnMapping from a column name.</summary>
    /// <param name="columnName">An expression identifying the column application.</param>
    /// <param name="direction">The direction of the mapping.</param>
    public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
    {
        // The builder runs first, so Direction here overrides its default direction.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = columnName;
        SourceName = columnName;
        Direction = direction;
    }

    /// <summary>Create a new instance of ColumnMapping from a column name.</summary>
    /// <param name="columnName">An expression identifying the column application.</param>
    /// <param name="isPrimaryKey">Indicate if the column is a primary key column.</param>
    /// <param name="direction">The direction of the mapping.</param>
    public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
    {
        // The builder runs first, so the key flag and direction given here win over its values.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = columnName;
        SourceName = columnName;
        IsPrimaryKey = isPrimaryKey;
        Direction = direction;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column name and destination column name.
    /// </summary>
    /// <param name="sourceName">An expression identifying the source column name.</param>
    /// <param name="destinationName">An expression identifying the destination column name.</param>
    public ColumnMapping(string sourceName, string destinationName)
    {
        // Source and destination names can differ; each setter clears only its own side's ordinal
        // and expression.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = destinationName;
        SourceName = sourceName;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column ordinal and destination column ordinal.
    /// </summary>
    /// <param name="sourceOrdinal">An expression identifying the source column ordinal.</param>
    /// <param name="destinationOrdinal">An expression identifying the destination column ordinal.</param>
    public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
    {
        // Both sides are found by position; each ordinal setter clears the name and expression on
        // its own side.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationOrdinal = destinationOrdinal;
        SourceOrdinal = sourceOrdinal;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column ordinal and destination column name.
    /// </summary>
    /// <param name="sourceOrdinal">An expression identifying the source column ordinal.</param>
    /// <param name="destinationName">An expression identifying the destination column name.</param>
    public ColumnMapping(int sourceOrdinal, string destinationName)
    {
        // Destination by name, source by position; the two setters touch different sides, so their
        // order does not matter.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = destinationName;
        SourceOrdinal = sourceOrdinal;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column name and destination column ordinal.
    /// </summary>
    /// <param name="sourceName">An expression identifying the source column name.</param>
    /// <param name="destinationOrdinal">An expression identifying the destination column ordinal.</param>
    public ColumnMapping(string sourceName, int destinationOrdinal)
    {
        // Destination by position, source by name; each setter clears only the other identifiers
        // of its own side.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationOrdinal = destinationOrdinal;
        SourceName = sourceName;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column name and destination column name.
    /// </summary>
    /// <param name="sourceName">An expression identifying the source column name.</param>
    /// <param name="destinationName">An expression identifying the destination column name.</param>
    /// <param name="isPrimaryKey">Indicate if the column is a primary key column.</param>
    public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
    {
        // The builder runs first, so the key flag given here replaces its value.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = destinationName;
        SourceName = sourceName;
        IsPrimaryKey = isPrimaryKey;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column ordinal and destination column ordinal.
    /// </summary>
    /// <param name="sourceOrdinal">An expression identifying the source column ordinal.</param>
    /// <param name="destinationOrdinal">An expression identifying the destination column ordinal.</param>
    /// <param name="isPrimaryKey">Indicate if the column is a primary key column.</param>
    public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
    {
        // The builder runs first, so the positions and key flag given here replace its values.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationOrdinal = destinationOrdinal;
        SourceOrdinal = sourceOrdinal;
        IsPrimaryKey = isPrimaryKey;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column name and destination column name.
    /// </summary>
    /// <param name="sourceName">An expression identifying the source column name.</param>
    /// <param name="destinationName">An expression identifying the destination column name.</param>
    /// <param name="direction">The direction of the mapping.</param>
    public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
    {
        // The builder runs first, so the direction given here replaces its default.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = destinationName;
        SourceName = sourceName;
        Direction = direction;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column ordinal and destination column ordinal.
    /// </summary>
    /// <param name="sourceOrdinal">An expression identifying the source column ordinal.</param>
    /// <param name="destinationOrdinal">An expression identifying the destination column ordinal.</param>
    /// <param name="direction">The direction of the mapping.</param>
    public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
    {
        // The builder runs first, so the positions and direction given here replace its values.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationOrdinal = destinationOrdinal;
        SourceOrdinal = sourceOrdinal;
        Direction = direction;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column name and destination column name.
    /// </summary>
    /// <param name="sourceName">An expression identifying the source column name.</param>
    /// <param name="destinationName">An expression identifying the destination column name.</param>
    /// <param name="isPrimaryKey">Indicate if the column is a primary key column.</param>
    /// <param name="direction">The direction of the mapping.</param>
    public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey,
        ColumnMappingDirectionType direction)
    {
        // The builder runs first, so every argument here wins over its values.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationName = destinationName;
        SourceName = sourceName;
        IsPrimaryKey = isPrimaryKey;
        Direction = direction;
    }

    /// <summary>
    ///     Create a new instance of ColumnMapping from a source column ordinal and destination column ordinal.
    /// </summary>
    /// <param name="sourceOrdinal">An expression identifying the source column ordinal.</param>
    /// <param name="destinationOrdinal">An expression identifying the destination column ordinal.</param>
    /// <param name="isPrimaryKey">Indicate if the column is a primary key column.</param>
    /// <param name="direction">The direction of the mapping.</param>
    public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey,
        ColumnMappingDirectionType direction)
    {
        // The builder runs first, so every argument here wins over its values.
        BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        DestinationOrdinal = destinationOrdinal;
        SourceOrdinal = sourceOrdinal;
        IsPrimaryKey = isPrimaryKey;
        Direction = direction;
    }

    #endregion


    #region Properties

    #region Bulk Operation

    /// <summary>
    ///     Gets or sets a value indicating whether coalesce on the merge is update.
    /// </summary>
    /// <value>
    ///     <c>true</c> if [coalesce on merge update]; otherwise, <c>false</c>.
    /// </value>
    public bool CoalesceOnMergeUpdate
    {
        get => coalesceOnMergeUpdate;
        set => coalesceOnMergeUpdate = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [coalesce destination on merge update].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [coalesce destination on merge update]; otherwise, <c>false</c>.
    /// </value>
    public bool CoalesceDestinationOnMergeUpdate
    {
        get => coalesceDestinationOnMergeUpdate;
        set => coalesceDestinationOnMergeUpdate = value;
    }

    /// <summary>Indicate if the column is optional and has no user action or valued only if the value exist from the data source.</summary>
    public bool IsOptional
    {
        get => isOptional;
        set => isOptional = value;
    }

    #endregion

    #region Audit

    /// <summary>Gets or sets a value indicating whether the destination column audit type.</summary>
    /// <value>The column audit mode.</value>
    public ColumnMappingAuditModeType AuditMode
    {
        get => auditMode;
        set => auditMode = value;
    }

    #endregion

    #region Column Mapping

    /// <summary>Gets or sets a value indicating whether the destination column case sensitive type.</summary>
    /// <value>The case sensitive type.</value>
    public ColumnMappingCaseSensitiveType CaseSensitive
    {
        get => caseSensitive;
        set => caseSensitive = value;
    }

    #endregion

    #region Concurrency Control

    /// <summary>Gets or sets a value indicating whether the column must be concurrency control. [Update only]</summary>
    /// <value>Concurrency column status.</value>
    public bool IsConcurrencyColumn
    {
        get => isConcurrencyColumn;
        set => isConcurrencyColumn = value;
    }

    #endregion

    #region Destination

    /// <summary>
    /// Internal marker with no behaviour of its own in this class; it is read and written only by
    /// library code.
    /// </summary>
    internal bool IsFlagged
    {
        get => isFlagged;
        set => isFlagged = value;
    }

    /// <summary>
    ///     Gets or sets an expression identifying the entity property name for the destination column name when used with
    ///     Bulk Move action.
    /// </summary>
    public string DestinationAlias
    {
        get => destinationAlias;
        set => destinationAlias = value;
    }

    /// <summary>
    ///     Gets or sets an expression identifying the entity property name for the destination column name when used with
    ///     Bulk Move action.
    /// </summary>
    public Expression<Func<object, object>> DestinationExpression
    {
        // The field is typed as LambdaExpression; if it holds any other lambda shape this cast
        // throws InvalidCastException, and null passes through.
        get => (Expression<Func<object, object>>)destinationExpression;
        // Expression, name and ordinal are exclusive ways of naming the destination; setting one
        // clears the other two.
        set
        {
            destinationExpression = value;
            // Cleared so a name left over from a constructor cannot compete with the expression.
            destinationName = null;
            destinationOrdinal = -1;
        }
    }

    /// <summary>Gets or set an expression identifying the destination column name.</summary>
    public string DestinationName
    {
        get => destinationName;
        // Setting a name, even null, drops any expression and resets the ordinal to -1.
        set
        {
            destinationExpression = null;
            destinationName = value;
            destinationOrdinal = -1;
        }
    }

    /// <summary>Gets or sets an expression identifying the destination column ordinal.</summary>
    public int DestinationOrdinal
    {
        get => destinationOrdinal;
        // Setting an ordinal drops any name and expression. Assigning -1 leaves the destination
        // with no identifier at all.
        set
        {
            destinationExpression = null;
            destinationName = null;
            destinationOrdinal = value;
        }
    }

    /// <summary>Gets or sets the direction of the mapping.</summary>
    /// <value>
    ///     Mapping's direction.
    /// </value>
    public ColumnMappingDirectionType Direction
    {
        get => direction;
        set => direction = value;
    }

    #endregion

    #region Formula

    /// <summary>
    /// Internal formula text kept apart from the public per-action formula strings.
    /// </summary>
    internal string DestinationFormulaText
    {
        get => destinationFormulaText;
        set => destinationFormulaText = value;
    }

    internal string SourceFormulaText
    {
        get => sourceFormulaText;
        set => sourceFormulaText = value;
    }

    /// <summary>Gets or sets the mapping column formula SQL used when inserting data.</summary>
    public string FormulaInsert
    {
        get => formulaInsert;
        set => formulaInsert = value;
    }

    /// <summary>Gets or sets the mapping column formula used in the SQL scripts</summary>
    public ColumnMappingFormulaType FormulaType
    {
        get => formulaType;
        set => formulaType = value;
    }

    /// <summary>Gets or sets the mapping column formula SQL used when updating data.</summary>
    public string FormulaUpdate
    {
        get => formulaUpdate;
        set => formulaUpdate = value;
    }

    /// <summary>Gets or sets the mapping column formula SQL used to identify the primary key to delete data.</summary>
    public string FormulaPrimaryKeyDelete
    {
        get => formulaPrimaryKeyDelete;
        set => formulaPrimaryKeyDelete = value;
    }

    /// <summary>Gets or sets the mapping column formula SQL used to identify the primary key to merge data.</summary>
    public string FormulaPrimaryKeyMerge
    {
        get => formulaPrimaryKeyMerge;
        set => formulaPrimaryKeyMerge = value;
    }

    /// <summary>Gets or sets the mapping column formula SQL used to identify the primary key to synchronize data.</summary>
    public string FormulaPrimaryKeySynchronize
    {
        get => formulaPrimaryKeySynchronize;
        set => formulaPrimaryKeySynchronize = value;
    }

    /// <summary>Gets or sets the mapping column formula SQL used to identify the primary key to update data.</summary>
    public string FormulaPrimaryKeyUpdate
    {
        get => formulaPrimaryKeyUpdate;
        set => formulaPrimaryKeyUpdate = value;
    }

    #endregion

    #region Identity

    /// <summary>Indicate if the property is managed as identity key.</summary>
    public bool IsIdentity
    {
        get => isIdentity;
        set => isIdentity = value;
    }

    /// <summary>
    /// Internal SQL text; it is not exposed publicly and has no effect inside this class.
    /// </summary>
    internal string InternalSql
    {
        get => internalSql;
        set => internalSql = value;
    }

    #endregion

    #region Ignore

    /// <summary>
    ///     Gets or sets a value indicating whether [ignore on insert].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore on insert]; otherwise, <c>false</c>.
    /// </value>
    public bool IgnoreOnInsert
    {
        get => ignoreOnInsert;
        set => ignoreOnInsert = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [ignore on update].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore on update]; otherwise, <c>false</c>.
    /// </value>
    public bool IgnoreOnUpdate
    {
        get => ignoreOnUpdate;
        set => ignoreOnUpdate = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [ignore on merge insert].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore on merge insert]; otherwise, <c>false</c>.
    /// </value>
    public bool IgnoreOnMergeInsert
    {
        get => ignoreOnMergeInsert;
        set => ignoreOnMergeInsert = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [ignore on merge update].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore on merge update]; otherwise, <c>false</c>.
    /// </value>
    public bool IgnoreOnMergeUpdate
    {
        get => ignoreOnMergeUpdate;
        set => ignoreOnMergeUpdate = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [ignore on synchronize insert].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore on synchronize insert]; otherwise, <c>false</c>.
    /// </value>
    public bool IgnoreOnSynchronizeInsert
    {
        get => ignoreOnSynchronizeInsert;
        set => ignoreOnSynchronizeInsert = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [ignore on synchronize update].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore on synchronize update]; otherwise, <c>false</c>.
    /// </value>
    public bool IgnoreOnSynchronizeUpdate
    {
        get => ignoreOnSynchronizeUpdate;
        set => ignoreOnSynchronizeUpdate = value;
    }

    #endregion

    #region Key

    /// <summary>Indicate if the property is a primary key.</summary>
    public bool IsPrimaryKey
    {
        get => isPrimaryKey;
        set => isPrimaryKey = value;
    }

    #endregion

    #region Source

    /// <summary>
    ///     Gets or sets an expression identifying the source column name.
    /// </summary>
    public string SourceName
    {
        get => sourceName;
        // Expression, name and ordinal are exclusive ways of naming the source; setting a name
        // clears the other two.
        set
        {
            sourceExpression = null;
            sourceName = value;
            sourceOrdinal = -1;
        }
    }

    /// <summary>
    ///     Gets or sets an expression identifying the source column ordinal.
    /// </summary>
    public int SourceOrdinal
    {
        get => sourceOrdinal;
        // Setting an ordinal drops any name and expression; -1 means the source has no position.
        set
        {
            sourceExpression = null;
            sourceName = null;
            sourceOrdinal = value;
        }
    }

    /// <summary>
    ///     Gets or sets an expression identifying the source property name for the source column name when used with Entity,
    ///     List or Queryable.
    /// </summary>
    public Expression<Func<object, object>> SourceExpression
    {
        // Same cast rule as DestinationExpression: a stored lambda of another shape makes this
        // getter throw.
        get => (Expression<Func<object, object>>)sourceExpression;
        set
        {
            // Cleared so a name or ordinal from a constructor cannot compete with the expression.
            sourceExpression = value;
            sourceName = null;
            sourceOrdinal = -1;
        }
    }

    /// <summary>
    ///     Gets or sets an expression that will work as an identity computed column.
    /// </summary>
    public object SourceValue
    {
        // Stored as given; this class does not check it against SourceValueFactory or the other
        // source identifiers.
        get => sourceValue;
        set => sourceValue = value;
    }

    /// <summary>
    ///     Gets or sets an expression that will work as a computed column.
    /// </summary>
    public Func<object, object> SourceValueFactory
    {
        // Receives an object and returns the value for this column; this class never calls it.
        get => sourceValueFactory;
        set => sourceValueFactory = value;
    }

    #endregion

    #region Default Value

    /// <summary>
    ///     Default value when the data is source as a null value.
    /// </summary>
    public DefaultValueResolutionType DefaultValueResolution
    {
        // Works together with DefaultValue and DefaultValueSql; this class keeps the three
        // independent and does not check them against each other.
        get => defaultValueResolution;
        set => defaultValueResolution = value;
    }

    /// <summary>
    ///     Default value when the data is source as a null value.
    /// </summary>
    public object DefaultValue
    {
        get => defaultValue;
        set => defaultValue = value;
    }

    /// <summary>
    ///     Default value when the data is source as a null value.
    /// </summary>
    public string DefaultValueSql
    {
        get => defaultValueSql;
        set => defaultValueSql = value;
    }

    #endregion

    /// <summary>
    /// Internal marker separate from IsFlagged; it is read and written only by library code.
    /// </summary>
    internal bool IsMarked
    {
        get => isMarked;
        set => isMarked = value;
    }

    #endregion
}
