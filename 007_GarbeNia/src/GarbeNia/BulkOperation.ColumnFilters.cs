/*
 * Holds a set of small nested classes for BulkOperation that each store a few public fields and
 * expose one or two instance methods. Most methods are predicates with the shape of a
 * Func<ColumnMappingState, bool>. They test a candidate mapping state against the stored value by
 * its Reference text, its CollationName, its schema column name or identity, its Direction, or
 * membership in a list. The other methods take no arguments and forward the stored entity or
 * DataTable to the matching BulkInsert, BulkMerge, BulkUpdate, BulkSaveChanges or BulkSynchronize
 * call on the stored Owner. Every field must be assigned before its method runs, because each
 * method reads its fields only when it is called.
 */
namespace GarbeNia {
    using System;
    using System.Collections.Generic;
    using System.Data;

    public partial class BulkOperation {
        /// <summary>
        /// Keeps the states that pass a filter separate from those listed in ExcludedRows.
        /// IsNotExcluded reads only the list; an empty list lets every state through.
        /// </summary>
        private sealed class ExcludedRowFilter {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            /// <summary>
            /// List.Contains uses the element type's default equality, so a state counts as
            /// excluded only if it equals an entry under that comparison. If ExcludedRows was never
            /// assigned, the call throws NullReferenceException.
            /// </summary>
            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Holds a MemberAccessor key and matches states whose Reference text equals the text of
        /// that key.
        /// </summary>
        private sealed class KeyFilterA {
            public MemberAccessor Key;

            internal bool MatchesKey(ColumnMappingState i) {
                // Both sides go through ToString, and C# string == is ordinal and case-sensitive.
                // A Reference whose text is "Customer.Id" therefore matches a Key whose text is
                // "Customer.Id", but not one whose text is "customer.id". A null Key or a state
                // with a null Reference throws instead of returning false.
                return i.Reference.ToString() == Key.ToString();
            }

            /// <summary>
            /// Applies exactly the same test as MatchesKey, so the two return the same result for
            /// the same state.
            /// </summary>
            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Has the same fields and the same list-membership test as ExcludedRowFilter; a state
        /// passes only when ExcludedRows does not contain it.
        /// </summary>
        private sealed class ExcludedRowFilterB {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Has the same MemberAccessor text comparison as KeyFilterA, exposed through two methods
        /// that give identical results.
        /// </summary>
        private sealed class KeyFilterB {
            public MemberAccessor Key;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Has the same exclusion test as ExcludedRowFilter; ExcludedRows must be non-null before
        /// IsNotExcluded is called.
        /// </summary>
        private sealed class ExcludedRowFilterC {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Has the same key-text match as KeyFilterA; the match depends only on the ToString output
        /// of Reference and Key, not on object identity.
        /// </summary>
        private sealed class KeyFilterC {
            public MemberAccessor Key;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Holds a MemberAccessor Key beside a predicate field. MatchesKey reads only Key,
        /// comparing its ToString text with the candidate's Reference text.
        /// </summary>
        private sealed class KeyPredicateA {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                // Two distinct accessor objects match whenever their ToString outputs are equal,
                // because the comparison is on text.
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same Reference-to-Key text match as KeyPredicateA.
        /// </summary>
        private sealed class KeyPredicateB {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateC {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same text match as KeyPredicateA; Key must be set before use or the ToString
        /// call throws.
        /// </summary>
        private sealed class KeyPredicateD {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateE {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateF {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateG {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same ordinal, case-sensitive text comparison as the other MemberAccessor key
        /// holders.
        /// </summary>
        private sealed class KeyPredicateH {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateI {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateJ {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateK {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateL {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateM {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same Reference-to-Key text match; the candidate state must have a non-null
        /// Reference.
        /// </summary>
        private sealed class KeyPredicateN {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateO {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateP {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateQ {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateR {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateS {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class KeyPredicateT {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Despite its name, it carries the same fields and the same key-text test as the
        /// KeyPredicate classes.
        /// </summary>
        private sealed class ExpressionMatchState {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same MemberAccessor text match as KeyPredicateA.
        /// </summary>
        private sealed class KeyPredicateV {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same key-text match; it returns true only when both ToString results are equal
        /// strings.
        /// </summary>
        private sealed class KeyPredicateW {
            public MemberAccessor Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds an owner and one entity so the insert can run later as a parameterless call.
        /// </summary>
        private sealed class BulkInsertAction {
            public BulkOperation Owner;
            public object Entity;

