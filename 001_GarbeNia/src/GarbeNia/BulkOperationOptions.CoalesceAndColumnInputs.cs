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

        /// <summary>
        /// Each setter writes the backing member at once and also queues a callback that writes the
        /// same value again, so the value holds both now and when the queued steps are replayed for
        /// the running operation.
        /// </summary>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            // The backing slot is typed loosely, so this cast fails at runtime if something other
            // than an Expression<Func<object, object>> was stored in it.
            get => (Expression<Func<object, object>>)ExpressionSlot38;
            set
            {
                ExpressionSlot38 = value;
                // The lambda captures the value passed to this call, so each assignment queues its
                // own step; setting the property twice queues two steps, and the later one wins
                // when they run in order.
                Callbacks.Add(d =>
                              {
                                  // The callback argument is ignored; the step writes back to this
                                  // same instance rather than to the object it is handed.
                                  ExpressionSlot38 = value;
                              }
                );
            }
        }

        public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
        {
            get => (Expression<Func<object, object>>)columnStagingTableFormulaExpression;
            set
            {
                columnStagingTableFormulaExpression = value;
                Callbacks.Add(d =>
                               {
                                   columnStagingTableFormulaExpression = value;
                               }
                );
            }
        }

        /// <summary>
        /// The list reference itself is stored and queued, not a copy, so items added to it after
        /// assignment are seen both now and when the step replays.
        /// </summary>
        public List<ColumnMapping> ColumnMappings
        {
            get => columnMappings;
            set
            {
                // Null is stored and queued as given; nothing here replaces it with an empty list.
                columnMappings = value;
                Callbacks.Add(d =>
                               {
                                   columnMappings = value;
                               }
                );
            }
        }

        /// <summary>
        /// The six coalesce flags pair up by operation (merge, update, synchronize), each with a
        /// plain and a Destination form; they live in separate flag members, so setting one never
        /// changes another.
        /// </summary>
        public bool OnMergeUpdateUseCoalesce
        {
            get => OptionFlag01;
            set
            {
                OptionFlag01 = value;
                Callbacks.Add(d =>
                                  {
                                      OptionFlag01 = value;
                                  }
                );
            }
        }

        public bool OnMergeUpdateUseCoalesceDestination
        {
            get => OptionFlag02;
            set
            {
                OptionFlag02 = value;
                Callbacks.Add(d =>
                                  {
                                      OptionFlag02 = value;
                                  }
                );
            }
        }

        public bool OnUpdateUseCoalesce
        {
            get => OptionFlag03;
            set
            {
                OptionFlag03 = value;
                Callbacks.Add(d =>
                                  {
                                      OptionFlag03 = value;
                                  }
                );
            }
        }

        public bool OnUpdateUseCoalesceDestination
        {
            get => OptionFlag04;
            set
            {
                OptionFlag04 = value;
                Callbacks.Add(d =>
                                  {
                                      OptionFlag04 = value;
                                  }
                );
            }
        }

        public bool OnSynchronizeUpdateUseCoalesce
        {
            get => OptionFlag05;
            set
            {
                OptionFlag05 = value;
                Callbacks.Add(d =>
                                  {
                                      OptionFlag05 = value;
                                  }
                );
            }
        }

        public bool OnSynchronizeUpdateUseCoalesceDestination
        {
            get => OptionFlag06;
            set
            {
                OptionFlag06 = value;
                Callbacks.Add(d =>
                                  {
                                      OptionFlag06 = value;
                                  }
                );
            }
        }

        public DefaultValueResolutionType DefaultValueResolution
        {
            get => defaultValueResolution;
            set
            {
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
            get => OptionFlag07;
            set
            {
                OptionFlag07 = value;
                Callbacks.Add(d =>
                               {
                                   OptionFlag07 = value;
                               }
                );
            }
        }

        /// <summary>
        /// A null factory is stored and queued like any other value, so assigning null later queues
        /// a step that clears an earlier factory.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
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
            get => OptionFlag08;

            set
            {
                OptionFlag08 = value;
                Callbacks.Add(d =>
                               {
                                   OptionFlag08 = value;
                               }
                );
            }
        } //Advanced

        /// <summary>
        /// True when either underscore matching or smart matching is on; code that only needs to
        /// know whether any name matching applies should read this rather than each flag.
        /// </summary>
        internal bool UseAnyNameMatching => MatchNamesWithUnderscores || UseSmartMatchNames;

        /// <summary>
        /// These four name lists are each kept in their own member and queued independently, so
        /// setting one list never clears or merges with another.
        /// </summary>
        public List<string> ColumnInputNames
        {
            get => NameList01;
            set
            {
                NameList01 = value;
                Callbacks.Add(d =>
                               {
                                   NameList01 = value;
                               }
                );
            }
        } //Advanced

        public List<string> ColumnInputOutputNames
        {
            get => NameList02;
            set
            {
                NameList02 = value;
                Callbacks.Add(d =>
                               {
                                   NameList02 = value;
                               }
                );
            }
        } //Advanced

        public List<string> ColumnOutputNames
        {
            get => NameList03;
            set
            {
                NameList03 = value;
                Callbacks.Add(d =>
                               {
                                   NameList03 = value;
                               }
                );
            }
        } //Advanced

        public List<string> ColumnAddOrUpdateInputNames
        {
            get => NameList04;
            set
            {
                NameList04 = value;
                Callbacks.Add(d =>
                               {
                                   NameList04 = value;
                               }
                );
            }
        }

#region Others

        //Advanced
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            // Like the other expression settings, this getter casts a loosely typed slot, so the
            // stored value must be an Expression<Func<object, object>> for the read to succeed.
            get => (Expression<Func<object, object>>)ExpressionSlot39;
            set
            {
                ExpressionSlot39 = value;
                Callbacks.Add(d =>
                {
                    ExpressionSlot39 = value;
                }
                );
            }

        }

        //Advanced
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            get => (Expression<Func<object, object>>)ExpressionSlot40;
            set
            {
                ExpressionSlot40 = value;
                Callbacks.Add(d =>
                {
                    ExpressionSlot40 = value;
                }
                );
            }

        }

        //Advanced
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            get => (Expression<Func<object, object>>)ExpressionSlot41;
            set
            {
                ExpressionSlot41 = value;
                Callbacks.Add(d =>
                {
                    ExpressionSlot41 = value;
                }
                );
            }

        }

        //Advanced
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
        {
            get => (Expression<Func<object, object>>)ExpressionSlot42;
            set
            {
                ExpressionSlot42 = value;
                Callbacks.Add(d =>
                {
                    ExpressionSlot42 = value;
                }
                );
            }
        }

#endregion
#endregion
    }

#endregion
}
