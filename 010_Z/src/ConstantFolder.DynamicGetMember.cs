/*
 * Reads a named member's value from any object at runtime, trying more general lookups in turn.
 * ExpandoObject entries are read from its dictionary, with an optional case-insensitive match.
 * Other objects go through reflection over instance properties, then fields. If reflection finds
 * nothing, a C# runtime binder call site is used, cached in CallSiteCache under the type's full
 * name plus the member name.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

#pragma warning disable IDE0270

internal static partial class ConstantFolder
{
    /// <summary>
    /// Resolves a member by name: ExpandoObject entries first, then public instance properties and
    /// fields, then a cached C# runtime binder call site, then option.MissingValueFactory if binding throws.
    /// </summary>
    internal static object DynamicGetMember(object obj, string name, DynamicGetMemberContext option)
    {
        object result = null;
        bool found = false;
        var o = obj as ExpandoObject;
        if (o != null)
        {
            var name1 = name;

            IDictionary<string, object> dictionary = o;
            // An exact key match is tried first. The case-insensitive fallback is accepted only
            // when exactly one key matches, so an expando holding both "Name" and "name" gets no
            // match here and goes on to reflection.
            if (dictionary.TryGetValue(name1, out result))
            {
                found = true;
            }
            else if (option.BindingFlags.HasFlag(BindingFlags.IgnoreCase))
            {
                var list = dictionary.Keys.Where(key => string.Equals(key, name1, StringComparison.OrdinalIgnoreCase)).ToList();
                if (list.Count == 1)
                {
                    result = dictionary[list[0]];
                    found = true;
                }
            }
        }

        if (found == false)
        {
            // obj must be non-null from here on, because GetType is called on it.
            var type = obj.GetType();

            var bindingFlags = option.BindingFlags;
            // Instance is always added so a caller passing only Public still finds instance
            // members; for example, Public becomes Public|Instance.
            if (bindingFlags.HasFlag(BindingFlags.Instance) == false)
                bindingFlags |= BindingFlags.Instance;

            if (bindingFlags.HasFlag(BindingFlags.IgnoreCase))
            {
                // With IgnoreCase set, a case-sensitive pass runs first so an exact-case member
                // wins over differently cased ones. This also avoids the ambiguous-match exception
                // that ignore-case lookup can raise when two members differ only by case.
                var binding = bindingFlags & ~BindingFlags.IgnoreCase;
                var propertyinfo = type.GetProperty(name, binding);
                if (propertyinfo != null)
                    return propertyinfo.GetValue(obj, null);
                var fieldinfo = type.GetField(name, binding);
                if (fieldinfo != null)
                    return fieldinfo.GetValue(obj);
            }

            var pi = type.GetProperty(name, bindingFlags);
            if (pi != null)
                return pi.GetValue(obj, null);
            var fi = type.GetField(name, bindingFlags);
            if (fi != null)
                return fi.GetValue(obj);

            // http://stackoverflow.com/questions/2880349/cannot-apply-dynamic-binder-to-an-object-from-a-c-sharp-4-assembly-to-use-dynam

            var key = type.FullName + ":Z:" + name;
            System.Runtime.CompilerServices.CallSiteBinder binder = null;
            System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>> site;
            // On a cache hit, binder stays null, so the cached site is reused and nothing is
            // added. On a miss, a new GetMember binder builds a site, which is then stored under
            // key.
            if (CallSiteCache.TryGetValue(key, out var site0) == false)
            {
                binder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, name, typeof(object), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) });
            }

            site = (System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>)site0 ?? System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(binder);

            if (binder != null)
                CallSiteCache.TryAdd(key, site);

            try
            {
                result = site.Target(site, obj);
            }
            catch
            {
                // Binder failures go to option.MissingValueFactory when set; otherwise the original exception is
                // rethrown unchanged.
                if (option.MissingValueFactory != null)
                    result = option.MissingValueFactory(obj, name);
                else
                    throw;
            }
        }

        // Reached only from the expando match or the binder path; reflection hits return directly
        // above.
        return result;
    }
}
