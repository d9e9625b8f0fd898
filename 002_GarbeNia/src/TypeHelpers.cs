/*
 * Unwraps Entity Framework dynamic proxy types to their entity base type and builds string keys by
 * joining a text with a type's full name.
 */
using System;

internal class TypeHelpers
{
    public static Type GetNonProxyType(Type type)
    {
        // Proxy types live in this namespace and derive from the entity type. Any other type,
        // including null, is returned unchanged.
        if (type != null && type.FullName != null && type.FullName.StartsWith("System.Data.Entity.DynamicProxies."))
        {
            if (type.BaseType != null)
            {
                return type.BaseType;
            }
        }

        return type;
    }

    public static string BuildKeyFor<T>(string text)
    {
        return BuildKey(typeof(T), text);
    }

    public static string BuildKey(Type type, string text)
    {
        var key = text;

        if (text == null)
        {
            // A null text gets a marker so it does not collapse into the bare type name. For
            // example, text "orders" with type Ns.Foo gives "ordersNs.Foo".
            key = "zzz_null;";
        }

        return key + type.FullName;
    }
}
