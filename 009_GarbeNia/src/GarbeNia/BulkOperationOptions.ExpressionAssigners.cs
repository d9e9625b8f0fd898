/*
 * Carries settings for a BulkOperation in small holder classes nested inside BulkOperationOptions.
 * Each holder declares a public field that receives one value and an internal Apply method that
 * copies that field onto the same-named property of the BulkOperation it is given. Data moves from
 * a field into the operation only when that Apply method is called. The holders share no fields
 * with each other, none of them reads from the operation, and each writes a single property. The
 * stored values include expression trees, name lists, flags, numbers, formula strings, connection
 * objects and callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.Entity;
using System.Data.Common;
using System.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        private sealed partial class IgnoreOnDeleteMatchedAndConditionExpressionAssigner
        {
            /// <summary>
            /// Holds an expression tree, not a compiled delegate: a lambda assigned to this field
            /// is kept as data describing an object-to-object access. If the field is never
            /// assigned it stays null, and Apply then writes null onto the operation.
            /// </summary>
            public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression3;

            /// <summary>
            /// Assigns the stored expression to the operation, replacing whatever expression the
            /// property held. A null operation argument throws NullReferenceException before
            /// anything is written.
            /// </summary>
            internal void ApplyIgnoreOnDeleteMatchedAndConditionExpression(BulkOperation operation)
            {
                operation.IgnoreOnDeleteMatchedAndConditionExpression = IgnoreOnDeleteMatchedAndConditionExpression3;
            }
        }

        /// <summary>
        /// Follows the same shape as the delete-condition holder above but writes the
        /// update-matched condition expression. The two holders are separate objects, so filling
        /// one field does nothing to the other.
        /// </summary>
        private sealed class IgnoreOnUpdateMatchedAndConditionExpressionAssigner
        {
            public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression2;

            internal void ApplyIgnoreOnUpdateMatchedAndConditionExpression(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndConditionExpression = IgnoreOnUpdateMatchedAndConditionExpression2;
            }
        }

        /// <summary>
        /// Keeps the OneNot form of the update condition expression in its own holder, so it can be
        /// applied with or without the plain condition form.
        /// </summary>
        private sealed class IgnoreOnUpdateMatchedAndOneNotConditionExpressionAssigner
        {
            public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression2;

            /// <summary>
            /// Copies the expression as is. Nothing here compiles it or checks that it refers to
            /// real members, so a bad expression passes through unchanged.
            /// </summary>
            internal void ApplyIgnoreOnUpdateMatchedAndOneNotConditionExpression(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndOneNotConditionExpression = IgnoreOnUpdateMatchedAndOneNotConditionExpression2;
            }
        }

        /// <summary>
        /// Carries the synchronize-matched condition expression. Applying this holder before its
        /// field is set writes null onto the operation.
        /// </summary>
        private sealed class IgnoreOnSynchronizeMatchedAndConditionExpressionAssigner
        {
            public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression2;

            internal void ApplyIgnoreOnSynchronizeMatchedAndConditionExpression(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndConditionExpression = IgnoreOnSynchronizeMatchedAndConditionExpression2;
            }
        }

        /// <summary>
        /// Despite its State2 suffix, this class works the same way as the Assigner classes: it has
        /// one expression field and one Apply method that writes it.
        /// </summary>
        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionState2
        {
            public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression2;

            internal void ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionExpression(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = IgnoreOnSynchronizeMatchedAndOneNotConditionExpression2;
            }
        }

        /// <summary>
        /// Stores the expression used for coalescing on merge update. Apply hands it to the
        /// operation uncompiled and unvalidated.
        /// </summary>
        private sealed class CoalesceOnMergeUpdateExpressionAssigner
        {
            public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression2;

            internal void ApplyCoalesceOnMergeUpdateExpression(BulkOperation operation)
            {
                operation.CoalesceOnMergeUpdateExpression = CoalesceOnMergeUpdateExpression2;
            }
        }

        /// <summary>
        /// Keeps the destination variant of the merge-update coalesce expression apart from the
        /// source variant above, so each one is set on its own.
        /// </summary>
        private sealed class CoalesceDestinationOnMergeUpdateExpressionAssigner
        {
            public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression2;

            internal void ApplyCoalesceDestinationOnMergeUpdateExpression(BulkOperation operation)
            {
                operation.CoalesceDestinationOnMergeUpdateExpression = CoalesceDestinationOnMergeUpdateExpression2;
            }
        }

        /// <summary>
        /// Carries the coalesce expression for synchronize updates. An unassigned field is null,
        /// and that null is what Apply writes.
        /// </summary>
        private sealed class CoalesceOnSynchronizeUpdateExpressionAssigner
        {
            public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression2;

            internal void ApplyCoalesceOnSynchronizeUpdateExpression(BulkOperation operation)
            {
                operation.CoalesceOnSynchronizeUpdateExpression = CoalesceOnSynchronizeUpdateExpression2;
            }
        }

        /// <summary>
        /// Destination-side counterpart of the synchronize coalesce holder. It touches only its own
        /// property on the operation.
        /// </summary>
        private sealed class CoalesceDestinationOnSynchronizeUpdateExpressionAssigner
        {
            public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression2;

            internal void ApplyCoalesceDestinationOnSynchronizeUpdateExpression(BulkOperation operation)
            {
                operation.CoalesceDestinationOnSynchronizeUpdateExpression = CoalesceDestinationOnSynchronizeUpdateExpression2;
            }
        }

        /// <summary>
        /// Holds the coalesce expression for plain updates. It is separate from the merge and
        /// synchronize forms, and each holder must be applied on its own.
        /// </summary>
        private sealed class CoalesceOnUpdateExpressionAssigner
        {
            public Expression<Func<object, object>> CoalesceOnUpdateExpression2;

            internal void ApplyCoalesceOnUpdateExpression(BulkOperation operation)
            {
                operation.CoalesceOnUpdateExpression = CoalesceOnUpdateExpression2;
            }
        }

        /// <summary>
        /// Destination variant for plain updates. Apply replaces the operation's value even when
        /// this field is null.
        /// </summary>
        private sealed class CoalesceDestinationOnUpdateExpressionAssigner
        {
            public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression2;

            internal void ApplyCoalesceDestinationOnUpdateExpression(BulkOperation operation)
            {
                operation.CoalesceDestinationOnUpdateExpression = CoalesceDestinationOnUpdateExpression2;
            }
        }

        /// <summary>
        /// Stores the expression tree for merge-update input. The lambda's parameter and result are
        /// typed as object, so no entity type is checked at compile time.
        /// </summary>
        private sealed class OnMergeUpdateInputExpressionAssigner
        {
            public Expression<Func<object, object>> OnMergeUpdateInputExpression2;

            internal void ApplyOnMergeUpdateInputExpression(BulkOperation operation)
            {
                operation.OnMergeUpdateInputExpression = OnMergeUpdateInputExpression2;
            }
        }

        /// <summary>
        /// Carries the merge-insert input expression. Like the update form, it is passed along as
        /// data and is not run here.
        /// </summary>
        private sealed class OnMergeInsertInputExpressionAssigner
        {
            public Expression<Func<object, object>> OnMergeInsertInputExpression2;

            internal void ApplyOnMergeInsertInputExpression(BulkOperation operation)
            {
                operation.OnMergeInsertInputExpression = OnMergeInsertInputExpression2;
            }
        }

        /// <summary>
        /// Holds the synchronize-update input expression for the operation. No default expression
        /// is supplied, so the field starts as null.
        /// </summary>
        private sealed class OnSynchronizeUpdateInputExpressionAssigner
        {
            public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression2;

            internal void ApplyOnSynchronizeUpdateInputExpression(BulkOperation operation)
            {
                operation.OnSynchronizeUpdateInputExpression = OnSynchronizeUpdateInputExpression2;
            }
        }

        /// <summary>
        /// Synchronize-insert counterpart of the holder above. It writes only its own property.
        /// </summary>
        private sealed class OnSynchronizeInsertInputExpressionAssigner
        {
            public Expression<Func<object, object>> OnSynchronizeInsertInputExpression2;

            internal void ApplyOnSynchronizeInsertInputExpression(BulkOperation operation)
            {
                operation.OnSynchronizeInsertInputExpression = OnSynchronizeInsertInputExpression2;
            }
        }

        /// <summary>
        /// Carries an expression that is applied to the staging table formula property of the
        /// operation, stored as an uncompiled tree.
        /// </summary>
        private sealed class ColumnStagingTableFormulaExpressionAssigner
        {
            public Expression<Func<object, object>> ColumnStagingTableFormulaExpression2;

            internal void ApplyColumnStagingTableFormulaExpression(BulkOperation operation)
            {
                operation.ColumnStagingTableFormulaExpression = ColumnStagingTableFormulaExpression2;
            }
        }

        /// <summary>
        /// Holds a list of ColumnMapping objects for the operation. A null list is allowed by the
        /// field type and is written through unchanged.
        /// </summary>
        private sealed class ColumnMappingsAssigner
        {
            public List<ColumnMapping> ColumnMappings5;

            /// <summary>
            /// Passes the list reference itself; no copy is made in this method, so the same List
            /// instance reaches the property setter.
            /// </summary>
            internal void ApplyColumnMappings(BulkOperation operation)
            {
                operation.ColumnMappings = ColumnMappings5;
            }
        }

        /// <summary>
        /// Flag for coalescing during merge update. A bool field starts as false, so applying this
        /// holder without setting it writes false rather than leaving the operation's value alone.
        /// </summary>
        private sealed class OnMergeUpdateUseCoalesceAssigner
        {
            public bool OnMergeUpdateUseCoalesce2;

            internal void ApplyOnMergeUpdateUseCoalesce(BulkOperation operation)
            {
                operation.OnMergeUpdateUseCoalesce = OnMergeUpdateUseCoalesce2;
            }
        }

        /// <summary>
        /// Destination flag paired with the merge-update coalesce flag above. Each one is applied
        /// by its own method.
        /// </summary>
        private sealed class OnMergeUpdateUseCoalesceDestinationAssigner
        {
            public bool OnMergeUpdateUseCoalesceDestination2;

            internal void ApplyOnMergeUpdateUseCoalesceDestination(BulkOperation operation)
            {
                operation.OnMergeUpdateUseCoalesceDestination = OnMergeUpdateUseCoalesceDestination2;
            }
        }

        /// <summary>
        /// Holds an AutoMapType value. With no initializer, an unassigned field holds the enum's
        /// zero value, and Apply writes that value.
        /// </summary>
        private sealed class AutoMapAssigner
        {
            public AutoMapType AutoMap3;

            internal void ApplyAutoMap(BulkOperation operation)
            {
                operation.AutoMap = AutoMap3;
            }
        }

        /// <summary>
        /// Update-coalesce flag. It starts as false until the field is assigned.
        /// </summary>
        private sealed class OnUpdateUseCoalesceAssigner
        {
            public bool OnUpdateUseCoalesce2;

            internal void ApplyOnUpdateUseCoalesce(BulkOperation operation)
            {
                operation.OnUpdateUseCoalesce = OnUpdateUseCoalesce2;
            }
        }

        /// <summary>
        /// Destination form of the update-coalesce flag. Apply always overwrites the operation's
        /// property with the current field value.
        /// </summary>
        private sealed class OnUpdateUseCoalesceDestinationAssigner
        {
            public bool OnUpdateUseCoalesceDestination2;

            internal void ApplyOnUpdateUseCoalesceDestination(BulkOperation operation)
            {
                operation.OnUpdateUseCoalesceDestination = OnUpdateUseCoalesceDestination2;
            }
        }

        /// <summary>
        /// Flag for coalescing on synchronize update. The default is false.
        /// </summary>
        private sealed class OnSynchronizeUpdateUseCoalesceAssigner
        {
            public bool OnSynchronizeUpdateUseCoalesce2;

            internal void ApplyOnSynchronizeUpdateUseCoalesce(BulkOperation operation)
            {
                operation.OnSynchronizeUpdateUseCoalesce = OnSynchronizeUpdateUseCoalesce2;
            }
        }

        /// <summary>
        /// Destination form of the synchronize-update coalesce flag. Like the other flag holders,
        /// it has no notion of being unset.
        /// </summary>
        private sealed class OnSynchronizeUpdateUseCoalesceDestinationAssigner
        {
            public bool OnSynchronizeUpdateUseCoalesceDestination2;

            internal void ApplyOnSynchronizeUpdateUseCoalesceDestination(BulkOperation operation)
            {
                operation.OnSynchronizeUpdateUseCoalesceDestination = OnSynchronizeUpdateUseCoalesceDestination2;
            }
        }

        /// <summary>
        /// Holds a DefaultValueResolutionType. An unassigned field carries the enum's zero value
        /// into the operation.
        /// </summary>
        private sealed class DefaultValueResolutionAssigner
        {
            public DefaultValueResolutionType DefaultValueResolution3;

            internal void ApplyDefaultValueResolution(BulkOperation operation)
            {
                operation.DefaultValueResolution = DefaultValueResolution3;
            }
        }

        /// <summary>
        /// Flag about matching names with underscores. It is copied as a plain bool, with false
        /// when unset.
        /// </summary>
        private sealed class MatchNamesWithUnderscoresAssigner
        {
            public bool MatchNamesWithUnderscores2;

            internal void ApplyMatchNamesWithUnderscores(BulkOperation operation)
            {
                operation.MatchNamesWithUnderscores = MatchNamesWithUnderscores2;
            }
        }

        /// <summary>
        /// Stores a delegate that maps one string to another. It is only stored and handed over;
        /// nothing in this class invokes it, so a null delegate passes through without error here.
        /// </summary>
        private sealed class MatchNameFactoryAssigner
        {
            public Func<string, string> MatchNameFactory2;

            internal void ApplyMatchNameFactory(BulkOperation operation)
            {
                operation.MatchNameFactory = MatchNameFactory2;
            }
        }

        /// <summary>
        /// Smart name-matching flag. It is written onto the operation exactly as assigned.
        /// </summary>
        private sealed class UseSmartMatchNamesAssigner
        {
            public bool UseSmartMatchNames2;

            internal void ApplyUseSmartMatchNames(BulkOperation operation)
            {
                operation.UseSmartMatchNames = UseSmartMatchNames2;
            }
        }

        /// <summary>
        /// Holds the key name string for auto-mapping. An unassigned field is null rather than
        /// empty, and Apply writes that null.
        /// </summary>
        private sealed class AutoMapKeyNameAssigner
        {
            public string AutoMapKeyName2;

            internal void ApplyAutoMapKeyName(BulkOperation operation)
            {
                operation.AutoMapKeyName = AutoMapKeyName2;
            }
        }

        /// <summary>
        /// Internal-transaction flag. It is false unless assigned, and Apply copies it without
        /// reading the operation's current setting.
        /// </summary>
        private sealed class UseInternalTransactionAssigner
        {
            public bool UseInternalTransaction3;

            internal void ApplyUseInternalTransaction(BulkOperation operation)
            {
                operation.UseInternalTransaction = UseInternalTransaction3;
            }
        }

        /// <summary>
        /// Identity name string for auto-mapping. It is not trimmed or validated before being
        /// written.
        /// </summary>
        private sealed class AutoMapIdentityNameAssigner
        {
            public string AutoMapIdentityName2;

            internal void ApplyAutoMapIdentityName(BulkOperation operation)
            {
                operation.AutoMapIdentityName = AutoMapIdentityName2;
            }
        }

        /// <summary>
        /// List of column input names. Apply passes the same List instance along, so entries added
        /// to this list afterwards are added to that instance.
        /// </summary>
        private sealed class ColumnInputNamesAssigner
        {
            public List<string> ColumnInputNames2;

            internal void ApplyColumnInputNames(BulkOperation operation)
            {
                operation.ColumnInputNames = ColumnInputNames2;
            }
        }

        /// <summary>
        /// List of names for columns used as both input and output. Duplicates or empty strings in
        /// the list are not filtered here.
        /// </summary>
        private sealed class ColumnInputOutputNamesAssigner
        {
            public List<string> ColumnInputOutputNames2;

            internal void ApplyColumnInputOutputNames(BulkOperation operation)
            {
                operation.ColumnInputOutputNames = ColumnInputOutputNames2;
            }
        }

        /// <summary>
        /// List of column output names. It is handed over by reference, and null is a possible
        /// value.
        /// </summary>
        private sealed class ColumnOutputNamesAssigner
        {
            public List<string> ColumnOutputNames2;

            internal void ApplyColumnOutputNames(BulkOperation operation)
            {
                operation.ColumnOutputNames = ColumnOutputNames2;
            }
        }

        /// <summary>
        /// Primary key column names for the operation. No check is made that the list is non-empty
        /// before it is written.
        /// </summary>
        private sealed class ColumnPrimaryKeyNamesAssigner
        {
            public List<string> ColumnPrimaryKeyNames2;

            internal void ApplyColumnPrimaryKeyNames(BulkOperation operation)
            {
                operation.ColumnPrimaryKeyNames = ColumnPrimaryKeyNames2;
            }
        }

        /// <summary>
        /// Names forming the synchronize-delete key subset. They are copied onto the operation as a
        /// single list reference.
        /// </summary>
        private sealed class ColumnSynchronizeDeleteKeySubsetNamesAssigner
        {
            public List<string> ColumnSynchronizeDeleteKeySubsetNames2;

            internal void ApplyColumnSynchronizeDeleteKeySubsetNames(BulkOperation operation)
            {
                operation.ColumnSynchronizeDeleteKeySubsetNames = ColumnSynchronizeDeleteKeySubsetNames2;
            }
        }

        /// <summary>
        /// Names to ignore on merge insert. An unassigned list writes null onto the operation.
        /// </summary>
        private sealed class IgnoreOnMergeInsertNamesAssigner
        {
            public List<string> IgnoreOnMergeInsertNames2;

            internal void ApplyIgnoreOnMergeInsertNames(BulkOperation operation)
            {
                operation.IgnoreOnMergeInsertNames = IgnoreOnMergeInsertNames2;
            }
        }

        /// <summary>
        /// Names to ignore on merge update. This list is kept separate from the insert list, and
        /// each is applied on its own.
        /// </summary>
        private sealed class IgnoreOnMergeUpdateNamesAssigner
        {
            public List<string> IgnoreOnMergeUpdateNames2;

            internal void ApplyIgnoreOnMergeUpdateNames(BulkOperation operation)
            {
                operation.IgnoreOnMergeUpdateNames = IgnoreOnMergeUpdateNames2;
            }
        }

        /// <summary>
        /// Names to ignore on synchronize insert. Apply replaces the operation's list with this
        /// reference.
        /// </summary>
        private sealed class IgnoreOnSynchronizeInsertNamesAssigner
        {
            public List<string> IgnoreOnSynchronizeInsertNames2;

            internal void ApplyIgnoreOnSynchronizeInsertNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeInsertNames = IgnoreOnSynchronizeInsertNames2;
            }
        }

        /// <summary>
        /// Expression tree naming the auto-map key. It is stored uncompiled, the same way as the
        /// condition expressions.
        /// </summary>
        private sealed class AutoMapKeyExpressionAssigner
        {
            public Expression<Func<object, object>> AutoMapKeyExpression2;

            internal void ApplyAutoMapKeyExpression(BulkOperation operation)
            {
                operation.AutoMapKeyExpression = AutoMapKeyExpression2;
            }
        }

        /// <summary>
        /// Names to ignore on synchronize update. This holder is paired with the synchronize-insert
        /// list above.
        /// </summary>
        private sealed class IgnoreOnSynchronizeUpdateNamesAssigner
        {
            public List<string> IgnoreOnSynchronizeUpdateNames2;

            internal void ApplyIgnoreOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeUpdateNames = IgnoreOnSynchronizeUpdateNames2;
            }
        }

        /// <summary>
        /// Names to ignore on plain insert. The list passes through without copying or
        /// de-duplication.
        /// </summary>
        private sealed class IgnoreOnInsertNamesAssigner
        {
            public List<string> IgnoreOnInsertNames2;

            internal void ApplyIgnoreOnInsertNames(BulkOperation operation)
            {
                operation.IgnoreOnInsertNames = IgnoreOnInsertNames2;
            }
        }

        /// <summary>
        /// Names to ignore on plain update. Null and empty lists are both written as they are.
        /// </summary>
        private sealed class IgnoreOnUpdateNamesAssigner
        {
            public List<string> IgnoreOnUpdateNames2;

            internal void ApplyIgnoreOnUpdateNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateNames = IgnoreOnUpdateNames2;
            }
        }

        /// <summary>
        /// Column names for the merge-matched condition. A list reference is carried into the
        /// operation unchanged.
        /// </summary>
        private sealed class MergeMatchedAndConditionNamesAssigner
        {
            public List<string> MergeMatchedAndConditionNames2;

            internal void ApplyMergeMatchedAndConditionNames(BulkOperation operation)
            {
                operation.MergeMatchedAndConditionNames = MergeMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Column names for the OneNot form of the merge-matched condition. This holder is
        /// independent of the plain form.
        /// </summary>
        private sealed class MergeMatchedAndOneNotConditionNamesAssigner
        {
            public List<string> MergeMatchedAndOneNotConditionNames2;

            internal void ApplyMergeMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.MergeMatchedAndOneNotConditionNames = MergeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Column names for the update-matched condition. Apply writes whatever list reference the
        /// field holds.
        /// </summary>
        private sealed class UpdateMatchedAndConditionNamesAssigner
        {
            public List<string> UpdateMatchedAndConditionNames2;

            internal void ApplyUpdateMatchedAndConditionNames(BulkOperation operation)
            {
                operation.UpdateMatchedAndConditionNames = UpdateMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Column names for the OneNot form of the update-matched condition.
        /// </summary>
        private sealed class UpdateMatchedAndOneNotConditionNamesAssigner
        {
            public List<string> UpdateMatchedAndOneNotConditionNames2;

            internal void ApplyUpdateMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.UpdateMatchedAndOneNotConditionNames = UpdateMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Column names for the delete-matched condition. They are written onto the operation with
        /// no check of their contents.
        /// </summary>
        private sealed class DeleteMatchedAndConditionNamesAssigner
        {
            public List<string> DeleteMatchedAndConditionNames2;

            internal void ApplyDeleteMatchedAndConditionNames(BulkOperation operation)
            {
                operation.DeleteMatchedAndConditionNames = DeleteMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Column names for the OneNot form of the delete-matched condition.
        /// </summary>
        private sealed class DeleteMatchedAndOneNotConditionNamesAssigner
        {
            public List<string> DeleteMatchedAndOneNotConditionNames2;

            internal void ApplyDeleteMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.DeleteMatchedAndOneNotConditionNames = DeleteMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Uses the Holder naming but the same pattern: one name list and one Apply method that
        /// writes it onto the synchronize-matched condition property.
        /// </summary>
        private sealed class SynchronizeMatchedAndConditionHolder
        {
            public List<string> SynchronizeMatchedAndConditionNames2;

            internal void ApplySynchronizeMatchedAndConditionNames(BulkOperation operation)
            {
                operation.SynchronizeMatchedAndConditionNames = SynchronizeMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Expression tree naming the auto-map identity. Null when unassigned, and passed along as
        /// data.
        /// </summary>
        private sealed class AutoMapIdentityExpressionAssigner
        {
            public Expression<Func<object, object>> AutoMapIdentityExpression2;

            internal void ApplyAutoMapIdentityExpression(BulkOperation operation)
            {
                operation.AutoMapIdentityExpression = AutoMapIdentityExpression2;
            }
        }

        /// <summary>
        /// Column names for the OneNot form of the synchronize-matched condition.
        /// </summary>
        private sealed class SynchronizeMatchedAndOneNotConditionHolder
        {
            public List<string> SynchronizeMatchedAndOneNotConditionNames2;

            internal void ApplySynchronizeMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.SynchronizeMatchedAndOneNotConditionNames = SynchronizeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the merge-matched condition. These are separate from the
        /// merge-matched condition names themselves.
        /// </summary>
        private sealed class IgnoreOnMergeMatchedAndConditionHolder
        {
            public List<string> IgnoreOnMergeMatchedAndConditionNames2;

            internal void ApplyIgnoreOnMergeMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnMergeMatchedAndConditionNames = IgnoreOnMergeMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the OneNot form of the merge-matched condition.
        /// </summary>
        private sealed class IgnoreOnMergeMatchedAndOneNotConditionHolder
        {
            public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames2;

            internal void ApplyIgnoreOnMergeMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnMergeMatchedAndOneNotConditionNames = IgnoreOnMergeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the delete-matched condition. This list is held alongside the
        /// delete-condition expression holder at the top, and the two are applied separately.
        /// </summary>
        private sealed class IgnoreOnDeleteMatchedAndConditionHolder
        {
            public List<string> IgnoreOnDeleteMatchedAndConditionNames2;

            internal void ApplyIgnoreOnDeleteMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnDeleteMatchedAndConditionNames = IgnoreOnDeleteMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the OneNot form of the delete-matched condition.
        /// </summary>
        private sealed class IgnoreOnDeleteMatchedAndOneNotConditionHolder
        {
            public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames2;

            internal void ApplyIgnoreOnDeleteMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnDeleteMatchedAndOneNotConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the update-matched condition. The list reference is written as is.
        /// </summary>
        private sealed class IgnoreOnUpdateMatchedAndConditionHolder
        {
            public List<string> IgnoreOnUpdateMatchedAndConditionNames2;

            internal void ApplyIgnoreOnUpdateMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the OneNot form of the update-matched condition.
        /// </summary>
        private sealed class IgnoreOnUpdateMatchedAndOneNotConditionHolder
        {
            public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames2;

            internal void ApplyIgnoreOnUpdateMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the synchronize-matched condition.
        /// </summary>
        private sealed class IgnoreOnSynchronizeMatchedAndConditionHolder
        {
            public List<string> IgnoreOnSynchronizeMatchedAndConditionNames2;

            internal void ApplyIgnoreOnSynchronizeMatchedAndConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames2;
            }
        }

        /// <summary>
        /// Names to ignore in the OneNot form of the synchronize-matched condition. This is the
        /// last of the ignore-condition name holders.
        /// </summary>
        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionHolder
        {
            public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;

            internal void ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionNames(BulkOperation operation)
            {
                operation.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>
        /// Column names for coalescing on merge update. It is the list-based counterpart of the
        /// merge-update coalesce expression holder.
        /// </summary>
        private sealed class CoalesceOnMergeUpdateHolder
        {
            public List<string> CoalesceOnMergeUpdateNames2;

            internal void ApplyCoalesceOnMergeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnMergeUpdateNames = CoalesceOnMergeUpdateNames2;
            }
        }

        /// <summary>
        /// Stores a delegate taking a string and an object and returning an object. It is never
        /// called here, so its behaviour and any exceptions it throws only matter where the
        /// operation invokes it.
        /// </summary>
        private sealed class AutoMapValueFactoryAssigner
        {
            public Func<string, object, object> AutoMapValueFactory2;

            internal void ApplyAutoMapValueFactory(BulkOperation operation)
            {
                operation.AutoMapValueFactory = AutoMapValueFactory2;
            }
        }

        /// <summary>
        /// Destination coalesce names for merge update. They are applied independently of the
        /// source-side list.
        /// </summary>
        private sealed class CoalesceDestinationOnMergeUpdateHolder
        {
            public List<string> CoalesceDestinationOnMergeUpdateNames2;

            internal void ApplyCoalesceDestinationOnMergeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnMergeUpdateNames = CoalesceDestinationOnMergeUpdateNames2;
            }
        }

        /// <summary>
        /// Column names for coalescing on synchronize update.
        /// </summary>
        private sealed class CoalesceOnSynchronizeUpdateHolder
        {
            public List<string> CoalesceOnSynchronizeUpdateNames2;

            internal void ApplyCoalesceOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnSynchronizeUpdateNames = CoalesceOnSynchronizeUpdateNames2;
            }
        }

        /// <summary>
        /// Destination coalesce names for synchronize update.
        /// </summary>
        private sealed class CoalesceDestinationOnSynchronizeUpdateHolder
        {
            public List<string> CoalesceDestinationOnSynchronizeUpdateNames2;

            internal void ApplyCoalesceDestinationOnSynchronizeUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnSynchronizeUpdateNames = CoalesceDestinationOnSynchronizeUpdateNames2;
            }
        }

        /// <summary>
        /// Column names for coalescing on plain update.
        /// </summary>
        private sealed class CoalesceOnUpdateHolder
        {
            public List<string> CoalesceOnUpdateNames2;

            internal void ApplyCoalesceOnUpdateNames(BulkOperation operation)
            {
                operation.CoalesceOnUpdateNames = CoalesceOnUpdateNames2;
            }
        }

        /// <summary>
        /// Destination coalesce names for plain update. Null is written when the field is
        /// unassigned.
        /// </summary>
        private sealed class CoalesceDestinationOnUpdateHolder
        {
            public List<string> CoalesceDestinationOnUpdateNames2;

            internal void ApplyCoalesceDestinationOnUpdateNames(BulkOperation operation)
            {
                operation.CoalesceDestinationOnUpdateNames = CoalesceDestinationOnUpdateNames2;
            }
        }

        /// <summary>
        /// Names of the input columns used on merge update. This list pairs with the merge-update
        /// input expression holder.
        /// </summary>
        private sealed class OnMergeUpdateInputHolder
        {
            public List<string> OnMergeUpdateInputNames2;

            internal void ApplyOnMergeUpdateInputNames(BulkOperation operation)
            {
                operation.OnMergeUpdateInputNames = OnMergeUpdateInputNames2;
            }
        }

        /// <summary>
        /// Names of the input columns used on merge insert.
        /// </summary>
        private sealed class OnMergeInsertInputHolder
        {
            public List<string> OnMergeInsertInputNames2;

            internal void ApplyOnMergeInsertInputNames(BulkOperation operation)
            {
                operation.OnMergeInsertInputNames = OnMergeInsertInputNames2;
            }
        }

        /// <summary>
        /// Names of the input columns used on synchronize update.
        /// </summary>
        private sealed class OnSynchronizeUpdateInputHolder
        {
            public List<string> OnSynchronizeUpdateInputNames2;

            internal void ApplyOnSynchronizeUpdateInputNames(BulkOperation operation)
            {
                operation.OnSynchronizeUpdateInputNames = OnSynchronizeUpdateInputNames2;
            }
        }

        /// <summary>
        /// Names of the input columns used on synchronize insert.
        /// </summary>
        private sealed class OnSynchronizeInsertInputHolder
        {
            public List<string> OnSynchronizeInsertInputNames2;

            internal void ApplyOnSynchronizeInsertInputNames(BulkOperation operation)
            {
                operation.OnSynchronizeInsertInputNames = OnSynchronizeInsertInputNames2;
            }
        }

        /// <summary>
        /// Column names for the staging table formula. They are written as a list reference with no
        /// validation.
        /// </summary>
        private sealed class ColumnStagingTableFormulaHolder
        {
            public List<string> ColumnStagingTableFormulaNames2;

            internal void ApplyColumnStagingTableFormulaNames(BulkOperation operation)
            {
                operation.ColumnStagingTableFormulaNames = ColumnStagingTableFormulaNames2;
            }
        }

        /// <summary>
        /// Stores a callback taking a name and a ColumnMapping that returns nothing, so it can act
        /// only through side effects. It is not invoked in this class.
        /// </summary>
        private sealed class AutoMapColumnBuilderAssigner
        {
            public Action<string, ColumnMapping> AutoMapColumnBuilder2;

            internal void ApplyAutoMapColumnBuilder(BulkOperation operation)
            {
                operation.AutoMapColumnBuilder = AutoMapColumnBuilder2;
            }
        }

        /// <summary>
        /// Names whose column output is to be ignored. They are applied as a single list reference.
        /// </summary>
        private sealed class IgnoreColumnOutputHolder
        {
            public List<string> IgnoreColumnOutputNames2;

            internal void ApplyIgnoreColumnOutputNames(BulkOperation operation)
            {
                operation.IgnoreColumnOutputNames = IgnoreColumnOutputNames2;
            }
        }

        /// <summary>
        /// Flag written onto CommandParameterAddRowIndex. It is false unless assigned.
        /// </summary>
        private sealed class AddRowIndexSetter
        {
            public bool CommandParameterAddRowIndex2;

            internal void ApplyCommandParameterAddRowIndex(BulkOperation operation)
            {
                operation.CommandParameterAddRowIndex = CommandParameterAddRowIndex2;
            }
        }

        /// <summary>
        /// Prefix string for command parameters. A null or empty value is passed along untouched.
        /// </summary>
        private sealed class CommandParameterPrefixAssigner
        {
            public string CommandParameterPrefix2;

            internal void ApplyCommandParameterPrefix(BulkOperation operation)
            {
                operation.CommandParameterPrefix = CommandParameterPrefix2;
            }
        }

        /// <summary>
        /// Suffix string for command parameters. It is handled exactly like the prefix holder
        /// above.
        /// </summary>
        private sealed class CommandParameterSuffixAssigner
        {
            public string CommandParameterSuffix2;

            internal void ApplyCommandParameterSuffix(BulkOperation operation)
            {
                operation.CommandParameterSuffix = CommandParameterSuffix2;
            }
        }

        /// <summary>
        /// Compile flag written onto UseCompile. The field and property names differ, so search for
        /// UseCompile to find its uses.
        /// </summary>
        private sealed class CompileSetter
        {
            public bool UseCompile2;

            internal void ApplyUseCompile(BulkOperation operation)
            {
                operation.UseCompile = UseCompile2;
            }
        }

        /// <summary>
        /// Holds a DbConnection reference. Apply only passes the reference along; nothing here
        /// opens, closes or disposes the connection.
        /// </summary>
        private sealed class ConnectionAssigner
        {
            public DbConnection Connection3;

            internal void ApplyConnection(BulkOperation operation)
            {
                operation.Connection = Connection3;
            }
        }

        /// <summary>
        /// Connection name string. It is copied directly, with no lookup performed here.
        /// </summary>
        private sealed class ConnectionNameAssigner
        {
            public string ConnectionName4;

            internal void ApplyConnectionName(BulkOperation operation)
            {
                operation.ConnectionName = ConnectionName4;
            }
        }

        /// <summary>
        /// Connection string kept in a plain public field. It is copied onto the operation without
        /// being parsed.
        /// </summary>
        private sealed class ConnectionStringAssigner
        {
            public string ConnectionString3;

            internal void ApplyConnectionString(BulkOperation operation)
            {
                operation.ConnectionString = ConnectionString3;
            }
        }

        /// <summary>
        /// Factory delegate for connections. It is not invoked here, so no connection is created
        /// when this holder is applied.
        /// </summary>
        private sealed class ConnectionFactoryAssigner
        {
            public Func<DbConnection> ConnectionFactory4;

            internal void ApplyConnectionFactory(BulkOperation operation)
            {
                operation.ConnectionFactory = ConnectionFactory4;
            }
        }

        /// <summary>
        /// Holds a CustomProvider instance reference. It is written onto the operation as is.
        /// </summary>
        private sealed class CustomProviderAssigner
        {
            public CustomProvider CustomProvider2;

            internal void ApplyCustomProvider(BulkOperation operation)
            {
                operation.CustomProvider = CustomProvider2;
            }
        }

        /// <summary>
        /// Data source typed as object, so any value compiles. Apply performs no type check before
        /// writing it.
        /// </summary>
        private sealed class DataSourceAssigner
        {
            public object DataSource7;

            internal void ApplyDataSource(BulkOperation operation)
            {
                operation.DataSource = DataSource7;
            }
        }

        /// <summary>
        /// The field is named DebugFlag but the target property is Debug1. Apply copies the bool
        /// across those two different names.
        /// </summary>
        private sealed class DebugFlagAssigner
        {
            public bool DebugFlag;

            internal void ApplyDebug1(BulkOperation operation)
            {
                operation.Debug1 = DebugFlag;
            }
        }

        /// <summary>
        /// Destination table name string. No escaping or quoting is done here.
        /// </summary>
        private sealed class DestinationTableNameAssigner
        {
            public string DestinationTableName2;

            internal void ApplyDestinationTableName(BulkOperation operation)
            {
                operation.DestinationTableName = DestinationTableName2;
            }
        }

        /// <summary>
        /// Destination schema name string. It is applied separately from the table name.
        /// </summary>
        private sealed class DestinationSchemaNameAssigner
        {
            public string DestinationSchemaName2;

            internal void ApplyDestinationSchemaName(BulkOperation operation)
            {
                operation.DestinationSchemaName = DestinationSchemaName2;
            }
        }

        /// <summary>
        /// Flag written onto DisableDotCheckForEscapeTableName. It is false when unassigned.
        /// </summary>
        private sealed class DisableDotCheckForEscapeTableNameAssigner
        {
            public bool DisableDotCheckForEscapeTableName2;

            internal void ApplyDisableDotCheckForEscapeTableName(BulkOperation operation)
            {
                operation.DisableDotCheckForEscapeTableName = DisableDotCheckForEscapeTableName2;
            }
        }

        /// <summary>
        /// Delay interval between batches. The int starts at 0, and negative values are not
        /// rejected here.
        /// </summary>
        private sealed class BatchDelayIntervalAssigner
        {
            public int BatchDelayInterval2;

            internal void ApplyBatchDelayInterval(BulkOperation operation)
            {
                operation.BatchDelayInterval = BatchDelayInterval2;
            }
        }

        /// <summary>
        /// Include-graph flag. It is copied as a plain bool.
        /// </summary>
        private sealed class IncludeGraphAssigner
        {
            public bool IncludeGraph2;

            internal void ApplyIncludeGraph(BulkOperation operation)
            {
                operation.IncludeGraph = IncludeGraph2;
            }
        }

        /// <summary>
        /// Callback receiving a BulkOperation, stored for IncludeGraphOperationBuilder. It is not
        /// called during Apply.
        /// </summary>
        private sealed class IncludeGraphBuilderSetter
        {
            public Action<BulkOperation> IncludeGraphOperationBuilder2;

            internal void ApplyIncludeGraphOperationBuilder(BulkOperation operation)
            {
                operation.IncludeGraphOperationBuilder = IncludeGraphOperationBuilder2;
            }
        }

        /// <summary>
        /// Auto-map output direction flag. It is false by default.
        /// </summary>
        private sealed class AutoMapOutputDirectionAssigner
        {
            public bool AutoMapOutputDirection2;

            internal void ApplyAutoMapOutputDirection(BulkOperation operation)
            {
                operation.AutoMapOutputDirection = AutoMapOutputDirection2;
            }
        }

        /// <summary>
        /// Builder callback for a BatchDelete. It is stored and handed over without being invoked.
        /// </summary>
        private sealed class BatchDeleteBuilderAssigner
        {
            public Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilder2;

            internal void ApplyBatchDeleteBuilder(BulkOperation operation)
            {
                operation.BatchDeleteBuilder = BatchDeleteBuilder2;
            }
        }

        /// <summary>
        /// Builder callback for a BatchUpdate. It mirrors the delete builder holder above.
        /// </summary>
        private sealed class BatchUpdateBuilderAssigner
        {
            public Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilder2;

            internal void ApplyBatchUpdateBuilder(BulkOperation operation)
            {
                operation.BatchUpdateBuilder = BatchUpdateBuilder2;
            }
        }

        /// <summary>
        /// Delegate that takes a DbContext and returns a DbContext. Apply stores it on the
        /// operation without calling it.
        /// </summary>
        private sealed class ContextFactoryAssigner
        {
            public Func<DbContext, DbContext> ContextFactory3;

            internal void ApplyContextFactory(BulkOperation operation)
            {
                operation.ContextFactory = ContextFactory3;
            }
        }

        /// <summary>
        /// Post-configuration callback on the operation. Assigning it here does not run it.
        /// </summary>
        private sealed class PostConfigurationAssigner
        {
            public Action<BulkOperation> PostConfiguration2;

            internal void ApplyPostConfiguration(BulkOperation operation)
            {
                operation.PostConfiguration = PostConfiguration2;
            }
        }

        /// <summary>
        /// Batch size. An unassigned field writes 0, and no range check is made before the value
        /// reaches the operation.
        /// </summary>
        private sealed class BatchSizeAssigner
        {
            public int BatchSize4;

            internal void ApplyBatchSize(BulkOperation operation)
            {
                operation.BatchSize = BatchSize4;
            }
        }

        /// <summary>
        /// Concurrency flag. It is false unless set.
        /// </summary>
        private sealed class AllowConcurrencyAssigner
        {
            public bool AllowConcurrency2;

            internal void ApplyAllowConcurrency(BulkOperation operation)
            {
                operation.AllowConcurrency = AllowConcurrency2;
            }
        }

        /// <summary>
        /// Flag written onto DisableStoredProcedure.
        /// </summary>
        private sealed class DisableStoredProcedureAssigner
        {
            public bool DisableStoredProcedure2;

            internal void ApplyDisableStoredProcedure(BulkOperation operation)
            {
                operation.DisableStoredProcedure = DisableStoredProcedure2;
            }
        }

        /// <summary>
        /// Junction-table inclusion flag. It is copied unchanged.
        /// </summary>
        private sealed class IncludeJunctionTableAssigner
        {
            public bool IncludeJunctionTable2;

            internal void ApplyIncludeJunctionTable(BulkOperation operation)
            {
                operation.IncludeJunctionTable = IncludeJunctionTable2;
            }
        }

        /// <summary>
        /// Nullable bool with three states: null, true and false. Unlike the plain bool holders, an
        /// unassigned field writes null rather than false.
        /// </summary>
        private sealed class ForceUpdateUnmodifiedState
        {
            public bool? ForceUpdateUnmodifiedValues2;

            internal void ApplyForceUpdateUnmodifiedValues(BulkOperation operation)
            {
                operation.ForceUpdateUnmodifiedValues = ForceUpdateUnmodifiedValues2;
            }
        }

        /// <summary>
        /// Entity Type reference. Null when unassigned, and no check ties it to the data source
        /// type.
        /// </summary>
        private sealed class EntityTypeAssigner
        {
            public Type EntityType3;

            internal void ApplyEntityType(BulkOperation operation)
            {
                operation.EntityType = EntityType3;
            }
        }

        /// <summary>
        /// Flag written onto SkipPropagationAndAcceptChanges.
        /// </summary>
        private sealed class SkipPropagationAndAcceptChangesAssigner
        {
            public bool SkipPropagationAndAcceptChanges2;

            internal void ApplySkipPropagationAndAcceptChanges(BulkOperation operation)
            {
                operation.SkipPropagationAndAcceptChanges = SkipPropagationAndAcceptChanges2;
            }
        }

        /// <summary>
        /// Stream size as an int. It is 0 until assigned and is not validated here.
        /// </summary>
        private sealed class StreamSizeAssigner
        {
            public int StreamSize2;

            internal void ApplyStreamSize(BulkOperation operation)
            {
                operation.StreamSize = StreamSize2;
            }
        }

        /// <summary>
        /// Maximum count for combining commands. It defaults to 0 and is written directly.
        /// </summary>
        private sealed class CombineMaxCommandAssigner
        {
            public int CombineMaxCommand2;

            internal void ApplyCombineMaxCommand(BulkOperation operation)
            {
                operation.CombineMaxCommand = CombineMaxCommand2;
            }
        }

        /// <summary>
        /// Holds an ErrorModeType. The enum's zero value is used when the field is unassigned.
        /// </summary>
        private sealed class ErrorModeAssigner
        {
            public ErrorModeType ErrorMode3;

            internal void ApplyErrorMode(BulkOperation operation)
            {
                operation.ErrorMode = ErrorMode3;
            }
        }

        /// <summary>
        /// List of BulkOperationError objects. Apply shares the same List instance with the
        /// property setter and does not create one when the field is null.
        /// </summary>
        private sealed class ErrorsAssigner
        {
            public List<BulkOperationError> Errors2;

            internal void ApplyErrors(BulkOperation operation)
            {
                operation.Errors = Errors2;
            }
        }

        /// <summary>
        /// Callback stored on BulkOperationExecuting. It is not invoked by this holder.
        /// </summary>
        private sealed class BulkOperationExecutingAssigner
        {
            public Action<BulkOperation> BulkOperationExecuting2;

            internal void ApplyBulkOperationExecuting(BulkOperation operation)
            {
                operation.BulkOperationExecuting = BulkOperationExecuting2;
            }
        }

        /// <summary>
        /// Callback stored on BulkOperationExecuted. It is paired with the executing callback above
        /// and set separately.
        /// </summary>
        private sealed class BulkOperationExecutedAssigner
        {
            public Action<BulkOperation> BulkOperationExecuted2;

            internal void ApplyBulkOperationExecuted(BulkOperation operation)
            {
                operation.BulkOperationExecuted = BulkOperationExecuted2;
            }
        }

        /// <summary>
        /// Callback stored on DeleteFromQueryExecuted.
        /// </summary>
        private sealed class DeleteFromQueryExecutedAssigner
        {
            public Action<BulkOperation> DeleteFromQueryExecuted2;

            internal void ApplyDeleteFromQueryExecuted(BulkOperation operation)
            {
                operation.DeleteFromQueryExecuted = DeleteFromQueryExecuted2;
            }
        }

        /// <summary>
        /// Flag written onto ForceRowsAffectedValidation. It is false by default.
        /// </summary>
        private sealed class ForceRowsAffectedState
        {
            public bool ForceRowsAffectedValidation2;

            internal void ApplyForceRowsAffectedValidation(BulkOperation operation)
            {
                operation.ForceRowsAffectedValidation = ForceRowsAffectedValidation2;
            }
        }

        /// <summary>
        /// Batch timeout as an int. It starts at 0 and is written without bounds checks.
        /// </summary>
        private sealed class BatchTimeoutAssigner
        {
            public int BatchTimeout2;

            internal void ApplyBatchTimeout(BulkOperation operation)
            {
                operation.BatchTimeout = BatchTimeout2;
            }
        }

        /// <summary>
        /// Filter formula text for the merge staging table. The string is stored raw, without
        /// parsing or escaping.
        /// </summary>
        private sealed class MergeStagingFilterState
        {
            public string MergeStagingTableFilterFormula2;

            internal void ApplyMergeStagingTableFilterFormula(BulkOperation operation)
            {
                operation.MergeStagingTableFilterFormula = MergeStagingTableFilterFormula2;
            }
        }

        /// <summary>
        /// Filter formula text for the insert staging table.
        /// </summary>
        private sealed class InsertStagingFilterState
        {
            public string InsertStagingTableFilterFormula2;

            internal void ApplyInsertStagingTableFilterFormula(BulkOperation operation)
            {
                operation.InsertStagingTableFilterFormula = InsertStagingTableFilterFormula2;
            }
        }

        /// <summary>
        /// Filter formula text for the update staging table.
        /// </summary>
        private sealed class UpdateStagingFilterState
        {
            public string UpdateStagingTableFilterFormula2;

            internal void ApplyUpdateStagingTableFilterFormula(BulkOperation operation)
            {
                operation.UpdateStagingTableFilterFormula = UpdateStagingTableFilterFormula2;
            }
        }

        /// <summary>
        /// Filter formula text for the delete staging table. Each staging filter holder writes only
        /// its own property.
        /// </summary>
        private sealed class DeleteStagingFilterState
        {
            public string DeleteStagingTableFilterFormula2;

            internal void ApplyDeleteStagingTableFilterFormula(BulkOperation operation)
            {
                operation.DeleteStagingTableFilterFormula = DeleteStagingTableFilterFormula2;
            }
        }

        /// <summary>
        /// Filter formula text for the destination table on synchronize delete.
        /// </summary>
        private sealed class SynchronizeDeleteDestinationTableFilterFormulaAssigner
        {
            public string SynchronizeDeleteDestinationTableFilterFormula2;

            internal void ApplySynchronizeDeleteDestinationTableFilterFormula(BulkOperation operation)
            {
                operation.SynchronizeDeleteDestinationTableFilterFormula = SynchronizeDeleteDestinationTableFilterFormula2;
            }
        }

        /// <summary>
        /// Soft-delete formula text for synchronize. A null value is written through unchanged.
        /// </summary>
        private sealed class SynchronizeSoftDeleteFormulaAssigner
        {
            public string SynchronizeSoftDeleteFormula2;

            internal void ApplySynchronizeSoftDeleteFormula(BulkOperation operation)
            {
                operation.SynchronizeSoftDeleteFormula = SynchronizeSoftDeleteFormula2;
            }
        }

        /// <summary>
        /// Extra condition text for the insert not-matched case. It is copied as is.
        /// </summary>
        private sealed class InsertNotMatchedAndFormulaAssigner
        {
            public string InsertNotMatchedAndFormula2;

            internal void ApplyInsertNotMatchedAndFormula(BulkOperation operation)
            {
                operation.InsertNotMatchedAndFormula = InsertNotMatchedAndFormula2;
            }
        }

        /// <summary>
        /// Extra condition text for the merge not-matched case. Apply overwrites the operation's
        /// value with this string, including null.
        /// </summary>
        private sealed class MergeNotMatchedAndFormulaAssigner
        {
            public string MergeNotMatchedAndFormula2;

            internal void ApplyMergeNotMatchedAndFormula(BulkOperation operation)
            {
                operation.MergeNotMatchedAndFormula = MergeNotMatchedAndFormula2;
            }
        }
    }
}
