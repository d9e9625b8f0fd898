/*
 * Keeps a set of bulk-operation settings, mostly column-name lists plus name-matching switches and
 * a default-value resolution. Each property's getter reads a backing field. Each setter writes
 * that field and also appends a closure to BulkOperationActions, so the value is recorded both as
 * local state and as a deferred assignment onto the matching property of whatever operation object
 * the actions are later invoked with. The fields therefore answer reads right away, while the
 * operation only sees the values once the queued actions are run against it.
 */
using System;
using System.Collections.Generic;

namespace GarbeNia
{
    public partial class BulkOperationOptions : System.IDisposable
    {
        /// <summary>
        /// These list fields hold whatever reference the matching setter last received. The setters
        /// assign the list object itself rather than a copy. Adding to or removing from a list
        /// after setting it changes both what the getter returns and what the already queued action
        /// passes to the operation.
        /// </summary>
        internal List<string> columnInputNameList;
        internal List<string> columnInputOutputNameList;
        internal List<string> columnOutputNameList;
        internal List<string> deleteKeySubsetNameList;
        internal List<string> deleteMatchedConditionNameList;
        internal List<string> deleteMatchedOneNotNameList;
        internal List<string> ignoreInsertNameList;
        internal List<string> ignoreMergeInsertNameList;
        internal List<string> ignoreMergeUpdateNameList;
        internal List<string> ignoreSyncInsertNameList;
        internal List<string> ignoreSyncUpdateNameList;
        internal List<string> ignoreUpdateNameList;
        /// <summary>
        /// Holds the last delegate given to MatchNameFactory. It is returned as is by the getter
        /// and is not consulted by UsesNameMatching.
        /// </summary>
        internal Func<string, string> matchNameFactoryDelegate;
        internal List<string> mergeMatchedConditionNameList;
        internal List<string> mergeMatchedOneNotNameList;
        internal List<string> primaryKeyNameList;
        internal bool smartMatching;
        internal List<string> synchronizeMatchedConditionNameList;
        internal bool underscoreMatching;
        internal List<string> updateMatchedConditionNameList;
        internal List<string> updateMatchedOneNotNameList;

        /// <summary>
        /// Each setter stores the value and also queues an action on BulkOperationActions that applies it to the
        /// operation later. Setting a property twice queues two actions, and the one queued last
        /// decides the final state when they run in order.
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get => defaultValueResolution;
            set
            {
                // The closure captures this local, so each queued action keeps the value from its
                // own call. A later set changes the field but never alters an action queued
                // earlier.
                var resolution = value;
                defaultValueResolution = resolution;
                // The assignment to op happens only when the queued action is invoked. Until then,
                // the getter above reflects the new value but the operation does not.
                BulkOperationActions.Add(op =>
                {
                    op.DefaultValueResolution = resolution;
                });
            }
        }

