#if !NET35 && !NET40
using System;
using System.Data.Objects;
using System.Linq.Expressions;
using System.Reflection;

internal static class KeyEntryExtensions
{
    internal static Func<ObjectStateEntry, bool> cachedPredicate;

    internal static bool IsKeyEntry(this ObjectStateEntry @this)
    {
        // ReSharper disable once InvertIf
        if (cachedPredicate == null)
        {
            var pi = typeof(ObjectStateEntry).GetProperty("IsKeyEntry", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            if (pi != null)
            {
                var argParm = Expression.Parameter(typeof(ObjectStateEntry));
                var expression = Expression.Lambda<Func<ObjectStateEntry, bool>>(Expression.Property(argParm, pi), argParm);

                cachedPredicate = expression.Compile();
            }
            else
            {
                // Fall back if nothing found
                cachedPredicate = i => true;
            }
        }

        return cachedPredicate(@this);
    }
}
#endif
