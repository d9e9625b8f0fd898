/*
 * Builds SQL comparison fragments between a column and a value expression in which two NULLs count
 * as equal, using plain operators when the mapping marks the column non-nullable.
 */
using System.Linq.Expressions;

internal static class NullSafeSqlFilters
{
	public static string NullSafeEquals(ColumnMapping2 i, string s)
	{
		string r = "";

		// A null Mapping takes the NULL-aware branch, so column A and value @p give ((A = @p) OR
		// (A IS NULL AND @p IS NULL)).
		if (i.Mapping != null && i.Mapping.IsColumnNullable == false)
			r = i.EscapedName + " = " + s;
		else
			r = "((" + i.EscapedName + " = " + s + ") OR (" + i.EscapedName + " IS NULL AND " + s + " IS NULL))";

		return r;
	}

	public static string NullSafeNotEquals(ColumnMapping2 i, string s)
	{
		string r = "";

		// In the nullable branch, exactly one NULL side counts as different.
		if (i.Mapping != null && i.Mapping.IsColumnNullable == false)
			r = i.EscapedName + " <> " + s;
		else
			r = "((" + i.EscapedName + " IS NULL AND " + s + " IS NOT NULL) OR (" + s + " IS NULL AND " + i.EscapedName + " IS NOT NULL) OR " + i.EscapedName + " <> " + s + " )";

		return r;
	}
}
