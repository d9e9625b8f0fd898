using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Z.Expressions.CodeCompiler.CSharp
{
    /// <summary>
    /// One argument of a call as the compiler built it: its value, the name of a named argument,
    /// and how it is passed (ref/out, out var). BuildArgumentExpressions gives all the values of
    /// an index access at once in Values and Types.
    /// </summary>
    public class ParameterExpressionInfo
    {
        public ParameterExpressionInfo()
        {
        }

        public ParameterExpressionInfo(List<Expression> values, Type[] types)
        {
            Values = values;
            Types = types;
        }

        /// <summary>The name before ':' in a named argument, or null.</summary>
        public string Name;

        public Expression Value;

        public List<Expression> Values;

        public Type[] Types;

        /// <summary>The variable an "out var x" argument declares.</summary>
        public string ParameterName;

        public bool IsOutAssignment;

        public bool IsByRef;

        /// <summary>The value's type is known only at run time (a dynamic or object-typed call).</summary>
        public bool IsDynamic => Value != null && Value.IsDynamicCandidate();
    }
}