            internal void InsertEntity() {
                // Owner and Entity are read at call time, so a field changed after construction
                // affects the call. A null Owner throws NullReferenceException.
                Owner.BulkInsert(Entity);
            }
        }

        /// <summary>
        /// Tests whether a name lies under a dotted prefix.
        /// </summary>
        private sealed class PrefixMatcher {
            public string Prefix;

            internal bool StartsWithPrefix(string i) {
                // A dot is appended before the test, so with Prefix "Order" the name "Order.Id"
                // matches. "OrderLine.Id" does not match, and neither does "Order" on its own.
                // string.StartsWith(string) compares culture-sensitively by default. A null Prefix
                // concatenates as empty, which leaves "." as the test.
                return i.StartsWith(Prefix + ".");
            }

            /// <summary>
            /// Runs the same dotted-prefix test as StartsWithPrefix; a null candidate string
            /// throws.
            /// </summary>
            internal bool StartsWithPrefixAgain(string i) {
                return i.StartsWith(Prefix + ".");
            }
        }

        /// <summary>
        /// Binds an owner, a DataTable and a DataRowState so the table insert can run later with no
        /// arguments.
        /// </summary>
        private sealed class BulkInsertTableAction {
            public BulkOperation Owner;
            public DataTable Table;
            public DataRowState RowState;

            internal void InsertTable() {
                // Passes the table and the stored row state unchanged to the owner's two-argument
                // BulkInsert overload.
                Owner.BulkInsert(Table, RowState);
            }
        }

        /// <summary>
        /// Matches states by CollationName against the name of a stored schema column.
        /// </summary>
        private sealed class ColumnNameFilter {
            public Internal.InformationSchema.Column Column;

            internal bool MatchesColumnName(ColumnMappingState i) {
                // Uses ordinal string equality, so the names must match exactly, including case.
                // Column must be set or reading Column.Name throws.
                return i.CollationName == Column.Name;
            }
        }

        /// <summary>
        /// Selects states that share the stored column's name and whose direction is one of three
        /// output-carrying values.
        /// </summary>
        private sealed class ColumnMappingFilter {
            public Internal.InformationSchema.Column Column;

            internal bool IsOutputMapped(ColumnMappingState i) {
                // The name check runs first, so a state for another column is rejected whatever
                // its direction.
                if (i.CollationName != Column.Name) {
                    return false;
                }

                // When the names match, any of InputOutput, Output or FormulaOutput gives true.
                // For example, a state with a matching CollationName and Direction Output returns
                // true at the second check. Any other direction falls through to false.
                if (i.Direction == ColumnMappingDirectionType.InputOutput) {
                    return true;
                }

                if (i.Direction == ColumnMappingDirectionType.Output) {
                    return true;
                }

                return i.Direction == ColumnMappingDirectionType.FormulaOutput;
            }
        }

        /// <summary>
        /// Matches states whose schema column name equals a stored plain string.
        /// </summary>
        private sealed class InsertNameScope {
            public string ColumnName;

            internal bool HasColumnName(ColumnMappingState i) {
                // It compares SchemaColumn.Name, not CollationName as ColumnNameFilterB does. A
                // state whose SchemaColumn is null throws.
                return i.SchemaColumn.Name == ColumnName;
            }
        }

