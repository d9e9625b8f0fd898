// Stand-in for DynamicQueryableExtensions, the newer string-expression entry point of the same package
// (see DynamicQueryable.cs); it offers the same Select and Take.
using System.Linq;

public static class DynamicQueryableExtensions
{
    public static IQueryable Select(IQueryable source, string selector, params object[] values)
    {
        return DynamicQueryable.Select(source, selector, values);
    }

    public static IQueryable Take(IQueryable source, int count)
    {
        return DynamicQueryable.Take(source, count);
    }
}
