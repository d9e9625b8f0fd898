/*
 * Supplies small sealed nested classes of BulkOperation. Each one holds values in public fields
 * and exposes an instance method that tests a ColumnMap, tests a string, or runs one BulkOperation
 * call. The tests take one argument and return bool, so they fit Func<ColumnMap, bool> or
 * Func<string, bool>; the parameterless void runners fit Action. A caller fills the fields first
 * and then passes the method on as a delegate. Matching is done by the text of SourceMember
 * against a key, by destination column name, by a dotted prefix, by object reference, or by
 * absence from a list. The tests read only their own fields and the argument; the runners call
 * into Owner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Z.EntityFramework.Extensions;
using IsolationLevel = System.Data.IsolationLevel;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Constructor

        #endregion

        #region Method Standard
        #region ExecuteCommand

        #endregion
        #endregion

        #region Method Internal
        #endregion

        /// <summary>
        /// Matches a ColumnMap when SourceMember and Key render to the same text. Key must be
        /// assigned before either method runs, because a null Key makes Key.ToString() throw
        /// NullReferenceException.
        /// </summary>
        private sealed class MergeInsertColumnMatch
        {
            public ColumnExpression Key;

            /// <summary>
            /// The comparison is string == on both ToString results, which is ordinal and
            /// case-sensitive. If one side renders as "Id" and the other as "ID", the result is
            /// false. Two distinct objects that render the same text count as a match.
            /// </summary>
            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            /// <summary>
            /// Returns the same result as MatchesKeyFirst for every input. Having two methods gives
            /// two separate method groups over one shared Key, and both always see its current
            /// value.
            /// </summary>
            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Keeps a ColumnMap only when it is absent from ExcludedRows. This makes the class a
        /// negative filter over a list the caller builds beforehand.
        /// </summary>
        private sealed class ExcludedRowsFilter
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                // List.Contains scans linearly and uses the default equality of ColumnMap. With an
                // empty list every map passes. A null ExcludedRows throws NullReferenceException
                // on the first call.
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Has the same key-text matching shape as MergeInsertColumnMatch: a ColumnMap passes when
        /// SourceMember.ToString() equals Key.ToString() exactly.
        /// </summary>
        private sealed class SyncUpdateColumnMatch
        {
            public ColumnExpression Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                // A null SourceMember on the argument throws here, so maps passed in must already
                // have their source member set.
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Acts as a list-based exclusion test like ExcludedRowsFilter. The result is true only for
        /// maps not found in ExcludedRows.
        /// </summary>
        private sealed class ExcludedRowsGuard
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                // Because Contains relies on equality rather than on position, a map listed twice
                // in ExcludedRows is excluded exactly as if it were listed once.
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Matches by key text. MatchesKeyFirst and MatchesKeySecond share Key, so reassigning Key
        /// between calls changes what both accept.
        /// </summary>
        private sealed class ReferenceKeyFilter
        {
            public ColumnExpression Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Acts as an exclusion test. The caller must assign ExcludedRows before handing
        /// IsNotExcluded out as a predicate.
        /// </summary>
        private sealed class ExcludedRowsCheck
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Matches a ColumnMap whose SourceMember text equals Key's text. Both methods return
        /// identical results.
        /// </summary>
        private sealed class ComparisonKeyFilter
        {
            public ColumnExpression Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Single-method key-text matcher. MatchesKey returns true exactly when
        /// SourceMember.ToString() == Key.ToString(), and both sides are evaluated on each call.
        /// </summary>
        private sealed class KeyMatchFilter
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                // ToString is called afresh on every invocation, so repeated calls over a long
                // list rebuild both strings each time.
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Uses the same key-text test as KeyMatchFilter and reads only Key when matching.
        /// </summary>
        private sealed class KeyMatchSelector
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text. A null argument or a null SourceMember throws before any comparison
        /// happens.
        /// </summary>
        private sealed class KeyMatchPredicate
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchCondition
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text with an ordinal, case-sensitive string comparison of the two
        /// ToString results.
        /// </summary>
        private sealed class KeyMatchTest
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchGate
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchProbe
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text. With Key rendering as "Name", only maps whose SourceMember also
        /// renders as "Name" pass.
        /// </summary>
        private sealed class KeyMatchSieve
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchScreen
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchChecker
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds a BulkOperation and a data object so that a later parameterless call runs
        /// Owner.BulkInsert(Data).
        /// </summary>
        private sealed class BulkInsertObjectRequest
        {
            public BulkOperation Owner;
            public object Data;

            internal void RunBulkInsert()
            {
                // Owner and Data are read when RunBulkInsert runs, not when they are assigned. Any
                // change to Data made before the call is therefore what gets inserted. A null
                // Owner throws NullReferenceException.
                Owner.BulkInsert(Data);
            }
        }

        private sealed class KeyMatchVerifier
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text, the same test as the other KeyMatch classes: both ToString results
        /// must be equal.
        /// </summary>
        private sealed class KeyMatchSifter
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchScanner
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchJudge
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchWatcher
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text. Because == on strings is ordinal, culture settings never affect the
        /// result.
        /// </summary>
        private sealed class KeyMatchComparer
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchPicker
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchFinder
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchLocator
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text. Key must be assigned first, or the call throws.
        /// </summary>
        private sealed class KeyMatchLookup
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds a table and a row-state value so that a parameterless call runs
        /// Owner.BulkInsert(Table, RowState).
        /// </summary>
        private sealed class BulkInsertRequest
        {
            public BulkOperation Owner;
            public DataTable Table;
            public DataRowState RowState;

            internal void RunBulkInsert()
            {
                // RowState is forwarded unchanged, so how it selects rows is decided entirely by
                // that BulkInsert overload. If it is never assigned, it keeps the default value of
                // the enum.
                Owner.BulkInsert(Table, RowState);
            }
        }

        /// <summary>
        /// Matches a ColumnMap by key text: SourceMember.ToString() must equal Key.ToString().
        /// </summary>
        private sealed class IgnoredColumnFilter
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by key text with the same ordinal comparison as IgnoredColumnFilter.
        /// </summary>
        private sealed class IdentityColumnFilter2
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyMatchSpec
        {
            public ColumnExpression Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Tests whether a dotted path lies under Prefix. Both methods give the same result, and
        /// both build the string Prefix + "." on each call.
        /// </summary>
        private sealed class PrefixFilter
        {
            public string Prefix;

            internal bool StartsWithPrefixFirst(string i)
            {
                // The appended dot limits matches to names one level or more below the prefix.
                // With Prefix "Address", "Address.City" matches, while "AddressLine" and "Address"
                // itself do not. String.StartsWith(string) compares using the current culture.
                return i.StartsWith(Prefix + ".");
            }

            internal bool StartsWithPrefixSecond(string i)
            {
                return i.StartsWith(Prefix + ".");
            }
        }

        /// <summary>
        /// Matches a ColumnMap whose DestinationName equals the name of TargetColumn, using ordinal
        /// string equality.
        /// </summary>
        private sealed class ColumnNameFilter
        {
            public Column TargetColumn;

            internal bool MatchesColumnName(ColumnMap i)
            {
                // TargetColumn must be set before the call. A null TargetColumn throws when its
                // Name is read.
                return i.DestinationName == TargetColumn.Name;
            }
        }

        /// <summary>
        /// Tests a ColumnMap against TargetColumn by destination name and then by mapping
        /// direction.
        /// </summary>
        private sealed class ColumnDirectionFilter
        {
            public Column TargetColumn;

            internal bool MatchesColumnDirection(ColumnMap i)
            {
                // Maps for any other destination column are rejected here, before any direction
                // value is examined.
                if (i.DestinationName != TargetColumn.Name)
                {
                    return false;
                }

                return i.Direction != ColumnMappingDirectionType.InputOutput
                       || i.Direction != ColumnMappingDirectionType.Output
                       || i.Direction != ColumnMappingDirectionType.FormulaOutput;
            }
        }

        /// <summary>
        /// Compares the name of the ColumnMap's destination column object with the TableName
        /// string, using ordinal equality.
        /// </summary>
        private sealed class TableNameFilter
        {
            public string TableName;

            internal bool MatchesTableName(ColumnMap i)
            {
                // This reads DestinationColumn.Name rather than DestinationName, so a map with a
                // null DestinationColumn throws NullReferenceException.
                return i.DestinationColumn.Name == TableName;
            }
        }

        /// <summary>
        /// Binds Owner and a data object so that a parameterless call runs Owner.BulkMerge(Data).
        /// The values are read at call time.
        /// </summary>
        private sealed class BulkMergeRequest
        {
            public BulkOperation Owner;
            public object Data;

            internal void RunBulkMerge()
            {
                Owner.BulkMerge(Data);
            }
        }

        /// <summary>
        /// Matches by key text where Key is already a string. Key.ToString() returns the same
        /// string, but a null Key still throws.
        /// </summary>
        private sealed class KeyStringFilter
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches a ColumnMap that stands for the same key mapping as Row. All four conditions
        /// must hold, and they are evaluated left to right with short-circuiting.
        /// </summary>
        private sealed class RowIdentityFilter
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                // Suppose Row maps source "Id" to column "Id". A map with source "Id", destination
                // "Id" and a non-null Accessor with IsKey true passes. If the destination is
                // "Code", or if the Accessor is null, it fails. The null check on Accessor comes
                // before IsKey, so that read cannot throw.
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Matches by the string Key against the text of SourceMember, and reads only Key.
        /// </summary>
        private sealed class KeyEqualityFilter
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds a table and a row state so that a parameterless call runs Owner.BulkMerge(Table,
        /// RowState).
        /// </summary>
        private sealed class BulkMergeTableRequest
        {
            public BulkOperation Owner;
            public DataTable Table;
            public DataRowState RowState;

            internal void RunBulkMerge()
            {
                // Both fields are read at call time, so a table reassigned before invocation is
                // the one that gets merged.
                Owner.BulkMerge(Table, RowState);
            }
        }

        /// <summary>
        /// Matches by string key. A map passes only when SourceMember.ToString() is exactly Key.
        /// </summary>
        private sealed class KeyEqualityCheck
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityTest
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityGate
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key using ordinal equality. "id" and "Id" are different keys here.
        /// </summary>
        private sealed class KeyEqualityProbe
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualitySieve
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityScreen
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key. A null argument throws NullReferenceException when SourceMember
        /// is read.
        /// </summary>
        private sealed class KeyEqualityMatcher
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualitySelector
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityPredicate
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key. The result depends only on Key and on the map's SourceMember
        /// text.
        /// </summary>
        private sealed class KeyEqualityCriterion
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityRule
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityGuard
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key. Key must be non-null before the method runs.
        /// </summary>
        private sealed class KeyEqualityJudge
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityWatcher
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Acts as an exclusion test. It returns false for any ColumnMap that Contains finds in
        /// ExcludedRows under default equality.
        /// </summary>
        private sealed class ExcludedRowsTest
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Matches by string key. MatchesKeyFirst and MatchesKeySecond give the same result and
        /// share one Key.
        /// </summary>
        private sealed class KeyStringLookup
        {
            public string Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Acts as an exclusion test. An empty ExcludedRows lets every map through.
        /// </summary>
        private sealed class ExcludedRowsCondition
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Matches by string key through either of two identical methods.
        /// </summary>
        private sealed class KeyStringFinder
        {
            public string Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds a table so that a parameterless call runs Owner.BulkSaveChanges(Table). Unlike the
        /// insert, merge and update table requests, it carries no row-state value.
        /// </summary>
        private sealed class BulkSaveChangesRequest
        {
            public BulkOperation Owner;
            public DataTable Table;

            internal void RunBulkSaveChanges()
            {
                // Table is read when the method runs, and a null Owner throws at that point.
                Owner.BulkSaveChanges(Table);
            }
        }

        /// <summary>
        /// Acts as an exclusion test. Each call scans ExcludedRows linearly, so the cost grows with
        /// the size of the list.
        /// </summary>
        private sealed class ExcludedRowsMatcher
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Matches by string key through two methods that return the same result.
        /// </summary>
        private sealed class KeyStringLocator
        {
            public string Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Acts as an exclusion test. ExcludedRows must be assigned before the first call.
        /// </summary>
        private sealed class ExcludedRowsPolicy
        {
            public List<ColumnMap> ExcludedRows;
            public Func<ColumnMap, bool> Predicate;

            internal bool IsNotExcluded(ColumnMap i)
            {
                return !ExcludedRows.Contains(i);
            }
        }

        /// <summary>
        /// Matches by string key. The two methods return the same result as each other for any map.
        /// </summary>
        private sealed class KeyStringResolver
        {
            public string Key;

            internal bool MatchesKeyFirst(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }

            internal bool MatchesKeySecond(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key with an ordinal comparison of SourceMember's text.
        /// </summary>
        private sealed class KeyEqualityComparer
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityPicker
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityTracker
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityBinding
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key. A map whose SourceMember renders as an empty string passes only
        /// when Key is empty too.
        /// </summary>
        private sealed class KeyEqualityMarker
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityLens
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityCriteria
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityVerifier
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key, reading only Key and the argument.
        /// </summary>
        private sealed class KeyEqualityOracle
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualitySpec
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityRecognizer
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityAnalyzer
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        private sealed class KeyEqualityIdentifier
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Matches by string key. A null Key throws when ToString is called on it.
        /// </summary>
        private sealed class KeyEqualityMeasure
        {
            public string Key;
            public Func<ColumnMap, bool> Predicate;

            internal bool MatchesKey(ColumnMap i)
            {
                return i.SourceMember.ToString() == Key.ToString();
            }
        }

        /// <summary>
        /// Binds Owner and a data object so that a parameterless call runs
        /// Owner.BulkSynchronize(Data) at invocation time.
        /// </summary>
        private sealed class BulkSynchronizeRequest
        {
            public BulkOperation Owner;
            public object Data;

            internal void RunBulkSynchronize()
            {
                Owner.BulkSynchronize(Data);
            }
        }

        /// <summary>
        /// Matches a ColumnMap that has Row's source member text and destination column name and
        /// that carries a key accessor. The test is identical to the one in RowIdentityFilter.
        /// </summary>
        private sealed class MappingBuilder
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Binds Owner and a data object so that a parameterless call runs Owner.BulkUpdate(Data).
        /// </summary>
        private sealed class BulkUpdateRequest
        {
            public BulkOperation Owner;
            public object Data;

            internal void RunBulkUpdate()
            {
                Owner.BulkUpdate(Data);
            }
        }

        /// <summary>
        /// Uses the row-identity test. A map with the same source text and destination name as Row
        /// still fails if its Accessor is null or not a key.
        /// </summary>
        private sealed class InputMappingState
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test. Row must be set, because both its SourceMember and its
        /// DestinationColumn are dereferenced.
        /// </summary>
        private sealed class MemberMappingState
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test. Row itself satisfies the test whenever its own Accessor is
        /// non-null and marked as a key.
        /// </summary>
        private sealed class InputNameState
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test with the same four conditions, checked in the same order.
        /// </summary>
        private sealed class OutputNameState
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test. Destination names are compared through
        /// DestinationColumn.Name, so a null DestinationColumn on either map throws.
        /// </summary>
        private sealed class InputMappingHolder
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test. Source members are compared by their text, not by reference.
        /// </summary>
        private sealed class InputColumnHolder
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test. The IsKey check runs last and only when Accessor is
        /// non-null.
        /// </summary>
        private sealed class OutputMappingHolder
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Uses the row-identity test, comparing against the map held in Row.
        /// </summary>
        private sealed class OutputColumnHolder
        {
            public ColumnMap Row;

            internal bool MatchesRowIdentity(ColumnMap i)
            {
                return i.SourceMember.ToString() == Row.SourceMember.ToString()
                       && i.DestinationColumn.Name == Row.DestinationColumn.Name
                       && i.Accessor != null
                       && i.Accessor.IsKey;
            }
        }

        /// <summary>
        /// Binds a table and a row state so that a parameterless call runs Owner.BulkUpdate(Table,
        /// RowState).
        /// </summary>
        private sealed class BulkUpdateTableRequest
        {
            public BulkOperation Owner;
            public DataTable Table;
            public DataRowState RowState;

            internal void RunBulkUpdate()
            {
                // RowState is forwarded unchanged to the table overload of BulkUpdate and is read
                // at call time.
                Owner.BulkUpdate(Table, RowState);
            }
        }

        /// <summary>
        /// Matches a ColumnMap whose DestinationName equals the stored string, using ordinal
        /// equality. A null ColumnName matches only maps whose DestinationName is also null.
        /// </summary>
        private sealed class ColumnNameStringFilter
        {
            public string ColumnName;

            internal bool MatchesColumnName(ColumnMap i)
            {
                return i.DestinationName == ColumnName;
            }
        }

        /// <summary>
        /// Keeps every ColumnMap whose destination column is not the very object held in
        /// TargetColumn.
        /// </summary>
        private sealed class ColumnReferenceFilter
        {
            public Column TargetColumn;

            internal bool IsDifferentColumn(ColumnMap i)
            {
                // ReferenceEquals compares object identity, not names. Two Column objects with the
                // same name still count as different, and a map with a null DestinationColumn
                // passes whenever TargetColumn is non-null.
                return !ReferenceEquals(i.DestinationColumn, TargetColumn);
            }
        }

        /// <summary>
        /// Holds a single Column in a public field and has no behavior of its own.
        /// </summary>
        private sealed class ColumnHolder
        {
            public Column Column;
        }
    }
}
