/// <summary>
/// Applies Queryable.OfType with an element type that is known only at run time, through
/// reflection. ToObjectQuery passes that filtered query on to ObjectQueryFactory.duo.
/// </summary>
internal static class QueryableTypeExtensions
{
    public static System.Linq.IQueryable ApplyOfType<T0, T1>(this System.Linq.IQueryable<T0> @this, T1 type) where T1 : System.Type
    {
        System.Reflection.MethodInfo ofTypeMethod = typeof(System.Linq.Queryable).GetMethod("OfType").MakeGenericMethod(type);
        object[] arguments = {
            @this
        };
        // OfType is static, so the invoke target is null.
        return (System.Linq.IQueryable)ofTypeMethod.Invoke(null, arguments);
    }
    public static System.Data.Objects.ObjectQuery ToObjectQuery<T0, T1>(this System.Linq.IQueryable<T0> @this, T1 type) where T1 : System.Type
    {
        return ObjectQueryFactory.duo(ApplyOfType<T0, T1>(@this, type));
    }
}
