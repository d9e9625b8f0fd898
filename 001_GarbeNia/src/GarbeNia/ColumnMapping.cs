using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// A column mapping given by the user: which source member or name goes to which destination
    /// column, in which direction, and with which per-action options and formulas.
    /// </summary>
    public class ColumnMapping
    {
        public ColumnMapping()
        {
        }

        public ColumnMapping(string columnName)
        {
            SourceName = columnName;
            DestinationName = columnName;
        }

        public ColumnMapping(string columnName, ColumnMappingDirectionType direction) : this(columnName)
        {
            Direction = direction;
        }

        /// <summary>Copies the mapping a basic column mapping holds.</summary>
        internal ColumnMapping(ColumnMappingBase basicMapping)
        {
            var inner = (ColumnMapping)basicMapping.InternalAdvanced;
            SourceName = inner.SourceName;
            SourceOrdinal = inner.SourceOrdinal;
            SourceExpression = inner.SourceExpression;
            DestinationName = inner.DestinationName;
            DestinationOrdinal = inner.DestinationOrdinal;
            DestinationExpression = inner.DestinationExpression;
            Direction = inner.Direction;
            IsPrimaryKey = inner.IsPrimaryKey;
        }

        public string SourceName { get; set; }

        public int SourceOrdinal { get; set; } = -1;

        /// <summary>The source member, for a mapping built from an expression.</summary>
        public LambdaExpression SourceExpression { get; set; }

        public string DestinationName { get; set; }

        public int DestinationOrdinal { get; set; } = -1;

        public LambdaExpression DestinationExpression { get; set; }

        /// <summary>The alias the destination column takes in a generated select.</summary>
        public string DestinationAlias { get; set; }

        /// <summary>Input by default: a mapping takes part in output only when Direction is changed.</summary>
        public ColumnMappingDirectionType Direction { get; set; } = ColumnMappingDirectionType.Input;

        public bool IsPrimaryKey { get; set; }

        public bool IsConcurrencyColumn { get; set; }

        /// <summary>The value is read back after the action.</summary>
        public bool IsOutput { get; set; }

        public bool IsInputColumn { get; set; }

        public bool IsOutputColumn { get; set; }

        public bool ExcludeFromOutput { get; set; }

        /// <summary>Every row takes null for this column.</summary>
        public bool IsAllNulls { get; set; }

        /// <summary>Every row takes the column's default for this column.</summary>
        public bool IsAllDefaults { get; set; }

        /// <summary>Whether the destination column accepts null; key comparisons are null-safe when it does.</summary>
        public bool IsColumnNullable { get; set; } = true;

        public ColumnMappingAuditModeType Audit { get; set; }

        public ColumnMappingCaseSensitiveType CaseSensitive { get; set; }

        public DefaultValueResolutionType DefaultValueResolution { get; set; }

        public ColumnMappingFormulaType FormulaType { get; set; }

        public bool IgnoreOnInsert { get; set; }
        public bool IgnoreOnMergeInsert { get; set; }
        public bool IgnoreOnSynchronizeInsert { get; set; }
        public bool IgnoreOnUpdate { get; set; }
        public bool IgnoreOnMergeUpdate { get; set; }
        public bool IgnoreOnSynchronizeUpdate { get; set; }

        /// <summary>SQL written in place of the staging value on insert.</summary>
        public string FormulaInsert { get; set; }

        /// <summary>SQL written in place of the staging value on update.</summary>
        public string FormulaUpdate { get; set; }

        /// <summary>SQL the destination key is compared to, per action.</summary>
        public string FormulaPrimaryKeyDelete { get; set; }
        public string FormulaPrimaryKeyMerge { get; set; }
        public string FormulaPrimaryKeySynchronize { get; set; }
        public string FormulaPrimaryKeyUpdate { get; set; }

        /// <summary>Where the value comes from when it is not the source member.</summary>
        public string ValueName { get; set; }
        public int ValueOrdinal { get; set; } = -1;
        public LambdaExpression ValueExpression { get; set; }
        public Func<object, object> ValueFormatter { get; set; }
        public Func<object> ValueFactory { get; set; }

        /// <summary>A value every row takes for this column.</summary>
        public object Constant { get; set; }

        /// <summary>SQL the database uses when the column is left out.</summary>
        public string DefaultValueSql { get; set; }

        public bool IsIdentityColumn { get; set; }

        /// <summary>The column is left out, without error, when the destination does not have it.</summary>
        public bool IsOptional { get; set; }

        internal bool HasFormula => !string.IsNullOrEmpty(FormulaInsert) || !string.IsNullOrEmpty(FormulaUpdate)
            || !string.IsNullOrEmpty(FormulaPrimaryKeyDelete) || !string.IsNullOrEmpty(FormulaPrimaryKeyMerge)
            || !string.IsNullOrEmpty(FormulaPrimaryKeySynchronize) || !string.IsNullOrEmpty(FormulaPrimaryKeyUpdate);

        /// <summary>The mapping names or selects a source.</summary>
        internal bool HasMapping => !string.IsNullOrEmpty(SourceName) || SourceOrdinal != -1 || SourceExpression != null;

        internal string resolvedFormulaInsert;
        internal string resolvedFormulaUpdate;

        /// <summary>FormulaInsert as the provider runs it (Oracle binds staging values as parameters).</summary>
        internal string ResolvedFormulaInsert
        {
            get { return resolvedFormulaInsert ?? FormulaInsert; }
            set { resolvedFormulaInsert = value; }
        }

        internal string ResolvedFormulaUpdate
        {
            get { return resolvedFormulaUpdate ?? FormulaUpdate; }
            set { resolvedFormulaUpdate = value; }
        }
    }

    public class ColumnMapping<TEntity> : ColumnMapping
    {
        public new Expression<Func<TEntity, object>> SourceExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.SourceExpression; }
            set { base.SourceExpression = value; }
        }

        public new Expression<Func<TEntity, object>> DestinationExpression
        {
            get { return (Expression<Func<TEntity, object>>)base.DestinationExpression; }
            set { base.DestinationExpression = value; }
        }
    }
}
