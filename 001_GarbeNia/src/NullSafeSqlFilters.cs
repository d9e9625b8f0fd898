using System.Linq.Expressions;

internal static class NullSafeSqlFilters
{
	public static string NullSafeEquals(ColumnMapping2 i, string s)
	{
		string r = "";

		if (i.Mapping.IsColumnNullable == false)
			r = i.Column + " = " + s;
		else
			r = "((" + i.Column + " = " + s + ") OR (" + i.Column + " IS NULL AND " + s + " IS NULL))";

		return r;
	}

	public static string NullSafeNotEquals(ColumnMapping2 i, string s)
	{
		string r = "";

		if (i.Mapping.IsColumnNullable == false)
			r = i.Column + " <> " + s;
		else
			r = "((" + i.Column + " IS NULL AND " + s + " IS NOT NULL) OR (" + s + " IS NULL AND " + i.Column + " IS NOT NULL) OR " + i.Column + " <> " + s + " )";

		return r;
	}
}
