/*
 * Pairs an exception with a record object as two get/set properties over private fields, with no
 * validation and no defaults beyond null.
 */
using System;

#pragma warning disable 1591

namespace GarbeNia
{
    public class BulkOperationError
    {
        // properties
        private Exception _exception;
        private Object _record;
        public Exception Exception { get { return _exception; } set { _exception = value; } }
        public Object Record { get { return _record; } set { _record = value; } }
    }
}

#pragma warning restore 1591
