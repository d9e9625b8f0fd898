/*
 * Exposes the IsKeyEntry property of ObjectStateEntry, looked up by reflection with public and
 * non-public flags, as an extension method. On first use it compiles an accessor delegate and
 * caches it in a shared static field, so later calls skip reflection.
 */
using System;
using System.Data.Objects;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.EntityFramework.Extensions
{
    internal static class ObjectStateExtensions
    {
        /// <summary>
        /// Cached accessor, null until the first IsKeyEntry call builds it; it is internal, so
        /// other code may also set it.
        /// </summary>
        internal static Func<ObjectStateEntry, bool> KeyEntryPredicate;

        internal static bool IsKeyEntry(this ObjectStateEntry entry)
        {
            if (KeyEntryPredicate == null)
            {
                // i
                ParameterExpression parameter = Expression.Parameter(typeof(ObjectStateEntry));

                // i.IsKeyEntry
                PropertyInfo property = typeof (ObjectStateEntry).GetProperty("IsKeyEntry",
                                                                              BindingFlags.NonPublic |
                                                                              BindingFlags.Instance | BindingFlags.Public);

                if (property != null)
                {
                    // i => i.IsKeyEntry
                    KeyEntryPredicate =
                        Expression.Lambda<Func<ObjectStateEntry, bool>>(Expression.Property(parameter, property),
                                                                        parameter).Compile();
                }
                else
                {
                    // Without that property every entry is treated as a key entry, so callers get
                    // true instead of an exception.
                    KeyEntryPredicate = i => true;
                }
            }

            return KeyEntryPredicate(entry);
        }
    }
}