        /// <summary>
        /// Like every setter here, this one appends a fresh action on each assignment, including
        /// when the value is unchanged. Setting false and then true leaves two actions, with true
        /// applied last.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get => underscoreMatching;
            set
            {
                var matchWithUnderscores = value;
                underscoreMatching = matchWithUnderscores;
                BulkOperationActions.Add(op =>
                {
                    op.MatchNamesWithUnderscores = matchWithUnderscores;
                });
            }
        }

        /// <summary>
        /// Assigning null stores null and queues an action that assigns null to
        /// op.MatchNameFactory. No check is made on the delegate.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            get => matchNameFactoryDelegate;
            set
            {
                var nameFactory = value;
                matchNameFactoryDelegate = nameFactory;
                BulkOperationActions.Add(op =>
                {
                    op.MatchNameFactory = nameFactory;
                });
            }
        }

        /// <summary>
        /// Toggling this also changes UsesNameMatching, because that property reads this getter.
        /// </summary>
        public bool UseSmartMatchNames
        {
            get => smartMatching;
            set
            {
                var smartMatch = value;
                smartMatching = smartMatch;
                BulkOperationActions.Add(op =>
                {
                    op.UseSmartMatchNames = smartMatch;
                });
            }
        }

        /// <summary>
        /// True when either flag is set. For example, underscores false with smart matching true
        /// gives true, and both false gives false. A MatchNameFactory alone does not make this
        /// true.
        /// </summary>
        internal bool UsesNameMatching => MatchNamesWithUnderscores || UseSmartMatchNames;

        /// <summary>
        /// Gets or sets the input column names.
        /// </summary>
        public List<string> ColumnInputNames
        {
            get => columnInputNameList;
            set
            {
                // The same list reference goes into both the field and the closure. Later edits to
                // the caller's list are therefore visible to the operation when the action runs.
                var names = value;
                columnInputNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.ColumnInputNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the input/output column names.
        /// </summary>
        public List<string> ColumnInputOutputNames
        {
            get => columnInputOutputNameList;
            set
            {
                var names = value;
                columnInputOutputNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.ColumnInputOutputNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the output column names.
        /// </summary>
        public List<string> ColumnOutputNames
        {
            get => columnOutputNameList;
            set
            {
                var names = value;
                columnOutputNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.ColumnOutputNames = names;
                });
            }
        }

        /// <summary>
        /// Holds the list handed over as primary-key column names and queues it for
        /// op.ColumnPrimaryKeyNames. Nothing here checks for duplicate or empty entries.
        /// </summary>
        public List<string> ColumnPrimaryKeyNames
        {
            get => primaryKeyNameList;
            set
            {
                var names = value;
                primaryKeyNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.ColumnPrimaryKeyNames = names;
                });
            }
        }

        /// <summary>
        /// Stores the key-subset list used for synchronize deletes and forwards that same reference
        /// to the operation when the queued action runs.
        /// </summary>
        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get => deleteKeySubsetNameList;
            set
            {
                var names = value;
                deleteKeySubsetNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.ColumnSynchronizeDeleteKeySubsetNames = names;
                });
            }
        }

        /// <summary>
        /// The ignore lists for merge insert, merge update, synchronize insert, synchronize update,
        /// insert and update are separate fields. Setting one leaves the others and their queued
        /// actions untouched.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get => ignoreMergeInsertNameList;
            set
            {
                var names = value;
                ignoreMergeInsertNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.IgnoreOnMergeInsertNames = names;
                });
            }
        }

        public List<string> IgnoreOnMergeUpdateNames
        {
            get => ignoreMergeUpdateNameList;
            set
            {
                var names = value;
                ignoreMergeUpdateNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.IgnoreOnMergeUpdateNames = names;
                });
            }
        }

        /// <summary>
        /// The synchronize ignore lists follow the same store-and-queue pattern as the merge ones.
        /// Each maps to its own same-named property on op.
        /// </summary>
        public List<string> IgnoreOnSynchronizeInsertNames
        {
            get => ignoreSyncInsertNameList;
            set
            {
                var names = value;
                ignoreSyncInsertNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.IgnoreOnSynchronizeInsertNames = names;
                });
            }
        }

        public List<string> IgnoreOnSynchronizeUpdateNames
        {
            get => ignoreSyncUpdateNameList;
            set
            {
                var names = value;
                ignoreSyncUpdateNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.IgnoreOnSynchronizeUpdateNames = names;
                });
            }
        }

        /// <summary>
        /// Setting an empty list still queues an action, so the operation receives an empty list
        /// rather than keeping its prior value.
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            get => ignoreInsertNameList;
            set
            {
                var names = value;
                ignoreInsertNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.IgnoreOnInsertNames = names;
                });
            }
        }

        public List<string> IgnoreOnUpdateNames
        {
            get => ignoreUpdateNameList;
            set
            {
                var names = value;
                ignoreUpdateNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.IgnoreOnUpdateNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Merge Matched And.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            // The Matched And and Matched And One Not condition lists come in pairs for merge,
            // update and delete, each pair backed by two distinct fields. Synchronize has only the
            // Matched And list in this set of properties.
            get => mergeMatchedConditionNameList;
            set
            {
                var names = value;
                mergeMatchedConditionNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.MergeMatchedAndConditionNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Merge Matched And One Not.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            // Setting this does not clear or modify MergeMatchedAndConditionNames. Both lists are
            // forwarded independently.
            get => mergeMatchedOneNotNameList;
            set
            {
                var names = value;
                mergeMatchedOneNotNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.MergeMatchedAndOneNotConditionNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Update Matched And.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            // The update condition lists follow the same deferred pattern. A null value is stored
            // and forwarded as null.
            get => updateMatchedConditionNameList;
            set
            {
                var names = value;
                updateMatchedConditionNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.UpdateMatchedAndConditionNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Update Matched And One Not.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            get => updateMatchedOneNotNameList;
            set
            {
                var names = value;
                updateMatchedOneNotNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.UpdateMatchedAndOneNotConditionNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Delete Matched And.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            // Each delete condition setter queues its own action. Setting both properties results
            // in two separate assignments on op, one per property.
            get => deleteMatchedConditionNameList;
            set
            {
                var names = value;
                deleteMatchedConditionNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.DeleteMatchedAndConditionNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Delete Matched And One Not.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get => deleteMatchedOneNotNameList;
            set
            {
                var names = value;
                deleteMatchedOneNotNameList = names;
                BulkOperationActions.Add(op =>
                {
                    op.DeleteMatchedAndOneNotConditionNames = names;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Synchronize Matched And.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            // Reads the field directly, so it returns the last value set even if the queued
            // actions have not yet been applied to any operation.
            get => synchronizeMatchedConditionNameList;
            set
            {
                var names = value;
                synchronizeMatchedConditionNameList = names;
                BulkOperationActions.Add(op =>
                {
                    // This assignment runs when the queued action is invoked, using the list
                    // captured when the setter ran, not the field's current value.
                    op.SynchronizeMatchedAndConditionNames = names;
                });
            }
        }
    }
}
