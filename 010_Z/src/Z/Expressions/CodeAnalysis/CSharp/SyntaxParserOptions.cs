using System;
using System.Collections.Generic;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    /// <summary>
    /// The settings of an EvalContext that change how text is tokenized and parsed.
    /// </summary>
    public class SyntaxParserOptions
    {
        /// <summary>A one-character literal in single quotes is read as a string.</summary>
        public bool ForceCharAsString { get; set; }

        /// <summary>A single '=' compares instead of assigning.</summary>
        public bool UseEqualsAssignmentAsEqualsOperator { get; set; }

        /// <summary>'^' is the power operator instead of exclusive or.</summary>
        public bool UseCaretForExponent { get; set; }

        /// <summary>Keywords registered with RegisterKeyword, each naming the method it calls.</summary>
        public IDictionary<string, string> AliasKeywords { get; set; } = new Dictionary<string, string>();

        /// <summary>Registered types by name, used to tell a cast from a parenthesized value.</summary>
        public IDictionary<string, Type> AliasTypes { get; set; }
    }
}
