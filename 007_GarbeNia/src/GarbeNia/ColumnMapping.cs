using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Maps a value of the source (a member or column by name or ordinal, an expression, a
    /// constant or a factory) to a column of the destination table, with the options of that
    /// column in each action.
    /// </summary>
    public class ColumnMapping
    {
        public ColumnMapping()
        {
        }

        /// <summary>The source member or column and the destination column have the same name.</summary>
        public ColumnMapping(string columnName)
        {
            SourceName = columnName;
            DestinationName = columnName;
        }

        public ColumnMapping(string columnName, bool isPrimaryKey)
            : this(columnName)
        {
            IsPrimaryKey = isPrimaryKey;
        }

        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
            : this(columnName, isPrimaryKey)
        {
            Direction = direction;
        }

        public ColumnMapping(string sourceName, string destinationName)
        {
            SourceName = sourceName;
            DestinationName = destinationName;
        }

        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
            : this(sourceName, destinationName)
        {
            Direction = direction;
        }

        #region Source and destination

        public string SourceName { get; set; }
        public int SourceOrdinal { get; set; } = -1;
        public LambdaExpression SourceExpression { get; set; }

        /// <summary>A constant written in every row.</summary>
        public object ConstantValue { get; set; }

        /// <summary>Computes the value from the source row.</summary>
        public Func<object, object> SourceValueFactory { get; set; }

        public string DestinationName { get; set; }
        public int DestinationOrdinal { get; set; } = -1;
        public LambdaExpression DestinationExpression { get; set; }

        /// <summary>The name the column takes in the staging table, instead of its escaped name.</summary>
        public string CustomPropertyName { get; set; }

        public string DestinationAlias { get; set; }

        #endregion

        #region Column options

        public ColumnMappingDirectionType Direction { get; set; } = ColumnMappingDirectionType.Input;
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsConcurrencyColumn { get; set; }
        public bool IsComputed { get; set; }
        public bool IsRowVersion { get; set; }
        public bool HasCustomSource { get; set; }

        /// <summary>The destination column may be missing; the mapping is then left out.</summary>
        public bool IsOptional { get; set; }

        /// <summary>Set on the mappings the library adds itself from the model.</summary>
        public bool IsAutoMapped { get; set; }

        /// <summary>The value of an identity column is not read back.</summary>
        public bool IgnoreOutput { get; set; }

        public bool IgnoreOnInsert { get; set; }
        public bool IgnoreOnUpdate { get; set; }
        public bool IgnoreOnMergeInsert { get; set; }
        public bool IgnoreOnMergeUpdate { get; set; }
        public bool IgnoreOnSynchronizeInsert { get; set; }
        public bool IgnoreOnSynchronizeUpdate { get; set; }

        public ColumnMappingCaseSensitiveType CaseSensitive { get; set; }
        public ColumnMappingAuditModeType AuditMode { get; set; }
        public DefaultValueResolutionType DefaultValueResolution { get; set; }
        public string DefaultValueSql { get; set; }

        #endregion

        #region Formulas

        public ColumnMappingFormulaType FormulaType { get; set; }

        /// <summary>SQL written instead of the value on insert.</summary>
        public string FormulaInsert { get; set; }

        /// <summary>SQL written instead of the value on update: Column = formula.</summary>
        public string FormulaUpdate { get; set; }

        /// <summary>SQL the destination column is matched with instead of the key value, by action.</summary>
        public string FormulaPrimaryKeyDelete { get; set; }
        public string FormulaPrimaryKeyMerge { get; set; }
        public string FormulaPrimaryKeySynchronize { get; set; }
        public string FormulaPrimaryKeyUpdate { get; set; }

        #endregion
    }
}
