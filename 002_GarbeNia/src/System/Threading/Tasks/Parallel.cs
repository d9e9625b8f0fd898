/*
 * Runs the action on each item one after another on the calling thread, in enumeration order.
 */
using System.Collections.Generic;
using System;

namespace System.Threading.Tasks
{
    public class Parallel
    {
        public static void ForEach<T>(IEnumerable<T> items, Action<T> action) {
            foreach(var x in items) action(x);
        }
    }
}
