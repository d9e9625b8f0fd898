/*
 * Holds eight process-wide ConcurrentDictionary caches of delegates keyed by string, one for each
 * delegate shape. The static constructor creates every dictionary before first use, and
 * ClearCaches empties them all. This class only creates and clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections;

internal class DelegateCache
{
	/// <summary>
	/// Func delegates that return an object and take one object, one object plus an object
	/// sequence, nothing, or only a sequence.
	/// </summary>
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<object, object>> PropertyGetters;
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<object, System.Collections.Generic.IEnumerable<object>, object>> MethodInvokers;
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<object>> StaticGetters;
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<System.Collections.Generic.IEnumerable<object>, object>> StaticInvokers;
	/// <summary>
	/// Action delegates that take two objects, two objects plus a sequence, one object, or one
	/// object plus a sequence.
	/// </summary>
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object, object>> PropertySetters;
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object, object, System.Collections.Generic.IEnumerable<object>>> MethodCallers;
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object>> ObjectActions;
	public static System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object, System.Collections.Generic.IEnumerable<object>>> ActionInvokers;

	/// <summary>
	/// Each dictionary is cleared on its own, so a concurrent caller can see some caches empty
	/// while others still hold entries, and entries added during the call may survive.
	/// </summary>
	public static void ClearCaches()
	{
		PropertyGetters.Clear ();
		MethodInvokers.Clear ();
		StaticGetters.Clear ();
		StaticInvokers.Clear ();
		PropertySetters.Clear ();
		MethodCallers.Clear ();
		ObjectActions.Clear ();
		ActionInvokers.Clear ();
	}

	/// <summary>
	/// Runs once before any member is first used, so the fields are non-null unless reassigned,
	/// since they are public and writable.
	/// </summary>
	static DelegateCache()
	{
		PropertyGetters = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<object, object>> ();
		MethodInvokers = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<object, System.Collections.Generic.IEnumerable<object>, object>> ();
		StaticGetters = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<object>> ();
		StaticInvokers = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Func<System.Collections.Generic.IEnumerable<object>, object>> ();
		PropertySetters = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object, object>> ();
		MethodCallers = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object, object, System.Collections.Generic.IEnumerable<object>>> ();
		ObjectActions = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object>> ();
		ActionInvokers = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Action<object, System.Collections.Generic.IEnumerable<object>>> ();
	}
}
