using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Z.Expressions.CodeCompiler.CSharp.Helper
{
    /// <summary>
    /// Methods that compiled expressions call, with the MethodInfo each call is built from.
    /// </summary>
    internal static class InternalPublicMethod
    {
        internal static readonly MethodInfo ToListMethod = typeof(Enumerable).GetMethod(nameof(Enumerable.ToList));

        /// <summary>Convert.ToDateTime(string, IFormatProvider): a string compared with a DateTime.</summary>
        internal static readonly MethodInfo ConvertToDateTimeMethod = typeof(System.Convert).GetMethod(nameof(System.Convert.ToDateTime), new[] { typeof(string), typeof(System.IFormatProvider) });

        internal static readonly MethodInfo ToStringSafeMethod = typeof(InternalPublicMethod).GetMethod(nameof(ToStringSafe), BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Generic definition of AddItems: "collection + otherCollection".</summary>
        internal static readonly MethodInfo GetAddMethod = typeof(InternalPublicMethod).GetMethod(nameof(AddItems), BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Generic definition of RemoveItems: "collection - otherCollection".</summary>
        internal static readonly MethodInfo GetRemoveMethod = typeof(InternalPublicMethod).GetMethod(nameof(RemoveItems), BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>The text of a value, or null for null.</summary>
        internal static string ToStringSafe(object value)
        {
            return value?.ToString();
        }

        internal static void AddItems<T>(ICollection<T> collection, IEnumerable<T> items)
        {
            // The items are copied first, so a collection can be added to itself.
            foreach (var item in items.ToList())
                collection.Add(item);
        }

        internal static void RemoveItems<T>(ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                collection.Remove(item);
        }
    }
}