        /// <summary>
        /// Has a plain string Key, unlike the MemberAccessor-keyed classes. Calling ToString on a
        /// string returns the same text, so the test is a direct ordinal comparison with the
        /// Reference text.
        /// </summary>
        private sealed class StagingColumnScope {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            /// <summary>
            /// With Key "Order.Total", only a state whose Reference text is exactly "Order.Total"
            /// matches. A null Key throws rather than matching nothing.
            /// </summary>
            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            /// <summary>
            /// Gives the same result as MatchesKey for every state.
            /// </summary>
            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Finds the mapping states that correspond to a template mapping, meaning same reference
        /// and same schema column, and that have IsAutoMapped set on their Mapping.
        /// </summary>
        private sealed class ColumnTemplateFilter {
            /// <summary>
            /// Template must be assigned before MatchesTemplate runs, since its Reference and
            /// SchemaColumn are read on every call and a null Template throws.
            /// </summary>
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                // Matches only when the Reference text and the schema column name both equal the
                // template's, and the mapping exists with IsAutoMapped set. The null check comes before
                // IsAutoMapped, so a state without a Mapping is rejected instead of throwing. The other
                // ColumnTemplateFilter classes and ColumnMappingBuilder use this same test.
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        /// <summary>
        /// Holds a string key and matches states whose Reference text equals it exactly.
        /// </summary>
        private sealed class StringKeyPredicateA {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same string-key match as StringKeyPredicateA.
        /// </summary>
        private sealed class StringKeyPredicateB {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateC {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds an owner and one entity so the merge can run later as a parameterless call.
        /// </summary>
        private sealed class BulkMergeAction {
            public BulkOperation Owner;
            public object Entity;

            internal void MergeEntity() {
                // Forwards the stored Entity to the owner's single-argument BulkMerge when
                // invoked; nothing happens at construction.
                Owner.BulkMerge(Entity);
            }
        }

        /// <summary>
        /// Uses the same string-key match; Reference must be non-null on every candidate.
        /// </summary>
        private sealed class StringKeyPredicateD {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateE {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateF {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateG {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same ordinal string-key match as the other StringKeyPredicate classes.
        /// </summary>
        private sealed class StringKeyPredicateH {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateI {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateJ {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateK {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateL {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateM {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds an owner, a table and a row state so the table merge can run later with no
        /// arguments.
        /// </summary>
        private sealed class BulkMergeTableAction {
            public BulkOperation Owner;
            public DataTable Table;
            public DataRowState RowState;

            internal void MergeTable() {
                // Forwards the table and the row state, as stored at call time, to the owner's
                // two-argument BulkMerge overload.
                Owner.BulkMerge(Table, RowState);
            }
        }

        private sealed class StringKeyPredicateN {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateO {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Has the same exclusion test as ExcludedRowFilter; only states absent from ExcludedRows
        /// pass.
        /// </summary>
        private sealed class ExcludedRowFilterD {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Holds a string key and exposes two methods that apply the same exact Reference-text
        /// test.
        /// </summary>
        private sealed class StringKeyFilterB {
            public string Key;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Has the same exclusion test; if a state appears twice in ExcludedRows, the result is the
        /// same as appearing once.
        /// </summary>
        private sealed class ExcludedRowFilterE {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Uses the same two-method string-key match as StringKeyFilterB.
        /// </summary>
        private sealed class StringKeyFilterC {
            public string Key;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Has the same list-membership exclusion test as ExcludedRowFilter.
        /// </summary>
        private sealed class ExcludedRowFilterF {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Uses the same string-key match; a null Key throws in either method.
        /// </summary>
        private sealed class StringKeyFilterD {
            public string Key;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Has the same exclusion test; IsNotExcluded returns true for every state when
        /// ExcludedRows is empty.
        /// </summary>
        private sealed class ExcludedRowFilterG {
            public List<ColumnMappingState> ExcludedRows;
            public Func<ColumnMappingState, bool> ExcludedRowPredicate;

