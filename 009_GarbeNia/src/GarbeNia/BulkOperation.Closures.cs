/*
 * Nested helper classes for BulkOperation, each of which stores the values it needs in public
 * fields and exposes one or two instance methods that read only those fields and their argument.
 * Most are tests on a BulkColumnInfo. They check whether the column is in an exclusion list,
 * whether its Converter text equals a key's text, whether a name matches, whether its schema
 * Column is a different instance, or a four-part match against a reference column. The rest are
 * parameterless Invoke methods that forward their stored table or data to BulkOperation's insert,
 * merge, update, delete, synchronize or save-changes methods. No class checks its fields for null,
 * so every field a method reads must be assigned before that method runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{
		private sealed partial class ExcludedRowFilter
		{
			/// <summary>
			/// The columns that IsNotExcluded rejects; it must be assigned before the first call,
			/// because a null list makes Contains throw NullReferenceException, while an empty list
			/// lets every column through.
			/// </summary>
			public List<BulkColumnInfo> ExcludedRows;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				// List.Contains walks the whole list using BulkColumnInfo's Equals, which is
				// reference identity unless that type overrides it. Each call therefore costs time
				// linear in the list length, and testing n columns against m exclusions costs
				// about n times m comparisons.
				return !ExcludedRows.Contains(column);
			}
		}

		private sealed class KeyEqualityFilter
		{
			/// <summary>
			/// Only the text this key produces through ToString is compared with a column, never
			/// the object itself.
			/// </summary>
			public MemberAccessor ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				// Both sides become strings and are compared with string ==, which is ordinal and
				// case-sensitive: "Id" and "id" do not match, while two different objects that
				// render the same text do. A null Converter or ExpectedKey throws
				// NullReferenceException instead of returning false.
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			/// <summary>
			/// Performs the same comparison as MatchesKey, so both methods return the same answer
			/// for any column.
			/// </summary>
			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Same list-membership test as ExcludedRowFilter, with the same behaviour on a null or
		/// empty list.
		/// </summary>
		private sealed class ExcludedRowPredicate
		{
			public List<BulkColumnInfo> ExcludedRows;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				return !ExcludedRows.Contains(column);
			}
		}

		/// <summary>
		/// Same converter-text test as KeyEqualityFilter; MatchesKey and MatchesKeyDuplicate agree
		/// for every input.
		/// </summary>
		private sealed class KeyEqualityPredicate
		{
			public MemberAccessor ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Another list-membership test; a column is kept only when it is absent from ExcludedRows
		/// under Equals.
		/// </summary>
		private sealed class ExcludedRowSelector
		{
			public List<BulkColumnInfo> ExcludedRows;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				return !ExcludedRows.Contains(column);
			}
		}

		/// <summary>
		/// Converter-text test on a MemberAccessor key, with two methods that give identical
		/// results.
		/// </summary>
		private sealed class KeyLookupFilter
		{
			public MemberAccessor ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Single-method form of the converter-text test; a match needs exact ordinal equality of
		/// the two ToString results.
		/// </summary>
		private sealed class KeyFinderFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			/// <summary>
			/// Reading Converter first means a column with a null Converter throws here before
			/// ExpectedKey is touched.
			/// </summary>
			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyScanFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyProbeFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyCheckFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTestFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyGateFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyHitFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyResolverFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeySelectorFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyMatcherFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Packs an owner and an argument so that a parameterless call can start an insert; Invoke
		/// reads both fields when it runs, so the values present at that moment are the ones used.
		/// </summary>
		private sealed class BulkInsertAction
		{
			public BulkOperation Owner;
			public object Data;

			internal void Invoke()
			{
				// Owner must be non-null or this throws NullReferenceException; Data is passed on
				// as the object it is, and what happens to it depends on BulkInsert.
				Owner.BulkInsert(Data);
			}
		}

		private sealed class KeyCursorFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyIndexFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyRangeFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyLocatorFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTrackerFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyWatchFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeySieveFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyPickerFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyHashFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyProjectionFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Table form of the insert action, carrying a DataTable and a DataRowState along with the
		/// owner.
		/// </summary>
		private sealed class BulkInsertTableAction
		{
			public BulkOperation Owner;
			public DataTable Table;
			public DataRowState State;

			internal void Invoke()
			{
				// DataRowState is a flags enumeration, so a combined value such as Added |
				// Modified reaches BulkInsert as one argument.
				Owner.BulkInsert(Table, State);
			}
		}

		/// <summary>
		/// Converter-text test with the same ordinal, case-sensitive rules as the other
		/// MemberAccessor key classes.
		/// </summary>
		private sealed class InsertColumnFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyAnchorFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Converter-text test; a column matches only when its Converter renders exactly the text
		/// of ExpectedKey.
		/// </summary>
		private sealed class IdentityColumnFilter
		{
			public MemberAccessor ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Tests whether a name lies under a dotted prefix.
		/// </summary>
		private sealed class PrimaryKeyLookup
		{
			/// <summary>
			/// Concatenating null with a string yields the string alone, so a null Prefix turns the
			/// test into "starts with a dot".
			/// </summary>
			public string Prefix;

			internal bool StartsWithPrefix(string name)
			{
				// The appended dot limits matches to names with a further segment: with Prefix
				// "Order", "Order.Id" passes but "OrderId" and plain "Order" fail.
				// StartsWith(string) without a comparison argument uses the current culture, and a
				// null name throws.
				return name.StartsWith(Prefix + ".");
			}

			/// <summary>
			/// Same expression as StartsWithPrefix, so both return the same result for any name.
			/// </summary>
			internal bool StartsWithPrefixDuplicate(string name)
			{
				return name.StartsWith(Prefix + ".");
			}
		}

		private sealed class ColumnNameFilter
		{
			/// <summary>
			/// The schema Column whose Name is compared; it must be non-null before
			/// MatchesColumnName runs.
			/// </summary>
			public Column Column;

			internal bool MatchesColumnName(BulkColumnInfo column)
			{
				// Compares the candidate's DefaultExpression, not its schema name, with
				// Column.Name; string == treats two nulls as equal, so a null DefaultExpression
				// matches a null Name.
				return column.DefaultExpression == Column.Name;
			}
		}

		/// <summary>
		/// Holds a schema Column and defines no method that reads it.
		/// </summary>
		private sealed class ColumnStateFilter
		{
			public Column Column;
		}

		private sealed class InsertedNameFilter
		{
			public string Name;

			internal bool MatchesName(BulkColumnInfo column)
			{
				// Matching on SchemaColumn.Name alone lets columns with different converters but
				// the same schema name all pass; a column with a null SchemaColumn throws.
				return column.SchemaColumn.Name == Name;
			}
		}

		private sealed class BulkMergeAction
		{
			public BulkOperation Owner;
			public object Data;

			internal void Invoke()
			{
				// Forwards Data to BulkMerge when invoked; Owner must be set first.
				Owner.BulkMerge(Data);
			}
		}

		private sealed class KeyTextFilter
		{
			/// <summary>
			/// Already a string, so Key.ToString() below returns this same instance, and a null Key
			/// throws NullReferenceException.
			/// </summary>
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				// Reduces to an ordinal comparison of the converter text with Key itself.
				return column.Converter.ToString() == Key.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		/// <summary>
		/// Matches a column against a reference column on both converter text and schema column
		/// name. It also requires the candidate's Mapping to be present with IsMarked set.
		/// </summary>
		private sealed class ColumnPairFilter
		{
			/// <summary>
			/// Every test reads Reference.Converter and Reference.SchemaColumn, so Reference and
			/// both of those members must be non-null before Matches runs.
			/// </summary>
			public BulkColumnInfo Reference;

			internal bool Matches(BulkColumnInfo column)
			{
				// The && chain short-circuits, so the Mapping null check must stay ahead of the
				// IsMarked read. Otherwise a column without a mapping throws instead of returning
				// false. A null Converter or SchemaColumn on either side throws before that check
				// is reached.
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// String-key form of the converter-text test, with a single method.
		/// </summary>
		private sealed class KeyTextFilterB
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class BulkMergeTableAction
		{
			public BulkOperation Owner;
			public DataTable Table;
			public DataRowState State;

			internal void Invoke()
			{
				// Table form of the merge action; Table and State reach BulkMerge unchanged.
				Owner.BulkMerge(Table, State);
			}
		}

		/// <summary>
		/// String-key converter-text test; the result is true only when the converter text equals
		/// Key exactly.
		/// </summary>
		private sealed class KeyTextMatcher
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextLocator
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextSieve
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextPicker
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		/// <summary>
		/// Despite the name, no hashing happens here; the test is plain ordinal string equality.
		/// </summary>
		private sealed class KeyTextHasher
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextProjector
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextBinder
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		/// <summary>
		/// String-key converter-text test following the same rules as KeyTextFilter.
		/// </summary>
		private sealed class KeyTextAnchor
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextBound
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextTracker
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextWatcher
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextResolver
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		/// <summary>
		/// String-key converter-text test; a null Converter on the candidate throws before Key is
		/// read.
		/// </summary>
		private sealed class KeyTextGate
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		private sealed class KeyTextProbe
		{
			public string Key;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Key.ToString();
			}
		}

		/// <summary>
		/// List-membership test; with m excluded columns, each call performs up to m Equals
		/// comparisons.
		/// </summary>
		private sealed class ExcludedRowFilterList
		{
			public List<BulkColumnInfo> ExcludedRows;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				return !ExcludedRows.Contains(column);
			}
		}

		private sealed class KeyTextFilterE
		{
			/// <summary>
			/// Key text for the comparison; being a string, its ToString is the string itself.
			/// </summary>
			public string ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				// Ordinal comparison; "Name" and "name" count as different keys.
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// List-membership test with the same rules as ExcludedRowFilter.
		/// </summary>
		private sealed class ExcludedRowSieve
		{
			public List<BulkColumnInfo> ExcludedRows;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				return !ExcludedRows.Contains(column);
			}
		}

		private sealed class KeyTextFilterF
		{
			public string ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// Packs an owner and a table for a later save-changes call.
		/// </summary>
		private sealed class BulkSaveChangesAction
		{
			public BulkOperation Owner;
			public DataTable Table;

			internal void Invoke()
			{
				// Unlike the table forms of insert, merge and update here, only the table is
				// passed, with no row-state argument.
				Owner.BulkSaveChanges(Table);
			}
		}

		/// <summary>
		/// List-membership test; an empty ExcludedRows keeps every column.
		/// </summary>
		private sealed class ExcludedRowCollector
		{
			public List<BulkColumnInfo> ExcludedRows;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				return !ExcludedRows.Contains(column);
			}
		}

		/// <summary>
		/// String-key test; both methods evaluate the same expression.
		/// </summary>
		private sealed class KeyTextFilterG
		{
			public string ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// List-membership test; a column counts as excluded only through Equals, not by matching
		/// name or converter text.
		/// </summary>
		private sealed class ExcludedRowMarker
		{
			public List<BulkColumnInfo> ExcludedRows;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool IsNotExcluded(BulkColumnInfo column)
			{
				return !ExcludedRows.Contains(column);
			}
		}

		private sealed class KeyTextFilterH
		{
			public string ExpectedKey;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}

			internal bool MatchesKeyDuplicate(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// String-key converter-text test with a single method.
		/// </summary>
		private sealed class KeyTextFilterI
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterJ
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterK
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterL
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// String-key converter-text test; a null ExpectedKey makes every call throw.
		/// </summary>
		private sealed class KeyTextFilterM
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterN
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterO
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterP
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterQ
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// String-key converter-text test following the same rules as KeyTextFilterI.
		/// </summary>
		private sealed class KeyTextFilterR
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterS
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterT
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class KeyTextFilterU
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		/// <summary>
		/// String-key converter-text test; the match is exact, with no trimming or case folding.
		/// </summary>
		private sealed class KeyTextFilterV
		{
			public string ExpectedKey;
			public Func<BulkColumnInfo, bool> Predicate;

			internal bool MatchesKey(BulkColumnInfo column)
			{
				return column.Converter.ToString() == ExpectedKey.ToString();
			}
		}

		private sealed class BulkSynchronizeAction
		{
			public BulkOperation Owner;
			public object Data;

			internal void Invoke()
			{
				// Forwards Data to BulkSynchronize; both fields are read only at call time.
				Owner.BulkSynchronize(Data);
			}
		}

		/// <summary>
		/// Same four-part test as ColumnPairFilter. A column is accepted only when converter text,
		/// schema name and the IsMarked flag all agree with Reference.
		/// </summary>
		private sealed class RowIdentityFilter
		{
			/// <summary>
			/// Must be set, with non-null Converter and SchemaColumn, before MatchesRow runs.
			/// </summary>
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				// The order matters: the Mapping null test guards the IsMarked read that follows it.
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		private sealed class BulkUpdateAction
		{
			public BulkOperation Owner;
			public object Data;

			internal void Invoke()
			{
				// Forwards Data to BulkUpdate when invoked; a null Owner throws here.
				Owner.BulkUpdate(Data);
			}
		}

		/// <summary>
		/// Applies the four-part test of ColumnPairFilter. For example, a candidate with the same
		/// converter text and schema name as Reference but a null Mapping gives false, and the same
		/// candidate with a Mapping whose IsMarked is true gives true.
		/// </summary>
		private sealed class ForwardMappingEntry
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match against Reference; IsMarked is read only after Mapping is known to be
		/// non-null.
		/// </summary>
		private sealed class NestedForwardMappingEntry
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match; Reference's own Mapping is never read, so only the candidate needs to
		/// be marked.
		/// </summary>
		private sealed class ReverseMappingEntry
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match against Reference, with the same short-circuit order as
		/// RowIdentityFilter.
		/// </summary>
		private sealed class NestedReverseMappingEntry
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match; converter text and schema name are compared with ordinal string
		/// equality.
		/// </summary>
		private sealed class InputMappingWriter
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match; a candidate with a matching name but different converter text fails at
		/// the first test.
		/// </summary>
		private sealed class InputMemberWriter
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match against Reference; a null SchemaColumn on either side throws.
		/// </summary>
		private sealed class OutputMappingWriter
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		/// <summary>
		/// Four-part match; true only when both texts agree and the candidate's Mapping is present
		/// and marked.
		/// </summary>
		private sealed class OutputMemberWriter
		{
			public BulkColumnInfo Reference;

			internal bool MatchesRow(BulkColumnInfo column)
			{
				return column.Converter.ToString() == Reference.Converter.ToString()
					&& column.SchemaColumn.Name == Reference.SchemaColumn.Name
					&& column.Mapping != null
					&& column.Mapping.IsMarked;
			}
		}

		private sealed class BulkUpdateTableAction
		{
			public BulkOperation Owner;
			public DataTable Table;
			public DataRowState State;

			internal void Invoke()
			{
				// Table form of the update action; Table and State reach BulkUpdate unchanged.
				Owner.BulkUpdate(Table, State);
			}
		}

		private sealed class ColumnNameEqualityFilter
		{
			public string Name;

			internal bool MatchesColumnName(BulkColumnInfo column)
			{
				// Compares the candidate's DefaultExpression with a plain string Name using
				// ordinal equality.
				return column.DefaultExpression == Name;
			}
		}

		private sealed class ColumnMapper2
		{
			/// <summary>
			/// The schema Column instance that IsOtherColumn rejects.
			/// </summary>
			public Column Column;

			internal bool IsOtherColumn(BulkColumnInfo column)
			{
				// ReferenceEquals compares identity, so a different Column object with the same
				// name still counts as other; a candidate with a null SchemaColumn counts as other
				// unless Column is also null.
				return !ReferenceEquals(column.SchemaColumn, Column);
			}
		}

		private sealed class ColumnNameMatcher
		{
			public Column Column;

			internal bool IsOtherColumn(BulkColumnInfo column)
			{
				// Identity test as in ColumnMapper2; no property of the Column is read, so a null
				// Column never throws here.
				return !ReferenceEquals(column.SchemaColumn, Column);
			}
		}

		private sealed class BulkDeleteAction
		{
			public BulkOperation Owner;
			public object Data;

			internal void Invoke()
			{
				// Forwards Data to BulkDelete when invoked; Owner must be set first.
				Owner.BulkDelete(Data);
			}
		}
	}
}
