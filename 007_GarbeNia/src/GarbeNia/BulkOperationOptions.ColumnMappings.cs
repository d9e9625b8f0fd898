using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Plus;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the SQL expression to replace Input parameter of Synchronize for Insert.
        /// </summary>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            // The value lives in OnSynchronizeInsertInputLambda, so anything reading that field sees
            // this setting. The cast returns null for null and throws if the field holds another
            // type.
            get { return (Expression<Func<object, object>>)OnSynchronizeInsertInputLambda; }
            set
            {
                OnSynchronizeInsertInputLambda = value;
                // Each assignment adds another entry, so setting this twice queues both and they
                // replay in the order they were set. The lambda captures this value, not the
                // property.
                PostOperationActions.Add(x => x.OnSynchronizeInsertInputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the SQL expression to replace ColumnStaging column value.
        /// </summary>
        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            get
            {
                // The value is read back from ColumnStagingTableFormulaLambda through a cast, so
                // null comes back as null and any other type stored there throws.
                return
                    (Expression<Func<object, object>>)ColumnStagingTableFormulaLambda;
            }
            set
            {
                ColumnStagingTableFormulaLambda = value;
                PostOperationActions.Add(x => x.ColumnStagingTableFormulaExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the column mappings use to map a source column to a destination column.
        /// </summary>
        public List<ColumnMapping> ColumnMappings
        {
            get { return ColumnMappingList; }
            set
            {
                ColumnMappingList = value;
                // The queued action holds the same list instance, so items added to or removed
                // from it before the replay are applied too.
                PostOperationActions.Add(x => x.ColumnMappings = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to USE COALESCE during the update operation.
        /// </summary>
        public bool OnMergeUpdateUseCoalesce
        {
            get { return OnMergeUpdateUseCoalesceValue; }
            set
            {
                OnMergeUpdateUseCoalesceValue = value;
                PostOperationActions.Add(x => x.OnMergeUpdateUseCoalesce = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to USE COALESCE during the update operation on destination table.
        /// </summary>
        public bool OnMergeUpdateUseCoalesceDestination
        {
            // This setting is stored in OnMergeUpdateUseCoalesceDestinationValue, so code reading that field gets this
            // value, and writing the field changes this property.
            get { return OnMergeUpdateUseCoalesceDestinationValue; }
            set
            {
                OnMergeUpdateUseCoalesceDestinationValue = value;
                PostOperationActions.Add(x => x.OnMergeUpdateUseCoalesceDestination = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to USE COALESCE during the update operation.
        /// </summary>
        public bool OnUpdateUseCoalesce
        {
            get { return OnUpdateUseCoalesceValue; }
            set
            {
                OnUpdateUseCoalesceValue = value;
                PostOperationActions.Add(x => x.OnUpdateUseCoalesce = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to USE COALESCE during the update operation on destination table.
        /// </summary>
        public bool OnUpdateUseCoalesceDestination
        {
            // This setting is stored in OnUpdateUseCoalesceDestinationValue, so that field and this property always hold
            // the same value.
            get { return OnUpdateUseCoalesceDestinationValue; }
            set
            {
                OnUpdateUseCoalesceDestinationValue = value;
                PostOperationActions.Add(x => x.OnUpdateUseCoalesceDestination = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to USE COALESCE during the update operation.
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            // This setting is stored in OnSynchronizeUpdateUseCoalesceValue, so that field and this property always
            // hold the same value.
            get { return OnSynchronizeUpdateUseCoalesceValue; }
            set
            {
                OnSynchronizeUpdateUseCoalesceValue = value;
                PostOperationActions.Add(x => x.OnSynchronizeUpdateUseCoalesce = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to USE COALESCE during the update operation on destination table.
        /// </summary>
        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            // This setting is stored in OnSynchronizeUpdateUseCoalesceDestinationValue, so that field and this property always
            // hold the same value.
            get { return OnSynchronizeUpdateUseCoalesceDestinationValue; }
            set
            {
                OnSynchronizeUpdateUseCoalesceDestinationValue = value;
                PostOperationActions.Add(x => x.OnSynchronizeUpdateUseCoalesceDestination = value);
            }
        }

        /// <summary>
        /// Gets or sets the default value resolution.
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get { return DefaultValueResolution2; }
            set
            {
                DefaultValueResolution2 = value;
                PostOperationActions.Add(x => x.DefaultValueResolution = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to match names where source column names use underscore and destination column names do not and otherwise.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            // This setting is stored in MatchNamesWithUnderscoresValue, which MatchNamesEnabled also reads.
            get { return MatchNamesWithUnderscoresValue; }
            set
            {
                MatchNamesWithUnderscoresValue = value;
                PostOperationActions.Add(x => x.MatchNamesWithUnderscores = value);
            }
        }

        /// <summary>
        /// Gets or sets the function use to match source column name to destination column name.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            // A null factory is stored and replayed as is.
            get { return MatchNameFactoryValue; }
            set
            {
                MatchNameFactoryValue = value;
                PostOperationActions.Add(x => x.MatchNameFactory = value);
            }
        }

        /// <summary>
        /// Gets or sets whether names must be matched automatically.
        /// </summary>
        public bool UseSmartMatchNames
        {
            // This setting is stored in UseSmartMatchNamesValue, so that field and this property always
            // hold the same value.
            get { return UseSmartMatchNamesValue; }
            set
            {
                UseSmartMatchNamesValue = value;
                PostOperationActions.Add(x => x.UseSmartMatchNames = value);
            }
        }

        /// <summary>
        /// This is true when underscore matching or smart matching is on. For example,
        /// MatchNamesWithUnderscores = true and UseSmartMatchNames = false still gives true.
        /// MatchNameFactory alone does not turn it on.
        /// </summary>
        internal bool MatchNamesEnabled => MatchNamesWithUnderscoresValue || UseSmartMatchNames;

        /// <summary>
        /// Gets or sets the column names use for action type Input only.
        /// </summary>
        public List<string> ColumnInputNames
        {
            get { return ColumnInputNamesValue; }
            set
            {
                ColumnInputNamesValue = value;
                // As with the other list settings, the replay assigns this same list instance
                // rather than a copy.
                PostOperationActions.Add(x => x.ColumnInputNames = value);
            }
        }

        /// <summary>
        /// Gets or sets the column names use for action type InputOutput only.
        /// </summary>
        public List<string> ColumnInputOutputNames
        {
            get { return ColumnInputOutputNamesValue; }
            set
            {
                ColumnInputOutputNamesValue = value;
                PostOperationActions.Add(x => x.ColumnInputOutputNames = value);
            }
        }

        /// <summary>
        /// Gets or sets the column names use for action type Output only.
        /// </summary>
        public List<string> ColumnOutputNames
        {
            get { return ColumnOutputNamesValue; }
            set
            {
                ColumnOutputNamesValue = value;
                PostOperationActions.Add(x => x.ColumnOutputNames = value);
            }
        }

        /// <summary>
        /// Gets or sets the column names use for action type Primary only.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            get { return ColumnPrimaryKeyNamesValue; }
            set
            {
                ColumnPrimaryKeyNamesValue = value;
                PostOperationActions.Add(x => x.ColumnPrimaryKeyNames = value);
            }
        }

        /// <summary>
        /// Gets or sets the column names use as key subset for the synchronize delete.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get { return ColumnSynchronizeDeleteKeySubsetNamesValue; }
            set
            {
                ColumnSynchronizeDeleteKeySubsetNamesValue = value;
                // The replay receives this same list, so changes made to it after the assignment
                // also reach the later operation.
                PostOperationActions.Add(x => x.ColumnSynchronizeDeleteKeySubsetNames = value);
            }
        }

        /// <summary>
        /// Gets or sets the column names use to ignore on merge insert (NOT MATCHED).
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get { return IgnoreOnMergeInsertNamesValue; }
            set
            {
                IgnoreOnMergeInsertNamesValue = value;
                PostOperationActions.Add(x => x.IgnoreOnMergeInsertNames = value);
            }
        }

        /// <summary>
        /// Gets or sets the column names use to ignore on merge update (MATCHED).
        /// </summary>
        public List<string> IgnoreOnMergeUpdateNames
        {
            get { return IgnoreOnMergeUpdateNamesValue; }
            set
            {
                IgnoreOnMergeUpdateNamesValue = value;
                PostOperationActions.Add(x => x.IgnoreOnMergeUpdateNames = value);
            }
        }
    }
}
