/*
 * Stores typed values in the ASP.NET Core session as serialized strings through ToSerialize and
 * ToDerialize. Reading a missing key returns default(T), such as null or 0, instead of throwing.
 */
using Microsoft.AspNetCore.Http;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, value.ToSerialize());
        }

        public static T Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);

            return value == null ? default(T) :
                value.ToDerialize<T>();
        }
    }
}
