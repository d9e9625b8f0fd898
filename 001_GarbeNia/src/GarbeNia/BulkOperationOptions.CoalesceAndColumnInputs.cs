/*
 * Exposes coalesce, column mapping, name-matching and column input/output settings of the bulk
 * operation options as properties over backing fields kept elsewhere in the partial class. Every
 * setter follows one pattern: it writes the new value to its backing field at once, then appends
 * to Callbacks a delegate that writes that same captured value to the same field again. The
 * delegate ignores its argument and assigns this instance's field, so invoking the stored
 * callbacks later reapplies each value as it was set. Setting a property several times queues one
 * delegate per assignment. Getters only read their fields, except that the expression properties
 * cast the stored value back to an expression type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Transactions;
using GarbeNia;

namespace GarbeNia
{
#region Section: Class BulkOperationOptions

    public partial class BulkOperationOptions : IDisposable
    {
#region Properties

        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            // The explicit cast turns a null field into null but throws InvalidCastException if
            // the field holds a non-null object that is not an Expression<Func<object, object>>.
            get => (Expression<Func<object, object>>)CoalesceDestinationOnUpdateExpressionValue;
            set
            {
                CoalesceDestinationOnUpdateExpressionValue = value;
                // The lambda captures the value passed to this setter, not the field, so a later
                // assignment does not change what this callback writes; setting x and then y
                // queues two callbacks writing x and then y, and replayed in that order the field
                // ends as y.
                Callbacks.Add(d =>
                              {
                                  CoalesceDestinationOnUpdateExpressionValue = value;
                              }
                );
            }
        }

        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            // Same cast rule as the coalesce expression: null reads back as null, and a stored
            // object of another type makes the getter throw.
            get => (Expression<Func<object, object>>)columnStagingTableFormulaExpression;
            set
            {
                columnStagingTableFormulaExpression = value;
                // Each assignment adds one more callback, so Callbacks grows with every set, even
                // when the same expression is assigned twice.
                Callbacks.Add(d =>
                               {
                                   columnStagingTableFormulaExpression = value;
                               }
                );
            }
        }

        public List<ColumnMapping> ColumnMappings
        {
            get => columnMappings;
            set
            {
                // Only the list reference is stored, not a copy, so items the caller adds to or
                // removes from that list later are seen through this property and by the queued
                // callback too.
                columnMappings = value;
                Callbacks.Add(d =>
                               {
                                   columnMappings = value;
                               }
                );
            }
        }

        public bool OnMergeUpdateUseCoalesce
        {
            get => OnMergeUpdateUseCoalesceValue;
            set
            {
                // Each coalesce flag is a plain independent field; the getter does not consult the
                // matching Destination flag or any other option.
                OnMergeUpdateUseCoalesceValue = value;
                Callbacks.Add(d =>
                                  {
                                      OnMergeUpdateUseCoalesceValue = value;
                                  }
                );
            }
        }

        public bool OnMergeUpdateUseCoalesceDestination
        {
            get => OnMergeUpdateUseCoalesceDestinationValue;
            set
            {
                OnMergeUpdateUseCoalesceDestinationValue = value;
                Callbacks.Add(d =>
                                  {
                                      OnMergeUpdateUseCoalesceDestinationValue = value;
                                  }
                );
            }
        }

        public bool OnUpdateUseCoalesce
        {
            get => OnUpdateUseCoalesceValue;
            set
            {
                OnUpdateUseCoalesceValue = value;
                Callbacks.Add(d =>
                                  {
                                      OnUpdateUseCoalesceValue = value;
                                  }
                );
            }
        }

        public bool OnUpdateUseCoalesceDestination
        {
            get => OnUpdateUseCoalesceDestinationValue;
            set
            {
                // The setter writes the field before queuing the callback, so the getter returns
                // the new value at once without waiting for the callbacks to run.
                OnUpdateUseCoalesceDestinationValue = value;
                Callbacks.Add(d =>
                                  {
                                      OnUpdateUseCoalesceDestinationValue = value;
                                  }
                );
            }
        }

        public bool OnSynchronizeUpdateUseCoalesce
        {
            get => OnSynchronizeUpdateUseCoalesceValue;
            set
            {
                OnSynchronizeUpdateUseCoalesceValue = value;
                Callbacks.Add(d =>
                                  {
                                      OnSynchronizeUpdateUseCoalesceValue = value;
                                  }
                );
            }
        }

        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            get => OnSynchronizeUpdateUseCoalesceDestinationValue;
            set
            {
                OnSynchronizeUpdateUseCoalesceDestinationValue = value;
                Callbacks.Add(d =>
                                  {
                                      OnSynchronizeUpdateUseCoalesceDestinationValue = value;
                                  }
                );
            }
        }

        public DefaultValueResolutionType DefaultValueResolution
        {
            get => defaultValueResolution;
            set
            {
                // An enum value is captured by value, so the queued callback writes exactly the
                // member assigned here.
                defaultValueResolution = value;
                Callbacks.Add(d =>
                               {
                                   defaultValueResolution = value;
                               }
                );
            }
        }

        public bool MatchNamesWithUnderscores
        {
            get => MatchNamesWithUnderscoresValue;
            set
            {
                MatchNamesWithUnderscoresValue = value;
                Callbacks.Add(d =>
                               {
                                   MatchNamesWithUnderscoresValue = value;
                               }
                );
            }
        }

        public Func<string, string> MatchNameFactory
        {
            // The public name differs from its backing field: get and set both use
            // ColumnNameConverter, so any code reading that field sees the factory assigned
            // through this property, and a null assignment is stored as null.
            get => ColumnNameConverter;
            set
            {
                ColumnNameConverter = value;
                Callbacks.Add(d =>
                               {
                                   ColumnNameConverter = value;
                               }
                );
            }
        }

        public bool UseSmartMatchNames
        {
            get => UseSmartMatchNamesValue;

            set
            {
                UseSmartMatchNamesValue = value;
                Callbacks.Add(d =>
                               {
                                   UseSmartMatchNamesValue = value;
                               }
                );
            }
        } //Advanced

        /// <summary>
        /// True when either matching mode is on, and false only when both are off; for example,
        /// underscores false and smart true gives true. Being computed rather than stored, it has
        /// no setter or callback and always reflects the current values of both flags.
        /// </summary>
        internal bool UseAnyNameMatching => MatchNamesWithUnderscores || UseSmartMatchNames;

        public List<string> ColumnInputNames
        {
            get => ColumnInputNamesValue;
            set
            {
                // As with ColumnMappings, the list reference is stored without copying, so later
                // changes to the caller's list also show through this property.
                ColumnInputNamesValue = value;
                Callbacks.Add(d =>
                               {
                                   ColumnInputNamesValue = value;
                               }
                );
            }
        } //Advanced

        public List<string> ColumnInputOutputNames
        {
            get => ColumnInputOutputNamesValue;
            set
            {
                ColumnInputOutputNamesValue = value;
                Callbacks.Add(d =>
                               {
                                   ColumnInputOutputNamesValue = value;
                               }
                );
            }
        } //Advanced

        public List<string> ColumnOutputNames
        {
            get => ColumnOutputNamesValue;
            set
            {
                // Assigning null is accepted and stored; the callback would then write null back
                // as well.
                ColumnOutputNamesValue = value;
                Callbacks.Add(d =>
                               {
                                   ColumnOutputNamesValue = value;
                               }
                );
            }
        } //Advanced

        public List<string> ColumnAddOrUpdateInputNames
        {
            get => ColumnAddOrUpdateInputNamesValue;
            set
            {
                // The queued delegate writes to this instance's field through the captured object,
                // not to the argument it receives.
                ColumnAddOrUpdateInputNamesValue = value;
                Callbacks.Add(d =>
                               {
                                   ColumnAddOrUpdateInputNamesValue = value;
                               }
                );
            }
        }

#region Others

        //Advanced
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            // The explicit cast throws InvalidCastException if the backing field holds a non-null
            // value of another type; null passes through as null.
            get => (Expression<Func<object, object>>)OnMergeUpdateInputExpressionValue;
            set
            {
                OnMergeUpdateInputExpressionValue = value;
                Callbacks.Add(d =>
                {
                    OnMergeUpdateInputExpressionValue = value;
                }
                );
            }

        }

        //Advanced
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            get => (Expression<Func<object, object>>)OnMergeInsertInputExpressionValue;
            set
            {
                // The field is set immediately, and the callback repeats the assignment only when
                // Callbacks is invoked.
                OnMergeInsertInputExpressionValue = value;
                Callbacks.Add(d =>
                {
                    OnMergeInsertInputExpressionValue = value;
                }
                );
            }

        }

        //Advanced
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            get => (Expression<Func<object, object>>)OnSynchronizeUpdateInputExpressionValue;
            set
            {
                // Same store-then-queue pattern as the merge input expressions: one callback is
                // added per assignment, capturing this call's value.
                OnSynchronizeUpdateInputExpressionValue = value;
                Callbacks.Add(d =>
                {
                    OnSynchronizeUpdateInputExpressionValue = value;
                }
                );
            }

        }

        //Advanced
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            get => (Expression<Func<object, object>>)OnSynchronizeInsertInputExpressionValue;
            set
            {
                OnSynchronizeInsertInputExpressionValue = value;
                Callbacks.Add(d =>
                {
                    // Replaying the callbacks in the order they were added leaves the value from
                    // the most recent assignment in the field.
                    OnSynchronizeInsertInputExpressionValue = value;
                }
                );
            }
        }

#endregion
#endregion
    }

#endregion
}
