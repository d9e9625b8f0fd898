using System;
using System.Collections.Generic;

namespace GarbeNia
{
    public partial class BulkOperationOptions : System.IDisposable
    {
        /// <summary>
        /// Each setter stores the value and also queues an action on jpy that applies it to the
        /// operation later. Setting a property twice queues two actions, and the one queued last
        /// decides the final state when they run in order.
        /// </summary>
        public DefaultValueResolutionType DefaultValueResolution
        {
            get => defaultValueResolution;
            set
            {
                // The value is copied into a local so the queued lambda keeps the value from this
                // call, even if the property is set again before the actions run.
                var resolution = value;
                defaultValueResolution = resolution;
                // The resolution is written to the operation's qpx, not to its match rule M, so
                // the order relative to the match-rule setters does not matter here.
                jpy.Add(op =>
                {
                    ((BulkOperation)op).qpx.bkp = resolution;
                });
            }
        }

        /// <summary>
        /// Setting this replaces M with a new MatchRule. Only kqi through kql are refilled from
        /// qpx, so list values queued earlier into kqm through kqz do not survive. Set those lists
        /// after this property.
        /// </summary>
        public bool MatchNamesWithUnderscores
        {
            get => underscoreMatching;
            set
            {
                var matchWithUnderscores = value;
                underscoreMatching = matchWithUnderscores;
                // qpx.bkc decides which flag carries the setting. With true, exactly one of kqg
                // and kqh is true; with false, both are false.
                jpy.Add(op =>
                {
                    ((BulkOperation)op).M = new MatchRule()
                    {
                        kqg = !((BulkOperation)op).qpx.bkc && matchWithUnderscores,
                        kqh = ((BulkOperation)op).qpx.bkc && matchWithUnderscores,
                        kqi = ((BulkOperation)op).qpx.bkv,
                        kqj = ((BulkOperation)op).qpx.bku,
                        kqk = ((BulkOperation)op).qpx.bkw,
                        kql = ((BulkOperation)op).qpx.bkx
                    };
                });
            }
        }

        /// <summary>
        /// Like the other name-matching setters, this replaces M as a whole. It also leaves kqg and
        /// kqh at their defaults, so a factory queued after MatchNamesWithUnderscores drops that
        /// setting.
        /// </summary>
        public Func<string, string> MatchNameFactory
        {
            get => matchNameFactoryDelegate;
            set
            {
                var nameFactory = value;
                matchNameFactoryDelegate = nameFactory;
                // The delegate is stored as given. A null value is passed on to kqf unchanged.
                jpy.Add(op =>
                {
                    ((BulkOperation)op).M = new MatchRule()
                    {
                        kqf = nameFactory,
                        kqi = ((BulkOperation)op).qpx.bkv,
                        kqj = ((BulkOperation)op).qpx.bku,
                        kqk = ((BulkOperation)op).qpx.bkw,
                        kql = ((BulkOperation)op).qpx.bkx
                    };
                });
            }
        }

        /// <summary>
        /// The flag is inverted here. true clears both kqg and kqh, and false sets whichever one
        /// qpx.bkc selects. Like the other two, it replaces M and drops list values queued before
        /// it.
        /// </summary>
        public bool UseSmartMatchNames
        {
            get => smartMatching;
            set
            {
                var smartMatch = value;
                smartMatching = smartMatch;
                jpy.Add(op =>
                {
                    ((BulkOperation)op).M = new MatchRule()
                    {
                        kqg = !((BulkOperation)op).qpx.bkc && !smartMatch,
                        kqh = ((BulkOperation)op).qpx.bkc && !smartMatch,
                        kqi = ((BulkOperation)op).qpx.bkv,
                        kqj = ((BulkOperation)op).qpx.bku,
                        kqk = ((BulkOperation)op).qpx.bkw,
                        kql = ((BulkOperation)op).qpx.bkx
                    };
                });
            }
        }