            internal bool IsNotExcluded(ColumnMappingState i) {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Uses the same two-method string-key match as StringKeyFilterB.
        /// </summary>
        private sealed class StringKeyFilterE {
            public string Key;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }

            internal bool MatchesKeyAgain(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same string-key match as StringKeyPredicateA; only the Key field affects the
        /// result.
        /// </summary>
        private sealed class StringKeyPredicateP {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateQ {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateR {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateS {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateT {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same ordinal string-key match as the other StringKeyPredicate classes.
        /// </summary>
        private sealed class StringKeyPredicateU {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateV {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateW {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateX {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateY {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateZ {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds an owner and a DataTable so saving the table's changes can run later as a
        /// parameterless call.
        /// </summary>
        private sealed class BulkSaveChangesAction {
            public BulkOperation Owner;
            public DataTable Table;

            internal void SaveTable() {
                // Passes only the table, with no row state, to BulkSaveChanges on the stored
                // owner.
                Owner.BulkSaveChanges(Table);
            }
        }

        /// <summary>
        /// Uses the same string-key match as StringKeyPredicateA.
        /// </summary>
        private sealed class StringKeyPredicateAA {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateAB {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        private sealed class StringKeyPredicateAC {
            public string Key;
            public Func<ColumnMappingState, bool> Predicate;

            internal bool MatchesKey(ColumnMappingState i) {
                return i.Reference.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds an owner and one entity so the synchronize can run later as a parameterless call.
        /// </summary>
        private sealed class BulkSynchronizeAction {
            public BulkOperation Owner;
            public object Entity;

            internal void SynchronizeEntity() {
                // Forwards the stored Entity to the owner's BulkSynchronize when invoked; a null
                // Owner throws.
                Owner.BulkSynchronize(Entity);
            }
        }

        /// <summary>
        /// Despite its name, it builds nothing; it applies the same four-part template match as
        /// ColumnTemplateFilter.
        /// </summary>
        private sealed class ColumnMappingBuilder {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                // The conditions short-circuit in order, so a state with a null Mapping returns
                // false before IsAutoMapped is read. A mismatch in Reference text or column name
                // ends the test earlier still.
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        /// <summary>
        /// Applies the same template match as ColumnTemplateFilter.
        /// </summary>
        private sealed class ColumnTemplateFilterC {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        private sealed class ColumnTemplateFilterD {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        /// <summary>
        /// Applies the same template match; Template, its Reference and its SchemaColumn must all
        /// be non-null.
        /// </summary>
        private sealed class ColumnTemplateFilterE {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        private sealed class ColumnTemplateFilterF {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        private sealed class ColumnTemplateFilterG {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        private sealed class ColumnTemplateFilterH {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        /// <summary>
        /// Applies the same template match as ColumnTemplateFilter.
        /// </summary>
        private sealed class ColumnTemplateFilterI {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        private sealed class ColumnTemplateFilterJ {
            public ColumnMappingState Template;

            internal bool MatchesTemplate(ColumnMappingState i) {
                return i.Reference.ToString() == Template.Reference.ToString()
                    && i.SchemaColumn.Name == Template.SchemaColumn.Name
                    && i.Mapping != null
                    && i.Mapping.IsAutoMapped;
            }
        }

        /// <summary>
        /// Binds an owner and one entity so the update can run later as a parameterless call.
        /// </summary>
        private sealed class BulkUpdateAction {
            public BulkOperation Owner;
            public object Entity;

            internal void UpdateEntity() {
                // Forwards the stored Entity to the owner's single-argument BulkUpdate when
                // invoked.
                Owner.BulkUpdate(Entity);
            }
        }

        /// <summary>
        /// Binds an owner, a table and a row state so the table update can run later with no
        /// arguments.
        /// </summary>
        private sealed class BulkUpdateTableAction {
            public BulkOperation Owner;
            public DataTable Table;
            public DataRowState RowState;

            internal void UpdateTable() {
                // Passes the table and the stored row state to the owner's two-argument BulkUpdate
                // overload.
                Owner.BulkUpdate(Table, RowState);
            }
        }

        /// <summary>
        /// Matches states by CollationName against a plain string rather than against a schema
        /// column object.
        /// </summary>
        private sealed class ColumnNameFilterB {
            public string ColumnName;

            internal bool HasColumnName(ColumnMappingState i) {
                // Uses an exact ordinal comparison; a null ColumnName matches only states whose
                // CollationName is also null.
                return i.CollationName == ColumnName;
            }
        }

        /// <summary>
        /// Selects every state that is not tied to one specific schema column object.
        /// </summary>
        private sealed class ColumnMappingContext {
            public Internal.InformationSchema.Column Column;

            internal bool IsNotColumn(ColumnMappingState i) {
                // The test is reference identity, not name equality. A different Column instance
                // with the same name still counts as not being the column, and a state with a null
                // SchemaColumn passes when Column is non-null.
                return !object.ReferenceEquals(i.SchemaColumn, Column);
            }
        }

    }
}
