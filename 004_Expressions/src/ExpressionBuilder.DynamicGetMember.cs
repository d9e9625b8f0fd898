/*
 * Reads a named member from an object at run time, trying broader lookups in turn. An
 * ExpandoObject is first searched as a dictionary, then reflection tries an instance property and
 * then a field. Last, a C# runtime binder call site, cached in CallSiteCache by type and name,
 * resolves the member dynamically.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

internal static partial class ExpressionBuilder {
    internal static object DynamicGetMember(object obj, string name, DynamicMemberContext option) {
        object itemValue = default;

        bool isFind = false;
        if(obj is ExpandoObject expando) {
            IDictionary<string, object> eo = expando;
            if(eo.TryGetValue(name, out itemValue)) {
                isFind = true;
            } else if(option.bmd.HasFlag(BindingFlags.IgnoreCase)) {
                var keys = eo.Keys.Where(z => z.EqualsIgnoreCase(name)).ToList();
                if(keys.Count == 1) {
                    itemValue = eo[keys[0]];
                    isFind = true;
                }
            }
        }

        if(isFind == false) {
            var type = obj.GetType();
            BindingFlags bindingFlags = option.bmd;
            // Instance members are searched even if the caller's flags omit Instance.
            if(bindingFlags.HasFlag(BindingFlags.Instance) == false) bindingFlags |= BindingFlags.Instance;

            // Check IgnoreCase
            if(bindingFlags.HasFlag(BindingFlags.IgnoreCase)) {
                // A case-sensitive attempt runs first, so an exactly named member wins over ones
                // differing only in case.
                var bindingFlags2 = bindingFlags & ~(BindingFlags.IgnoreCase);
                var property2 = type.GetProperty(name, bindingFlags2);
                if(property2 != null) return property2.GetValue(obj, null);
                var field2 = type.GetField(name, bindingFlags2);
                if(field2 != null) return field2.GetValue(obj);
            }

            // Exact Name
            var property = type.GetProperty(name, bindingFlags);
            if(property != null) return property.GetValue(obj, null);
            var field = type.GetField(name, bindingFlags);
            if(field != null) return field.GetValue(obj);

            string c_nameKey = type.FullName + ":Z:" + name;
            CallSiteBinder atSite = null;
            if(CallSiteCache.TryGetValue(c_nameKey, out var callsite) == false) {
                atSite = Binder.GetMember(CSharpBinderFlags.None, name, typeof(object), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
            }

            var myCallSite = callsite as CallSite<Func<CallSite, object, object>> ??
                             CallSite<Func<CallSite, object, object>>.Create((CallSiteBinder)atSite);
            // Only a site built on a cache miss is stored, and TryAdd keeps any existing entry.
            if(atSite != null) CallSiteCache.TryAdd(c_nameKey, myCallSite);
            try {
                itemValue = myCallSite.Target(myCallSite, obj);
            } catch {
                // Without a bmc fallback, the binder's exception propagates unchanged.
                if(option.bmc != null) itemValue = option.bmc(obj, name);
                else throw;
            }
        }

        return itemValue;
    }
}