        /// <summary>
        /// This reads the stored values, not the operation, so it reflects the last value set even
        /// before the queued actions have run.
        /// </summary>
        internal bool UsesNameMatching => MatchNamesWithUnderscores || UseSmartMatchNames;

        /// <summary>
        /// Gets or sets the input column names.
        /// </summary>
        public List<string> ColumnInputNames
        {
            // The list instance is stored and handed to the rule by reference, not copied. Changes
            // made to it after setting are seen by both.
            get => columnInputNameList;
            set
            {
                var names = value;
                columnInputNameList = names;
                // M is read, changed and assigned back, so the change persists whether MatchRule
                // is a class or a value type. Every other field of the current rule is kept.
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqi = names;
                    ((BulkOperation)op).M = rule;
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
                // This follows the same read-modify-write pattern. It only touches kqj, so it must
                // run after any setter that replaces M, or it is lost.
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqj = names;
                    ((BulkOperation)op).M = rule;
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
                // This writes kqk. A null list is stored as null; nothing here replaces it with an
                // empty list.
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqk = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        public List<string> ColumnPrimaryKeyNames
        {
            get => primaryKeyNameList;
            set
            {
                var names = value;
                primaryKeyNameList = names;
                // This writes kql, which the name-matching setters refill from qpx.bkx when they
                // rebuild M. A value set here before them is therefore overwritten.
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kql = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        public List<string> ColumnSynchronizeDeleteKeySubsetNames
        {
            get => deleteKeySubsetNameList;
            set
            {
                var names = value;
                deleteKeySubsetNameList = names;
                // This writes kqm, which no other setter refills, so it survives only if queued
                // after the last rebuild of M.
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqm = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        public List<string> IgnoreOnMergeInsertNames
        {
            get => ignoreMergeInsertNameList;
            set
            {
                var names = value;
                ignoreMergeInsertNameList = names;
                // kqn through kqs hold the skip lists for merge, synchronize, and plain insert and
                // update. Each setter touches only its own field.
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqn = names;
                    ((BulkOperation)op).M = rule;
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
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqo = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        public List<string> IgnoreOnSynchronizeInsertNames
        {
            get => ignoreSyncInsertNameList;
            set
            {
                var names = value;
                ignoreSyncInsertNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqp = names;
                    ((BulkOperation)op).M = rule;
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
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqq = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        public List<string> IgnoreOnInsertNames
        {
            get => ignoreInsertNameList;
            set
            {
                var names = value;
                ignoreInsertNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqr = names;
                    ((BulkOperation)op).M = rule;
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
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqs = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Merge Matched And.
        /// </summary>
        public List<string> MergeMatchedAndConditionNames
        {
            get => mergeMatchedConditionNameList;
            set
            {
                var names = value;
                mergeMatchedConditionNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqt = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Merge Matched And One Not.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            get => mergeMatchedOneNotNameList;
            set
            {
                var names = value;
                mergeMatchedOneNotNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqu = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Update Matched And.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            get => updateMatchedConditionNameList;
            set
            {
                var names = value;
                updateMatchedConditionNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqv = names;
                    ((BulkOperation)op).M = rule;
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
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqw = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Delete Matched And.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            get => deleteMatchedConditionNameList;
            set
            {
                var names = value;
                deleteMatchedConditionNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqx = names;
                    ((BulkOperation)op).M = rule;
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
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqy = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }

        /// <summary>
        /// Gets or sets the condition names for Synchronize Matched And.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            get => synchronizeMatchedConditionNameList;
            set
            {
                // This writes kqz, the last list field. Like every list setter, it keeps the rest
                // of the current rule.
                var names = value;
                synchronizeMatchedConditionNameList = names;
                jpy.Add(op =>
                {
                    var rule = ((BulkOperation)op).M;
                    rule.kqz = names;
                    ((BulkOperation)op).M = rule;
                });
            }
        }
    }
}
